/*
 * Tests Site and the VipsApi editing surface without a serial port. Sites come from a temporary
 * copy of the sample site.json in the test output folder, or from NewSite. NewSite builds a VIPS
 * site in memory with beacons along the x axis and one rover, then computes its ping table. The
 * tests edit, save and reload files, and check ping table order and width, the choice made by Auto
 * mode, checks before upload, and the bytes and checksum for each protocol version. HasChanged
 * must be cleared by a save and set again by a later edit.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace IndoorPositioningSystem.Tests
{
    /// <summary>
    /// Opening, editing, recalculating, saving and checking a site, and the byte layouts the unit
    /// checks.
    /// </summary>
    public class SiteTests
    {
        internal static string CopyOfSampleSite()
        {
            // A GUID name gives every call its own file, so no test writes to site.json or to
            // another test's copy.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.json"), path);
            return path;
        }

        /// <summary>
        /// The identifier expression runs before Add, so the beacons take 1000 plus the count
        /// already in the list. The ping table is computed once, after every beacon and the rover
        /// are in place.
        /// </summary>
        internal static Site NewSite(ModeType mode, params double[] xMetres)
        {
            Site site = new Site(VariantType.Vips);
            site.SystemConfiguration.Mode = mode;
            foreach (double x in xMetres)
                site.SystemConfiguration.Beacons.Add(new Beacon(site.SystemConfiguration.Beacons) { Identifier = (uint)(1000 + site.NumberOfBeacons), XMetres = x });
            site.SystemConfiguration.Rovers.Add(new Rover { Identifier = 2001 });
            // Editing the site directly does not refresh PingTable by itself. Tests that change a
            // beacon afterwards call this again, as the search-pattern test does after marking
            // beacon 1 unused.
            Site.CalculatePingTable(site);
            return site;
        }

        [Fact]
        public void OpeningASiteFileListsItsBeaconsAndRovers()
        {
            IUpdatePingTable api = VipsApi.Create(CopyOfSampleSite());

            Assert.Equal(new uint[] { 1001, 1002, 1003, 1004 }, api.Beacons.Defined.Select(b => b.Identifier));
            // Friendly identifiers follow file order, starting at 1.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, api.Beacons.Defined.Select(b => b.FriendlyIdentifier));
            // Defined[2] is beacon 1003.
            Assert.Equal(40, api.Beacons.Defined[2].XMetres);
            Assert.Equal(2001u, Assert.Single(api.Rovers.Defined).Identifier);
        }

        [Fact]
        public void AnOlderFilesFieldsAreReadOntoTheCurrentSettings()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, @"{ ""IsStandAlone"": true, ""OutputMode"": 1, ""Mode"": 1, ""OutputFormat"": 5,
                ""Beacons"": [ { ""Identifier"": 11, ""XMetres"": 1.0 }, { ""Identifier"": 12, ""XMetres"": 2.0 } ] }");

            // The file has none of the current keys. The older ones are read onto the current
            // settings, and the two beacons without friendly identifiers are numbered 1 and 2 in
            // order.
            Site site = Site.LoadConfigurationFile(path);

            Assert.Equal(ConfigurationType.StandAlone, site.Configuration);
            Assert.True(site.IsKalmanFilterEnabled);
            Assert.Equal(SerialOutputModeType.RacelogicBinary, site.SerialOutputMode);
            Assert.Equal(ModeType.HighDynamics, site.SystemConfiguration.Mode);
            Assert.Equal(BinaryOutputType.Status | BinaryOutputType.Velocity, site.BinaryOutput);
            Assert.Equal(new byte[] { 1, 2 }, site.SystemConfiguration.Beacons.Select(b => b.FriendlyIdentifier));
        }

        [Fact]
        public void AFileThatCannotBeReadGivesNull()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "{ not json");

            // Both malformed JSON and a missing file come back as null rather than as an
            // exception, so callers must check for null.
            Assert.Null(Site.LoadConfigurationFile(path));
            Assert.Null(Site.LoadConfigurationFile(path + ".missing"));
        }

        [Fact]
        public void EditsThroughTheApiReachTheSavedSite()
        {
            string path = CopyOfSampleSite();
            IUpdatePingTable api = VipsApi.Create(path);
            Beacons beacons = api.Beacons;

            beacons.Append(1005, 20, 15, 4, 0.5);
            // The appended beacon follows the four from the file, so it gets friendly identifier
            // 5.
            Assert.Equal(5, beacons.Defined.Last().FriendlyIdentifier);
            beacons.Delete(beacons.Defined[1]);
            // Deleting beacon 1002 renumbers the rest, so the friendly identifiers stay 1 to 4
            // without a gap.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, beacons.Defined.Select(b => b.FriendlyIdentifier));
            beacons.Move(beacons.Defined[0], 1, 2, 3);
            beacons.SetDelay(beacons.Defined[0], 0.25);
            // After the delete the list is 1001, 1003, 1004, 1005. Marking 1003 unused and then
            // used leaves it used, so only 1004 stays unused.
            beacons.MarkAsUnUsed(beacons.Defined[1]);
            beacons.MarkAsUsed(beacons.Defined[1]);
            beacons.MarkAsUnUsed(beacons.Defined[2]);
            beacons.SetUploadViaBluetooth(beacons.Defined[3], true);
            beacons.SetUpOrientation(beacons.Defined[3], false);
            api.Rovers.SetDelay(api.Rovers.Defined[0], 0.75);
            api.Rovers.SetUploadViaBluetooth(api.Rovers.Defined[0], false);
            // SaveSettings writes the edited site back to the same path, and the reload below
            // reads it.
            api.UpdatePingTable().SaveSettings(path);

            Site saved = Site.LoadConfigurationFile(path);
            Beacon[] b = saved.SystemConfiguration.Beacons.ToArray();
            Assert.Equal(new uint[] { 1001, 1003, 1004, 1005 }, b.Select(x => x.Identifier));
            // Move set X, Y and Up to 1, 2 and 3, and SetDelay set DelayMetres to 0.25.
            Assert.Equal((1, 2, 3, 0.25), (b[0].XMetres, b[0].YMetres, b[0].UpMetres, b[0].DelayMetres));
            Assert.Equal(new[] { true, true, false, true }, b.Select(x => x.IsUsedForRanging));
            Assert.True(b[3].IsSelectedForBluetoothUpload);
            Assert.False(b[3].UpOrientation);
            Assert.Equal(0.75, saved.SystemConfiguration.Rovers[0].DelayMetres);
            Assert.False(saved.SystemConfiguration.Rovers[0].IsSelectedForBluetoothUpload);
            // The unused beacon is left out of every ping table row.
            Assert.DoesNotContain(saved.PingTable, row => row.Contains(3));
        }

        [Fact]
        public void ANullOrForeignBeaconOrRoverIsRefused()
        {
            IUpdatePingTable api = VipsApi.Create(CopyOfSampleSite());
            IUpdatePingTable other = VipsApi.Create(CopyOfSampleSite());

            // The other API was opened from an identical file, yet its beacon is still refused.
            // Membership is therefore checked by instance, not by identifier.
            Assert.Throws<ArgumentException>(() => api.Beacons.Move(other.Beacons.Defined[0], 1, 1, 1));
            Assert.Throws<ArgumentException>(() => api.Beacons.Delete(null));
            Assert.Throws<ArgumentException>(() => api.Rovers.SetDelay(other.Rovers.Defined[0], 1));
            Assert.Throws<ArgumentException>(() => api.Rovers.SetUploadViaBluetooth(null, true));
        }

        [Fact]
        public void ThePingTableIsTheSearchPatternThenEachBeaconsNearestFirst()
        {
            // Beacons at 0, 10 and 30 metres along one line.
            Site site = NewSite(ModeType.HighAccuracy, 0, 10, 30);

            // Row 0 is the search pattern, padded with zeros to 12 entries in HighAccuracy mode.
            // Rows 1 to 3 start at each beacon and go outwards by distance. For example, beacon 2
            // at 10 m lists itself, then beacon 1 at 10 m away, then beacon 3 at 20 m away.
            Assert.Equal(new byte[] { 1, 3, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0 }, site.PingTable[0]);
            Assert.Equal(new byte[] { 1, 2, 3 }, site.PingTable[1].Take(3));
            Assert.Equal(new byte[] { 2, 1, 3 }, site.PingTable[2].Take(3));
            Assert.Equal(new byte[] { 3, 2, 1 }, site.PingTable[3].Take(3));
            Assert.All(site.PingTable.Skip(1), row => Assert.Equal(new byte[9], row.Skip(3)));
            // Every used beacon is in the search pattern once, beacons at distance 0 included,
            // starting at the first used beacon.
            Assert.Equal(new byte[] { 1, 3, 2 }, NewSite(ModeType.HighAccuracy, 0, 0, 10).PingTable[0].Take(3));
            // Three beacons share 5 m, so they are 0 m apart, and beacon 4 sits at 40 m. The
            // pattern is 1, 4, 2, 3, so every used beacon appears once.
            Assert.Equal(new byte[] { 1, 4, 2, 3 }, NewSite(ModeType.HighAccuracy, 5, 5, 5, 40).PingTable[0].Take(4));
            site.SystemConfiguration.Beacons[0].IsUsedForRanging = false;
            Site.CalculatePingTable(site);
            // With beacon 1 unused, the pattern starts at beacon 2 and holds only two beacons; the
            // third slot is zero padding.
            Assert.Equal(new byte[] { 2, 3, 0 }, site.PingTable[0].Take(3));
        }

        [Fact]
        public void AModeChangeRecalculatesThePingTableAtItsWidth()
        {
            Site site = NewSite(ModeType.HighAccuracy, 0, 10, 30);

            // The Mode setter recalculates the table without a call to CalculatePingTable.
            site.SystemConfiguration.Mode = ModeType.HighDynamics;

            // HighDynamics rows are 8 entries wide instead of 12.
            Assert.All(site.PingTable, row => Assert.Equal(8, row.Count));
            Assert.Equal(3, site.NumberOfElementsInPingTable(site.PingTable));
        }

        [Fact]
        public void AutoModeIsResolvedByRoversBeaconsAndDistances()
        {
            double[] closeTogether = Enumerable.Range(0, 10).Select(i => (double)i).ToArray();
            double[] farApart = Enumerable.Range(0, 10).Select(i => i * 100.0).ToArray();

            // Ten beacons 1 m apart with one rover resolve to HighAccuracy. Spacing them 100 m
            // apart, dropping to nine beacons, or adding three more rovers each gives
            // HighDynamics.
            Assert.Equal(ModeType.HighAccuracy, NewSite(ModeType.Auto, closeTogether).ModeAsHighAccuracyOrHighDynamic);
            Assert.Equal(ModeType.HighDynamics, NewSite(ModeType.Auto, farApart).ModeAsHighAccuracyOrHighDynamic);
            Assert.Equal(ModeType.HighDynamics, NewSite(ModeType.Auto, closeTogether.Take(9).ToArray()).ModeAsHighAccuracyOrHighDynamic);
            Site manyRovers = NewSite(ModeType.Auto, closeTogether);
            for (uint i = 0; i < 3; i++)
                manyRovers.SystemConfiguration.Rovers.Add(new Rover { Identifier = 3000 + i });
            Assert.Equal(ModeType.HighDynamics, manyRovers.ModeAsHighAccuracyOrHighDynamic);
        }

        [Fact]
        public void ASavedSiteReopensTheSameAndHasChangedFollowsEdits()
        {
            string path = Path.GetTempFileName();
            // The most beacons a site may hold, and two rovers.
            Site site = NewSite(ModeType.HighDynamics, Enumerable.Range(0, Site.MaximumNumberOfBeaconsAllowed).Select(i => i * 10.0).ToArray());
            site.SystemConfiguration.Rovers.Add(new Rover { Identifier = 2002 });
            site.Identifier = 9;
            site.LatitudeRadians = 0.5;
            site.Can.Identifier = 1;
            site.Serial.Identifier = 1;
            // Setting these fields marks the site as changed before its first save.
            Assert.True(site.HasChanged);

            Site.SaveConfigurationFile(path, site);
            // Saving clears HasChanged on the site instance that was saved.
            Assert.False(site.HasChanged);
            Site reopened = Site.LoadConfigurationFile(path);

            Assert.False(reopened.HasChanged);
            Assert.Equal(9u, reopened.Identifier);
            Assert.Equal(Site.MaximumNumberOfBeaconsAllowed, reopened.SystemConfiguration.Beacons.Count);
            // Both rovers are given friendly identifiers 1 and 2, in list order.
            Assert.Equal(new byte[] { 1, 2 }, reopened.SystemConfiguration.Rovers.Select(r => r.FriendlyIdentifier));
            Assert.Equal(0.5, reopened.LatitudeRadians);
            Assert.Equal(site.PingTable, reopened.PingTable);
            // The first argument is written little-endian at the start of the bytes, and the
            // second is the protocol version. Both sites must give the same bytes and the same
            // checksum for the same pair.
            Assert.Equal(site.ConfigurationAsByteArray(9, 3), reopened.ConfigurationAsByteArray(9, 3));
            Assert.Equal(site.BeaconAsByteArray(site.SystemConfiguration.Beacons), reopened.BeaconAsByteArray(reopened.SystemConfiguration.Beacons));
            Assert.Equal(site.Checksum(9, 3), reopened.Checksum(9, 3));
            reopened.SystemConfiguration.Beacons[1].YMetres = 4;
            // One field edit on the reloaded site sets HasChanged again.
            Assert.True(reopened.HasChanged);
        }

        [Fact]
        public void ASiteIsCheckedBeforeUpload()
        {
            Site site = NewSite(ModeType.HighAccuracy, 0, 10);
            site.LatitudeRadians = 0.9;
            // Two beacons with a non-zero latitude pass with an empty message. A new site with no
            // beacons fails on ping table length.
            Assert.Equal((true, ""), site.ConfigurationIsValidForUpload());
            Assert.Contains(Resources.PingTableLengthWarning, new Site(VariantType.Vips).ConfigurationIsValidForUpload().ErrorMessage);

            site.LatitudeRadians = 0;
            site.SystemConfiguration.Beacons.Add(new Beacon(site.SystemConfiguration.Beacons) { Identifier = 1009 });
            site.SystemConfiguration.Rovers.Add(new Rover { Identifier = 2001 });
            // Zero latitude, a beacon added after the ping table was computed and a second rover
            // 2001 produce three messages. They are joined by newlines, in the order asserted
            // below.
            var (isValid, errorMessage) = site.ConfigurationIsValidForUpload();

            Assert.False(isValid);
            Assert.Equal(new[] { Resources.IntegratedModeLocationWarning, Resources.PingTableLengthWarning, Resources.MultipleRoversUsingTheSameSerialNumber },
                errorMessage.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void TheSiteConfigurationFollowsTheUnitsProtocolVersion()
        {
            Site site = NewSite(ModeType.HighAccuracy, 0, 10);
            site.LatitudeRadians = Math.PI / 4;
            site.Configuration = ConfigurationType.StandAlone;
            site.SerialOutputMode = SerialOutputModeType.RacelogicBinary;
            site.IsKalmanFilterEnabled = true;
            site.SystemConfiguration.OutputRateHz = OutputRate.Hz50;

            // Protocol versions 0 to 3 give 29, 39, 42 and 50 bytes.
            Assert.Equal(new[] { 29, 39, 42, 50 }, Enumerable.Range(0, 4).Select(v => site.ConfigurationAsByteArray(0x1234, v).Length));
            byte[] version2 = site.ConfigurationAsByteArray(0x1234, 2);
            // 0x1234 is written low byte first, as 0x34 then 0x12.
            Assert.Equal(new byte[] { 0x34, 0x12 }, version2.Take(2));
            // A latitude of PI / 4 radians is stored as 45 degrees, a float at offset 2 in version
            // 2.
            Assert.Equal(45f, BitConverter.ToSingle(version2, 2));
            // Rate 50 Hz gives (100 / 50 - 1) << 24, the serial mode sits at bit 1 and the filter is on.
            Assert.Equal(0x01000002u, BitConverter.ToUInt32(version2, 21));
            // Version 3 stores the same 45 degrees as a double at offset 2.
            Assert.Equal(45.0, BitConverter.ToDouble(site.ConfigurationAsByteArray(0x1234, 3), 2), 9);
            Assert.Equal(2, site.ConfigurationAsByteArray(0x1234, 3).Last());
        }
    }
}
