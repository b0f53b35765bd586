/*
 * Lets a caller edit a loaded site configuration and push it to hardware in a fixed order of
 * stages. Create loads the file and copies its beacons and rovers into editable Beacons and Rovers
 * lists. UpdatePingTable writes those edits back into the site and recalculates its ping table.
 * SaveSettings writes the file, and then WriteToUnit or UploadViaBluetooth sends the site to
 * units. Each stage returns the same object typed as the next stage's interface, so the compiler
 * enforces that order. Edits to the lists reach the site only when UpdatePingTable runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using InTheHand.Net.Sockets;
using Racelogic.Core;
using Racelogic.Utilities;

namespace IndoorPositioningSystem
{
    /// <summary>
    /// Editable list of beacons. Append and Delete swap Defined for a new read-only collection, so
    /// a reference taken earlier keeps the old list. The other setters change the shared ApiBeacon
    /// instances in place.
    /// </summary>
    public class Beacons
    {
        public ReadOnlyCollection<ApiBeacon> Defined { get; private set; } = default;

        /// <summary>
        /// Keeps the configuration's order, because UpdateIsSelectedForBluetoothUpload later pairs
        /// API beacons with configuration beacons by index.
        /// </summary>
        internal Beacons(Collection<Beacon> beacons)
        {
            var definedBeacons = new Collection<ApiBeacon>();

            foreach (var beacon in beacons)
                definedBeacons.Add(ApiBeacon.ConvertToApiBeacon(beacon));

            Defined = new ReadOnlyCollection<ApiBeacon>(definedBeacons);
        }

        public void Append(uint identifier, double eastXMetres, double northYMetres, double upZMetres, double delayMetres = 0)
        {
            var beacons = new Collection<ApiBeacon>(Defined.ToList());
            // Count is read before Add, so the friendly id is the old count plus one: with three
            // beacons the new one gets 4. A new beacon starts unselected for Bluetooth upload but
            // used for ranging and with UpOrientation set.
            beacons.Add(new ApiBeacon((byte)(beacons.Count + 1), identifier, false, delayMetres, eastXMetres, northYMetres, upZMetres, true, true));
            Defined = new ReadOnlyCollection<ApiBeacon>(beacons);
        }

        public void Delete(ApiBeacon beacon)
        {
            CheckBeaconToModifyIsValid(Defined, beacon);
            var beacons = Defined.ToList();
            beacons.Remove(beacon);

            // Renumbers the beacons so friendly ids stay 1 to n with no gap. For example, deleting
            // id 2 of four leaves ids 1, 2 and 3.
            for (var i = 0; i < beacons.Count; ++i)
                beacons[i].FriendlyIdentifier = (byte)(i + 1);

            Defined = new ReadOnlyCollection<ApiBeacon>(beacons);
        }

        public void MarkAsUnUsed(ApiBeacon beacon)
        {
            CheckBeaconToModifyIsValid(Defined, beacon);
            beacon.IsUsedForRanging = false;
        }

        public void MarkAsUsed(ApiBeacon beacon)
        {
            CheckBeaconToModifyIsValid(Defined, beacon);
            beacon.IsUsedForRanging = true;
        }

        public void Move(ApiBeacon beacon, double newEastXMetres, double newNorthYMetres, double newUpZMetres)
        {
            CheckBeaconToModifyIsValid(Defined, beacon);
            beacon.XMetres = newEastXMetres;
            beacon.YMetres = newNorthYMetres;
            beacon.UpMetres = newUpZMetres;
        }

        public void SetDelay(ApiBeacon beacon, double newDelayMetres)
        {
            CheckBeaconToModifyIsValid(Defined, beacon);
            beacon.DelayMetres = newDelayMetres;
        }

        public void SetUploadViaBluetooth(ApiBeacon beacon, bool uploadViaBluetooth)
        {
            CheckBeaconToModifyIsValid(Defined, beacon);
            beacon.IsSelectedForBluetoothUpload = uploadViaBluetooth;
        }

        public void SetUpOrientation(ApiBeacon beacon, bool upOrientation)
        {
            CheckBeaconToModifyIsValid(Defined, beacon);
            beacon.UpOrientation = upOrientation;
        }

        /// <summary>
        /// Only beacons currently selected are visited, so this can clear a selection but never set
        /// one. It relies on Defined and vipsBeacons being in the same order, which UpdatePingTable
        /// sets up by rebuilding the configuration beacons from Defined.
        /// </summary>
        internal void UpdateIsSelectedForBluetoothUpload(IList<IVipsUnit> vipsBeacons)
        {
            foreach (var beacon in Defined.Where(u => u.IsSelectedForBluetoothUpload))
                beacon.IsSelectedForBluetoothUpload = vipsBeacons[Defined.IndexOf(beacon)].IsSelectedForBluetoothUpload;
        }

        /// <summary>
        /// Every public change goes through this check, so only beacons in the current Defined list
        /// can be changed. An instance from a list that was replaced before a Delete still passes
        /// if it was kept.
        /// </summary>
        private void CheckBeaconToModifyIsValid(ICollection<ApiBeacon> beacons, ApiBeacon beacon)
        {
            if (beacon == null)
                throw new ArgumentException(@"Beacon to modify cannot be null.");
            if (!beacons.Contains(beacon))
                throw new ArgumentException(@"List of defined beacons does not contain beacon you want to modify.");
        }
    }

    /// <summary>
    /// Beacon view that adds an east, north and up position, a ranging flag and an orientation flag
    /// to the rover fields.
    /// </summary>
    public class ApiBeacon : ApiRover
    {
        internal ApiBeacon(byte friendlyId, uint identifier, bool isSelectedForBluetoothUpload, double delay, double xMetres, double yMetres, double upMetres, bool isUsedForRanging, bool upOrientation) : base(friendlyId, identifier, isSelectedForBluetoothUpload, delay)
        {
            XMetres = xMetres;
            YMetres = yMetres;
            UpMetres = upMetres;
            IsUsedForRanging = isUsedForRanging;
            UpOrientation = upOrientation;
        }
        
        public double XMetres { get; set; }

        public double YMetres { get; set; }

        public double UpMetres { get; set; }

        public bool IsUsedForRanging { get; set; }

        public bool UpOrientation { get; set; }

        /// <summary>
        /// Builds a configuration Beacon tied to the collection it will join. Only the listed
        /// fields carry over, and FriendlyIdentifier is not set here.
        /// </summary>
        internal static Beacon ConvertToBeacon(Collection<Beacon> beacons, ApiBeacon beacon)
        {
            return new Beacon(beacons)
            {
                Identifier = beacon.Identifier,
                XMetres = beacon.XMetres,
                YMetres = beacon.YMetres,
                UpMetres = beacon.UpMetres,
                DelayMetres = beacon.DelayMetres,
                IsUsedForRanging = beacon.IsUsedForRanging,
                IsSelectedForBluetoothUpload = beacon.IsSelectedForBluetoothUpload,
                UpOrientation = beacon.UpOrientation
            };
        }

        internal static ApiBeacon ConvertToApiBeacon(Beacon beacon)
        {
            return new ApiBeacon(beacon.FriendlyIdentifier, beacon.Identifier, beacon.IsSelectedForBluetoothUpload, beacon.DelayMetres, beacon.XMetres, beacon.YMetres, beacon.UpMetres, beacon.IsUsedForRanging, beacon.UpOrientation);
        }
    }

    /// <summary>
    /// Rovers can only be changed, not added or removed. The count therefore stays that of the
    /// loaded configuration, and UpdatePingTable relies on this when it copies rovers back by
    /// position.
    /// </summary>
    public class Rovers
    {
        public ReadOnlyCollection<ApiRover> Defined { get; private set; } = default;

        internal Rovers(Collection<Rover> rovers)
        {
            var definedRovers = new Collection<ApiRover>();

            foreach (var rover in rovers)
                definedRovers.Add(ApiRover.ConvertToApiRover(rover));

            Defined = new ReadOnlyCollection<ApiRover>(definedRovers);
        }
        
        public void SetDelay(ApiRover rover, double newDelayMetres)
        {
            CheckRoverToModifyIsValid(Defined, rover);
            rover.DelayMetres = newDelayMetres;
        }

        public void SetUploadViaBluetooth(ApiRover rover, bool uploadViaBluetooth)
        {
            CheckRoverToModifyIsValid(Defined, rover);
            rover.IsSelectedForBluetoothUpload = uploadViaBluetooth;
        }

        internal void UpdateIsSelectedForBluetoothUpload(IList<IVipsUnit> vipsRovers)
        {
            foreach (var rover in Defined.Where(u => u.IsSelectedForBluetoothUpload))
                rover.IsSelectedForBluetoothUpload = vipsRovers[Defined.IndexOf(rover)].IsSelectedForBluetoothUpload;
        }

        private void CheckRoverToModifyIsValid(ICollection<ApiRover> rovers, ApiRover rover)
        {
            if (rover == null)
                throw new ArgumentException(@"Rover to modify cannot be null.");
            if (!rovers.Contains(rover))
                throw new ArgumentException(@"List of defined rovers does not contain rover you want to modify.");
        }
    }

    /// <summary>
    /// Fields shared by rovers and beacons. The identifiers can be set only inside this assembly,
    /// so callers can change only the delay and the upload flag.
    /// </summary>
    public class ApiRover
    {
        internal ApiRover(byte friendlyId, uint identifier, bool isSelectedForBluetoothUpload, double delay)
        {
            FriendlyIdentifier = friendlyId;
            Identifier = identifier;
            IsSelectedForBluetoothUpload = isSelectedForBluetoothUpload;
            DelayMetres = delay;
        }
        
        public byte FriendlyIdentifier { get; internal set; } = default;

        public uint Identifier { get; internal set; } = default;

        public double DelayMetres { get; set; } = default;

        public bool IsSelectedForBluetoothUpload { get; set; } = default;

        internal static ApiRover ConvertToApiRover(Rover rover)
        {
            return new ApiRover(rover.FriendlyIdentifier, rover.Identifier, rover.IsSelectedForBluetoothUpload, rover.DelayMetres);
        }
    }
    
    /// <summary>
    /// Implements all three stage interfaces on one object that holds the loaded Site.
    /// </summary>
    public class VipsApi : IUpdatePingTable, ISaveSettings, IWriteToUnitOrUploadViaBluetooth
    {
        private Site TheSite { get; set; } = default;

        public Beacons Beacons { get; private set; } = default;

        public Rovers Rovers { get; private set; } = default;

        /// <summary>
        /// Returns only the first stage, so a caller cannot save or upload before UpdatePingTable
        /// has copied the edits into the site.
        /// </summary>
        public static IUpdatePingTable Create(string fileName)
        {
            var vipsApi = new VipsApi {TheSite = Site.LoadConfigurationFile(fileName)};
            vipsApi.Beacons = new Beacons(vipsApi.TheSite.SystemConfiguration.Beacons);
            vipsApi.Rovers = new Rovers(vipsApi.TheSite.SystemConfiguration.Rovers);
            return vipsApi;
        }
        
        public ISaveSettings UpdatePingTable()
        {
            // Rovers are written back by index, and only their delay and Bluetooth flag change.
            // This assumes the configuration still has at least as many rovers as Defined.
            for (var i = 0; i < Rovers.Defined.Count; ++i)
            {
                TheSite.SystemConfiguration.Rovers[i].DelayMetres = Rovers.Defined[i].DelayMetres;
                TheSite.SystemConfiguration.Rovers[i].IsSelectedForBluetoothUpload = Rovers.Defined[i].IsSelectedForBluetoothUpload;
            }
            
            // Beacons are rebuilt rather than updated, because Append and Delete may have changed
            // their number and order. Each new Beacon gets the collection it is joining.
            TheSite.SystemConfiguration.Beacons.Clear();
            foreach (var beacon in Beacons.Defined)
                TheSite.SystemConfiguration.Beacons.Add(ApiBeacon.ConvertToBeacon(TheSite.SystemConfiguration.Beacons, beacon));
            
            // Runs after the rebuild, so the ping table reflects the current beacon set.
            Site.CalculatePingTable(TheSite);
            
            return this;
        }
        
        public IWriteToUnitOrUploadViaBluetooth SaveSettings(string filename)
        {
            Site.SaveConfigurationFile(filename, TheSite);
            return this;
        }
        
        //Returns true if upload is sucessful.
        public async Task<(bool Success, string SuccessMessage, string ErrorMessage)> WriteToUnit(string comPort, Action<string> onStatusUpdate, bool dynamicUpdate = false)
        {
            // WriteSettingsToVipsUnit is synchronous, so Task.Run keeps the serial upload off the
            // caller's thread.
            return await Task.Run(() => WriteSettingsToVipsUnit(TheSite, comPort, onStatusUpdate, dynamicUpdate));
        }
        
        public async Task<(bool Success, string SuccessMessage, string ErrorMessage)> UploadViaBluetooth(Action<string> onStatusUpdate, bool dynamicUpdate = false)
        {
            // The lambda returns a Task, and Task.Run unwraps it, so this awaits the whole
            // Bluetooth upload.
            return await Task.Run(() => UploadViaBluetooth(TheSite, onStatusUpdate, dynamicUpdate));
        }

        /// <summary>
        /// Validates the site and requires at least one selected unit. It then scans, links the
        /// devices it finds to units, uploads to each reachable unit in parallel, and removes each
        /// device afterwards. Finally it updates the API flags and builds the success and summary
        /// messages.
        /// </summary>
        private async Task<(bool Success, string SuccessMessage, string ErrorMessage)> UploadViaBluetooth(Site site, Action<string> onStatusUpdate, bool dynamicUpdate)
        {
            var resultTuple = site.ConfigurationIsValidForUpload();
            if (!resultTuple.IsValid)
                return (false, resultTuple.ErrorMessage, "");

            // Fails before any scan when neither rovers nor beacons have a unit selected for
            // upload.
            if (site.SystemConfiguration.Rovers.Where(r => r.IsSelectedForBluetoothUpload).Concat(site.SystemConfiguration.Beacons.Where(b => b.IsSelectedForBluetoothUpload)).Count() == 0)
                return (false, BluetoothResources.NoDevicesSelectedForUploadViaBluetooth, BluetoothResources.NoDevicesSelectedForUploadViaBluetooth);

            onStatusUpdate?.Invoke(BluetoothResources.Scanning);

            var bluetooth = new VipsBluetooth();
            var bluetoothResultTuple = await bluetooth.ScanForDevicesAsync();
            if (!bluetoothResultTuple.Result)
                return (false, BluetoothResources.CheckBluetoothIsEnabled, $"{bluetoothResultTuple.ErrorMessage}{Environment.NewLine}{BluetoothResources.CheckBluetoothIsEnabled}");

            //Set IVipsUnit BluetoothInfo for use later on.
            SetBluetoothDeviceInfo(bluetooth.RacelogicVipsDevices, site.SystemConfiguration.Rovers);
            // Both calls clear the old Bluetooth info first, so each unit holds only what this
            // scan found.
            SetBluetoothDeviceInfo(bluetooth.RacelogicVipsDevices, site.SystemConfiguration.Beacons);

            // Taken right after matching: selected units that no scanned device was linked to are
            // reported as out of range, not as failed.
            var unitsOutOfRange = new List<IVipsUnit>(site.SystemConfiguration.Rovers.Where(r => r.IsSelectedForBluetoothUpload && r.BluetoothInformation == null).Concat(site.SystemConfiguration.Beacons.Where(b => b.IsSelectedForBluetoothUpload && b.BluetoothInformation == null)));
            var vipsUnitsTupleResult = await bluetooth.GetUnitsToUpdateViaBluetoothAsync(site, dynamicUpdate, onStatusUpdate);
            var failedUnits = new List<(IVipsUnit Unit, string ErrorMessage)>();
            var unitsUpdated = new List<IVipsUnit>();
            // Units that could not be prepared are counted as failures and are not uploaded to.
            foreach (var item in vipsUnitsTupleResult.ErrorResults)
                failedUnits.Add((item.Unit, item.ErrorMessage));

            var uploadTasks = new List<Task<(IVipsUnit Unit, bool UploadSuccessful, string SuccessMessage, string ErrorMessage)>>();
            // Each unit gets its own Comms instance, and all uploads start before any is awaited,
            // so they run at the same time.
            foreach (var result in vipsUnitsTupleResult.SuccessResults)
                uploadTasks.Add(Site.UploadToVipsAsync(site, new Comms(), result.SerialPort, dynamicUpdate, false, onStatusUpdate, default, result.Unit, 5000));
            
            var uploadResults = await Task.WhenAll(uploadTasks);

            foreach (var (unit, uploadSuccessful, message, _) in uploadResults)
            {
                if (uploadSuccessful)
                    unitsUpdated.Add(unit);
                else
                    failedUnits.Add((unit, message));

                // The device is removed whether the upload succeeded or failed.
                bluetooth.RemoveDevice(unit.BluetoothInformation, onStatusUpdate);
            }
            
            // Clears the status text shown to the caller once every upload has finished.
            onStatusUpdate?.Invoke("");

            // Copies any selection flags the configuration has cleared back to the API lists,
            // matching by index.
            this.Rovers.UpdateIsSelectedForBluetoothUpload(TheSite.SystemConfiguration.Rovers.ToList<IVipsUnit>());
            this.Beacons.UpdateIsSelectedForBluetoothUpload(TheSite.SystemConfiguration.Beacons.ToList<IVipsUnit>());

            var errorMessageString = string.Empty;
            // With no failures, the message depends only on whether this was a dynamic update.
            // Otherwise it is a header followed by one line per failed unit giving its type,
            // identifier and error.
            if (failedUnits.Count == 0)
                errorMessageString = dynamicUpdate ? Resources.DynamicSetUpdated : Resources.SiteConfigurationSet;
            else
                errorMessageString = new StringBuilder().AppendLine(Resources.AnErrorOccurredUploadingToTheFollowingUnit).Append(string.Join(Environment.NewLine, failedUnits.Select(u => $"{u.Unit.UnitType.LocalisedString()} {u.Unit.Identifier} {u.ErrorMessage}"))).ToString();

            // Success means no failed units. Out-of-range units are listed in the summary but do
            // not make the result false.
            return (failedUnits.Count == 0, errorMessageString, Helper.Bluetooth.GetBluetoothSummaryUpload(site.FileName, dynamicUpdate, unitsUpdated.Select(u => $"{u.UnitType.LocalisedString()} {u.Identifier}").ToList(), failedUnits.Select(u => $"{u.Unit.UnitType.LocalisedString()} {u.Unit.Identifier} {u.ErrorMessage}").ToList(), unitsOutOfRange.Select(u => $"{u.UnitType.LocalisedString()} {u.Identifier}").ToList()));
        }

        /// <summary>
        /// Validates the site, then runs one synchronous upload over the named serial port and
        /// disposes the Comms afterwards.
        /// </summary>
        private (bool Success, string SuccessMessage, string ErrorMessage) WriteSettingsToVipsUnit(Site site, string portName, Action<string> onStatusUpdate, bool dynamicUpdate)
        {
            var resultTuple = site.ConfigurationIsValidForUpload();
            if (!resultTuple.IsValid)
                return (false, resultTuple.ErrorMessage, "");
            
            var comms = new Comms();
            var result = Site.UploadToVips(site, comms, portName, dynamicUpdate, false, onStatusUpdate, default, default, 5000);
            
            comms.Dispose();
            
            onStatusUpdate?.Invoke("");
            return (result.UploadSuccessful, result.SuccessMessage, result.ErrorMessage);
        }

        /// <summary>
        /// First clears Bluetooth info on every unit, then links each discovered device to the unit
        /// its name resolves to. Devices whose names match no unit are ignored, and a null device
        /// list leaves every unit cleared.
        /// </summary>
        private void SetBluetoothDeviceInfo(IEnumerable<BluetoothDeviceInfo> deviceInfo, IEnumerable<IVipsUnit> units)
        {
            foreach (var unit in units)
                unit.SetBluetoothInformation(default, false);
            
            if (deviceInfo != null)
                deviceInfo.Where(device => Site.GetIVipsUnitFromBluetoothDeviceName(device.DeviceName, units) != null).ForEach(d => Site.GetIVipsUnitFromBluetoothDeviceName(d.DeviceName, units).SetBluetoothInformation(d, false));
        }
    }
    
    /// <summary>
    /// First stage: exposes the editable lists, and UpdatePingTable moves on to saving.
    /// </summary>
    public interface IUpdatePingTable
    {
        Beacons Beacons { get; }
        Rovers Rovers { get; }

        ISaveSettings UpdatePingTable();
    }

    /// <summary>
    /// Second stage: saving the file unlocks the upload methods.
    /// </summary>
    public interface ISaveSettings
    {
        IWriteToUnitOrUploadViaBluetooth SaveSettings(string filename);
    }

    /// <summary>
    /// Final stage: either method can be called, and both return a success flag with two messages.
    /// </summary>
    public interface IWriteToUnitOrUploadViaBluetooth
    {
        Task<(bool Success, string SuccessMessage, string ErrorMessage)> WriteToUnit(string comPort, Action<string> onStatusUpdate = default, bool dynamicUpdate = false);

        Task<(bool Success, string SuccessMessage, string ErrorMessage)> UploadViaBluetooth(Action<string> onStatusUpdate = default, bool dynamicUpdate = false);
    }
}
