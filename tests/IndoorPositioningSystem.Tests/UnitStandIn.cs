using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace IndoorPositioningSystem.Tests
{
    /// <summary>
    /// Starts a socat pty pair whose host end is COMn (/dev/ttyS{n-1}) and the positioning-unit
    /// stand-in on the other end; stops both on Dispose.
    /// </summary>
    internal sealed class UnitStandIn : IDisposable
    {
        private readonly Process socat;
        private readonly Process unit;
        private readonly StringBuilder log = new StringBuilder();

        public UnitStandIn(int comNumber, string unitType, uint identifier, int protocolVersion = 3)
        {
            Port = $"COM{comNumber}";
            string hostEnd = $"/dev/ttyS{comNumber - 1}", unitEnd = $"/tmp/vips-unit-{comNumber}";
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={hostEnd} pty,raw,echo=0,link={unitEnd}") { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(hostEnd) && File.Exists(unitEnd)); i++)
                Thread.Sleep(50);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PositioningUnit.exe");
            unit = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {unitEnd} {unitType} {identifier} {protocolVersion}") { UseShellExecute = false, RedirectStandardOutput = true });
            unit.OutputDataReceived += (sender, e) => { lock (log) log.AppendLine(e.Data); };
            unit.BeginOutputReadLine();
            WaitForLog(unitType);
        }

        public string Port { get; }

        /// <summary>
        /// Waits up to five seconds for the stand-in to print the text; returns all it printed.
        /// </summary>
        public string WaitForLog(string text)
        {
            for (int i = 0; i < 100; i++)
            {
                lock (log)
                    if (log.ToString().Contains(text))
                        break;
                Thread.Sleep(50);
            }
            lock (log)
                return log.ToString();
        }

        public void Dispose()
        {
            foreach (Process process in new[] { unit, socat })
            {
                try { process.Kill(); process.WaitForExit(2000); } catch (InvalidOperationException) { }
            }
        }
    }
}
