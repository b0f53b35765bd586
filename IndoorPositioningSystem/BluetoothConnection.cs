/*
 * Discovers Bluetooth devices, pairs them, and turns a paired device's serial port service into a
 * Windows COM port, keeping a list of the devices it has paired. Scanning runs discovery on a
 * background task guarded by IsScanning, and can be started by awaiting a method or through the
 * Scan command. Getting a COM port needs an already authenticated device. It snapshots the COM
 * ports through WMI before and after enabling the serial port service and takes the single port
 * that appeared. Removal disables the service and unpairs one device or every tracked device, and
 * the finalizer removes them all.
 */
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using Racelogic.Core.Win;
using Racelogic.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using static IndoorPositioningSystem.BluetoothResources;
using static IndoorPositioningSystem.Helper.Bluetooth;

namespace IndoorPositioningSystem
{
    /// <summary>
    /// Provides Bluetooth connection.
    /// </summary>
    public class BluetoothConnection : BasePropertyChanged
    {
        #region Variables and Inits

        /// <summary>
        /// Backing field for IsScanning; set it through the property so the change notification is
        /// raised.
        /// </summary>
        private bool isScanning;
        /// <summary>
        /// Devices added by PairDevice; the Contains check there keeps entries unique, and
        /// RemoveConnectedDevice drains them.
        /// </summary>
        private List<BluetoothDeviceInfo> _ConnectedDevices = new List<BluetoothDeviceInfo>();

        #endregion Variables and Inits

        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        public BluetoothConnection()
        {
            // CanScan makes the command unavailable while a scan is running.
            Scan = new RacelogicCommand(ExecuteScan, CanScan);
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~BluetoothConnection()
        {
            // A null device tells RemoveConnectedDevice to disable the serial service on and
            // unpair every tracked device; a null callback means no status messages.
            RemoveConnectedDevice(null, null);
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Is scanning in progress
        /// </summary>
        public bool IsScanning
        {
            get
            {
                return isScanning;
            }
            protected set
            {
                // Notification is raised only on a real change, so repeated sets with the same
                // value stay silent.
                if (value != isScanning)
                {
                    isScanning = value;
                    RaisePropertyChanged("IsScanning");
                }
            }
        }

        /// <summary>
        /// Gets the scan command.
        /// </summary>
        public ICommand Scan { get; private set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Fails at once, with a message naming the device, if the device is not authenticated. On
        /// success the second element carries the port name, such as "COM7", instead of an error.
        /// The pin is not used here.
        /// </summary>
        public (bool success, string error) GetBluetoothDeviceAsComPort(BluetoothDeviceInfo deviceInfo, string pin, Action<string> onStatusUpdate)
        {
            bool success = false;
            string error = string.Empty;

            if (deviceInfo.Authenticated)
            {
                string port = string.Empty;
                (port, error) = EnableSerialPortService(deviceInfo, onStatusUpdate);
                if (!string.IsNullOrWhiteSpace(port))
                {
                    success = true;
                    // The error slot is reused to hand the port name back to the caller.
                    error = port;
                }
            }
            else
                error = $"{RemoveTrailingLineFeed(deviceInfo.DeviceName)} : {UnableToStartSerialPortService} {DeviceIsNotPaired}";

            return (success, error);
        }

        public async Task<bool> PairDeviceAsync(BluetoothDeviceInfo deviceInfo, string pin, Action<string> onStatusUpdate)
        {
            // Moves the blocking pairing call onto the thread pool.
            return await Task.Run<bool>(() => PairDevice(deviceInfo, pin, onStatusUpdate));
        }

        /// <summary>
        /// If the first pair request leaves the device unauthenticated, it is unpaired and
        /// untracked, and then one more request is made. The result needs both a successful request
        /// and an authenticated device.
        /// </summary>
        public bool PairDevice(BluetoothDeviceInfo deviceInfo, string pin, Action<string> onStatusUpdate)
        {
            if (onStatusUpdate != null)
                onStatusUpdate($"{RemoveTrailingLineFeed(deviceInfo.DeviceName)} : {Pairing}");

            bool success = BluetoothSecurity.PairRequest(deviceInfo.DeviceAddress, pin);
            // Refresh updates Authenticated so that it shows the outcome of the request just made.
            deviceInfo.Refresh();
            if (!deviceInfo.Authenticated)
            {
                RemoveDevice(deviceInfo, null);
                success = BluetoothSecurity.PairRequest(deviceInfo.DeviceAddress, pin);
                deviceInfo.Refresh();
            }

            // Tracking depends only on the request result, so a device can be listed even when the
            // method returns false.
            if (success && !_ConnectedDevices.Contains(deviceInfo))
                _ConnectedDevices.Add(deviceInfo);

            return success & deviceInfo.Authenticated;
        }

        public void RemoveDevice(BluetoothDeviceInfo deviceInfo, Action<string> onStatusUpdate)
        {
            RemoveConnectedDevice(onStatusUpdate, deviceInfo);
        }

        /// <summary>
        /// Scans for bluetooth devices, awaiting the results.
        /// </summary>
        public async Task<(bool Result, String ErrorMessage, ReadOnlyCollection<BluetoothDeviceInfo> devices)> ScanForDevicesAsync()
        {
            // While a scan is already running this returns false, an empty error and an empty
            // collection.
            return await ScanForBluetoothDevicesAsync();
        }

        /// <summary>
        /// CanScan is a predicate method used for determining if scanning can currently take place.
        /// </summary>
        /// <param name="param">A param to determine if scanning can take place.</param>
        /// <returns>True if scanning can take place, false otherwise.</returns>
        protected bool CanScan(object param)
        {
            return !IsScanning;
        }
    
        private async Task<(string port, string error)> EnableSerialPortServiceAsync(BluetoothDeviceInfo deviceInfo, Action<string> onStatusUpdate)
        {
            return await Task.Run<(string port, string error)>(() => EnableSerialPortService(deviceInfo, onStatusUpdate));
        }

        private (string port, string error) EnableSerialPortService(BluetoothDeviceInfo deviceInfo, Action<string> onStatusUpdate)
        {
            string port = string.Empty;
            string error = string.Empty;

            try
            {
                // Snapshot taken before the service is enabled, so the later difference shows only
                // the new port.
                List<string> comPortList = GetComPorts();
                if (onStatusUpdate != null)
                    onStatusUpdate($"{RemoveTrailingLineFeed(deviceInfo.DeviceName)} : {StartingSerialPortService}");

                deviceInfo.SetServiceState(BluetoothService.SerialPort, true, true);

                // Detect port and assign
                var newComPortList = GetComPorts().Except(comPortList).ToList();
                // Before COM1, COM3 and after COM1, COM3, COM7 gives one new port, COM7. No new
                // port or more than one gives ComPortNotDetected.
                if (newComPortList.Count != 1 || !string.IsNullOrWhiteSpace(error))
                    error = ComPortNotDetected;
                else
                {
                    port = newComPortList[0];
                    error = string.Empty;
                }
            }
            catch (Exception ex)
            {
                // Catches any exception, including WMI query failures, and returns it as the error
                // with an empty port.
                error = "Error enabling serial port sevice. : " + ex.Message;
            }

            return (port, error);
        }

        /// <summary>
        /// Scans for bluetooth devices.
        /// </summary>
        /// <param name="param">A parameter passed through to the execute.</param>
        private async void ExecuteScan(object param)
        {
            // The scan result is discarded; this path only toggles IsScanning for bound views.
            await ScanForBluetoothDevicesAsync();
        }

        /// <summary>
        /// Removes one or all Bluetooth devices from the connected list, optionally a single device can be removed.
        /// </summary>
        /// <param name="deviceInfo">Device to remove (pass null for all devices)</param>
        protected void RemoveConnectedDevice(Action<string> onStatusUpdate, BluetoothDeviceInfo deviceInfo = null)
        {
            if (deviceInfo != null)
            {
                if (onStatusUpdate != null)
                    onStatusUpdate(RemovingDevice);

                // The serial service is disabled before the device is unpaired. Unpairing happens
                // whether or not the device is tracked.
                deviceInfo.SetServiceState(BluetoothService.SerialPort, false);
                BluetoothSecurity.RemoveDevice(deviceInfo.DeviceAddress);
                if (_ConnectedDevices.Contains(deviceInfo))
                    _ConnectedDevices.Remove(deviceInfo);
                return;
            }
            // Drains from the front, so every tracked device is disabled and unpaired once and the
            // list ends empty.
            while (_ConnectedDevices.Count > 0)
            {
                _ConnectedDevices[0].SetServiceState(BluetoothService.SerialPort, false);
                BluetoothSecurity.RemoveDevice(_ConnectedDevices[0].DeviceAddress);
                _ConnectedDevices.RemoveAt(0);
            }
        }

        /// <summary>
        /// Scans for bluetooth devices.
        /// </summary>
        protected virtual async Task<(bool success, String error, ReadOnlyCollection<BluetoothDeviceInfo> devices)>
            ScanForBluetoothDevicesAsync()
        {
            bool result = false;
            string error = "";
            List<BluetoothDeviceInfo> devices = null;
            // Perform a scan (if it's not already scanning)
            if (CanScan(null))
            {
                IsScanning = true;
                await Task.Run(() =>
                {
                    try
                    {
                        // DiscoverDevices blocks, so it runs on the thread pool. Only
                        // PlatformNotSupportedException is caught here, and its message gets a
                        // hint to check that Bluetooth is enabled.
                        devices = new BluetoothClient().DiscoverDevices().ToList();
                        result = true;
                    }
                    catch (PlatformNotSupportedException platformException)
                    {
                        error = platformException.Message + Environment.NewLine + CheckBluetoothIsEnabled;
                    }
                });
                IsScanning = false;
            }
            // The collection is never null; a failed or skipped scan yields an empty one.
            return (result, error, new ReadOnlyCollection<BluetoothDeviceInfo>(devices ?? new List<BluetoothDeviceInfo>()));
        }

        private List<string> GetComPorts()
        {
            List<string> ports = new List<string>();

            // WMI query for Plug and Play entities whose caption contains "(COM".
            using (ManagementObjectSearcher currentlyConnectedSerialPortDevices =
                new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'"))
            using (ManagementObjectCollection devices = currentlyConnectedSerialPortDevices.Get())

            foreach (ManagementBaseObject port in devices.Cast<ManagementBaseObject>()
                .Where(p => string.Equals(p["PNPClass"].ToString(), "Ports")))
            {
                // Each port object is disposed after it is read. Names are rebuilt from the digits
                // in the caption, so "Serial link (COM7)" becomes "COM7".
                using (port)
                    if (IsValidDevice(port["PNPDeviceID"].ToString()))
                        ports.Add($"COM{GetPortNumber(port["Caption"].ToString())}");
            }

            return ports;
        }

        private bool IsValidDevice(string pnpDeviceID)
        {
            // Ports not enumerated by BTHENUM are always accepted. Bluetooth ones are accepted
            // unless their device segment is the twelve-zero value.
            return !ExtractBTHENUM(pnpDeviceID) || ExtractDevice(pnpDeviceID) != "000000000000";
        }

        private bool ExtractBTHENUM(string pnpDeviceID)
        {
            return pnpDeviceID.LastIndexOf("BTHENUM") >= 0;
        }

        private string ExtractDevice(string pnpDeviceID)
        {
            // Takes the text between the last '&' and the last '_', so "A&0&AABBCCDDEEFF_C0" gives
            // "AABBCCDDEEFF".
            var regionStart = pnpDeviceID.LastIndexOf('&') + 1;
            var regionEnd = pnpDeviceID.LastIndexOf('_');
            var regionLength = regionEnd - regionStart;
            return pnpDeviceID.Substring(regionStart, regionLength);
        }

        private int GetPortNumber(string description)
        {
            // Parses the first run of digits, so "COM12" gives 12.
            return int.Parse(Regex.Match(ExtractCOMPortFromDescription(description), @"\d+").Value);
        }

        private string ExtractCOMPortFromDescription(string description)
        {
            // Takes the text between the last '(' and the last ')', so "Port (COM3)" gives "COM3".
            var regionStart = description.LastIndexOf('(');
            var regionEnd = description.LastIndexOf(')');
            var regionLength = regionEnd - regionStart - 1;
            return description.Substring(regionStart + 1, regionLength);
        }
        #endregion Methods
    }
}
