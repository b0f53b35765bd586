/*
 * Sends framed commands over a serial link to a positioning unit and decodes the replies into
 * identifiers, version numbers and configuration blocks. Most operations go through SendCommand,
 * which has SiteSetup build the frame for a command type and command and then passes it to
 * ComPort.TxData, which returns a TxDataResult and the raw reply bytes. Reply payload fields are
 * read from offset 8 onward, and the last two bytes are left out. A few probes (rover detection,
 * LPC entry, quiet) instead build fixed frames, add a CRC-16 CCITT here, and then scan the reply
 * for an expected byte pattern. Uploads made of several parts send a header command first and then
 * each chunk, stopping after two failures in a row. Every call shares one ComPort, and the
 * baud-rate sweep in GetFirmwareVersion closes and reopens it.
 */
using Racelogic.Core;
using Racelogic.Core.Win;
using Racelogic.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using static IndoorPositioningSystem.SiteSetup;
using IndoorPositioningSystem.Helper;

namespace IndoorPositioningSystem
{
    /// <summary>
    /// Communication class to interface with the products under test.
    /// </summary>
    public class Comms : BasePropertyChanged, IDisposable
    {
        #region Fields
        /// <summary>
        /// Filled once from the serial port names present when the object is built.
        /// RefreshPortsList replaces it, and CanOpenPort only accepts names found in it.
        /// </summary>
        private ObservableCollection<string> portsList = new ObservableCollection<string>(SerialPort.GetPortNames());
        /// <summary>
        /// Builds the command frames used by both SendCommand overloads. Each Comms instance gets
        /// its own SiteSetup unless it is replaced.
        /// </summary>
        internal SiteSetup SiteSetup { get; set; } = new SiteSetup();
        #endregion

        #region Constructors
        /// <summary>
        /// The optional parser is handed to ComPort, which controls when it is called with the
        /// bytes it queues while ParseLiveData is set.
        /// </summary>
        public Comms(Action<Queue<byte>> liveDataParser = null)
        {
            Port = new ComPort(liveDataParser);
            // Each command's can-execute delegate reads the current port state, so CanClosePort
            // and CanOpenPort reflect it whenever they are asked.
            ClosePort = new RacelogicCommand(this.ExecuteClosePort, this.CanClosePort);
            OpenPort = new RacelogicCommand(this.ExecuteOpenPort, this.CanOpenPort);
        }
        #endregion

        #region Properties
        public ICommand ClosePort { get; private set; }
        public ICommand OpenPort { get; private set; }
        /// <summary>
        /// Passes straight through to the ComPort, so no state is held here.
        /// </summary>
        public bool ParseLiveData { get => Port.ParseLiveData; set => Port.ParseLiveData = value; }
        public bool PortIsOpen { get => Port.IsOpen; }
        public ObservableCollection<string> PortsList { get => portsList; set { portsList = value; RaisePropertyChanged("PortsList"); } }
        internal ComPort Port { get; set; }
        private bool BaudRateDetected { get; set; }
        /// <summary>
        /// Returns an empty string while the port is closed, so ConnectedTo is only read on an open
        /// port.
        /// </summary>
        public string Name { get => Port.IsOpen ? Port.Port.ConnectedTo.ToString() : ""; }
        #endregion

        #region Methods
        /// <summary>
        /// Adds to and returns the same list instead of a copy. The CRC-16 CCITT over all current
        /// bytes is added high byte first, so {7, 5, 64} becomes a 5-byte frame.
        /// </summary>
        private List<byte> GetChecksumedData(List<byte> data)
        {
            uint result = Checksum.Calculate(data, (uint)data.Count, PolynomialUnitType.PolynomialUnitCrc16Ccitt);
            data.Add((byte)(result >> 8));
            data.Add((byte)(result));
            return data;
        }
        /// <summary>
        /// Looks for the expected bytes as one unbroken run anywhere in the reply, so leading noise
        /// or echoed bytes do not stop a match. It returns false for a reply shorter than the
        /// expected frame.
        /// </summary>
        private bool IsResponseOk(List<byte> response, byte[] expectedResponse)
        {
            bool isOk = false;
            if (response.Count >= expectedResponse.Length)
            {
                // Each start offset i is tried in turn. Every expected frame passed in this class
                // is 4 payload bytes plus a 2-byte CRC, so it is 6 bytes long.
                for (int i = 0; i <= response.Count - 6; i++)
                {
                    isOk = true;                                // Assume responseOk.
                    for (int j = 0; j < expectedResponse.Length; j++)
                    {
                        if (response[i + j] != expectedResponse[j])
                        {   // If byte doesn't match, response not Ok.
                            isOk = false; // Assumption wrong.
                            break;      // End iteration for j
                        }
                    }
                    if (isOk)
                    {
                        break; // End iteration for i
                    }
                }
            }
            return isOk;
        }
        /// <summary>
        /// Change the microcontroller to permanent LPC mode. This means it will operate in Long Period Comms mode in
        /// any configuration (firmware weirdness).
        /// </summary>
        /// <param name="keepQuiet">True if the product subsequently needs to be silenced.</param>
        /// <returns>True if the product State of Health (SoH) is OK.</returns>
        public bool EnterLpcMode(bool keepQuiet)
        {
            List<byte> response;
            // This frame is built directly rather than through SiteSetup, so it does not depend on
            // the site command tables. The trailing CRC is added here before sending.
            Port.TxData(GetChecksumedData(new List<byte>() { 7, 5, 64 }).ToArray(), out response, 2000, false);
            // The expected acknowledgement echoes the command byte followed by 1, with its own
            // CRC, and it is matched anywhere in the reply.
            bool isResponseOk = IsResponseOk(response, GetChecksumedData(new List<byte>() { 255, 5, 64, 1 }).ToArray());
            // KeepQuiet is only sent after a good acknowledgement. Its result is ignored, so the
            // return value depends only on the LPC reply.
            if (isResponseOk && keepQuiet)
            {
                KeepQuiet(5000);
            }
            return isResponseOk;
        }
        /// <summary>
        /// Sends the quiet frame and then blocks until at least delayMilliSeconds have passed since
        /// the call began, counting the transmit time. For a 3000 ms delay where the send takes 500
        /// ms, it sleeps for about 2500 ms.
        /// </summary>
        public bool SetQuiet(int delayMilliSeconds)
        {
            // The deadline is taken before sending, so time spent waiting in TxData counts toward
            // the delay.
            DateTime retryTime = DateTime.Now + TimeSpan.FromTicks(delayMilliSeconds * TimeSpan.TicksPerMillisecond);
            List<byte> response;
            Port.TxData(GetChecksumedData(new List<byte>() { 7, 5, 0x02 }).ToArray(), out response, 2000, false);
            DateTime now = DateTime.Now;
            // If the transmit already took longer than the delay, it does not sleep at all.
            if (now < retryTime)
            {
                Thread.Sleep(retryTime - now);
            }
            // The reply is checked only after the wait, so the delay happens even when the unit
            // did not acknowledge.
            return IsResponseOk(response, GetChecksumedData(new List<byte>() { 255, 5, 0x02, 1 }).ToArray());
        }
        /// <summary>
        /// Change production unit back to pulsing mode. Power cycle after this will leave it pulsing.
        /// </summary>
        public bool ExitLpcMode(int timeoutMilliSeconds = 5000)
        {
            // Unlike EnterLpcMode, this frame comes from the SiteSetup tables, and the call
            // returns PortClosed without sending anything if the port is closed.
            List<byte> response;
            return SendCommand(CommandType.Set, Command.ExitLpc, null, out response, timeoutMilliSeconds) == TxDataResult.Success;
        }
        /// <summary>
        /// Tries the rover probe first. Only if that fails does it fall back to the general
        /// firmware-data request with the default 5000 ms timeout. In the fallback case the
        /// Bluetooth version is read but thrown away.
        /// </summary>
        public bool IsConnectedToUnit(out bool isRover, out System.Version connectedUnitFirmwareVersion)
        {
            bool isConnected = false;
            connectedUnitFirmwareVersion = null;
            System.Version firmwareVersion;
            isRover = IsConnectedToRover(out firmwareVersion);
            if (isRover)
            {
                isConnected = true;
                connectedUnitFirmwareVersion = firmwareVersion;
            }
            else
            {
                TxDataResult result = GetFirmwareData(out firmwareVersion, out System.Version ignore);
                isConnected = result == TxDataResult.Success;
                if (isConnected)
                {
                    connectedUnitFirmwareVersion = firmwareVersion;
                }
            }
            return isConnected;
        }
        /// <summary>
        /// Detects a rover by sending a fixed 5-byte frame straight to the port (this skips the
        /// open-port check in SendCommand) and scanning the reply for a valid 12-byte answer.
        /// </summary>
        private bool IsConnectedToRover(out System.Version roverFirmwareVersion)
        {
            bool isRover = false;
            List<byte> response;
            Port.TxData(new byte[] { 7, 5, 0x17, 0x18, 0xb3 }, out response, 1000, false);
            int firmVersion = 0, deployVersion = 0, hardVersion = 0;
            byte[] roverData = new byte[10];
            // A rover reply is 12 bytes: a header of 255, 11, 0x17, 1, then three 16-bit fields,
            // then a 2-byte CRC. Shorter replies are not scanned.
            if (response.Count >= 12)
            {
                for (int i = 0; i <= response.Count - 12; i++)
                {
                    // A header match alone is not enough, because the CRC must also agree before
                    // the versions are used. If the CRC fails, the scan goes on from the next
                    // offset.
                    if (response[i] == 255 && response[i + 1] == 11 && response[i + 2] == 0x17 && response[i + 3] == 1)
                    {
                        response.CopyTo(i, roverData, 0, 10);
                        // The CRC covers the 10 bytes starting at the header and is compared high
                        // byte first.
                        uint result = Checksum.Calculate(roverData, 10u, PolynomialUnitType.PolynomialUnitCrc16Ccitt);
                        if (response[i + 10] == (byte)(result >> 8) && response[i + 11] == (byte)result)
                        {
                            isRover = true;
                            // Each field is little-endian: the high byte comes from the odd
                            // offset. Bytes 0x03, 0x01 at i+4 and i+5 give a firmware value of
                            // 0x0103, which is 259.
                            firmVersion = response[i + 5];
                            firmVersion <<= 8;
                            firmVersion |= response[i + 4];
                            deployVersion = response[i + 7];
                            deployVersion <<= 8;
                            deployVersion |= response[i + 6];
                            hardVersion = response[i + 9];
                            hardVersion <<= 8;
                            hardVersion |= response[i + 8];
                        }
                    }
                    if (isRover)
                    {
                        break;
                    }
                }
            }
            // When no rover is found, the version is the empty Version, which is 0.0.
            roverFirmwareVersion = isRover ? new System.Version(firmVersion, deployVersion, hardVersion) : new System.Version();
            return isRover;
        }
        /// <summary>
        /// Looks for a baud rate at which the unit answers. The port's current rate is tried first,
        /// and then each listed rate in order. The caller's list is changed in place and is empty
        /// when the call returns. The out values come from the last attempt that reached an open
        /// port.
        /// </summary>
        public bool GetFirmwareVersion(bool keepQuiet, out bool isRover, out System.Version firmwareVersion,
            out System.Version bluetoothFirmwareVersion, out string errorMsg, List<int> AvailableBaudRates = null)
        {
            bool isConnected = false;
            isRover = false;
            firmwareVersion = new System.Version();
            bluetoothFirmwareVersion = new System.Version();
            errorMsg = "";
            // This is saved so the original rate can be restored if no rate works.
            ZylSoft.Serial.SerialBaudRate initialBaudRate = Port.Port.BaudRate;
            if (AvailableBaudRates == null)
            {
                AvailableBaudRates = new List<int>() { 115200, 230400, 57600, 38400, 19200 };
            }
            // Removing the rate and then inserting it at the front means the current rate is tried
            // first and only once. For example, 57600 gives the order 57600, 115200, 230400,
            // 38400, 19200.
            if (AvailableBaudRates.Contains((int)initialBaudRate))
            {
                AvailableBaudRates.Remove((int)initialBaudRate);
            }
            AvailableBaudRates.Insert(0, (int)initialBaudRate);

            // AvailableBaudRates[0] is always the rate being tried. Clearing the list on success
            // is what ends the loop.
            while (AvailableBaudRates.Count > 0)
            {
                Port.ClosePort();
                // Rates with no matching SerialBaudRate value are skipped, but the port has
                // already been closed by this point.
                if (Enum.IsDefined(typeof(ZylSoft.Serial.SerialBaudRate), AvailableBaudRates[0]))
                {
                    Port.Port.BaudRate = (ZylSoft.Serial.SerialBaudRate)AvailableBaudRates[0];
                    Port.OpenPort(null);
                    if (PortIsOpen)
                    {
                        // The private overload does the actual probing at the rate that was just
                        // set. On success the port stays open at that rate.
                        isConnected = GetFirmwareVersion(keepQuiet, out isRover, out firmwareVersion, out bluetoothFirmwareVersion, out errorMsg);
                        if (isConnected)
                        {
                            AvailableBaudRates.Clear();
                        }
                    }
                }
                // After a success the list is already empty, so nothing is removed.
                if (AvailableBaudRates.Count > 0)
                {
                    AvailableBaudRates.RemoveAt(0);
                }
            }
            // When no rate works, the port is reopened at its original rate, so the caller finds
            // it where it was.
            if (!isConnected)
            {
                Port.ClosePort();
                Port.Port.BaudRate = initialBaudRate;
                Port.OpenPort(null);
            }
            return isConnected;
        }
        /// <summary>
        /// A rover must be switched into LPC mode before it answers the firmware-data request.
        /// Other units are asked directly. For a rover, the reported version is the one from the
        /// rover probe, not the main firmware field.
        /// </summary>
        private bool GetFirmwareVersion(bool keepQuiet, out bool isRover, out System.Version firmwareVersion, out System.Version bluetoothFirmwareVersion, out string errorMsg)
        {
            errorMsg = "";
            bool isConnected = false;
            System.Version roverFirmwareVersion;
            isRover = IsConnectedToRover(out roverFirmwareVersion);
            // The LPC switch only runs for a rover, because of short-circuit evaluation. The else
            // branch is only reached when a rover fails to enter LPC mode.
            if (!isRover || (isRover && EnterLpcMode(keepQuiet)))
            {
                System.Version mainFirmwareVersion;
                // This uses a longer 10000 ms timeout than the 5000 ms default. On failure,
                // GetFirmwareData sets the Bluetooth version to empty.
                isConnected = GetFirmwareData(out mainFirmwareVersion, out bluetoothFirmwareVersion, 10000) == TxDataResult.Success;
                firmwareVersion = isConnected ? (isRover ? new System.Version(roverFirmwareVersion.Major, roverFirmwareVersion.Minor, roverFirmwareVersion.Build) :
                    new System.Version(mainFirmwareVersion.Major, mainFirmwareVersion.Minor, mainFirmwareVersion.Build)) : new System.Version();
            }
            else
            {
                if (isRover)
                {
                    errorMsg = "Failed to enter LPC mode";
                }
                firmwareVersion = new System.Version();
                bluetoothFirmwareVersion = new System.Version();
            }
            return isConnected;
        }
        /// <summary>
        /// The identifier is the 4 payload bytes at offset 8, read little-endian by
        /// ExtractIdentifier. It is 0 when the request fails.
        /// </summary>
        public TxDataResult GetBeaconUniqueIdentifier(out uint identifier, int timeoutMilliSeconds = 5000)
        {
            List<byte> response;
            TxDataResult result = SendCommand(CommandType.Get, Command.BeaconUniqueId, new byte[0], out response, timeoutMilliSeconds);
            identifier = result == TxDataResult.Success ? this.ExtractIdentifier(response.Skip(8).Take(0x04).ToArray()) : 0;
            return result;
        }
        public TxDataResult GetSiteIdentifier(out ushort identifier, int timeoutMilliSeconds = 5000)
        {
            List<byte> response;
            TxDataResult result = SendCommand(CommandType.Get, Command.SiteId, new byte[0], out response, timeoutMilliSeconds);
            // Only 2 payload bytes are read, so the uint from ExtractIdentifier always fits in a
            // ushort.
            identifier = result == TxDataResult.Success ? (ushort)this.ExtractIdentifier(response.Skip(8).Take(0x02).ToArray()) : (ushort)0;
            return result;
        }
        public TxDataResult GetBeaconIdentifier(out byte identifier, int timeoutMilliSeconds = 5000)
        {
            List<byte> response;
            TxDataResult result = SendCommand(CommandType.Get, Command.BeaconId, new byte[0], out response, timeoutMilliSeconds);
            // Indexing the reply happens only on Success, and on any other result the reply may be
            // null.
            identifier = result == TxDataResult.Success ? response[8] : (byte)0;
            return result;
        }
        public TxDataResult GetFirmwareData(out System.Version firmwareVersion, out System.Version bluetoothFirmwareVersion, int timeoutMilliSeconds = 5000)
        {
            List<byte> response;
            TxDataResult result = SendCommand(CommandType.Get, Command.GetFirmwareData, new byte[0], out response, timeoutMilliSeconds);
            if (result == TxDataResult.Success)
            {
                // Unlike the identifiers, these fields are big-endian 16-bit values starting at
                // offset 8: main version at 8 to 13 and Bluetooth version at 14 to 19. For
                // example, 00 02 gives Major 2.
                int Major = (response[8] << 8);
                Major |= response[9];
                int Minor = (response[10] << 8);
                Minor |= response[11];
                int Build = (response[12] << 8);
                Build |= response[13];
                firmwareVersion = new System.Version(Major, Minor, Build);
                Major = (response[14] << 8);
                Major |= response[15];
                Minor = (response[16] << 8);
                Minor |= response[17];
                Build = (response[18] << 8);
                Build |= response[19];
                bluetoothFirmwareVersion = new System.Version(Major, Minor, Build);
                return result;
            }
            else
            {
                firmwareVersion = new System.Version();
                bluetoothFirmwareVersion = new System.Version();
                return result;
            }
        }
        /// <summary>
        /// Date is read from bytes 8 to 11 and time from bytes 12 to 15, each little-endian. Both
        /// are 0 on failure.
        /// </summary>
        public TxDataResult GetGenerationDate(out uint date, out uint time, int timeoutMilliSeconds = 5000)
        {
            List<byte> response;
            TxDataResult result = SendCommand(CommandType.Get, Command.GenerationData, new byte[0], out response, timeoutMilliSeconds);
            date = result == TxDataResult.Success ? this.ExtractIdentifier(response.Skip(8).Take(0x04).ToArray()) : 0;
            time = result == TxDataResult.Success ? this.ExtractIdentifier(response.Skip(12).Take(0x04).ToArray()) : 0;
            return result;
        }
        /// <summary>
        /// A missing reply or a rejection is taken to mean an older unit, so callers see Success
        /// with version 0 in that case.
        /// </summary>
        public TxDataResult GetProtocolVersion(out int protocolVersion, int timeoutMilliSeconds = 5000)
        {
            List<byte> response;
            TxDataResult result = SendCommand(CommandType.Get, Command.ProtocolVersion, new byte[0], out response, timeoutMilliSeconds);
            switch (result)
            {
                case TxDataResult.Success:
                    protocolVersion = (int)this.ExtractIdentifier(response.Skip(8).Take(0x04).ToArray());
                    break;
                case TxDataResult.Nak:
                case TxDataResult.Timeout:      // Device is V6 version, does not recognise command.
                    protocolVersion = 0;
                    result = TxDataResult.Success;          // Change result for exception trapping.
                    break;
                // Other results, such as a closed port, keep their failure value and give -1, so
                // they can be told apart from the version-0 case.
                default:
                    protocolVersion = -1;
                    break;
            }
            return result;
        }
        public void ClosePortAndCleanup()
        {
            Port.ClosePortAndCleanup();
        }
        /// <summary>
        /// This matches the CancelEventHandler signature so it can be attached to a window's
        /// Closing event. It ignores both arguments.
        /// </summary>
        public void OnApplicationClose(object sender, CancelEventArgs e)
        {
            Port.ClosePortAndCleanup();
        }
        /// <summary>
        /// Assigns through the property setter so that PortsList change notifications are raised.
        /// </summary>
        public void RefreshPortsList()
        {
            PortsList = new ObservableCollection<string>(SerialPort.GetPortNames());
        }
        public void ResetMicrocontroller()
        {
            // The frame comes from SiteSetup's character-pair lookup and is sent with the 2500 ms
            // default timeout of the raw overload. The result and reply are ignored.
            SendCommand(SiteSetup.GetCommand('D', 'M', null), out List<byte> response, 2500);
        }
        /// <summary>
        /// Sends the total count first, then the mappings in chunks of at most
        /// maximumBeaconInformationPerCommand. With 120 mappings and the default of 50, the chunks
        /// are 50, 50 and 20. Each chunk is its count byte followed by, for each beacon, the byte
        /// from Item1 and the uint from Item2.
        /// </summary>
        public TxDataResult SetBeaconMapping(List<ValueTuple<byte, uint>> beaconMappings, out string errorMessage, byte maximumBeaconInformationPerCommand = 50, int timeoutMilliSeconds = 5000)
        {
            errorMessage = "";
            // The count is sent as a single byte, so the list is expected to hold at most 255
            // mappings.
            byte numberOfBeacons = (byte)beaconMappings.Count;
            TxDataResult result = SendCommand(CommandType.Set, Command.BeaconMappingStart, new byte[] { numberOfBeacons }, out List<byte> response, timeoutMilliSeconds);
            if (result == TxDataResult.Success)
            {
                int beaconCount = 0;
                // The retry budget goes back to 2 after each chunk succeeds, so only two failures
                // in a row on the same chunk stop the upload.
                int numberOfRetries = 2;
                while (beaconCount < numberOfBeacons && numberOfRetries > 0)
                {
                    // The last chunk holds only what is left, for example 120 - 100 = 20.
                    byte beaconsInCommand = (byte)Math.Min(numberOfBeacons - beaconCount, maximumBeaconInformationPerCommand);
                    byte[] data = new byte[0].Append(beaconsInCommand);
                    for (int beaconInCommand = 0; beaconInCommand < beaconsInCommand; beaconInCommand++)
                    {
                        data = data.Append(beaconMappings[beaconCount + beaconInCommand].Item1).Append(beaconMappings[beaconCount + beaconInCommand].Item2);
                    }
                    result = SendCommand(CommandType.Set, Command.BeaconMapping, data, out response, timeoutMilliSeconds);
                    if (result == TxDataResult.Success)
                    {
                        beaconCount += beaconsInCommand;
                        numberOfRetries = 2;
                    }
                    else
                    {
                        numberOfRetries--;
                    }
                }
                // beaconCount in the message is how many mappings were acknowledged before the
                // upload stopped.
                if (result != TxDataResult.Success)
                {
                    errorMessage = $"Error setting beacon mapping: {beaconCount}.{Environment.NewLine}{result}";
                }
            }
            else
            {
                errorMessage = $"Error setting beacon mapping start.{Environment.NewLine}{result}";
            }
            return result;
        }
        /// <summary>
        /// This is written with the Measurment type paired with Command.Checksum from the SiteSetup
        /// tables. GetCanConfiguration reads it back using the Other type with the same command.
        /// </summary>
        public TxDataResult SetCanConfiguration(byte[] canData, int timeoutMilliSeconds = 5000)
        {
            List<byte> response;
            return SendCommand(CommandType.Measurment, Command.Checksum, canData, out response, timeoutMilliSeconds);
        }
        public TxDataResult GetCanConfiguration(out byte[] canSettings, int timeoutMilliSeconds = 5000)
        {
            List<byte> response;
            TxDataResult result = SendCommand(CommandType.Other, Command.Checksum, null, out response, timeoutMilliSeconds);
            // Takes the payload between the 8-byte header and the final 2 bytes. A 20-byte reply
            // gives bytes 8 to 17.
            canSettings = result == TxDataResult.Success ? (response.Skip(8).Take(response.Count - 10)).ToArray() : null;
            return result;
        }
        /// <summary>
        /// The header command carries the row count and the row width. Each row is then sent as its
        /// index, encoded as a UInt32, followed by up to numberOfBeaconsInRow bytes from that row.
        /// A shorter row sends only the bytes it has.
        /// </summary>
        public TxDataResult SetPingTable(byte numberOfBeaconsInRow, List<List<byte>> pingTable, out string errorMessage, int timeoutMilliSeconds = 5000)
        {
            errorMessage = "";
            TxDataResult result = SendCommand(CommandType.Set, Command.PingTable, new byte[] { (byte)pingTable.Count, numberOfBeaconsInRow }, out List<byte> response, timeoutMilliSeconds);
            if (result == TxDataResult.Success)
            {
                int numberOfRetries = 2;
                byte beaconRow = 0;
                // The retry rules match SetBeaconMapping: two failures in a row on the same row
                // stop the loop, and beaconRow names the row that failed.
                while (beaconRow < pingTable.Count && numberOfRetries > 0)
                {
                    result = SendCommand(CommandType.Set, Command.BeaconRow, new byte[0].Append((UInt32)beaconRow).Append(pingTable[beaconRow].Take(numberOfBeaconsInRow).ToArray()), out response, timeoutMilliSeconds);
                    if (result == TxDataResult.Success)
                    {
                        beaconRow++;
                        numberOfRetries = 2;
                    }
                    else
                    {
                        numberOfRetries--;
                    }
                }
                if (result != TxDataResult.Success)
                {
                    errorMessage = $"Error setting beacon row: {beaconRow}.{Environment.NewLine}{result}";
                }
            }
            else
            {
                errorMessage = $"Error setting ping table.{Environment.NewLine}{result}";
            }
            return result;
        }
        /// <summary>
        /// Both selectors must be 0 or 1, and anything higher throws before any data is sent. The
        /// payload is the two selector bytes followed by the float, in the form the Append
        /// extension writes it.
        /// </summary>
        public TxDataResult SetReferenceAntennaDelay(byte channelFrequency, byte pulseRepetitionFrequency, float antennaDelay, int timeoutMilliSeconds = 5000)
        {
            if (channelFrequency > 1)
            {
                throw new ArgumentOutOfRangeException(nameof(channelFrequency), "Channel frequency must be 0 (4 GHz) or 1 (6.5 GHz)");
            }
            if (pulseRepetitionFrequency > 1)
            {
                throw new ArgumentOutOfRangeException(nameof(pulseRepetitionFrequency), "Pulse repetition frequency must be 0 (4 GHz) or 1 (6.5 GHz)");
            }
            List<byte> response;
            TxDataResult result = SendCommand(CommandType.Set, Command.ReferenceAntennaDelay, new byte[0].Append(channelFrequency).
                Append(pulseRepetitionFrequency).Append(antennaDelay), out response, timeoutMilliSeconds);
            return result;
        }
        /// <summary>
        /// This is the Measurment and SiteConfiguration pair. It is read back by
        /// GetSerialConfiguration with Other, and the payload is taken as in GetCanConfiguration.
        /// </summary>
        public TxDataResult SetSerialConfiguration(byte[] serialData, int timeoutMilliSeconds = 5000)
        {
            List<byte> response;
            return SendCommand(CommandType.Measurment, Command.SiteConfiguration, serialData, out response, timeoutMilliSeconds);
        }
        public TxDataResult GetSerialConfiguration(out byte[] serialSettings, int timeoutMilliSeconds = 5000)
        {
            List<byte> response;
            TxDataResult result = SendCommand(CommandType.Other, Command.SiteConfiguration, null, out response, timeoutMilliSeconds);
            serialSettings = result == TxDataResult.Success ? (response.Skip(8).Take(response.Count - 10)).ToArray() : null;
            return result;
        }
        /// <summary>
        /// The beacons are only sent after the site data is accepted. errorMessage is passed by
        /// reference so that SendBeacons can fill it.
        /// </summary>
        public TxDataResult SetSiteConfiguration(byte[] siteData, byte numberOfBeacons, byte[] beacons, out string errorMessage, int timeoutMilliSeconds = 5000)
        {
            errorMessage = "";
            TxDataResult result = SendCommand(CommandType.Set, Command.SiteConfiguration, siteData, out List<byte> response, timeoutMilliSeconds);
            if (result == TxDataResult.Success)
            {
                result = SendBeacons(numberOfBeacons, beacons, ref errorMessage);
            }
            else
            {
                errorMessage = $"Error setting site configuration.{Environment.NewLine}{result}";
            }
            return result;
        }
        /// <summary>
        /// Splits beacons into numberOfBeacons equal slices and sends each one with its index,
        /// encoded as a UInt32. The retry rules are the same as in SetBeaconMapping.
        /// </summary>
        public TxDataResult SendBeacons(byte numberOfBeacons, byte[] beacons, ref string errorMessage, int timeoutMilliSeconds = 5000)     // V6 compatibility
        {
            // When numberOfBeacons is 0, the loop never runs, so the method returns Nak and sets
            // an error message for beacon 0.
            TxDataResult result = TxDataResult.Nak;
            // Slice length uses integer division, so any remainder is never sent. For example, 62
            // bytes over 4 beacons gives slices of 15 bytes, and the last 2 bytes are left out.
            int beaconLength = numberOfBeacons == 0 ? 0 : beacons.Length / numberOfBeacons;
            byte beaconCount = 0;
            int numberOfRetries = 2;
            while (beaconCount < numberOfBeacons && numberOfRetries > 0)
            {
                result = SendCommand(CommandType.Set, Command.NextBeacon, new byte[0].Append((UInt32)beaconCount).
                    Append(beacons.Skip(beaconCount * beaconLength).Take(beaconLength).ToArray()), out List<byte> response, timeoutMilliSeconds);
                if (result == TxDataResult.Success)
                {
                    beaconCount++;
                    numberOfRetries = 2;
                }
                else
                {
                    numberOfRetries--;
                }
            }
            if (result != TxDataResult.Success)
            {
                errorMessage = $"Error setting next beacon: {beaconCount}.{Environment.NewLine}{result}";
            }
            return result;
        }
        public TxDataResult GetSiteConfigurationChecksum(out UInt16 checksum, int timeoutMilliSeconds = 5000)
        {
            List<byte> response;
            TxDataResult result = SendCommand(CommandType.Get, Command.Checksum, new byte[0], out response, timeoutMilliSeconds);
            // The checksum is the two bytes at offset 8, low byte first, as it is sent.
            checksum = (UInt16)(result == TxDataResult.Success ? response[8] | (response[9] << 8) : 0);
            return result;
        }
        /// <summary>
        /// Sends the value low byte first, the same order that GetSiteConfigurationChecksum reads
        /// it back in.
        /// </summary>
        public TxDataResult SetSiteConfigurationChecksum(UInt16 checksum, int timeoutMilliSeconds = 5000)
        {
            return SendCommand(CommandType.Set, Command.Checksum, new byte[0].Append((byte)checksum).Append((byte)(checksum >> 8)), out List<byte> response, timeoutMilliSeconds);
        }
        /// <summary>
        /// The payload is radioSettings, then the register count, then registerSettings. When the
        /// count is 0, registerSettings is not sent, even if it is supplied.
        /// </summary>
        public TxDataResult SetUwbRadioConfiguration(byte[] radioSettings, byte numberOfRegisters, byte[] registerSettings, int timeoutMilliSeconds = 5000)
        {
            List<byte> response;
            return SendCommand(CommandType.Set, Command.UwBRadioConfiguration, radioSettings.Append(numberOfRegisters).Append(numberOfRegisters == 0 ? new byte[0] : registerSettings), out response, timeoutMilliSeconds);
        }
        public TxDataResult GetUwbRadioConfiguration(out byte[] radioSettings, int timeoutMilliSeconds = 5000)
        {
            List<byte> response;
            TxDataResult result = SendCommand(CommandType.Get, Command.UwBRadioConfiguration, null, out response, timeoutMilliSeconds);
            radioSettings = result == TxDataResult.Success ? (response.Skip(8).Take(response.Count - 10)).ToArray() : null;
            return result;
        }
        /// <summary>
        /// This is the Measurment and SiteId pair. GetVprsConfiguration reads it back with Other
        /// and SiteId.
        /// </summary>
        public TxDataResult SetMeasurementInformation(byte[] settings, int timeoutMilliSeconds = 5000)
        {
            List<byte> response;
            return SendCommand(CommandType.Measurment, Command.SiteId, settings, out response, timeoutMilliSeconds);
        }
        public TxDataResult GetVprsConfiguration(out byte[] settings, int timeoutMilliSeconds = 5000)
        {
            List<byte> response;
            TxDataResult result = SendCommand(CommandType.Other, Command.SiteId, null, out response, timeoutMilliSeconds);
            settings = result == TxDataResult.Success ? (response.Skip(8).Take(response.Count - 10)).ToArray() : null;
            return result;
        }
        /// <summary>
        /// This is also sent by EnterLpcMode after a successful switch when silencing is requested,
        /// using a 5000 ms timeout.
        /// </summary>
        public TxDataResult KeepQuiet(int timeoutMilliSeconds = 5000)
        {
            return SendCommand(CommandType.Set, Command.KeepQuiet, null, out List<byte> response, timeoutMilliSeconds);
        }
        public TxDataResult EndDynamicUpload(int timeoutMilliSeconds = 5000)
        {
            return SendCommand(CommandType.Set, Command.EndDynamicUpload, null, out List<byte> response, timeoutMilliSeconds);
        }
        public TxDataResult StartDynamicUpload(int timeoutMilliSeconds = 5000)
        {
            return SendCommand(CommandType.Set, Command.StartDynamicUpload, null, out List<byte> response, timeoutMilliSeconds);
        }
        #endregion

        #region Auxillary Methods
        internal bool CanClosePort(object param)
        {
            return Port.IsOpen;
        }
        internal bool CanOpenPort(object param)
        {
            // Accepts only a string that is currently in PortsList, so a port that has disappeared
            // cannot be opened until the list is refreshed.
            return (param is string) && PortsList.Contains((string)param);
        }
        /// <summary>
        /// Reads the bytes as a little-endian unsigned value. {0x78, 0x56, 0x34, 0x12} gives
        /// 0x12345678, and an empty array gives 0.
        /// </summary>
        internal uint ExtractIdentifier(byte[] data)
        {
            uint result = 0;
            // The loop runs from the last byte to the first, so the first byte ends up lowest. If
            // more than 4 bytes are given, the bytes processed first, which are the
            // highest-indexed ones, are shifted out of the uint.
            for (int i = data.Length - 1; i >= 0; i--)
            {
                result <<= 8;
                result |= data[i];
            }
            return result;
        }
        private void ExecuteClosePort(object param)
        {
            Port.ClosePort();
            // The PortIsOpen notification is raised only after a 100 ms pause that follows the
            // close.
            Thread.Sleep(100);
            RaisePropertyChanged("PortIsOpen");
        }

        private void ExecuteOpenPort(object param)
        {
            Port.OpenPort((string)param);
            RaisePropertyChanged("PortIsOpen");
        }
        private TxDataResult SendCommand(CommandType commandType, Command command, byte[] data, out List<byte> response, int timeoutMilliSeconds = 5000)
        {
            // SiteSetup builds the complete frame from the command type, command and data.
            return SendCommand(SiteSetup.GetCommandOrNull(commandType, command, data), out response, timeoutMilliSeconds);
        }
        /// <summary>
        /// When the port is closed, nothing is sent, the reply stays null and PortClosed is
        /// returned. Callers here only read the reply on Success.
        /// </summary>
        private TxDataResult SendCommand(byte[] data, out List<byte> response, int timeoutMilliSeconds = 2500)
        {
            response = null;
            return Port.IsOpen ? Port.TxData(data, out response, timeoutMilliSeconds, false) : TxDataResult.PortClosed;
        }
        #endregion

        #region IDisposable Implementation
        /// <summary>
        /// This does the same cleanup as ClosePortAndCleanup and OnApplicationClose.
        /// </summary>
        public void Dispose()
        {
            Port.ClosePortAndCleanup();
        }
        #endregion
    }
}
