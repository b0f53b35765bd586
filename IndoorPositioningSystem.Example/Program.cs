using System;
using System.Linq;
using System.Threading.Tasks;

namespace IndoorPositioningSystem.Example
{
    /// <summary>
    /// Opens a site file, recalculates its ping table, saves it and writes it to a unit on a
    /// serial port, or uploads it via Bluetooth to the units selected for it.
    /// Usage: Example.exe site.json COMn|bluetooth [dynamic]
    /// </summary>
    internal static class Program
    {
        private static async Task<int> Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Example.exe site.json COMn|bluetooth [dynamic]");
                return 2;
            }
            bool dynamicUpdate = args.Contains("dynamic");
            IUpdatePingTable api = VipsApi.Create(args[0]);
            foreach (ApiBeacon beacon in api.Beacons.Defined)
                Console.WriteLine($"Beacon {beacon.FriendlyIdentifier}: {beacon.Identifier} at {beacon.XMetres}, {beacon.YMetres}, {beacon.UpMetres}");
            foreach (ApiRover rover in api.Rovers.Defined)
                Console.WriteLine($"Rover {rover.FriendlyIdentifier}: {rover.Identifier}");

            IWriteToUnitOrUploadViaBluetooth unit = api.UpdatePingTable().SaveSettings(args[0]);
            var (success, successMessage, errorMessage) = args[1] == "bluetooth"
                ? await unit.UploadViaBluetooth(Console.WriteLine, dynamicUpdate)
                : await unit.WriteToUnit(args[1], Console.WriteLine, dynamicUpdate);
            Console.WriteLine($"Success: {success}");
            Console.WriteLine(successMessage);
            Console.WriteLine(errorMessage);
            return success ? 0 : 1;
        }
    }
}
