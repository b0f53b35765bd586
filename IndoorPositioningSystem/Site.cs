/*
 * Holds one positioning site's configuration: geodetic origin, rotation, system, radio, CAN and
 * serial settings, beacons, rovers and a ping table. It saves and loads that configuration as
 * JSON, packs it into byte arrays for a chosen protocol version, and uploads it to a connected
 * unit over a Comms port. Setting Configuration or SerialOutputMode cascades into the choices that
 * depend on them, and mode changes reported by SystemSettings rebuild the ping table through
 * OnModeChanged. HasChanged combines the sub-settings' flags with a comparison of the ping table
 * against a snapshot taken at construction, load and save. An upload opens the port, identifies
 * the unit and its protocol, checks that the unit belongs to the site, then sends each section in
 * a fixed order.
 */
namespace IndoorPositioningSystem {
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    using IndoorPositioningSystem.Helper;

    using GalaSoft.MvvmLight.Messaging;

    using Newtonsoft.Json;

    using Racelogic.Core;
    using Racelogic.Geodetics;
    using Racelogic.Permissions;

    // This object is serialised with (Newtonsoft) JSON - which looks for [JsonPropertyAttribute] or [DataMember(Order = n))] before DataContractSerialization
    // When site is passed to VIPS unit DataContractSerialization is used. 
    // To avoid changing this object, the objects we don't want serialised are just not declared public
    [DataContract]
    public class Site : BaseClass, IDataErrorInfo {
        #pragma warning disable SA1401   // field should be private
        /// <summary>
        /// Units whose reported protocol version is above this are refused by UploadToVips.
        /// ConfigurationAsByteArray sends every version of 3 or more, and any other value outside 0
        /// to 2, in the version 3 layout.
        /// </summary>
        public static readonly int CurrentProtocolVersion = 3;

        public static readonly int KeepQuietProtocolVersion = 2;

        /// <summary>
        /// In Auto mode, a site with this many beacons or fewer resolves to HighDynamics without
        /// looking at distances. From ten beacons on, the ping table's average distance decides.
        /// </summary>
        public const int MaximumNumberOfBeaconsForAutoModeBeforeDistanceCheckRequired = 9;

        /// <summary>
        /// In Auto mode, an average ping table distance strictly below this many metres selects
        /// HighAccuracy. Anything at or above it selects HighDynamics.
        /// </summary>
        public const int MaximumDistanceForAutoModeToReturnHighDynamics = 80;

        /// <summary>
        /// Serves two roles: the distance reported when a beacon is compared with itself in the
        /// Auto mode average, and the exclusive cutoff for beacons placed in a ping table row.
        /// Lowering it drops farther beacons from rows.
        /// </summary>
        public static int MaximumDistanceBetweenBeacons = int.MaxValue;

        /// <summary>
        /// Deserialisation trims the beacon list down to this count by removing from the end. This
        /// also keeps NumberOfBeacons within a byte for loaded sites.
        /// </summary>
        public static int MaximumNumberOfBeaconsAllowed = 240;

        /// <summary>
        /// Row length and element cap for HighDynamics. Auto mode uses the HighAccuracy value when
        /// rows are built.
        /// </summary>
        public static int MaximumNumberOfPingTableElementsAllowedHighDynamics = 8;

        public static int MaximumNumberOfPingTableElementsAllowedHighAccuracy = 12;

        /// <summary>
        /// The same flag set that binaryOutput starts with. The OutputFormat setter falls back to
        /// it for one particular stored value.
        /// </summary>
        private const BinaryOutputType DefaultBinaryOutput = BinaryOutputType.Status | BinaryOutputType.Orientation | BinaryOutputType.Velocity | BinaryOutputType.Uncertainty;

        private double altitudeMetres;

        private string fileName;

        private double latitudeRadians;

        private double longitudeRadians;

        /// <summary>
        /// Starts as Vb3iConnected, which matches the Vb3iIntegration serial mode default and
        /// limits the output rate to 100 Hz.
        /// </summary>
        private ConfigurationType configuration = ConfigurationType.Vb3iConnected;
        /// <summary>
        /// Sent inverted in every byte layout: true goes out as 0 and false as 1.
        /// </summary>
        private bool isOutdoorIndoor = false;

        private bool isKalmanFilterEnabled = false;

        /// <summary>
        /// Row 0 is the search pattern, and each following row belongs to the beacon at the same
        /// position in SystemConfiguration.Beacons. Entries are 1-based indexes into that list, and
        /// 0 marks an empty slot. The field stays null until a table is calculated or loaded.
        /// </summary>
        private List<List<byte>> pingTable = null;

        private SerialOutputModeType serialOutputMode = SerialOutputModeType.Vb3iIntegration;

        private BinaryOutputType binaryOutput = BinaryOutputType.Status | BinaryOutputType.Orientation | BinaryOutputType.Velocity | BinaryOutputType.Uncertainty;

        private CanSettings canSettings;

        /// <summary>
        /// SupportedFunctions is filled by the static constructor, which runs before any instance
        /// field initialiser, so this lookup sees the loaded permissions.
        /// </summary>
        private RadioSettings radioSettings = new RadioSettings(SupportedFunctions.Contains(53));

        private SerialSettings serialSettings;

        private SystemSettings systemSettings = new SystemSettings(VariantType.Vips, SupportedFunctions.Contains(55));

        private double rotationAngle;

        private static readonly int[] SupportedFunctions;

        /// <summary>
        /// Loads the customer permissions file once per process. If this throws, the Site type
        /// cannot be used for the rest of the process.
        /// </summary>
        static Site() {
            PermissionsFile.LoadCustomerFile(out SupportedFunctions, true);
        }

        /// <summary>
        /// Order matters here. The settings objects are built before ClearHasChanged, which touches
        /// all four of them. Initialise runs last, so the ping table snapshot (still null here) and
        /// the beacon collection subscription start from a clean state.
        /// </summary>
        public Site(VariantType variant) {
            // Mode changes recalculate the ping table.
            this.systemSettings.OnModeChanged = this.OnModeChanged;

            this.CreationDateTime = DateTime.Now;
            this.Variant = variant;

            this.canSettings = new CanSettings(variant);
            this.serialSettings = new SerialSettings(variant);

            this.ClearHasChanged();

            this.Initialise();
        }
        /// <summary>
        /// Leaves canSettings and serialSettings null and does not wire OnModeChanged; field
        /// initialisers still create the radio and system settings. A site built this way relies on
        /// deserialisation to fill the remaining properties and on OnDataContractDeserialized for
        /// the wiring.
        /// </summary>
        internal Site() {
        }
        /// <summary>
        /// Detaches this site from the beacon collection and the mode callback, so those objects no
        /// longer call back into it.
        /// </summary>
        ~Site() {
            ObservableCollection<Beacon> beacons = this.SystemConfiguration?.Beacons;
            if (beacons != null)
                beacons.CollectionChanged -= this.Beacons_CollectionChanged;
            if (this.systemSettings != null)
                this.systemSettings.OnModeChanged = null;
        }
        /// <summary>
        /// Reading the identifier works only for the Vips variant. Any other variant shows a
        /// message box and then throws, so the upload paths, which read site.Identifier, also need
        /// a Vips site.
        /// </summary>
        public override uint Identifier {
            get {
                if (this.Variant == VariantType.Vips) {
                    return base.Identifier;
                }
                MessageBox.Show("Don't want to access site.Identifier, need to use the identifier of the rover.");
                throw new NotImplementedException();
            }
            set { base.Identifier = value; }
        }
        /// <summary>
        /// Stamped at construction and again on every save; the internal setter keeps outside
        /// callers from changing it.
        /// </summary>
        [DataMember(Order = 1)]
        public DateTime CreationDateTime {
            get;
            internal set;
        }
        [DataMember(Order = 2)]
        public double LatitudeRadians {
            get { return this.latitudeRadians; }
            set { this.SetProperty(ref this.latitudeRadians, value, ref this.hasChanged); }
        }
        [DataMember(Order = 3)]
        public double LongitudeRadians {
            get { return this.longitudeRadians; }
            set { this.SetProperty(ref this.longitudeRadians, value, ref this.hasChanged); }
        }
        [DataMember(Order = 4)]
        public double AltitudeMetres {
            get { return this.altitudeMetres; }
            set { this.SetProperty(ref this.altitudeMetres, value, ref this.hasChanged); }
        }
        [DataMember(Order = 5)]
        public double RotationAngleRadians {
            get { return this.rotationAngle; }
            set { this.SetProperty(ref this.rotationAngle, value, ref this.hasChanged); }
        }
        [DataMember(Order = 6)]
        public SystemSettings SystemConfiguration {
            get { return this.systemSettings; }
            set { this.SetProperty(ref this.systemSettings, value, ref this.hasChanged); }
        }
        [DataMember(Order = 7)]
        public RadioSettings Radio {
            get { return this.radioSettings; }
            set { this.SetProperty(ref this.radioSettings, value, ref this.hasChanged); }
        }
        [DataMember(Order = 8)]
        public CanSettings Can {
            get { return this.canSettings; }
            set { this.SetProperty(ref this.canSettings, value, ref this.hasChanged); }
        }
        [DataMember(Order = 9)]
        public SerialSettings Serial {
            get { return this.serialSettings; }
            set { this.SetProperty(ref this.serialSettings, value, ref this.hasChanged); }
        }
        /// <summary>
        /// Unlike the other settable properties, this one bypasses SetProperty, so assigning a
        /// table never sets the change flag itself. HasChanged instead finds differences by
        /// comparing against OriginalPingTable.
        /// </summary>
        [DataMember(Order = 10)]
        public List<List<byte>> PingTable {
            get { return this.pingTable; }
            set {
                this.pingTable = value;
                this.RaisePropertyChanged(nameof(this.PingTable));
            }
        }
        [DataMember(Order = 11)]
        public bool IsOutdoorIndoor {
            get { return this.isOutdoorIndoor; }
            set { this.SetProperty(ref this.isOutdoorIndoor, value, ref this.hasChanged); }
        }
        /// <summary>
        /// Setting this cascades. The allowed serial modes are re-announced, and an out-of-range
        /// SerialOutputMode is replaced by the first allowed one, which may in turn reset the
        /// output rate. Vb3iConnected also forces the Kalman filter off. Example: switching to
        /// StandAlone while the mode is Vb3iIntegration changes the mode to RacelogicBinary.
        /// </summary>
        [DataMember(Order = 12)]
        public ConfigurationType Configuration {
            get { return this.configuration; }
            set {
                this.SetProperty(ref this.configuration, value, ref this.hasChanged);
                this.RaisePropertyChanged(nameof(this.AvailableOutputModes));

                if (!this.AvailableOutputModes.Contains(this.SerialOutputMode)) {
                    this.SerialOutputMode = this.AvailableOutputModes[0];
                }

                if (value == ConfigurationType.Vb3iConnected)
                    this.IsKalmanFilterEnabled = false;
            }
        }
        /// <summary>
        /// Has no initialiser, so it is null unless deserialisation fills it. Every reader shown
        /// here treats null as an empty register set.
        /// </summary>
        [DataMember(Order = 13)]
        public List<RegisterSettings> RegisterSet {
             get;
             private set;
        }
        [DataMember(Order = 14)]
        public BinaryOutputType BinaryOutput {
            get { return this.binaryOutput; }
            set { this.SetProperty(ref this.binaryOutput, value, ref this.hasChanged); }
        }
        [DataMember(Order = 15)]
        public bool IsKalmanFilterEnabled {
            get { return this.isKalmanFilterEnabled; }
            set { this.SetProperty(ref this.isKalmanFilterEnabled, value, ref this.hasChanged); }
        }
        /// <summary>
        /// After a change, the allowed output rates are recomputed, and an unsupported current rate
        /// falls back to the first one, Hz100. For example, moving to Vb3iIntegration with a 10 Hz
        /// rate forces 100 Hz.
        /// </summary>
        [DataMember(Order = 16)]
        public SerialOutputModeType SerialOutputMode {
            get { return this.serialOutputMode; }
            set {
                this.SetProperty(ref this.serialOutputMode, value, ref this.hasChanged);
                this.RaisePropertyChanged(nameof(this.VipsAvailableOutputRates));

                if (!this.VipsAvailableOutputRates.Contains(this.SystemConfiguration.OutputRateHz)) {
                    this.SystemConfiguration.OutputRateHz = this.VipsAvailableOutputRates[0];
                }
            }
        }
        /// <summary>
        /// These private setter-only properties are read from JSON but never written, mapping
        /// alternative keys onto current properties. Each goes through a public setter, so that
        /// setter's cascades and change flag apply.
        /// </summary>
        [JsonProperty]
        private ObservableCollection<Beacon> Beacons {
            set => this.SystemConfiguration.Beacons = value;
        }
        [JsonProperty]
        private bool IsStandAlone {
            set => this.Configuration = value ? ConfigurationType.StandAlone : ConfigurationType.Vb3iConnected;
        }
        [JsonProperty]
        private ModeType Mode {
            set => this.SystemConfiguration.Mode = value;
        }
        /// <summary>
        /// Splits one combined value in two. Only VipsStandaloneKalmanFilterEnabled turns the
        /// filter on, and only Vb3iLegacy selects Vb3iIntegration; every other value selects
        /// RacelogicBinary.
        /// </summary>
        [JsonProperty]
        private OutputModeType OutputMode {
            set {
                this.IsKalmanFilterEnabled = value == OutputModeType.VipsStandaloneKalmanFilterEnabled;
                this.SerialOutputMode = value == OutputModeType.Vb3iLegacy ? SerialOutputModeType.Vb3iIntegration : SerialOutputModeType.RacelogicBinary;
            }
        }
        /// <summary>
        /// One specific value maps straight to DefaultBinaryOutput. Any other value is read bit by
        /// bit, with bit i becoming flag 1 &lt;&lt; i, for as many bits as the enum has named
        /// values. Example: 5 (binary 101) sets bits 0 and 2, giving flags 1 and 4. Bits beyond
        /// that count are ignored.
        /// </summary>
        [JsonProperty]
        private uint OutputFormat {
            set {
                if (value == 2947526575) {
                    this.BinaryOutput = DefaultBinaryOutput;
                } else {
                    BinaryOutputType outputmode = BinaryOutputType.None;
                    for (int i = 0; i < Enum.GetValues(typeof(BinaryOutputType)).Length; i++) {
                        if ((value & 0x01) == 0x01)
                            outputmode |= (BinaryOutputType)(1 << i);
                        value = value >> 1;
                    }
                    this.BinaryOutput = outputmode;
                }
            }
        }
        /// <summary>
        /// Vb3iConnected allows only Vb3iIntegration; every other configuration allows the two
        /// Racelogic binary modes. Index 0 of each list is the fallback used by the Configuration
        /// setter.
        /// </summary>
        public ReadOnlyCollection<SerialOutputModeType> AvailableOutputModes => this.Configuration == ConfigurationType.Vb3iConnected
            ? new ReadOnlyCollection<SerialOutputModeType>(new List<SerialOutputModeType> { SerialOutputModeType.Vb3iIntegration })
            : new ReadOnlyCollection<SerialOutputModeType>(new List<SerialOutputModeType> { SerialOutputModeType.RacelogicBinary, SerialOutputModeType.RacelogicBinaryExtendedRealtime });

        /// <summary>
        /// Snapshot of PingTable taken by Initialise, LoadConfigurationFile and
        /// SaveConfigurationFile. HasChanged compares against it element by element.
        /// </summary>
        private List<List<byte>> OriginalPingTable { get; set; } = new List<List<byte>>();

        /// <summary>
        /// A getter-only auto property, so it is always false. Its only role is to be named in the
        /// notification raised when the beacon collection changes.
        /// </summary>
        public bool ForceBeaconListUpdate {
            get;
        }
        /// <summary>
        /// True if any of the four settings objects reports a change, the ping table differs from
        /// its snapshot, or the site's own flag is set. The setter touches only the site's flag, so
        /// ClearHasChanged is needed to reset everything.
        /// </summary>
        public override bool HasChanged {
            get => (this.Radio.HasChanged || this.SystemConfiguration.HasChanged || this.Can.HasChanged || this.Serial.HasChanged || this.PingTableHasChanged(this.PingTable, this.OriginalPingTable)) || base.HasChanged;
            protected internal set => base.HasChanged = value;
        }
        /// <summary>
        /// Returning null for every property tells IDataErrorInfo bindings that no property has a
        /// validation error.
        /// </summary>
        public string this[string propertyName] {
            get { return null; }
        }
        public string Error {
            get {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Auto counts as HighAccuracy here. So rows built in Auto have 12 slots even when
        /// ModeAsHighAccuracyOrHighDynamic later resolves to HighDynamics and only the first 8 are
        /// sent.
        /// </summary>
        public int MaximumNumberOfPingTableElementsAllowed => (this.SystemConfiguration.Mode == ModeType.HighAccuracy || this.SystemConfiguration.Mode == ModeType.Auto)
                                                              ? MaximumNumberOfPingTableElementsAllowedHighAccuracy
                                                              : MaximumNumberOfPingTableElementsAllowedHighDynamics;

        /// <summary>
        /// Zero when SystemConfiguration is null, but the beacon list itself must not be null. A
        /// count above 255 would wrap in the byte cast.
        /// </summary>
        public byte NumberOfBeacons => (byte)(this.SystemConfiguration?.Beacons.Count ?? 0);

        /// <summary>
        /// Picks a byte layout by protocol version. Versions 0, 1 and 2 have their own layouts, and
        /// every other value, including negatives, uses the version 3 layout.
        /// </summary>
        public byte[] ConfigurationAsByteArray(uint identifier, int protocolVersion) {
            switch (protocolVersion) {
                case 0:
                    return this.ConfigurationAsByteArray_ProtocolVer0(identifier);
                case 1:
                    return this.ConfigurationAsByteArray_ProtocolVer1(identifier);
                case 2:
                    return this.ConfigurationAsByteArray_ProtocolVer2(identifier);
                default:
                    return this.ConfigurationAsByteArray_ProtocolVer3AndAbove(identifier);
            }
        }
        /// <summary>
        /// Version 0 layout: a 16-bit identifier; latitude and longitude in degrees plus altitude
        /// and rotation, all as floats; the inverted outdoor/indoor byte; a 0/1 byte that is 0 only
        /// for the configuration whose enum value is 0; the creation time; and the beacon count.
        /// Rotation is sent in radians, while latitude and longitude are converted to degrees.
        /// </summary>
        private byte[] ConfigurationAsByteArray_ProtocolVer0(uint identifier) => new List<byte>().Append((ushort)identifier)
        .Append(Convert.ToSingle(this.LatitudeRadians * Maths.RadiansToDegrees))
        .Append(Convert.ToSingle(this.LongitudeRadians * Maths.RadiansToDegrees))
        .Append(Convert.ToSingle(this.AltitudeMetres))
        .Append(Convert.ToSingle(this.RotationAngleRadians))
        .Append(this.IsOutdoorIndoor ? (byte)0 : (byte)1)
        .Append((byte)this.Configuration == 0 ? (byte)0 : (byte)1)
        .Append(this.CreationDateTime)
        .Append(this.NumberOfBeacons).ToArray();
        /// <summary>
        /// Version 1 replaces the 0/1 byte with the configuration's raw enum byte. It adds the
        /// resolved HighAccuracy/HighDynamics mode, the one-byte OutputModeType, the binary output
        /// flags as an int, and the filter latency multiplied by 10.
        /// </summary>
        private byte[] ConfigurationAsByteArray_ProtocolVer1(uint identifier) => new List<byte>().Append((ushort)identifier)
        .Append(Convert.ToSingle(this.LatitudeRadians * Maths.RadiansToDegrees))
        .Append(Convert.ToSingle(this.LongitudeRadians * Maths.RadiansToDegrees))
        .Append(Convert.ToSingle(this.AltitudeMetres))
        .Append(Convert.ToSingle(this.RotationAngleRadians))
        .Append(this.IsOutdoorIndoor ? (byte)0 : (byte)1)
        .Append((byte)this.Configuration)
        .Append((byte)this.ModeAsHighAccuracyOrHighDynamic)
        .Append((byte)this.GetOutputMode(this.SerialOutputMode, this.IsKalmanFilterEnabled))
        .Append((int)BinaryOutput)
        .Append(this.SystemConfiguration.SystemFilterLatency * 10)
        .Append(this.CreationDateTime)
        .Append(this.NumberOfBeacons).ToArray();
        /// <summary>
        /// Version 2 replaces the one-byte output mode with the 32-bit packed value, which also
        /// carries the output rate.
        /// </summary>
        private byte[] ConfigurationAsByteArray_ProtocolVer2(uint identifier) => new List<byte>().Append((ushort)identifier)
        .Append(Convert.ToSingle(this.LatitudeRadians * Maths.RadiansToDegrees))
        .Append(Convert.ToSingle(this.LongitudeRadians * Maths.RadiansToDegrees))
        .Append(Convert.ToSingle(this.AltitudeMetres))
        .Append(Convert.ToSingle(this.RotationAngleRadians))
        .Append(this.IsOutdoorIndoor ? (byte)0 : (byte)1)
        .Append((byte)this.Configuration)
        .Append((byte)this.ModeAsHighAccuracyOrHighDynamic)
        .Append(this.GetOutputMode(this.SerialOutputMode, this.IsKalmanFilterEnabled, this.SystemConfiguration.OutputRateHz))
        .Append((int)BinaryOutput)
        .Append(this.SystemConfiguration.SystemFilterLatency * 10)
        .Append(this.CreationDateTime)
        .Append(this.NumberOfBeacons).ToArray();
        /// <summary>
        /// Version 3 keeps the version 2 order but appends latitude and longitude as doubles
        /// instead of converting them to floats.
        /// </summary>
        private byte[] ConfigurationAsByteArray_ProtocolVer3AndAbove(uint identifier) => new List<byte>().Append((ushort)identifier)
        .Append(this.LatitudeRadians * Maths.RadiansToDegrees)
        .Append(this.LongitudeRadians * Maths.RadiansToDegrees)
        .Append(Convert.ToSingle(this.AltitudeMetres))
        .Append(Convert.ToSingle(this.RotationAngleRadians))
        .Append(this.IsOutdoorIndoor ? (byte)0 : (byte)1)
        .Append((byte)this.Configuration)
        .Append((byte)this.ModeAsHighAccuracyOrHighDynamic)
        .Append(this.GetOutputMode(this.SerialOutputMode, this.IsKalmanFilterEnabled, this.SystemConfiguration.OutputRateHz))
        .Append((int)BinaryOutput)
        .Append(this.SystemConfiguration.SystemFilterLatency * 10)
        .Append(this.CreationDateTime)
        .Append(this.NumberOfBeacons).ToArray();

        /// <summary>
        /// One pair per beacon, in list order; StandardUploadToVips sends this through
        /// SetBeaconMapping.
        /// </summary>
        public List<(byte FriendlyIdentifier, uint Identifier)> BeaconMapping {
            get {
                List<(byte FriendlyIdentifier, uint Identifier)> result = new List<(byte FriendlyIdentifier, uint Identifier)>();
                foreach (Beacon item in this.SystemConfiguration.Beacons)
                    result.Add((item.FriendlyIdentifier, item.Identifier));
                return result;
            }
        }

        /// <summary>
        /// Layout: a row count byte, an element count byte, then every row cut or padded to that
        /// element count. Null when there is no table.
        /// </summary>
        public byte[] _PingTableAsByteArray {
            get {
                return this.PingTable == null ? null : new byte[0].Append((byte)this.PingTable.Count).Append(this.NumberOfElementsInPingTable(this.PingTable)).AppendBeaconElements(this.PingTable, (ba, beacon) => ba.AppendFixedLengthByteArray(beacon.ToArray(), this.NumberOfElementsInPingTable(this.PingTable)));
            }
        }

        public string FileName {
            get { return this.fileName; }
            set {
                this.fileName = value;
                this.RaisePropertyChanged(nameof(this.FileName));
            }
        }

        /// <summary>
        /// The number of elements per row actually sent: the smaller of the beacon count and the
        /// cap for the resolved mode. Example: 5 beacons in HighAccuracy give 5, and 20 beacons in
        /// HighDynamics give 8. A null table gives 0 without consulting the mode.
        /// </summary>
        public byte NumberOfElementsInPingTable(List<List<byte>> pingTable) => pingTable == null ? (byte)0 : (byte)Math.Min(this.SystemConfiguration.Beacons.Count, this.ModeAsHighAccuracyOrHighDynamic == ModeType.HighAccuracy ? MaximumNumberOfPingTableElementsAllowedHighAccuracy : MaximumNumberOfPingTableElementsAllowedHighDynamics);

        /// <summary>
        /// CRC-16 CCITT over, in order: the configuration bytes, the beacons, the radio bytes, the
        /// register count plus the registers (only the count when there are none), the ping table
        /// row count, the element count, and each row truncated to that count. PingTable must not
        /// be null, because its Count is read directly.
        /// </summary>
        public ushort Checksum(uint identifier, int protocolVersion) {
            byte[] array = this.ConfigurationAsByteArray(identifier, protocolVersion).Append(this.BeaconAsByteArray(this.SystemConfiguration.Beacons)).Append(this.Radio.AsByteArray);

            byte[] registers = this.RegisterSetAsByteArray(this.RegisterSet);
            byte registerCount = (byte)(this.RegisterSet?.Count ?? 0);
            array = registers == null ? array.Append(registerCount) : array.Append(registerCount).Append(registers);
            byte pingElements = this.NumberOfElementsInPingTable(this.PingTable);

            array = array.Append((byte)this.PingTable.Count).Append(pingElements);
            foreach (var e in this.PingTable) {
                array = array.Append(e.Take(pingElements).ToArray());
            }
            return (ushort)Racelogic.Core.Checksum.Calculate(array, (uint)array.Length, PolynomialUnitType.PolynomialUnitCrc16Ccitt);
        }
        public VariantType Variant { get; private set; }

        /// <summary>
        /// Vb3iIntegration supports only 100 Hz. Every other serial mode adds 50, 20, 10, 5 and 1
        /// Hz, with 100 Hz always first as the fallback.
        /// </summary>
        public ReadOnlyCollection<OutputRate> VipsAvailableOutputRates
        {
            get
            {
               List<OutputRate> result = new List<OutputRate>() { OutputRate.Hz100 };

               if (this.SerialOutputMode != SerialOutputModeType.Vb3iIntegration)
               {
                   result.Add(OutputRate.Hz50);
                   result.Add(OutputRate.Hz20);
                   result.Add(OutputRate.Hz10);
                   result.Add(OutputRate.Hz5);
                   result.Add(OutputRate.Hz1);
               }

               return new ReadOnlyCollection<OutputRate>(result);
            }
        }

        /// <summary>
        /// Only Auto is resolved here; an explicit mode is returned unchanged.
        /// </summary>
        public ModeType ModeAsHighAccuracyOrHighDynamic {
            get {
                if (this.SystemConfiguration.Mode != ModeType.Auto)
                    return this.SystemConfiguration.Mode;

                // Auto mode returns high dynamics if there are more than 3 rovers or no more than 9 beacons.
                // Otherwise high accuracy is returned when the average distance between beacons in the ping table
                // (excluding the first entry) is less than 80 metres, and high dynamics when it is not.
                if (this.SystemConfiguration.Rovers?.Count > 3)
                    return ModeType.HighDynamics;
                if (this.SystemConfiguration.Beacons.Count <= MaximumNumberOfBeaconsForAutoModeBeforeDistanceCheckRequired )
                    return ModeType.HighDynamics;
                // Averages, over every row after row 0, the distance between the row's first entry
                // and its tenth entry (index 9). When the tenth slot is 0, the first entry is
                // compared with itself and yields MaximumDistanceBetweenBeacons, pushing the
                // average toward HighDynamics. This needs a non-null table with at least ten slots
                // per row, which the 12-slot rows built in Auto provide.
                return this.PingTable.Skip(1).Average(p => this.GetDistanceBetweeenBeacons(this.SystemConfiguration.Beacons[p[0] - 1], this.SystemConfiguration.Beacons[this.BeaconToRangeTo(p, 9) - 1])) < MaximumDistanceForAutoModeToReturnHighDynamics
                    ? ModeType.HighAccuracy : ModeType.HighDynamics;
            }
        }

        /// <summary>
        /// A beacon compared with itself reports MaximumDistanceBetweenBeacons instead of a
        /// measured distance. Every value is also printed to the console.
        /// </summary>
        private double GetDistanceBetweeenBeacons(Beacon beacon1, Beacon beacon2) {
            double distance = beacon1 == beacon2 ? MaximumDistanceBetweenBeacons : beacon1.DistanceFromBeacon(beacon2);
            Console.WriteLine(distance);
            return distance;
        }

        /// <summary>
        /// Falls back to the row's first beacon when the requested slot is padding, so the caller
        /// never indexes Beacons with 0 - 1.
        /// </summary>
        private int BeaconToRangeTo(List<byte> pingTableRow, int indexToCheck) => pingTableRow[indexToCheck] == 0 ? pingTableRow[0] : pingTableRow[indexToCheck];

        /// <summary>
        /// Rebuilds the table from the site's beacons, or sets it to null when the site has no
        /// beacons.
        /// </summary>
        public static void CalculatePingTable(Site site) => site.PingTable = site?.SystemConfiguration?.Beacons?.Count > 0
            ? site.PingTable = site.CalculatePingTable(site.SystemConfiguration.Beacons)
            : null;

        #region Serialization

        /// <summary>
        /// Json.NET and the DataContract serializer both call this after reading. It re-wires the
        /// mode callback that the public constructor would otherwise set, then trims excess beacons
        /// before cross-linking, so trimmed beacons are never referenced.
        /// </summary>
        [OnDeserialized]
        private void OnDataContractDeserialized(StreamingContext context) {
            this.SystemConfiguration.OnModeChanged = this.OnModeChanged;

            // Ensure that there are no more beacons than the maximum allowed.
            while (this.SystemConfiguration.Beacons.Count > MaximumNumberOfBeaconsAllowed)
                this.SystemConfiguration.Beacons.RemoveAt(this.SystemConfiguration.Beacons.Count - 1);

            // Update the beacons so they know what the other beacons are so they can return distance from beacons.
            foreach (var beacon in SystemConfiguration.Beacons) {
                // Each beacon, and below each rover, receives the full list, so distance lookups
                // between them can find their neighbours.
                beacon.SetBeacons(this.SystemConfiguration.Beacons);
            }
            foreach (var rover in SystemConfiguration.Rovers)
                rover.SetRovers(this.SystemConfiguration.Rovers);

            // Runs last, so the ping table snapshot reflects the loaded table and the subscription
            // is made on the trimmed beacon list.
            this.Initialise();
        }

        #endregion
        #region UploadToVIPS

        /// <summary>
        /// Matches on the numeric ID taken from the device name. int.Parse throws if that part is
        /// not a number, and null is returned when no unit matches.
        /// </summary>
        public static IVipsUnit GetIVipsUnitFromBluetoothDeviceName(string deviceName, IEnumerable<IVipsUnit> units) => units.Where(unit => unit.Identifier == int.Parse(Bluetooth.GetIdFromDeviceName(deviceName))).FirstOrDefault();

        /// <summary>
        /// Runs the synchronous upload on a thread-pool thread, so the status callbacks and any
        /// Messenger queries are raised from that thread, not from the caller's.
        /// </summary>
        public static async Task<(IVipsUnit, bool, string, string)> UploadToVipsAsync(Site site, Comms comPort, string portName, bool isDynamicUpload, bool allowSavingOfSettings, Action<string> updateStatus, Action<string> updateConnectedUnit, IVipsUnit bluetoothUnit, int timeoutMilliseconds = 5000) => await Task.Run(() => UploadToVips(site, comPort, portName, isDynamicUpload, allowSavingOfSettings, updateStatus, updateConnectedUnit, bluetoothUnit, timeoutMilliseconds));

        /// <summary>
        /// Returns the configured unit (or the Bluetooth unit passed in when identification fails),
        /// whether configuration succeeded, the full message log, and a short summary from
        /// GetUploadSummary. The steps run strictly in order, and each failure stops the chain with
        /// its own message.
        /// </summary>
        public static (IVipsUnit Unit, bool UploadSuccessful, string SuccessMessage, string ErrorMessage) UploadToVips(Site site, Comms comPort, string portName, bool isDynamicUpload, bool allowSavingOfSettings, Action<string> updateStatus, Action<string> updateConnectedUnit, IVipsUnit bluetoothUnit, int timeoutMilliseconds = 5000) {
            bool result = false;
            StringBuilder message = new StringBuilder(); //Message to user
            string uploadSummary = "";
            IVipsUnit uploadedUnit = bluetoothUnit;
            updateConnectedUnit?.Invoke($"{Resources.DetectingUnit}{(bluetoothUnit == null ? "" : " " + Bluetooth.RemoveTrailingLineFeed(bluetoothUnit.BluetoothInformation.DeviceName))}");

            // The port is opened just before the try block, and the finally block closes it on
            // every path that enters the try, including when PortIsOpen turns out false.
            comPort.OpenPort.Execute(portName);
            try {
                if (comPort.PortIsOpen) {
                    string bluetoothDesciptor = bluetoothUnit == null ? "" : Bluetooth.RemoveTrailingLineFeed(bluetoothUnit.BluetoothInformation.DeviceName) + " : "; //used for updating status

                    uint uniqueId = 0;
                    ConnectedUnitType connectedUnitType = ConnectedUnitType.None;
                    updateStatus?.Invoke(bluetoothDesciptor + Resources.SetQuiet);

                    //Set the unit into keep quiet mode
                    comPort.SetQuiet(2000);
                    updateStatus?.Invoke(bluetoothDesciptor + Resources.GetUnitInformation);

                    //Get some data off the connected unit
                    if (comPort.GetFirmwareVersion(true, out bool isRover, out Version firmwareVersion, out Version bootVersion, out string bootloaderDescriptor, new List<int> { 115200 })) {
                        connectedUnitType = isRover ? ConnectedUnitType.Rover : ConnectedUnitType.Beacon;

                        updateStatus?.Invoke(bluetoothDesciptor + Resources.GetProtocolVersion);

                        TxDataResult commsResult = comPort.GetProtocolVersion(out int unitProtocolVersion, 5000);

                        if (commsResult == TxDataResult.Success) {
                            // A unit reporting a newer protocol than CurrentProtocolVersion is
                            // rejected as out of date. Equal or older versions continue and are
                            // sent the byte layout for their own version.
                            if (CurrentProtocolVersion >= unitProtocolVersion) {
                                updateStatus?.Invoke(bluetoothDesciptor + Resources.ReadUnitSerialNumber);
                                commsResult = comPort.GetBeaconUniqueIdentifier(out uniqueId, 5000);

                                if (commsResult == TxDataResult.Success) {
                                    // May change the type: a unit reporting as a beacon but listed
                                    // as a rover comes back as Rover, and a single-rover site may
                                    // adopt the unit's ID.
                                    connectedUnitType = IsConnectedUnitValidForCurrentConfiguration(connectedUnitType, uniqueId, site.SystemConfiguration, allowSavingOfSettings);
                                    if (connectedUnitType != ConnectedUnitType.None) {
                                        //Connected unit and site match
                                        uploadedUnit = connectedUnitType != ConnectedUnitType.Rover ? site.SystemConfiguration.Beacons.First(b => b.Identifier == uniqueId) : site.SystemConfiguration.Rovers.First(r => r.Identifier == uniqueId);
                                        uploadedUnit.Status = BeaconStatus.Configuring;

                                        updateConnectedUnit?.Invoke($"{(connectedUnitType == ConnectedUnitType.Rover ? Resources.ConnectedToRover : Resources.ConnectedToBeacon)} ID: {uniqueId}");

                                        if (isDynamicUpload)
                                            result = DynamicUploadToVips(site, comPort, uniqueId, connectedUnitType == ConnectedUnitType.Rover, unitProtocolVersion, updateStatus, updateConnectedUnit, message, ref uploadSummary, timeoutMilliseconds, bluetoothDesciptor);
                                        else
                                            result = StandardUploadToVips(site, comPort, uniqueId, connectedUnitType == ConnectedUnitType.Rover, unitProtocolVersion, updateStatus, updateConnectedUnit, message, ref uploadSummary, timeoutMilliseconds, bluetoothDesciptor);

                                        //update the status of the uploaded unit
                                        if (uploadedUnit != null) {
                                            // On success, the unit is also deselected for
                                            // Bluetooth upload so it is not picked again.
                                            if (result) {
                                                uploadedUnit.Status = BeaconStatus.Configured;
                                                uploadedUnit.IsSelectedForBluetoothUpload = false;
                                            } else
                                                uploadedUnit.Status = BeaconStatus.Error;
                                        }
                                    } else {
                                        // A unit that is not part of the site is reported by ID
                                        // and left unconfigured.
                                        commsResult = TxDataResult.InvalidResponse;
                                        message.AppendLine($"{string.Format(Resources.UnitNotDefined, uniqueId)}");
                                        uploadSummary = string.Format(Resources.UnitNotDefined, uniqueId);
                                    }
                                } else {
                                    message.AppendLine($"{Resources.ErrorReadingUnitIdentifier}{Environment.NewLine}{commsResult}");
                                    uploadSummary = Resources.ErrorReadingUnitIdentifier;
                                }
                            } else {
                                message.AppendLine($"{Resources.SoftwareIsOutOfDate}{Environment.NewLine}{Resources.PleaseUpgradeToLatestVersion}");
                                uploadSummary = $"{Resources.SoftwareIsOutOfDate}{Environment.NewLine}{Resources.PleaseUpgradeToLatestVersion}";
                            }
                        } else {
                            message.AppendLine($"{Resources.ErrorReadingProtocolVersion}{Environment.NewLine}{commsResult}");
                            uploadSummary = Resources.ErrorReadingProtocolVersion;
                        }
                    } else {
                        message.AppendLine($"{Resources.ErrorReadingUnitInformation}");
                        if (!string.IsNullOrEmpty(bootloaderDescriptor)) message.AppendLine($"{bootloaderDescriptor}");
                        uploadSummary = Resources.ErrorReadingUnitInformation;
                    }

                    // Runs on every path once the port is open. The summary stays empty only when
                    // every step succeeded, and GetUploadSummary turns that into a success line.
                    uploadSummary = GetUploadSummary(site.FileName, connectedUnitType, uniqueId, firmwareVersion, uploadSummary);
                } else
                    message.AppendLine($"{Resources.FailedToOpenComPort}");
            } finally {
                // Bluetooth connections get the fuller cleanup; wired ports are only closed.
                if (bluetoothUnit != null) {
                    comPort.ClosePortAndCleanup();
                } else
                    comPort.ClosePort.Execute(null);
            }

            return (uploadedUnit, result, message.ToString(), uploadSummary);
        }
        /// <summary>
        /// Sends, in order: the site configuration with beacons, the rover measurement information
        /// (rovers only), the radio configuration with registers, the ping table, the beacon
        /// mapping, the checksum from Checksum, and finally a microcontroller reset. Each step runs
        /// only if the previous one returned Success; the first failure records its message and
        /// summary and stops.
        /// </summary>
        private static bool StandardUploadToVips(Site site, Comms comPort, uint uniqueId, bool isRover, int protocolVersion, Action<string> updateStatus, Action<string> updateConnectedUnit, StringBuilder message, ref string uploadSummary, int timeoutMilliseconds, string bluetoothDesciptor) {
            bool result = false;
            updateStatus?.Invoke(Resources.SetSiteConfiguration + " : " + (isRover ? Resources.Rover : Resources.Beacon));

            // Uses the unit's protocol version, so older units receive the older byte layout.
            // Reading site.Identifier requires the Vips variant.
            TxDataResult commsResult = comPort.SetSiteConfiguration(site.ConfigurationAsByteArray(site.Identifier, protocolVersion), site.NumberOfBeacons, site.BeaconAsByteArray(site.SystemConfiguration.Beacons), out string message_SetSiteConfiguration, timeoutMilliseconds);
            if (commsResult == TxDataResult.Success) {
                if (isRover) {
                    updateStatus?.Invoke(bluetoothDesciptor + Resources.SetMeasurementInformation);
                    // The rover's own entry is found by ID and serialised with the resolved mode.
                    commsResult = comPort.SetMeasurementInformation(site.SystemConfiguration.RoverAsByteArray(site.SystemConfiguration.Rovers.First(r => r.Identifier == uniqueId), protocolVersion, site.ModeAsHighAccuracyOrHighDynamic), timeoutMilliseconds);
                }
                if (commsResult == TxDataResult.Success) {
                    updateStatus?.Invoke(bluetoothDesciptor + Resources.SetRadioConfiguration);
                    commsResult = comPort.SetUwbRadioConfiguration(site.Radio.AsByteArray, (byte)(site.RegisterSet?.Count ?? 0), site.RegisterSetAsByteArray(site.RegisterSet), timeoutMilliseconds);

                    if (commsResult == TxDataResult.Success) {
                        updateStatus?.Invoke(bluetoothDesciptor + Resources.SetPingTable);
                        commsResult = comPort.SetPingTable(site.NumberOfElementsInPingTable(site.PingTable), site.PingTable, out string message_SetPingtable, timeoutMilliseconds);
                        if (commsResult == TxDataResult.Success) {
                            updateStatus?.Invoke(bluetoothDesciptor + Resources.SetBeaconMapping);
                            commsResult = comPort.SetBeaconMapping(site.BeaconMapping, out string message_setBeaconMapping, 50, timeoutMilliseconds);
                            if (commsResult == TxDataResult.Success) {
                                updateStatus?.Invoke(bluetoothDesciptor + Resources.SetSiteChecksum);
                                // Computed with the same identifier and protocol version as the
                                // first step, so the checksum covers exactly the configuration
                                // layout that was sent.
                                commsResult = comPort.SetSiteConfigurationChecksum(site.Checksum(site.Identifier, protocolVersion), timeoutMilliseconds);
                                if (commsResult == TxDataResult.Success) {
                                    updateStatus?.Invoke(bluetoothDesciptor + Resources.ResetUnit);
                                    comPort.ResetMicrocontroller();

                                    // Success is declared once the checksum has been accepted and
                                    // the reset issued.
                                    result = true;
                                    message.AppendLine($"{Resources.SiteConfigurationSet}");
                                } else {
                                    message.AppendLine($"{Resources.ErrorSettingChecksum}{Environment.NewLine}{commsResult}");
                                    uploadSummary = Resources.ErrorSettingChecksum;
                                }
                            } else {
                                message.AppendLine($"{message_setBeaconMapping}");
                                uploadSummary = message_setBeaconMapping;
                            }
                        } else {
                            message.AppendLine($"{message_SetPingtable}");
                            uploadSummary = message_SetPingtable;
                        }
                    } else {
                        message.AppendLine($"{Resources.ErrorSettingRadioConfiguration}{Environment.NewLine}{commsResult}");
                        uploadSummary = Resources.ErrorSettingRadioConfiguration;
                    }
                } else {
                    message.AppendLine($"{Resources.ErrorSettingMeasurmentInformation}{Environment.NewLine}{commsResult}");
                    uploadSummary = Resources.ErrorSettingMeasurmentInformation;
                }
            } else {
                message.AppendLine($"{message_SetSiteConfiguration}");
                uploadSummary = message_SetSiteConfiguration;
            }
            return result;
        }
        /// <summary>
        /// Only rovers accept a dynamic update, sent in order: start, ping table, beacons, end,
        /// then leaving LPC mode. Radio settings, registers, beacon mapping and checksum are not
        /// sent. The start, beacon and end steps use a fixed 5000 ms timeout, while the ping table
        /// step uses timeoutMilliseconds.
        /// </summary>
        private static bool DynamicUploadToVips(Site site, Comms comPort, uint uniqueId, bool isRover, int protocolVersion, Action<string> updateStatus, Action<string> updateConnectedUnit, StringBuilder message, ref string uploadSummary, int timeoutMilliseconds, string bluetoothDesciptor) {
            bool result = false;
            if (!isRover) {
                message.AppendLine($"{Resources.DynamicUploadOnlySupportedByRovers}");
                uploadSummary = Resources.DynamicUploadOnlySupportedByRovers;
                return result;
            }

            updateStatus?.Invoke(bluetoothDesciptor + Resources.SetDynamicSiteConfiguration);

            TxDataResult commsResult = comPort.StartDynamicUpload(5000);
            if (commsResult == TxDataResult.Success) {
                updateStatus?.Invoke(bluetoothDesciptor + Resources.SetPingTable);
                commsResult = comPort.SetPingTable(site.NumberOfElementsInPingTable(site.PingTable), site.PingTable, out string message_SetPingtable, timeoutMilliseconds);
                if (commsResult == TxDataResult.Success) {
                    // Shares the ping table's message variable, so a beacon failure reports
                    // whatever SendBeacons writes there.
                    commsResult = comPort.SendBeacons(site.NumberOfBeacons, site.BeaconAsByteArray(site.SystemConfiguration.Beacons), ref message_SetPingtable, 5000);
                    if (commsResult == TxDataResult.Success) {
                        commsResult = comPort.EndDynamicUpload(5000);
                        if (commsResult == TxDataResult.Success) {
                            //resetting to exit LPC mode
                            if (comPort.ExitLpcMode(5000)) {
                                result = true;
                                message.AppendLine($"{Resources.DynamicSetUpdated}");
                            } else {
                                message.AppendLine($"{Resources.ErrorOccuredResettingRoverUnit}{Environment.NewLine}{commsResult}");
                                uploadSummary = Resources.ErrorOccuredResettingRoverUnit;
                            }
                        } else {
                            message.AppendLine($"{Resources.ErrorSettingDynamicUploadEnd}{Environment.NewLine}{commsResult}");
                            uploadSummary = Resources.ErrorSettingDynamicUploadEnd;
                        }
                    } else {
                        message.AppendLine($"{message_SetPingtable}");
                        uploadSummary = message_SetPingtable;
                    }
                } else {
                    message.AppendLine($"{message_SetPingtable}");
                    uploadSummary = message_SetPingtable;
                }
            } else {
                message.AppendLine($"{Resources.ErrorSettingDynamicUploadStart}{Environment.NewLine}{commsResult}");
                uploadSummary = Resources.ErrorSettingDynamicUploadStart;
            }

            return result;
        }
        /// <summary>
        /// Returns the type the unit should be configured as, or None when it does not belong to
        /// the site.
        /// </summary>
        private static ConnectedUnitType IsConnectedUnitValidForCurrentConfiguration(ConnectedUnitType unitType, uint unitIdentifier, SystemSettings configuration, bool allowSavingOfSettings) {
            ConnectedUnitType result = configuration.ContainsUnit(unitType, unitIdentifier) ? unitType : ConnectedUnitType.None;

            // Either the connected unit is a rover and the current site allows single and multi rover configurations or the connected unit is a beacon
            if (result == ConnectedUnitType.None && unitType == ConnectedUnitType.Rover && configuration.Rovers.Count == 1) {
                // If the ID of the rover being used doesn't match the ID of the newly connected Rover then the user can choose
                // to modify the existing site to match the connect unit (either automatically, or if the user has selected
                // to be queried they are asked). If the configuration will be overwritten any modifications to the configuration
                // are saved. The user can deny the overwrite to help prevent accidental overwriting.
                bool saveRequired = false;
                // When the single rover's ID is 0, it is replaced without any query, provided
                // saving is allowed.
                if (configuration.Rovers[0].Identifier == 0) {
                    saveRequired = allowSavingOfSettings;
                } else {
                    if (allowSavingOfSettings) {
                        // saveRequired changes only if a recipient invokes the callback before
                        // Send returns. With no recipient, the rover is left as it is and the unit
                        // is rejected.
                        Messenger.Default.Send(new YesNoQueryMessageParam(Resources.RoverIdDoesNotMatchMultiRoverSetupQuery, updateRoverId => { saveRequired = updateRoverId && allowSavingOfSettings; }));
                    }
                }
                if (saveRequired) {
                    configuration.Rovers[0].Identifier = unitIdentifier;
                    // Asks, through the messenger, for the edited site to be saved, then accepts
                    // the unit as the rover.
                    Messenger.Default.Send(new SaveSiteMessageParam());
                    result = ConnectedUnitType.Rover;
                }
            } else if (result == ConnectedUnitType.None && unitType != ConnectedUnitType.Rover) {
                // A unit that reports as a beacon but whose ID is listed among the rovers is
                // treated as a rover.
                result = configuration.ContainsUnit(ConnectedUnitType.Rover, unitIdentifier) ? ConnectedUnitType.Rover : ConnectedUnitType.None;
            }

            return result;
        }
        /// <summary>
        /// The first line is the file name. The second is Success or Fail, followed by the unit
        /// type and ID when known and the firmware version unless it is missing or 0.0. The failure
        /// text follows only on failure.
        /// </summary>
        private static string GetUploadSummary(string fileName, ConnectedUnitType connectedUnitType, uint unitIdentifier, Version firmwareVersion, string summary) =>
            new StringBuilder()
            .AppendLine(fileName)
            .Append(string.IsNullOrWhiteSpace(summary) ? Resources.Success : Resources.Fail)
            .Append(connectedUnitType == ConnectedUnitType.None ? "" : $" : {connectedUnitType.LocalisedString()} {unitIdentifier}")
            .AppendLine(firmwareVersion == null || firmwareVersion.CompareTo(new Version()) == 0 ? "" : $", v{firmwareVersion}")
            .AppendLine(string.IsNullOrWhiteSpace(summary) ? "" : summary).ToString();

        #endregion
        #region File Handling

        /// <summary>
        /// Any read or parse failure, including a null result, is printed to the console and null
        /// is returned. On success, the file name is recorded, the ping table snapshot taken and
        /// all change flags cleared, so a freshly loaded site reports no changes.
        /// </summary>
        public static Site LoadConfigurationFile(string filename) {

            Site result = null;
            try {
                result = (Site)JsonConvert.DeserializeObject(File.ReadAllText(filename), typeof(Site));
                result.FileName = filename;
                result.OriginalPingTable = result.CopyPingTable(result.PingTable);
                result.ClearHasChanged();
            }
            catch (Exception x) {
                Console.WriteLine(x.Message);
            }
            return result;
        }
        public static void SaveConfigurationFile(string filename, Site site) {
            // The creation time is stamped before serialising, so the file records the save time.
            // Write errors propagate, and the snapshot and flags are updated only after a
            // successful write.
            site.CreationDateTime = DateTime.Now;
            File.WriteAllText(filename, JsonConvert.SerializeObject(site, Formatting.Indented));
            site.OriginalPingTable = site.CopyPingTable(site.PingTable);
            site.FileName = filename;
            site.ClearHasChanged();
        }
        #endregion
        #region Misc
        /// <summary>
        /// Null when the site's beacon list is empty. Uploads and the checksum pass the result
        /// straight on.
        /// </summary>
        public byte[] BeaconAsByteArray(IList<Beacon> beacons) => this.SystemConfiguration?.Beacons?.Count == 0 ? null : new List<byte>().Append(this.SystemConfiguration.Beacons).ToArray();
        /// <summary>
        /// Requires all four settings objects to be present.
        /// </summary>
        public override void ClearHasChanged() {
            this.SystemConfiguration.ClearHasChanged();
            this.Radio.ClearHasChanged();
            this.Can.ClearHasChanged();
            this.Serial.ClearHasChanged();
            this.HasChanged = false;
        }
        /// <summary>
        /// Collects every warning instead of stopping at the first; the configuration is valid only
        /// when none were added.
        /// </summary>
        public (bool IsValid, string ErrorMessage) ConfigurationIsValidForUpload() {
            StringBuilder result = new StringBuilder();
            if (this.Configuration == ConfigurationType.Vb3iConnected && this.LatitudeRadians == 0 && this.LongitudeRadians == 0) {
                result.AppendLine(Resources.IntegratedModeLocationWarning);
            }
            // A valid table has the search pattern row plus one row per beacon; a missing table is
            // not valid.
            if (this.PingTable?.Count != this.SystemConfiguration.Beacons.Count + 1) {
                result.AppendLine(Resources.PingTableLengthWarning);
            }
            if (this.SystemConfiguration.Rovers.Count > 1) {
                // Checked only with more than one rover. Rovers sharing an identifier produce a
                // single warning, however many clash.
                if (this.SystemConfiguration.Rovers.GroupBy(r => r.Identifier).Any(g => g.Count() > 1)) {
                    result.AppendLine(Resources.MultipleRoversUsingTheSameSerialNumber);
                }
            }
            return (result.Length == 0, result.ToString());
        }
        /// <summary>
        /// Null for a missing or empty register set; uploads and the checksum then carry only a
        /// zero count.
        /// </summary>
        public byte[] RegisterSetAsByteArray(IList<RegisterSettings> registers) => registers == null || registers.Count == 0 ? null : new List<byte>().Append(registers).ToArray();
        /// <summary>
        /// Returns beacons.Count + 1 rows, which is the length ConfigurationIsValidForUpload checks
        /// for. Returns null when there are no beacons.
        /// </summary>
        internal List<List<byte>> CalculatePingTable(IList<Beacon> beacons) {
            // The AutoGenerate function takes the list of beacons (after any unused ones have
            // been removed by the user. The search pattern is generated and then the ping table.

            List<List<byte>> result = null;
            if (beacons?.Count > 0) {
                result = (new List<List<byte>> { GenerateSearchPattern(beacons) });

                // Now calculate the table of distances to beacons sorted in nearest to furthest order.
                // Then store the indexes into the beacon list not the IDs as the rover software needs to
                // convert quickly.

                List<KeyValuePair<Beacon, double>> d = new List<KeyValuePair<Beacon, double>>(beacons.Count);
                // For every beacon to calculate row of distances
                foreach (Beacon be in beacons) {
                    // Calculate distances to all beacons used for ranging
                    d.Clear();
                    // Beacons not used for ranging still get their own row but never appear as
                    // targets.
                    foreach (Beacon b in beacons.Where(b => b.IsUsedForRanging)) {
                        d.Add(new KeyValuePair<Beacon, double>(b, be.DistanceFromBeacon(b)));
                    }
                    // Sort so nearest is first
                    d.Sort((x, y) => x.Value.CompareTo(y.Value));
                    List<byte> r = new List<byte>(d.Count);
                    // Only beacons strictly closer than MaximumDistanceBetweenBeacons are listed.
                    // Example: if a beacon's ranging beacons, sorted by distance, are the third
                    // and then the first in the list, its row starts 3, 1. The rest is zero
                    // padding, up to 12 slots in HighAccuracy or Auto and 8 in HighDynamics.
                    foreach (var b in d.Where(kv => kv.Value < MaximumDistanceBetweenBeacons)) {
                        r.Add((byte)(beacons.IndexOf(b.Key) + 1));
                        if (r.Count == MaximumNumberOfPingTableElementsAllowed)
                            break;
                    }

                    // In case there are fewer beacons than the maximum number of ping table elements
                    while (r.Count < MaximumNumberOfPingTableElementsAllowed)
                        r.Add(0);

                    result.Add(new List<byte>(r));
                }
            }

            return result;
        }

        /// <summary>
        /// Farthest-point order: starting at the first ranging beacon, each step adds the ranging beacon
        /// whose nearest distance to the path so far is largest, spreading early pings across the
        /// site.
        /// </summary>
        internal List<byte> GenerateSearchPattern(IList<Beacon> beacons) {
            List<byte> result = null;
            if (beacons?.Count > 0) {
                // The count of ranging beacons bounds the loop. With none, the path stays empty
                // and the result is all zeros.
                int usedBeaconCount = beacons.Sum(b => b.IsUsedForRanging ? 1 : 0);
                List<Beacon> path = beacons.Where(b => b.IsUsedForRanging).Take(1).ToList();
                while (path.Count < usedBeaconCount) {
                    // Both values are replaced for the first candidate, since MinDist is reset for
                    // each candidate and any distance beats -1.
                    double MinDist = 999, MaxDist = -1;
                    int NextNode = 0;
                    for (int i = 0; i < beacons.Count; i++) {
                        if (beacons[i].IsUsedForRanging) {
                            if (!path.Contains(beacons[i])) {
                                // The distance to the first path member always counts. Later
                                // members count only when their distance is positive, so a zero
                                // distance to them never lowers MinDist.
                                MinDist = beacons[i].DistanceFromBeacon(path[0]);
                                for (int j = 1; j < path.Count; j++) {
                                    double distToPath = beacons[i].DistanceFromBeacon(path[j]);
                                    if (distToPath > 0 && distToPath < MinDist) MinDist = distToPath;
                                }
                                // The strict comparison keeps the earliest beacon on ties.
                                // Example: say two other ranging beacons lie 10 and 30 from the
                                // first and 20 from each other. The pattern is then 1, 3, 2,
                                // followed by zeros.
                                if (MinDist > MaxDist) {
                                    MaxDist = MinDist;
                                    NextNode = i;
                                }
                            }
                        }
                    }
                    path.Add(beacons[NextNode]);
                }

                result = new List<byte>();
                // Truncated to the row cap for the current mode and padded with zeros, like the
                // other ping table rows.
                foreach (var b in path) {
                    result.Add((byte)(beacons.IndexOf(b) + 1));
                    if (result.Count == MaximumNumberOfPingTableElementsAllowed)
                        break;
                }
                while (result.Count < MaximumNumberOfPingTableElementsAllowed)
                    result.Add(0);
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Count-prefixed beacon bytes, or a single zero byte when the list is null or empty.
        /// </summary>
        private byte[] BeaconsWithCountAsByteArray(IList<Beacon> beacons) => beacons == null || beacons.Count == 0
                                                                             ? new byte[] { 0 }
                                                                             : new List<byte>().Append((byte)beacons.Count).Append(beacons).ToArray();

        /// <summary>
        /// Any add, remove, replace or move in the beacon collection raises a change notification
        /// for ForceBeaconListUpdate, so bound views refresh.
        /// </summary>
        private void Beacons_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => this.RaisePropertyChanged(nameof(this.ForceBeaconListUpdate));

        /// <summary>
        /// Copies the identifier, position and delay of each beacon into new Beacon objects built
        /// on the same neighbour list.
        /// </summary>
        private List<Beacon> CopyBeacons(IList<Beacon> data) {
            List<Beacon> result = new List<Beacon>(data.Count);
            foreach (Beacon b in data) {
                result.Add(new Beacon(b.Beacons) {
                    Identifier = b.Identifier,
                    XMetres = b.XMetres,
                    YMetres = b.YMetres,
                    UpMetres = b.UpMetres,
                    DelayMetres = b.DelayMetres
                });
            }
            return result;
        }

        /// <summary>
        /// Deep copy, so later edits to PingTable rows cannot alter the snapshot that HasChanged
        /// compares against. Null stays null.
        /// </summary>
        private List<List<byte>> CopyPingTable(List<List<byte>> data) {
            if (data == null) return null;

            List<List<byte>> result = new List<List<byte>>(data.Count);
            foreach (List<byte> i in data) {
                result.Add(new List<byte>(i.Count));
                foreach (var j in i) {
                    result[result.Count - 1].Add(j);
                }
            }
            return result;
        }

        /// <summary>
        /// Vb3iIntegration always maps to Vb3iLegacy, whatever the filter setting. Otherwise the
        /// Kalman flag picks between the two standalone values.
        /// </summary>
        private OutputModeType GetOutputMode(SerialOutputModeType serialOutputMode, bool isKalmanFilterEnabled) => serialOutputMode == SerialOutputModeType.Vb3iIntegration ? OutputModeType.Vb3iLegacy : isKalmanFilterEnabled ? OutputModeType.VipsStandaloneKalmanFilterEnabled : OutputModeType.VipsStandaloneKalmanFilterDisabled;

        /// <summary>
        /// Packs three fields: 100 divided by the rate's byte value, minus 1, in the top byte; the
        /// serial mode value shifted left by one; and bit 0, set when the Kalman filter is off.
        /// Example: rate value 10, serial mode value 2 and the filter off give 9 &lt;&lt; 24 | 4 |
        /// 1 = 0x09000005.
        /// </summary>
        internal uint GetOutputMode(SerialOutputModeType serialOutputMode, bool isKalmanFilterEnabled, OutputRate outputRateHz) => (uint)(((100 / (byte)outputRateHz) - 1) << 24 | (byte)serialOutputMode << 1 | (isKalmanFilterEnabled ? 0x0 : 0x1));

        /// <summary>
        /// Order-sensitive: the same beacons in a different order count as changed, and so does a
        /// null on only one side.
        /// </summary>
        private bool HaveBeaconsChanged(IList<Beacon> lhs, IList<Beacon> rhs) {
            bool result = lhs == null && (rhs != null) || (lhs != null) && rhs == null;
            if (!result) {
                if (lhs.Count != rhs.Count)
                    result = true;
                else {
                    // If any of the beacons have been modified then the beacons have changed.
                    for (int i = 0; i < lhs.Count; ++i) {
                        if (lhs[i].IsModified(rhs[i])) {
                            result = true;
                            break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Called from the public constructor and after deserialisation. The snapshot must follow
        /// the table being in place, otherwise HasChanged reports a change straight away.
        /// </summary>
        private void Initialise() {
            this.OriginalPingTable = this.CopyPingTable(this.PingTable);
            this.SystemConfiguration.Beacons.CollectionChanged += this.Beacons_CollectionChanged;
        }

        /// <summary>
        /// Runs on the calling thread, so PingTable is not replaced while other code reads it.
        /// </summary>
        private void OnModeChanged() => CalculatePingTable(this);

        /// <summary>
        /// True when exactly one side is null, the row counts differ, or any row differs in length
        /// or in any element. Two nulls count as unchanged.
        /// </summary>
        private bool PingTableHasChanged(List<List<byte>> lhs, List<List<byte>> rhs) {
            bool result = lhs == null && (rhs != null) || (lhs != null) && rhs == null;
            if (!result) {
                if (lhs != null && rhs != null) {
                    if (lhs.Count != rhs.Count)
                        result = true;
                    else {
                        for (int i = 0; i < lhs.Count; ++i) {
                            if (lhs[i].Count != rhs[i].Count) {
                                result = true;
                                break;
                            }

                            for (int j = 0; j < lhs[i].Count; ++j) {
                                if (lhs[i][j] != rhs[i][j]) {
                                    result = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }
        #region TeamLeaderModeRelated
        private byte totalRovers = 1;

        /// <summary>
        /// Changing the count re-announces AvailableRovers, so lists built from it refresh.
        /// </summary>
        public byte TotalRovers {
            get { return this.totalRovers; }
            set {
                this.SetProperty(ref this.totalRovers, value, ref this.hasChanged);
                this.RaisePropertyChanged(nameof(this.AvailableRovers));
            }
        }

        /// <summary>
        /// Numbers the rovers from 1: a TotalRovers of 3 gives 1, 2, 3, and 0 gives an empty list.
        /// </summary>
        public ReadOnlyCollection<byte> AvailableRovers {
            get {
                List<byte> result = new List<byte>(this.TotalRovers);
                for (int i = 0; i < this.TotalRovers; ++i) {
                    result.Add((byte)(i + 1));
                }
                return new ReadOnlyCollection<byte>(result);
            }
        }

        #endregion
    }
}
