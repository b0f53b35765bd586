// Stand-in for one positioning unit (rover or beacon), a device that cannot be attached here.
// It serves one end of a socat pty pair, the host (the library's Comms and SetupSite) the other:
//   socat pty,raw,echo=0,link=/tmp/puA pty,raw,echo=0,link=/tmp/puB &
//   mono PositioningUnit.exe /tmp/puA <rover|beacon> <unique id> [protocol version, default 3] [firmware version, default 1.2.3]
// It answers the framed commands SetupSite builds ("T C " + uint32 LE length + payload + CRC16 LE)
// with 'A' (ACK) or 'N' (NAK) frames of the same layout, and the raw quiet, LPC and rover-probe
// frames Comms sends. It keeps what is set, answers reads from what it holds, checks the site
// checksum over what it received, and prints one line per command handled.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Racelogic.Core;

namespace PositioningUnit
{
    internal static class Program
    {
        private static FileStream port;
        private static bool isRover;
        private static uint uniqueId;
        private static uint protocolVersion = 3;
        private static Version firmware = new Version(1, 2, 3);
        private static readonly Version BluetoothFirmware = new Version(1, 0, 0);

        // What the host has set.
        private static byte[] site = new byte[0];                  // 'S S' payload
        private static readonly SortedDictionary<uint, byte[]> beacons = new SortedDictionary<uint, byte[]>();  // 'S O' by index
        private static byte[] radio = new byte[0];                 // 'S W' payload: radio, register count, registers
        private static byte[] pingHeader = new byte[0];            // 'S P' payload: row count, row width
        private static readonly SortedDictionary<uint, byte[]> rows = new SortedDictionary<uint, byte[]>();     // 'S Q' by row index
        private static readonly List<(byte FriendlyId, uint Id)> mapping = new List<(byte, uint)>();
        private static byte[] measurement = new byte[0], serial = new byte[0], can = new byte[0], antennaDelay = new byte[0];
        private static ushort checksum;

        private static int Main(string[] args)
        {
            if (args.Length < 3 || (args[1] != "rover" && args[1] != "beacon") || !uint.TryParse(args[2], out uniqueId)
                || (args.Length > 3 && !uint.TryParse(args[3], out protocolVersion)) || (args.Length > 4 && !Version.TryParse(args[4], out firmware)))
            {
                Console.Error.WriteLine("usage: mono PositioningUnit.exe <device path> <rover|beacon> <unique id> [protocol version, default 3] [firmware version, default 1.2.3]");
                return 2;
            }
            isRover = args[1] == "rover";
            try
            {
                port = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"cannot open {args[0]}: {e.Message}");
                return 1;
            }
            Log($"{args[1]} {uniqueId}, protocol version {protocolVersion}, firmware {firmware} on {args[0]}");

            List<byte> buffer = new List<byte>();
            byte[] chunk = new byte[4096];
            DateTime lastReceived = DateTime.Now;
            while (true)
            {
                int count;
                try
                {
                    count = port.Read(chunk, 0, chunk.Length);
                }
                catch (Exception e)
                {
                    Log($"device closed ({e.Message})");
                    return 0;
                }
                if (count <= 0)
                {
                    Log("device closed");
                    return 0;
                }
                // An incomplete frame left over from more than a second ago is not finished by new bytes.
                if (buffer.Count > 0 && DateTime.Now - lastReceived > TimeSpan.FromSeconds(1))
                {
                    Log($"discarded {buffer.Count} stale bytes");
                    buffer.Clear();
                }
                lastReceived = DateTime.Now;
                buffer.AddRange(chunk.Take(count));
                try
                {
                    Parse(buffer);
                }
                catch (IOException e)
                {
                    Log($"device closed ({e.Message})");
                    return 0;
                }
            }
        }

        /// <summary>Handles every complete frame at the start of the buffer and removes it; an incomplete frame stays.</summary>
        private static void Parse(List<byte> buffer)
        {
            int skipped = 0;
            while (buffer.Count > 0)
            {
                byte first = buffer[0];
                if (first == 7)
                {
                    if (buffer.Count < 5) break;
                    if (buffer[1] == 5)
                    {
                        HandleRaw(buffer.Take(5).ToArray());
                        buffer.RemoveRange(0, 5);
                        continue;
                    }
                }
                else if ("GSMOD".IndexOf((char)first) >= 0)
                {
                    if (buffer.Count < 8) break;
                    uint length = ReadUInt32(buffer, 4);
                    if (buffer[1] == ' ' && buffer[3] == ' ' && length >= 2 && length <= 65536)
                    {
                        if (buffer.Count < 8 + length) break;
                        byte[] payload = buffer.Skip(8).Take((int)length - 2).ToArray();
                        ushort crc = (ushort)(buffer[8 + (int)length - 2] | buffer[8 + (int)length - 1] << 8);
                        char type = (char)buffer[0], command = (char)buffer[2];
                        buffer.RemoveRange(0, 8 + (int)length);
                        if (skipped > 0) Log($"skipped {skipped} bytes");
                        skipped = 0;
                        if (crc != Crc(payload))
                        {
                            Log($"{type} {command} bad CRC {crc:X4}, expected {Crc(payload):X4}");
                            Nak(command);
                        }
                        else
                        {
                            Handle(type, command, payload);
                        }
                        continue;
                    }
                }
                buffer.RemoveAt(0);
                skipped++;
            }
            if (skipped > 0) Log($"skipped {skipped} bytes");
        }

        /// <summary>Raw frames 7, 5, command, CRC high, CRC low; replies carry their CRC high byte first.</summary>
        private static void HandleRaw(byte[] frame)
        {
            uint crc = Checksum.Calculate(frame, 3, 0x1021);
            if (frame[3] != (byte)(crc >> 8) || frame[4] != (byte)crc)
            {
                Log($"raw frame {frame[2]} with bad CRC, ignored");
                return;
            }
            switch (frame[2])
            {
                case 0x17:
                    if (!isRover)
                    {
                        Log("rover probe: a beacon, no answer");
                        return;
                    }
                    // Firmware, deploy and hardware versions, each 16-bit little-endian.
                    WriteHighFirst(new byte[] { 255, 11, 0x17, 1 }.Concat(UInt16(firmware.Major)).Concat(UInt16(firmware.Minor)).Concat(UInt16(Math.Max(0, firmware.Build))).ToArray());
                    Log($"rover probe: rover, firmware {firmware}");
                    break;
                case 64:
                    WriteHighFirst(new byte[] { 255, 5, 64, 1 });
                    Log("LPC mode");
                    break;
                case 2:
                    WriteHighFirst(new byte[] { 255, 5, 2, 1 });
                    Log("quiet");
                    break;
                default:
                    Log($"raw frame {frame[2]} unknown, ignored");
                    break;
            }
        }

        private static void Handle(char type, char command, byte[] p)
        {
            string name = $"{type} {command}";
            switch ($"{type}{command}")
            {
                case "GJ":
                    if (protocolVersion == 0)
                    {
                        Log($"{name} protocol version: unknown to this old unit, NAK");
                        Nak(command);
                        return;
                    }
                    Ack(command, UInt32(protocolVersion), $"{name} protocol version {protocolVersion}");
                    return;
                case "GU":
                    Ack(command, UInt32(uniqueId), $"{name} unique id {uniqueId}");
                    return;
                case "GH":
                    // Major, minor and build, then the Bluetooth major, minor and build, each 16-bit big-endian.
                    byte[] data = BigEndian(firmware.Major).Concat(BigEndian(firmware.Minor)).Concat(BigEndian(Math.Max(0, firmware.Build)))
                        .Concat(BigEndian(BluetoothFirmware.Major)).Concat(BigEndian(BluetoothFirmware.Minor)).Concat(BigEndian(BluetoothFirmware.Build)).ToArray();
                    Ack(command, data, $"{name} firmware data {firmware}, Bluetooth {BluetoothFirmware}");
                    return;
                case "GG":
                    // The site configuration ends with date, time (uint32 each) and the number of beacons.
                    byte[] generation = site.Length >= 9 ? site.Skip(site.Length - 9).Take(8).ToArray() : new byte[8];
                    Ack(command, generation, $"{name} generation date {ReadUInt32(generation, 0)} time {ReadUInt32(generation, 4)}");
                    return;
                case "GI":
                    byte[] siteId = site.Length >= 2 ? site.Take(2).ToArray() : new byte[2];
                    Ack(command, siteId, $"{name} site id {siteId[0] | siteId[1] << 8}");
                    return;
                case "GB":
                    byte beaconId = mapping.Where(m => m.Id == uniqueId).Select(m => m.FriendlyId).FirstOrDefault();
                    Ack(command, new[] { beaconId }, $"{name} beacon id {beaconId}");
                    return;
                case "GW":
                    Ack(command, radio, $"{name} radio configuration {radio.Length} bytes");
                    return;
                case "GC":
                    Ack(command, UInt16(checksum), $"{name} checksum {checksum:X4}");
                    return;
                case "OS":
                    Ack(command, serial, $"{name} serial configuration {serial.Length} bytes");
                    return;
                case "OC":
                    Ack(command, can, $"{name} CAN configuration {can.Length} bytes");
                    return;
                case "OI":
                    Ack(command, measurement, $"{name} measurement information {measurement.Length} bytes");
                    return;
                case "SS":
                    site = p;
                    beacons.Clear();
                    Ack(command, null, $"{name} site configuration {p.Length} bytes");
                    return;
                case "SO":
                    if (p.Length < 4) break;
                    beacons[ReadUInt32(p, 0)] = p.Skip(4).ToArray();
                    Ack(command, null, $"{name} beacon {ReadUInt32(p, 0)}, {p.Length - 4} bytes");
                    return;
                case "MI":
                    measurement = p;
                    Ack(command, null, $"{name} measurement information {p.Length} bytes");
                    return;
                case "SW":
                    radio = p;
                    Ack(command, null, $"{name} UWB radio configuration {p.Length} bytes");
                    return;
                case "SP":
                    if (p.Length != 2) break;
                    pingHeader = p;
                    rows.Clear();
                    Ack(command, null, $"{name} ping table {p[0]} rows of {p[1]}");
                    return;
                case "SQ":
                    if (p.Length < 4) break;
                    rows[ReadUInt32(p, 0)] = p.Skip(4).ToArray();
                    Ack(command, null, $"{name} ping table row {ReadUInt32(p, 0)}: {string.Join(",", p.Skip(4))}");
                    return;
                case "SE":
                    if (p.Length != 1) break;
                    mapping.Clear();
                    Ack(command, null, $"{name} beacon mapping start, {p[0]} beacons");
                    return;
                case "SF":
                    if (p.Length < 1 || p.Length != 1 + p[0] * 5) break;
                    for (int i = 0; i < p[0]; i++)
                        mapping.Add((p[1 + i * 5], ReadUInt32(p, 2 + i * 5)));
                    Ack(command, null, $"{name} beacon mapping {p[0]}: {string.Join(" ", mapping.Skip(mapping.Count - p[0]).Select(m => $"{m.FriendlyId}={m.Id}"))}");
                    return;
                case "SA":
                    if (p.Length != 6) break;
                    antennaDelay = p;
                    Ack(command, null, $"{name} reference antenna delay: channel {p[0]}, PRF {p[1]}, delay {BitConverter.ToSingle(p, 2)}");
                    return;
                case "MS":
                    serial = p;
                    Ack(command, null, $"{name} serial configuration {p.Length} bytes");
                    return;
                case "MC":
                    can = p;
                    Ack(command, null, $"{name} CAN configuration {p.Length} bytes");
                    return;
                case "SL":
                    Ack(command, null, $"{name} keep quiet");
                    return;
                case "SM":
                    beacons.Clear();
                    Ack(command, null, $"{name} start dynamic upload");
                    return;
                case "SK":
                    Ack(command, null, $"{name} end dynamic upload");
                    return;
                case "SX":
                    Ack(command, null, $"{name} exit LPC");
                    return;
                case "DM":
                    Ack(command, null, $"{name} reset");
                    return;
                case "SC":
                    if (p.Length != 2) break;
                    ushort host = (ushort)(p[0] | p[1] << 8);
                    // Same order as the host lays it out: site configuration, beacons, radio with
                    // register count and registers, ping table row count and width, each row.
                    byte[] all = site.Concat(beacons.Values.SelectMany(b => b)).Concat(radio).Concat(pingHeader).Concat(rows.Values.SelectMany(r => r)).ToArray();
                    ushort own = Crc(all);
                    if (own == host)
                    {
                        checksum = host;
                        Ack(command, null, $"{name} checksum ok {host:X4} over {all.Length} bytes");
                    }
                    else
                    {
                        Log($"{name} checksum mismatch: host {host:X4}, unit {own:X4} over {all.Length} bytes");
                        Nak(command);
                    }
                    return;
                default:
                    Log($"{name} unknown command, NAK");
                    Nak(command);
                    return;
            }
            Log($"{name} payload of {p.Length} bytes not understood, NAK");
            Nak(command);
        }

        private static void Ack(char command, byte[] payload, string line)
        {
            Log(line);
            WriteFrame('A', command, payload ?? new byte[0]);
        }

        private static void Nak(char command) => WriteFrame('N', command, new byte[0]);

        /// <summary>Reply frame: 'A' or 'N', ' ', command, ' ', uint32 LE payload length + 2, payload, CRC16 LE.</summary>
        private static void WriteFrame(char kind, char command, byte[] payload)
        {
            Write(new[] { (byte)kind, (byte)' ', (byte)command, (byte)' ' }.Concat(UInt32((uint)payload.Length + 2)).Concat(payload).Concat(UInt16(Crc(payload))).ToArray());
        }

        private static void WriteHighFirst(byte[] data)
        {
            ushort crc = Crc(data);
            Write(data.Concat(new[] { (byte)(crc >> 8), (byte)crc }).ToArray());
        }

        private static void Write(byte[] data)
        {
            port.Write(data, 0, data.Length);
            port.Flush();
        }

        private static ushort Crc(byte[] data) => (ushort)Checksum.Calculate(data, (uint)data.Length, 0x1021);

        private static uint ReadUInt32(IList<byte> data, int index) => (uint)(data[index] | data[index + 1] << 8 | data[index + 2] << 16 | data[index + 3] << 24);

        private static byte[] UInt32(uint value) => new[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) };

        private static byte[] UInt16(int value) => new[] { (byte)value, (byte)(value >> 8) };

        private static byte[] BigEndian(int value) => new[] { (byte)(value >> 8), (byte)value };

        private static void Log(string line)
        {
            Console.WriteLine(line);
            Console.Out.Flush();
        }
    }
}
