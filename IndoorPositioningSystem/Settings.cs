/*
 * Holds a site's system, radio, CAN and serial settings as data-contract objects whose setters
 * record changes through BaseClass.SetProperty. SystemSettings owns the beacon and rover lists,
 * and its HasChanged also looks into every unit, while a collection handler marks it changed when
 * the beacon list is edited. A real Mode change runs the OnModeChanged callback. SystemSettings
 * and RadioSettings also lay their values out as the bytes sent to units.
 */
namespace IndoorPositioningSystem {
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Runtime.Serialization;

    using IndoorPositioningSystem.Helper;

    [DataContract]
    public class SystemSettings : BaseClass {
        private ModeType mode = ModeType.HighAccuracy;
        private OutputRate outputRateHz = OutputRate.Hz100;
        private byte systemFilterLatency;
        private ObservableCollection<Beacon> beacons;

        /// <summary>
        /// Beacons is set through its setter so the collection handler is attached from the start;
        /// replacing null with a new list counts as a change, so a new instance reports HasChanged
        /// until ClearHasChanged.
        /// </summary>
        public SystemSettings(VariantType variant, bool isMultiRoverSupported) {
            this.Variant = variant;
            this.IsMultiRoverSupported = isMultiRoverSupported;
            this.Beacons = new ObservableCollection<Beacon>();
        }

        /// <summary>
        /// Called after Mode changes, so the owner can recalculate what depends on it.
        /// </summary>
        public Action OnModeChanged { get; set; }
        public VariantType Variant { get; }
        public bool IsMultiRoverSupported { get; }

        [DataMember]
        public ModeType Mode {
            get { return this.mode; }
            set {
                // Only a real change runs the callback; setting the same mode again does nothing.
                if (this.SetProperty(ref this.mode, value, ref this.hasChanged))
                    this.OnModeChanged?.Invoke();
            }
        }
        [DataMember]
        public OutputRate OutputRateHz {
            get { return this.outputRateHz; }
            set { this.SetProperty(ref this.outputRateHz, value, ref this.hasChanged); }
        }
        /// <summary>
        /// Filter latency in tenths of the value sent to units.
        /// </summary>
        [DataMember]
        public byte SystemFilterLatency {
            get { return this.systemFilterLatency; }
            set { this.SetProperty(ref this.systemFilterLatency, value, ref this.hasChanged); }
        }
        [DataMember]
        public ObservableCollection<Beacon> Beacons {
            get { return this.beacons; }
            set {
                // The handler is taken off the old list before the swap, so edits to that list no
                // longer mark these settings; a null value becomes an empty list, so Beacons is
                // never null after a set.
                if (this.beacons != null)
                    this.beacons.CollectionChanged -= this.Units_CollectionChanged;
                this.SetProperty(ref this.beacons, value ?? new ObservableCollection<Beacon>(), ref this.hasChanged);
                this.beacons.CollectionChanged += this.Units_CollectionChanged;
            }
        }
        [DataMember]
        public ObservableCollection<Rover> Rovers { get; private set; } = new ObservableCollection<Rover>();

        public override bool HasChanged {
            // The units' flags are not copied up into this one, so clearing must go through
            // ClearHasChanged below to reach them.
            get => base.HasChanged || this.Beacons.Any(b => b.HasChanged) || this.Rovers.Any(r => r.HasChanged);
            protected internal set => base.HasChanged = value;
        }
        public override void ClearHasChanged() {
            // Beacon derives from Rover, so one loop over both lists clears every unit before the
            // settings' own flag.
            foreach (Rover unit in this.Beacons.Concat(this.Rovers))
                unit.ClearHasChanged();
            base.ClearHasChanged();
        }
        /// <summary>
        /// Searches only the list for the given type; ConnectedUnitType.None always gives false.
        /// </summary>
        public bool ContainsUnit(ConnectedUnitType unitType, uint identifier) => unitType == ConnectedUnitType.Rover ? this.Rovers.Any(r => r.Identifier == identifier)
                                                                                 : unitType == ConnectedUnitType.Beacon && this.Beacons.Any(b => b.Identifier == identifier);

        /// <summary>
        /// The rover's measurement information: identifier, antenna delay and mode; protocol 2 and
        /// above add the output rate.
        /// </summary>
        public byte[] RoverAsByteArray(Rover rover, int protocolVersion, ModeType mode) {
            // Little-endian layout: 4-byte identifier, 4-byte single delay, 1-byte mode taken from
            // the argument rather than Mode, so 9 bytes; protocol 2 or above adds the rate byte
            // for 10, e.g. Hz100 as 100.
            List<byte> result = new List<byte>().Append(rover.Identifier).Append(Convert.ToSingle(rover.DelayMetres)).Append((byte)mode);
            return (protocolVersion >= 2 ? result.Append((byte)this.OutputRateHz) : result).ToArray();
        }

        /// <summary>
        /// Any add, remove, move or replace in the beacon list marks the settings changed, even
        /// when no beacon's own flag is set.
        /// </summary>
        private void Units_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => this.hasChanged = true;
    }

    [DataContract]
    public class RadioSettings : BaseClass {
        private byte channel = 5;
        private byte pulseRepetitionFrequency = 1;
        private byte dataRate = 2;
        private byte preambleLength = 1;

        public RadioSettings(bool isHighPowerSupported) {
            this.IsHighPowerSupported = isHighPowerSupported;
        }
        public bool IsHighPowerSupported { get; }

        [DataMember]
        public byte Channel {
            get { return this.channel; }
            set { this.SetProperty(ref this.channel, value, ref this.hasChanged); }
        }
        [DataMember]
        public byte PulseRepetitionFrequency {
            get { return this.pulseRepetitionFrequency; }
            set { this.SetProperty(ref this.pulseRepetitionFrequency, value, ref this.hasChanged); }
        }
        [DataMember]
        public byte DataRate {
            get { return this.dataRate; }
            set { this.SetProperty(ref this.dataRate, value, ref this.hasChanged); }
        }
        [DataMember]
        public byte PreambleLength {
            get { return this.preambleLength; }
            set { this.SetProperty(ref this.preambleLength, value, ref this.hasChanged); }
        }
        /// <summary>
        /// Five bytes in fixed order: channel, pulse repetition frequency, data rate, preamble
        /// length, then 1 or 0 for high power; with the defaults and no high power this gives 5, 1,
        /// 2, 1, 0.
        /// </summary>
        public byte[] AsByteArray => new[] { this.Channel, this.PulseRepetitionFrequency, this.DataRate, this.PreambleLength, (byte)(this.IsHighPowerSupported ? 1 : 0) };
    }

    [DataContract]
    public class CanSettings : BaseClass {
        public CanSettings(VariantType variant) {
            this.Variant = variant;
        }
        public VariantType Variant { get; }
    }

    [DataContract]
    public class SerialSettings : BaseClass {
        public SerialSettings(VariantType variant) {
            this.Variant = variant;
        }
        public VariantType Variant { get; }
    }

    /// <summary>
    /// A plain address and value pair with no change tracking; ByteExtensions writes each as two
    /// 32-bit little-endian values, 8 bytes per register.
    /// </summary>
    [DataContract]
    public class RegisterSettings {
        [DataMember]
        public uint Address { get; set; }
        [DataMember]
        public uint Value { get; set; }
    }
}
