#!/usr/bin/env bash
# Builds the example and the positioning-unit stand-in, starts a socat pty pair with the
# stand-in on one end (as rover 2001 of the sample site) and writes a copy of the sample site to
# it through COM41 (/dev/ttyS40). Stops socat and the stand-in after.
# Usage: bash IndoorPositioningSystem.Example/run.sh [dynamic]
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build -v q -nologo IndoorPositioningSystem.Example/Example.csproj >/dev/null
dotnet build -v q -nologo stubs/PositioningUnit/PositioningUnit.csproj >/dev/null
work=$(mktemp -d)
cp IndoorPositioningSystem.Example/site.json "$work/site.json"
socat pty,raw,echo=0,link=/dev/ttyS40 "pty,raw,echo=0,link=$work/unit" & socat=$!
trap 'kill $unit $socat 2>/dev/null; rm -rf "$work"' EXIT
while [ ! -e "$work/unit" ] || [ ! -e /dev/ttyS40 ]; do sleep 0.1; done
mono stubs/PositioningUnit/bin/Debug/net48/PositioningUnit.exe "$work/unit" rover 2001 > >(sed "s/^/  unit: /") & unit=$!
sleep 1
mono IndoorPositioningSystem.Example/bin/Debug/net48/Example.exe "$work/site.json" COM41 "$@"
