using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace IndoorPositioningSystem.Helper
{
    /// <summary>
    /// Helpers for the Bluetooth upload.
    /// </summary>
    public static class Bluetooth
    {
        /// <summary>
        /// The unit's number in a device name: the last run of digits, for example "1234" in
        /// "VIPS 1234". Empty when the name holds no number.
        /// </summary>
        public static string GetIdFromDeviceName(string deviceName)
        {
            return Regex.Match(deviceName ?? "", @"(\d+)\D*$").Groups[1].Value;
        }

        public static string RemoveTrailingLineFeed(string deviceName)
        {
            return deviceName.TrimEnd('\r', '\n');
        }

        public static string GetBluetoothSummaryUpload(string fileName, bool dynamicUpdate, List<string> unitsUpdated, List<string> unitsFailed, List<string> unitsOutOfRange)
        {
            StringBuilder summary = new StringBuilder()
                .AppendLine(fileName)
                .AppendLine(dynamicUpdate ? "Dynamic upload via Bluetooth" : "Standard upload via Bluetooth");
            AppendUnits(summary, "Updated", unitsUpdated);
            AppendUnits(summary, "Failed", unitsFailed);
            AppendUnits(summary, "Out of range", unitsOutOfRange);
            return summary.ToString();
        }

        private static void AppendUnits(StringBuilder summary, string heading, List<string> units)
        {
            summary.AppendLine($"{heading}: {units.Count}");
            foreach (string unit in units)
                summary.AppendLine($"  {unit}");
        }
    }
}
