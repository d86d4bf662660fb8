/*
 * Exercises both exchange paths on top of the loopback aid, where whatever is sent comes straight
 * back. The v1 path sends a command byte with data and receives both in one buffer. The v2 path
 * sends whole frames and expects Receive2 to return the same bytes and their length. It also
 * covers a frame too large to receive and a malformed frame written to the characteristic
 * directly.
 */
using System;
using System.Linq;
using Xunit;

namespace NoahLinkLib.Tests
{
    // The v1 command exchange, and the v2 exchange in COBS frames.
    public unsafe class ExchangeTests : Host
    {
        [Fact]
        public void SendAndReceiveACommand()
        {
            NoahLinkAdaptor* adaptor = Connect(V1Aid);
            var data = new byte[] { 1, 2, 3, 4 };
            var received = new byte[5];
            BleError error;
            fixed (byte* p = data, r = received)
            {
                // Command 0x42 with 4 data bytes; the receive buffer of 5 gets the command byte
                // first and then the data.
                Module1.BleNoahLinkCommunicationAdaptor_Send(adaptor, 0x42, p, 4, &error);
                Assert.Equal(BleError.None, error);
                Module1.BleNoahLinkCommunicationAdaptor_Receive(adaptor, r, 5, &error);
                Assert.Equal(BleError.None, error);
                Assert.Equal(new byte[] { 0x42, 1, 2, 3, 4 }, received);
                Assert.Equal("Connected", Target(adaptor->noahLinkWirelessDevice.handle).LED.Pattern.ToString());

                // A receive with room for a single byte is expected to fail with Exception and
                // exactly the description checked below.
                Module1.BleNoahLinkCommunicationAdaptor_Receive(adaptor, r, 1, &error);
            }
            Assert.Equal(BleError.Exception, error);
            Assert.Equal("0 length cmd_recv length", Text(Module1.BleNoahLinkCommunicationAdaptor_GetErrorDescription(adaptor)));
            Module1.BleNoahLinkCommunicationAdaptor_Delete(adaptor);
        }

        [Fact]
        public void V2SupportAndMtuFollowTheAid()
        {
            NoahLinkAdaptor* v2 = Connect(V2Aid);
            NoahLinkAdaptor* v1 = Connect(V1Aid);
            // SupportV2 is true only for the v2 aid.
            Assert.True(Module1.BleNoahLinkCommunicationAdaptor_SupportV2(v2));
            Assert.False(Module1.BleNoahLinkCommunicationAdaptor_SupportV2(v1));
            // MTU 247 with 251-octet packets, and the BLE minimum: MTU 23 with 27-octet packets.
            Assert.Equal(244u, Module1.BleNoahLinkCommunicationAdaptor_Send2MTU(v2));
            // Each value is the MTU less the 3-byte ATT header: 247 − 3 = 244 and 23 − 3 = 20.
            Assert.Equal(20u, Module1.BleNoahLinkCommunicationAdaptor_Send2MTU(v1));
            Module1.BleNoahLinkCommunicationAdaptor_Delete(v2);
            Module1.BleNoahLinkCommunicationAdaptor_Delete(v1);
        }

        /// <summary>
        /// Send2 must succeed; the result combines Receive2's count, its error and the received
        /// bytes in hex, so one assertion checks all three.
        /// </summary>
        private static (uint, BleError, string) Exchange(void* adaptor, byte[] data)
        {
            var received = new byte[4096];
            BleError error;
            uint n;
            fixed (byte* p = data, r = received)
            {
                Module1.BleNoahLinkCommunicationAdaptor_Send2(adaptor, p, (uint)data.Length, &error);
                Assert.Equal(BleError.None, error);
                n = Module1.BleNoahLinkCommunicationAdaptor_Receive2(adaptor, r, 4096, &error);
            }
            return (n, error, Convert.ToHexString(received, 0, (int)n));
        }

        [Fact]
        public void Send2FramesComeBackWhole()
        {
            NoahLinkAdaptor* adaptor = Connect(V2Aid);
            // Each frame must come back whole with its length; the empty frame gives (0, None,
            // "").
            byte[][] frames =
            {
                new byte[] { 0, 7, 0, 0, 9, 0 },                                      // zeros, first and last
                Enumerable.Range(0, 600).Select(i => (byte)(i % 255 + 1)).ToArray(),  // runs over 254, over the MTU
                Enumerable.Range(0, 254).Select(i => (byte)(i + 1)).ToArray(),       // one full block
                new byte[0],
            };
            foreach (byte[] frame in frames)
                Assert.Equal(((uint)frame.Length, BleError.None, Convert.ToHexString(frame)), Exchange(adaptor, frame));

            // Larger than the receive buffer.
            Assert.Equal((0u, BleError.Exception, ""), Exchange(adaptor, new byte[4000]));

            // A frame cut short: its code byte promises more than comes before the 0x00.
            BleError error;
            // Written with a plain GATT Write to the v2 write characteristic, so the bytes reach
            // Receive2 as they are, without Send2 framing them.
            byte* truncated = stackalloc byte[] { 0x04, 0x11, 0x22, 0x00 };
            Module1.BleNoahLinkCommunicationAdaptor_Write(adaptor, CString(AidService), CString(V2Write), truncated, 4, &error);
            Assert.Equal(0u, Module1.BleNoahLinkCommunicationAdaptor_Receive2(adaptor, truncated, 4, &error));
            Assert.Equal(BleError.Exception, error);

            // A normal frame afterwards still round-trips, with its inner zero intact, so the bad
            // frame did not stay in the adaptor.
            Assert.Equal((3u, BleError.None, "050006"), Exchange(adaptor, new byte[] { 5, 0, 6 }));
            Module1.BleNoahLinkCommunicationAdaptor_Delete(adaptor);
        }
    }
}
