/*
 * Tests how ComPort.ExtractResponse finds a frame in a queue of received bytes. On success it
 * copies the frame into the header list and returns true. On a bad frame it returns false and
 * leaves the list empty. The expected acknowledgement is built with SiteSetup.GetCommand, so the
 * tests check that parsing agrees with SiteSetup's own framing. A third test checks that only
 * supported command types produce a frame.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace IndoorPositioningSystem.Tests
{
    /// <summary>
    /// How ComPort finds a unit's response among the bytes received, which every serial command
    /// rests on.
    /// </summary>
    public class ResponseFrameTests
    {
        private static readonly byte[] Acknowledgement = new SiteSetup().GetCommand('A', 'U', new byte[] { 0xD2, 0x04, 0, 0 });

        [Fact]
        public void AResponseIsFoundAfterBytesThatCannotStartOne()
        {
            using (var port = new ComPort(null))
            {
                var header = new List<byte>();
                // The three leading bytes must be skipped before the real frame is found.
                var received = new Queue<byte>(new byte[] { 0xFF, (byte)'A', (byte)'X' }.Concat(Acknowledgement));

                Assert.True(port.ExtractResponse(received, header));
                Assert.Equal(Acknowledgement, header);
            }
        }

        [Fact]
        public void AResponseWithABadCrcIsDropped()
        {
            using (var port = new ComPort(null))
            {
                var header = new List<byte>();
                byte[] corrupted = Acknowledgement.ToArray();
                // Inverting every bit of byte 9 makes the frame's CRC fail.
                corrupted[9] ^= 0xFF;

                Assert.False(port.ExtractResponse(new Queue<byte>(corrupted), header));
                Assert.Empty(header);
            }
        }

        [Fact]
        public void ACommandTypeTheCommandDoesNotSupportBuildsNoFrame()
        {
            var setup = new SiteSetup();

            // ExitLpc has only a Set form, so asking for Get returns null instead of a frame.
            Assert.Null(setup.GetCommandOrNull(SiteSetup.CommandType.Get, SiteSetup.Command.ExitLpc));
            Assert.Equal(new byte[] { (byte)'S', 32, (byte)'X', 32, 2, 0, 0, 0, 0, 0 }, setup.GetCommandOrNull(SiteSetup.CommandType.Set, SiteSetup.Command.ExitLpc));
        }
    }
}
