/*
 * Named option sets for a site's system, radio output and unit settings, plus the localised
 * display name of a connected unit type.
 */
namespace IndoorPositioningSystem {
    using System;

    public enum VariantType {
        Vips = 0
    }

    /// <summary>
    /// RoverAsByteArray sends the mode as its numeric value, so the implicit order 0, 1, 2 is what
    /// units receive and reordering members changes the bytes.
    /// </summary>
    public enum ModeType {
        HighAccuracy,
        HighDynamics,
        Auto
    }

    public enum ConfigurationType {
        Vb3iConnected,
        StandAlone
    }

    public enum SerialOutputModeType {
        Vb3iIntegration,
        RacelogicBinary,
        RacelogicBinaryExtendedRealtime
    }

    public enum OutputModeType {
        Vb3iLegacy,
        VipsStandaloneKalmanFilterEnabled,
        VipsStandaloneKalmanFilterDisabled
    }

    /// <summary>
    /// Each value equals its rate in hertz, and RoverAsByteArray sends that number as a byte, e.g.
    /// Hz50 goes as 50.
    /// </summary>
    public enum OutputRate {
        Hz1 = 1,
        Hz5 = 5,
        Hz10 = 10,
        Hz20 = 20,
        Hz50 = 50,
        Hz100 = 100
    }

    /// <summary>
    /// Bits combine, so Status | Velocity is 5.
    /// </summary>
    [Flags]
    public enum BinaryOutputType {
        None = 0,
        Status = 1 << 0,
        Orientation = 1 << 1,
        Velocity = 1 << 2,
        Uncertainty = 1 << 3
    }

    public enum BeaconStatus {
        Unknown,
        Configuring,
        Configured,
        Error
    }

    public enum ConnectedUnitType {
        None,
        Rover,
        Beacon
    }

    public static class ConnectedUnitTypeExtensions {
        public static string LocalisedString(this ConnectedUnitType unitType) => unitType == ConnectedUnitType.Rover ? Resources.Rover : unitType == ConnectedUnitType.Beacon ? Resources.Beacon : string.Empty;
    }
}
