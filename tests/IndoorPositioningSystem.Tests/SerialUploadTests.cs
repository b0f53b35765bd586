/*
 * Each test saves a fresh copy of the sample site and calls WriteToUnit with the COM port of a
 * UnitStandIn. It then checks the returned tuple and the text the unit printed. WaitForLog is the
 * sync point: a test blocks until a chosen command appears in the unit's output, then asserts on
 * everything printed by then. Each UnitStandIn gets its own COM number, so no two tests reuse a
 * pty link. The Comms test talks to the unit directly, without the site API.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace IndoorPositioningSystem.Tests
{
    /// <summary>
    /// Writing the sample site (rover 2001, beacons 1001 to 1004) to the positioning-unit
    /// stand-in over a serial port, standard and dynamic, and the other unit commands.
    /// </summary>
    public class SerialUploadTests
    {
        /// <summary>
        /// WriteToUnit is reached only through the interface that SaveSettings returns, so the site
        /// is saved before every write.
        /// </summary>
        private static IWriteToUnitOrUploadViaBluetooth SampleSite()
        {
            string path = SiteTests.CopyOfSampleSite();
            return VipsApi.Create(path).UpdatePingTable().SaveSettings(path);
        }

        [Fact]
        public async Task WritingToARoverSetsTheSiteAndTheUnitAcceptsTheChecksum()
        {
            // COM41 maps to the /dev/ttyS40 link that UnitStandIn creates.
            using (var unit = new UnitStandIn(41, "rover", 2001))
            {
                var (success, successMessage, errorMessage) = await SampleSite().WriteToUnit(unit.Port);

                Assert.True(success, successMessage);
                Assert.Contains(Resources.SiteConfigurationSet, successMessage);
                // On success the third element carries the per-unit summary, which here names the
                // rover.
                Assert.Contains("Rover 2001", errorMessage);
                string log = unit.WaitForLog("D M");
                Assert.Contains("M I measurement information", log);
                Assert.Contains("checksum ok", log);
                // A second connection reads the checksum back from the unit. The unit must have
                // logged that same value as ok, so the host and the unit computed the same
                // checksum.
                using (var comms = new Comms())
                {
                    comms.OpenPort.Execute(unit.Port);
                    Assert.Equal(TxDataResult.Success, comms.GetSiteConfigurationChecksum(out ushort checksum));
                    // X4 prints four upper-case hex digits, for example 0x00AB as 00AB. The
                    // trailing space stops the check from matching only the start of a longer
                    // value.
                    Assert.Contains($"checksum ok {checksum:X4} ", log);
                }
            }
        }

        /// <summary>
        /// The lengths are the same ones SiteTests expects from ConfigurationAsByteArray for
        /// protocol versions 0 to 3.
        /// </summary>
        [Theory]
        [InlineData(0, 29)]
        [InlineData(1, 39)]
        [InlineData(2, 42)]
        [InlineData(3, 50)]
        public async Task WritingToABeaconSendsTheSiteInTheUnitsProtocolVersion(int protocolVersion, int siteConfigurationLength)
        {
            // COM numbers 42 to 45 give each version its own link.
            using (var unit = new UnitStandIn(42 + protocolVersion, "beacon", 1003, protocolVersion))
            {
                var (success, successMessage, _) = await SampleSite().WriteToUnit(unit.Port);

                Assert.True(success, successMessage);
                string log = unit.WaitForLog("D M");
                Assert.Contains($"site configuration {siteConfigurationLength} bytes", log);
                Assert.DoesNotContain("M I", log);
                Assert.Contains("checksum ok", log);
            }
        }

        /// <summary>
        /// Unit 9999 is not in the sample site. Protocol version 4 is one past the highest version
        /// the write test above covers.
        /// </summary>
        [Theory]
        [InlineData("beacon", 9999u, 3, "Unit 9999 is not defined")]
        [InlineData("rover", 2001u, 4, "The software is out of date")]
        public async Task AUnitTheSiteCannotBeWrittenToIsRefused(string unitType, uint identifier, int protocolVersion, string expected)
        {
            using (var unit = new UnitStandIn(50 + protocolVersion, unitType, identifier, protocolVersion))
            {
                var (success, successMessage, summary) = await SampleSite().WriteToUnit(unit.Port);

                Assert.False(success);
                Assert.Contains(expected, successMessage);
                Assert.Contains(Resources.Fail, summary);
                // The write stops after the G U exchange, so no S S command reaches the unit.
                Assert.DoesNotContain("S S", unit.WaitForLog("G U"));
            }
        }

        [Fact]
        public async Task APortThatDoesNotOpenIsReported()
        {
            // COM63 maps to /dev/ttyS62, a link no UnitStandIn here creates, so opening the port
            // fails.
            var (success, successMessage, _) = await SampleSite().WriteToUnit("COM63");

            Assert.False(success);
            Assert.Contains(Resources.FailedToOpenComPort, successMessage);
        }

        [Theory]
        [InlineData("rover", 2001u, true, "Dynamic set updated")]
        [InlineData("beacon", 1002u, false, "Dynamic upload is only supported by rovers")]
        public async Task ADynamicUploadIsForRoversOnly(string unitType, uint identifier, bool expectedSuccess, string expected)
        {
            using (var unit = new UnitStandIn(expectedSuccess ? 56 : 57, unitType, identifier))
            {
                // The third argument asks for a dynamic upload; the second is passed as null.
                var (success, successMessage, _) = await SampleSite().WriteToUnit(unit.Port, null, true);

                Assert.Equal(expectedSuccess, success);
                Assert.Contains(expected, successMessage);
                // For the beacon, S X never appears, so WaitForLog runs out its wait and the log
                // lacks the exit line.
                Assert.Equal(expectedSuccess, unit.WaitForLog("S X").Contains("S X exit LPC"));
            }
        }

        [Fact]
        public void CommsReadsAndSetsTheUnit()
        {
            using (var unit = new UnitStandIn(58, "beacon", 1234, 2))
            using (var comms = new Comms())
            {
                // OpenPort is a command object that is executed with the port name.
                comms.OpenPort.Execute(unit.Port);
                Assert.True(comms.PortIsOpen);

                Assert.Equal(TxDataResult.Success, comms.GetProtocolVersion(out int protocolVersion));
                Assert.Equal(2, protocolVersion);
                Assert.Equal(TxDataResult.Success, comms.GetBeaconUniqueIdentifier(out uint identifier));
                Assert.Equal(1234u, identifier);
                Assert.Equal(TxDataResult.Success, comms.GetFirmwareData(out Version firmware, out _));
                Assert.Equal(new Version(1, 2, 3), firmware);
                // Writing the serial configuration and reading it back must give the same three
                // bytes.
                Assert.Equal(TxDataResult.Success, comms.SetSerialConfiguration(new byte[] { 9, 8, 7 }));
                Assert.Equal(TxDataResult.Success, comms.GetSerialConfiguration(out byte[] serial));
                Assert.Equal(new byte[] { 9, 8, 7 }, serial);
                Assert.Equal(TxDataResult.Success, comms.SetReferenceAntennaDelay(1, 0, 0.5f));
                // The call succeeds with 1 and 0, but 2 in either of the first two arguments
                // throws ArgumentOutOfRangeException.
                Assert.Throws<ArgumentOutOfRangeException>(() => comms.SetReferenceAntennaDelay(2, 0, 0.5f));
                Assert.Throws<ArgumentOutOfRangeException>(() => comms.SetReferenceAntennaDelay(0, 2, 0.5f));
            }
        }
    }
}
