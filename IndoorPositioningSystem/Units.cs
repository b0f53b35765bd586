/*
 * Models a site's units: rovers with antenna delay, Bluetooth selection and device information,
 * and beacons that add surveyed positions and ranging and orientation flags. Beacon extends Rover,
 * so every beacon is also a rover and shares its change tracking through BaseClass.SetProperty.
 * Each unit keeps a reference to the list that holds it and derives its friendly identifier from
 * its place there, so that list must be given through SetRovers, the Beacon constructor or
 * SetBeacons before the number means anything.
 */
namespace IndoorPositioningSystem {
    using System;
    using System.Collections.ObjectModel;
    using System.Runtime.Serialization;

    using InTheHand.Net.Sockets;

    /// <summary>
    /// What the Bluetooth upload needs from any unit, rover or beacon alike.
    /// </summary>
    public interface IVipsUnit {
        uint Identifier { get; }
        ConnectedUnitType UnitType { get; }
        BeaconStatus Status { get; set; }
        bool IsSelectedForBluetoothUpload { get; set; }
        BluetoothDeviceInfo BluetoothInformation { get; }
        void SetBluetoothInformation(BluetoothDeviceInfo bluetoothInformation, bool markAsChanged);
    }

    /// <summary>
    /// A rover knows the list it is in: its friendly identifier is its position in that list plus
    /// one.
    /// </summary>
    [DataContract]
    public class Rover : BaseClass, IVipsUnit {
        private double delayMetres;
        private bool isSelectedForBluetoothUpload;

        public Collection<Rover> Rovers { get; private set; }
        /// <summary>
        /// IndexOf gives -1 when the rover is not in the list, and ?? gives -1 when there is no
        /// list, so both yield 0; the third rover yields 3, and the byte cast wraps past 255.
        /// </summary>
        public virtual byte FriendlyIdentifier => (byte)((this.Rovers?.IndexOf(this) ?? -1) + 1);
        public virtual ConnectedUnitType UnitType => ConnectedUnitType.Rover;
        /// <summary>
        /// Not a data member, so it is neither saved nor change-tracked.
        /// </summary>
        public BeaconStatus Status { get; set; }
        public BluetoothDeviceInfo BluetoothInformation { get; private set; }

        [DataMember]
        public double DelayMetres {
            get { return this.delayMetres; }
            set { this.SetProperty(ref this.delayMetres, value, ref this.hasChanged); }
        }
        [DataMember]
        public bool IsSelectedForBluetoothUpload {
            get { return this.isSelectedForBluetoothUpload; }
            set { this.SetProperty(ref this.isSelectedForBluetoothUpload, value, ref this.hasChanged); }
        }
        public void SetRovers(Collection<Rover> rovers) => this.Rovers = rovers;
        /// <summary>
        /// markAsChanged can only set the flag; passing false never clears it.
        /// </summary>
        public void SetBluetoothInformation(BluetoothDeviceInfo bluetoothInformation, bool markAsChanged) {
            this.BluetoothInformation = bluetoothInformation;
            this.hasChanged |= markAsChanged;
        }
    }

    /// <summary>
    /// A beacon knows the list it is in: its friendly identifier is its position in that list plus
    /// one.
    /// </summary>
    [DataContract]
    public class Beacon : Rover {
        private double xMetres;
        private double yMetres;
        private double upMetres;
        private bool isUsedForRanging = true;
        private bool upOrientation = true;

        /// <summary>
        /// The list is only kept for the friendly identifier; the constructor does not add the
        /// beacon to it.
        /// </summary>
        public Beacon(Collection<Beacon> beacons) {
            this.Beacons = beacons;
        }
        public Collection<Beacon> Beacons { get; private set; }
        /// <summary>
        /// Counts within the beacon list rather than Rovers, so beacons are numbered among
        /// themselves.
        /// </summary>
        public override byte FriendlyIdentifier => (byte)((this.Beacons?.IndexOf(this) ?? -1) + 1);
        public override ConnectedUnitType UnitType => ConnectedUnitType.Beacon;

        [DataMember]
        public double XMetres {
            get { return this.xMetres; }
            set { this.SetProperty(ref this.xMetres, value, ref this.hasChanged); }
        }
        [DataMember]
        public double YMetres {
            get { return this.yMetres; }
            set { this.SetProperty(ref this.yMetres, value, ref this.hasChanged); }
        }
        [DataMember]
        public double UpMetres {
            get { return this.upMetres; }
            set { this.SetProperty(ref this.upMetres, value, ref this.hasChanged); }
        }
        [DataMember]
        public bool IsUsedForRanging {
            get { return this.isUsedForRanging; }
            set { this.SetProperty(ref this.isUsedForRanging, value, ref this.hasChanged); }
        }
        [DataMember]
        public bool UpOrientation {
            get { return this.upOrientation; }
            set { this.SetProperty(ref this.upOrientation, value, ref this.hasChanged); }
        }
        public void SetBeacons(Collection<Beacon> beacons) => this.Beacons = beacons;

        /// <summary>
        /// Straight-line distance in three dimensions; from (0, 0, 0) to (3, 4, 0) it gives 5.
        /// </summary>
        public double DistanceFromBeacon(Beacon beacon) => Math.Sqrt(Math.Pow(this.XMetres - beacon.XMetres, 2) + Math.Pow(this.YMetres - beacon.YMetres, 2) + Math.Pow(this.UpMetres - beacon.UpMetres, 2));

        /// <summary>
        /// Compares the fields ByteExtensions writes for each beacon; Bluetooth selection, status
        /// and device information are not compared.
        /// </summary>
        public bool IsModified(Beacon beacon) => this.Identifier != beacon.Identifier || this.XMetres != beacon.XMetres || this.YMetres != beacon.YMetres || this.UpMetres != beacon.UpMetres
                                                 || this.DelayMetres != beacon.DelayMetres || this.IsUsedForRanging != beacon.IsUsedForRanging || this.UpOrientation != beacon.UpOrientation;
    }
}
