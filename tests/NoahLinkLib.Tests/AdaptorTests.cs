/*
 * Each test connects one aid through the C API and checks what the library does with the driver's
 * answers: the states reported on connect and disconnect, GATT reads and writes addressed by UUID,
 * a second connect refused, the dongle unplugged while a receive waits, and what Delete unhooks.
 * Target turns a handle in the adaptor struct into the driver object behind it, so a test can play
 * the driver's part, such as unplugging, or inspect the driver's state. Every test deletes its
 * adaptor; the shared manager is closed by Host.Dispose.
 */
using System.Text;
using System.Threading;
using Xunit;

namespace NoahLinkLib.Tests
{
    // Connect and disconnect, GATT read and write, the dongle unplugged, delete.
    public unsafe class AdaptorTests : Host
    {
        [Fact]
        public void ConnectAndDisconnectReportEachState()
        {
            NoahLinkAdaptor* adaptor = Connect(V2Aid);
            // Host.Connect clears the recorded states just before connecting, so the list starts
            // at Connecting.
            Assert.Equal(new[] { BleCommunicationAdaptorState.Connecting, BleCommunicationAdaptorState.Connected }, StatesSeen());
            Assert.Equal(BleCommunicationAdaptorState.Connected, Module1.BleNoahLinkCommunicationAdaptor_GetState(adaptor));
            // The object behind characteristicHandler holds one entry while connected and none
            // once the adaptor is Idle again.
            Assert.Equal(1, Target(adaptor->characteristicHandler.handle).Count);

            Module1.BleNoahLinkCommunicationAdaptor_Disconnect(adaptor);
            // Disconnect returns before the link is down; WaitFor polls for up to 5 s until Idle
            // is reached.
            WaitFor(() => Module1.BleNoahLinkCommunicationAdaptor_GetState(adaptor) == BleCommunicationAdaptorState.Idle);
            Assert.Equal(new[] { BleCommunicationAdaptorState.Connecting, BleCommunicationAdaptorState.Connected,
                BleCommunicationAdaptorState.Disconnecting, BleCommunicationAdaptorState.Idle }, StatesSeen());
            Assert.Equal(0, Target(adaptor->characteristicHandler.handle).Count);
            Module1.BleNoahLinkCommunicationAdaptor_Delete(adaptor);
        }

        /// <summary>
        /// Pins the value for the call and returns only the error the library reports.
        /// </summary>
        private static BleError Write(void* adaptor, string service, string characteristic, byte[] value)
        {
            BleError error;
            fixed (byte* data = value)
                Module1.BleNoahLinkCommunicationAdaptor_Write(adaptor, CString(service), CString(characteristic), data, (uint)value.Length, &error);
            return error;
        }

        [Fact]
        public void ReadAndWriteByServiceAndCharacteristic()
        {
            NoahLinkAdaptor* adaptor = Connect(V2Aid);
            Assert.Equal(BleError.None, Write(adaptor, PlainService, PlainCharacteristic, Encoding.ASCII.GetBytes("volume 7")));
            var data = new byte[16];
            BleError error;
            fixed (byte* p = data)
            {
                // The read on the characteristic just written is expected to return those 8 bytes.
                Assert.Equal(8u, Module1.BleNoahLinkCommunicationAdaptor_Read(adaptor, CString(PlainService), CString(PlainCharacteristic), p, 16, &error));
                Assert.Equal(BleError.None, error);
                Assert.Equal("volume 7", Encoding.ASCII.GetString(data, 0, 8));

                // Replacing "0004" in V2Write gives 5a1f0099-…, a UUID no service has, so the
                // library reports ServiceNotFound.
                Module1.BleNoahLinkCommunicationAdaptor_Read(adaptor, CString(V2Write.Replace("0004", "0099")), CString(PlainCharacteristic), p, 16, &error);
                Assert.Equal(BleError.ServiceNotFound, error);
            }
            // V2Read exists but not under the plain service, so the error is
            // CharacteristicNotFound.
            Assert.Equal(BleError.CharacteristicNotFound, Write(adaptor, PlainService, V2Read, data));

            // The v2 write characteristic is written without response: one packet at most.
            Assert.Equal(BleError.None, Write(adaptor, PlainService, PlainCharacteristic, new byte[300]));
            // 300 bytes exceed one packet, 247 − 3 = 244, so the driver throws and the library
            // reports Exception.
            Assert.Equal(BleError.Exception, Write(adaptor, AidService, V2Write, new byte[300]));
            Module1.BleNoahLinkCommunicationAdaptor_Delete(adaptor);
        }

        [Fact]
        public void ConnectRefusedByTheDriverGivesError()
        {
            NoahLinkAdaptor* adaptor = Connect(V2Aid);
            // A second Connect on a connected aid is refused by the driver; the adaptor ends in
            // Error, keeps the driver's message and sets the dongle's LED to Failed.
            Module1.BleNoahLinkCommunicationAdaptor_Connect(adaptor);
            Assert.Equal(BleCommunicationAdaptorState.Error, StatesSeen()[^1]);
            Assert.Contains("D0A1B2C3D4E5 is already connected", Text(Module1.BleNoahLinkCommunicationAdaptor_GetErrorDescription(adaptor)));
            Assert.Equal("Failed", Target(adaptor->noahLinkWirelessDevice.handle).LED.Pattern.ToString());
            Module1.BleNoahLinkCommunicationAdaptor_Delete(adaptor);
        }

        [Fact]
        public void UnpluggedDongleEndsTheConnectionAndAWaitingReceive()
        {
            NoahLinkAdaptor* adaptor = Connect(V2Aid);
            // Starting from uint.MaxValue means a Receive2 that never returns cannot pass as (0,
            // Exception).
            var result = (uint.MaxValue, BleError.None);
            var receive = new Thread(() =>
            {
                BleError error;
                byte data;
                result = (Module1.BleNoahLinkCommunicationAdaptor_Receive2(adaptor, &data, 1, &error), error);
            });
            receive.Start();
            // Gives the thread time to block inside Receive2 before the dongle is pulled.
            Thread.Sleep(200);

            Target(adaptor->noahLinkWirelessDevice.handle).Unplug();
            // After Connecting and Connected, the unplug is expected to report Error and then
            // Idle.
            Assert.Equal(new[] { BleCommunicationAdaptorState.Error, BleCommunicationAdaptorState.Idle }, StatesSeen()[2..]);
            Assert.Equal("Noahlink Wireless disconnected from USB", Text(adaptor->errorString));
            Assert.True(receive.Join(5000));
            Assert.Equal((0u, BleError.Exception), result);
            Module1.BleNoahLinkCommunicationAdaptor_Delete(adaptor);
        }

        [Fact]
        public void DeleteUnsubscribesFromTheDriver()
        {
            NoahLinkAdaptor* adaptor = Connect(V2Aid);
            // The v2 read characteristic is fetched before Delete, while the aid is still
            // connected.
            dynamic dongle = Target(adaptor->noahLinkWirelessDevice.handle);
            dynamic device = Target(adaptor->device.handle);
            object read2 = device.Services[AidService].Characteristics[V2Read];
            Module1.BleNoahLinkCommunicationAdaptor_Delete(adaptor);

            // A field-like event is kept in a private field with the event's name, which is null
            // once every handler has been removed.
            Assert.Null(Field(dongle, "OnUSBDisconnect"));
            Assert.Null(Field(device, "OnPacketLengthUpdate"));
            Assert.Null(Field(device, "OnDisconnect"));
            Assert.Null(Field(read2, "notification"));
        }
    }
}
