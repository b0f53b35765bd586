/*
 * Each test builds an API over its own copy of the sample site, chooses which rovers and beacons
 * are selected for Bluetooth upload, saves the settings and calls UploadViaBluetooth. It then
 * checks the success flag and the two message strings that come back. The last test skips the site
 * API and drives BluetoothConnection directly. It scans, fails to open an unpaired device as a COM
 * port, then pairs the device, removes it and checks that it is no longer authenticated.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using InTheHand.Net.Sockets;
using Xunit;

namespace IndoorPositioningSystem.Tests
{
    /// <summary>
    /// The Bluetooth upload and connection management through the Bluetooth stand-in, whose radio
    /// sees the devices named in BLUETOOTH_DEVICES_IN_RANGE (no radio when unset).
    /// </summary>
    public class BluetoothTests : IDisposable
    {
        /// <summary>
        /// xUnit disposes the class after every test. Clearing the variable here means the next
        /// test has no radio unless it sets the variable itself.
        /// </summary>
        public void Dispose() => Environment.SetEnvironmentVariable(BluetoothClient.DevicesInRangeVariable, null);

        /// <summary>
        /// The copy is a fresh temporary file, so selections and saves made in one test never reach
        /// another test.
        /// </summary>
        private static IUpdatePingTable SampleSite() => VipsApi.Create(SiteTests.CopyOfSampleSite());

        [Fact]
        public async Task AnUploadWithNothingSelectedIsRefused()
        {
            IUpdatePingTable api = SampleSite();
            // With the sample's only rover deselected, this test relies on no beacon being
            // selected in the sample file.
            api.Rovers.SetUploadViaBluetooth(api.Rovers.Defined[0], false);

            var result = await api.UpdatePingTable().SaveSettings(SiteTests.CopyOfSampleSite()).UploadViaBluetooth();

            // When nothing is selected, the same message fills both the success slot and the error
            // slot of the tuple.
            Assert.Equal((false, BluetoothResources.NoDevicesSelectedForUploadViaBluetooth, BluetoothResources.NoDevicesSelectedForUploadViaBluetooth), result);
        }

        [Fact]
        public async Task AnUploadWithNoRadioAsksToCheckBluetooth()
        {
            // The variable is unset here, so the upload fails at the radio rather than at the
            // selection check.
            var (success, successMessage, errorMessage) = await SampleSite().UpdatePingTable().SaveSettings(SiteTests.CopyOfSampleSite()).UploadViaBluetooth();

            Assert.False(success);
            Assert.Equal(BluetoothResources.CheckBluetoothIsEnabled, successMessage);
            Assert.Contains("No Bluetooth radio", errorMessage);
        }

        [Fact]
        public async Task UnitsInRangeAreMatchedByNameAndTheOthersReportedOutOfRange()
        {
            // The list mixes in a device that is not a unit and a trailing carriage return. Units
            // 2001 and 1001 must still match by name, while 1002 is absent.
            Environment.SetEnvironmentVariable(BluetoothClient.DevicesInRangeVariable, "Headset;VIPS 1001\r;VIPS 2001");
            IUpdatePingTable api = SampleSite();
            api.Beacons.SetUploadViaBluetooth(api.Beacons.Defined[0], true);
            api.Beacons.SetUploadViaBluetooth(api.Beacons.Defined[1], true);

            var (success, successMessage, summary) = await api.UpdatePingTable().SaveSettings(SiteTests.CopyOfSampleSite()).UploadViaBluetooth();

            // Mono has no WMI, so the serial port service's COM port is never found here.
            Assert.False(success);
            Assert.Contains("Rover 2001 Error enabling serial port", successMessage);
            Assert.Contains("Beacon 1001 Error enabling serial port", successMessage);
            // The two failures are rover 2001 and beacon 1001, which were both found in range.
            // Beacon 1002 is counted as out of range instead.
            Assert.Contains("Failed: 2", summary);
            Assert.Contains($"Out of range: 1{Environment.NewLine}  Beacon 1002", summary);
            // An out-of-range unit keeps its selection for a later upload.
            Assert.True(api.Beacons.Defined[1].IsSelectedForBluetoothUpload);
        }

        [Fact]
        public async Task ADeviceIsPairedBeforeItsSerialPortAndRemovedAfter()
        {
            Environment.SetEnvironmentVariable(BluetoothClient.DevicesInRangeVariable, "VIPS 2001\r\n");
            var bluetooth = new BluetoothConnection();
            var scan = await bluetooth.ScanForDevicesAsync();
            BluetoothDeviceInfo device = Assert.Single(scan.devices);

            // The device is not paired yet, so the call fails. The error puts the device name
            // before the two resource messages.
            var (success, error) = bluetooth.GetBluetoothDeviceAsComPort(device, null, null);
            Assert.False(success);
            Assert.Equal($"VIPS 2001 : {BluetoothResources.UnableToStartSerialPortService} {BluetoothResources.DeviceIsNotPaired}", error);

            Assert.True(bluetooth.PairDevice(device, null, null));
            bluetooth.RemoveDevice(device, null);
            // Refresh reloads the device state, so Authenticated reflects the removal rather than
            // a cached value.
            device.Refresh();
            Assert.False(device.Authenticated);
        }
    }
}
