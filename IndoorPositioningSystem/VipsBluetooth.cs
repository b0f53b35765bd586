using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using InTheHand.Net.Sockets;
using static IndoorPositioningSystem.BluetoothResources;

namespace IndoorPositioningSystem
{
    /// <summary>
    /// Bluetooth connection to the units of a site: finds them by the number in their device
    /// names and prepares a serial port to each.
    /// </summary>
    public class VipsBluetooth : BluetoothConnection
    {
        /// <summary>
        /// The devices found by the last scan whose names carry a unit's number.
        /// </summary>
        public ReadOnlyCollection<BluetoothDeviceInfo> RacelogicVipsDevices { get; private set; } = new ReadOnlyCollection<BluetoothDeviceInfo>(new List<BluetoothDeviceInfo>());

        /// <summary>
        /// Pairs each selected unit that the scan found and starts its serial port service.
        /// </summary>
        public async Task<(List<(IVipsUnit Unit, string SerialPort)> SuccessResults, List<(IVipsUnit Unit, string ErrorMessage)> ErrorResults)> GetUnitsToUpdateViaBluetoothAsync(Site site, bool dynamicUpdate, Action<string> onStatusUpdate)
        {
            var successResults = new List<(IVipsUnit Unit, string SerialPort)>();
            var errorResults = new List<(IVipsUnit Unit, string ErrorMessage)>();
            var units = site.SystemConfiguration.Rovers.Concat(site.SystemConfiguration.Beacons).Where(u => u.IsSelectedForBluetoothUpload && u.BluetoothInformation != null);
            foreach (IVipsUnit unit in units)
            {
                if (!await PairDeviceAsync(unit.BluetoothInformation, null, onStatusUpdate))
                {
                    errorResults.Add((unit, $"{Helper.Bluetooth.RemoveTrailingLineFeed(unit.BluetoothInformation.DeviceName)} : {ErrorPairing}"));
                    continue;
                }
                var (success, portOrError) = await Task.Run(() => GetBluetoothDeviceAsComPort(unit.BluetoothInformation, null, onStatusUpdate));
                if (success)
                    successResults.Add((unit, portOrError));
                else
                    errorResults.Add((unit, portOrError));
            }
            return (successResults, errorResults);
        }

        protected override async Task<(bool success, String error, ReadOnlyCollection<BluetoothDeviceInfo> devices)> ScanForBluetoothDevicesAsync()
        {
            var result = await base.ScanForBluetoothDevicesAsync();
            RacelogicVipsDevices = new ReadOnlyCollection<BluetoothDeviceInfo>(result.devices.Where(d => Helper.Bluetooth.GetIdFromDeviceName(d.DeviceName) != "").ToList());
            return result;
        }
    }
}
