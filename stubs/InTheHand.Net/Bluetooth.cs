// Stand-in for the InTheHand.Net Bluetooth stack (not served by any registry): a plain stand-in
// for the radio. With no radio configured, discovery throws PlatformNotSupportedException, as on
// a machine without Bluetooth. The environment variable BLUETOOTH_DEVICES_IN_RANGE configures the
// radio: the names of the devices in range, separated by ';' (empty: a radio that sees nothing).
// Pairing, unpairing and the serial port service state are kept per device.
using System;
using System.Collections.Generic;
using System.Linq;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        public BluetoothAddress(long address) { Address = address; }

        public long Address { get; }

        public override bool Equals(object obj) => obj is BluetoothAddress other && other.Address == Address;

        public override int GetHashCode() => Address.GetHashCode();
    }
}

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    public static class BluetoothSecurity
    {
        internal static readonly HashSet<BluetoothAddress> Paired = new HashSet<BluetoothAddress>();

        internal static readonly HashSet<(BluetoothAddress, Guid)> EnabledServices = new HashSet<(BluetoothAddress, Guid)>();

        public static bool PairRequest(BluetoothAddress device, string pin)
        {
            lock (Paired)
            {
                if (!Sockets.BluetoothClient.InRange().Any(d => d.DeviceAddress.Equals(device)))
                    return false;
                Paired.Add(device);
                return true;
            }
        }

        public static bool RemoveDevice(BluetoothAddress device)
        {
            lock (Paired)
            {
                EnabledServices.RemoveWhere(s => s.Item1.Equals(device));
                return Paired.Remove(device);
            }
        }
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        public BluetoothDeviceInfo(BluetoothAddress address, string name)
        {
            DeviceAddress = address;
            DeviceName = name;
            Refresh();
        }

        public BluetoothAddress DeviceAddress { get; }

        public string DeviceName { get; }

        public bool Authenticated { get; private set; }

        public void Refresh()
        {
            lock (BluetoothSecurity.Paired)
                Authenticated = BluetoothSecurity.Paired.Contains(DeviceAddress);
        }

        public void SetServiceState(Guid service, bool state) => SetServiceState(service, state, false);

        public void SetServiceState(Guid service, bool state, bool throwOnError)
        {
            lock (BluetoothSecurity.Paired)
            {
                if (state && !BluetoothSecurity.Paired.Contains(DeviceAddress))
                {
                    if (throwOnError)
                        throw new InvalidOperationException($"{DeviceName} is not paired.");
                    return;
                }
                if (state)
                    BluetoothSecurity.EnabledServices.Add((DeviceAddress, service));
                else
                    BluetoothSecurity.EnabledServices.Remove((DeviceAddress, service));
            }
        }
    }

    public class BluetoothClient
    {
        public const string DevicesInRangeVariable = "BLUETOOTH_DEVICES_IN_RANGE";

        public BluetoothDeviceInfo[] DiscoverDevices() => InRange().ToArray();

        internal static IEnumerable<BluetoothDeviceInfo> InRange()
        {
            string names = Environment.GetEnvironmentVariable(DevicesInRangeVariable);
            if (names == null)
                throw new PlatformNotSupportedException("No Bluetooth radio was found.");
            // Each device's address is its place in the list, so it stays the same between scans.
            return names.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select((name, i) => new BluetoothDeviceInfo(new BluetoothAddress(i + 1), name));
        }
    }
}
