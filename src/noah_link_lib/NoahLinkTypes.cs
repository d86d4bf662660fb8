/*
 * Declares the shared types of the adaptor code: its result and state enums, the native callback
 * shape, the COBS state, and the Manager and NoahLinkAdaptor structs, whose managed members are
 * reached through handle roots. The classes are event targets. ScanResult prints each scanned
 * device. AdaptorCallBacks forwards driver events to Module1 with its adaptor pointer.
 * CharacteristicCallBack feeds notified bytes to the adaptor's COBS decoder and marks frame ends
 * on the semaphore that Receive2 waits on.
 */
using System;
using Nibelung.CPD;
using Nibelung.CPD.Device;
using Nibelung.CPD.GATT;

#pragma warning disable 1591

/// <summary>
/// Send, Send2 and Receive2 set only None or Exception.
/// </summary>
internal enum BleError
{
    None,
    ServiceNotFound,
    CharacteristicNotFound,
    Exception
}

/// <summary>
/// Connect moves Idle to Connecting and then to Connected or Error. Send and Send2 do nothing in
/// Error, and Receive2 waits only in Connected.
/// </summary>
internal enum BleCommunicationAdaptorState
{
    Idle,
    Connecting,
    Connected,
    Disconnecting,
    Error
}

// The host's delegate: didChangeState is called with its context and each new state.
internal unsafe struct BleCommunicationAdaptorDelegate
{
    internal void* context;
    /// <summary>
    /// An unmanaged cdecl function pointer, so a native host can pass its own function along with
    /// the context it gets back.
    /// </summary>
    internal delegate* unmanaged[Cdecl]<void*, BleCommunicationAdaptorState, void> didChangeState;
}

internal enum cobs_error_e
{
    COBS_E_NONE,
    COBS_E_TRUNCATED,
    COBS_E_OVERFLOW
}

/// <summary>
/// Shared by the encoder and the decoder, and its fields mean different things in each role. The
/// encoder does not check buf_size, so its caller sizes buf for the worst case. The decoder stops
/// at buf_size and sets COBS_E_OVERFLOW.
/// </summary>
internal unsafe struct cobs_t
{
    internal void* buf;
    internal UInt32 buf_size;
    internal cobs_error_e cobs_error;
    internal int encoder_buf_next_value_index;
    internal UInt32 encoder_buf_offset;
    internal byte encoder_buf_next_value;
}

internal unsafe struct Manager
{
    internal CpDeviceRoot noahLinkWirelessDevice;
    internal ScanResultRoot scanResult;
    internal ScannedDevicesHandlerRoot scannedDevicesHandler;
    internal ResolveHandlerRoot resolveHandler;
    internal void* scanContext;
}

internal unsafe struct NoahLinkAdaptor
{
    /// <summary>
    /// The largest decoded frame Receive2 can return; longer frames set COBS_E_OVERFLOW.
    /// </summary>
    internal const uint ReceiveBufferSize = 3328u;

    /// <summary>
    /// Each Root field holds a handle to a managed object, so the struct itself can live in native
    /// memory.
    /// </summary>
    internal CpDeviceRoot noahLinkWirelessDevice;
    internal BleDeviceRoot device;
    internal AdaptorCallBacksRoot adaptorCallBacks;
    internal UsbDisconnectHandlerRoot usbDisconnectHandler;
    internal PacketLengthHandlerRoot packetLengthHandler;
    internal DisconnectHandlerRoot disconnectHandler;
    internal CharacteristicCallBackListRoot characteristicHandler;
    internal SemaphoreRoot semaphore;
    internal UuidRoot serviceUuid;
    internal UuidRoot writeUuid;
    internal UuidRoot readUuid;
    internal UuidRoot writeNoResponseUuid;
    internal UuidRoot read2Uuid;
    internal sbyte* identity;
    internal sbyte* name;
    internal byte* manufacturerData;
    internal int manufacturerDataLength;
    internal sbyte* errorString;
    internal BleCommunicationAdaptorDelegate* adaptorCallback;
    internal BleCommunicationAdaptorState adaptorState;
    internal int DeviceSendingThresholdLength;
    /// <summary>
    /// Checked by Receive2 both before and after its wait.
    /// </summary>
    internal bool hasDisconnected;
    internal cobs_t receiveCobs;
    internal fixed byte receiveBuffer[(int)ReceiveBufferSize];
}

/// <summary>
/// Each root holds a pointer-sized handle; for UuidRoot it is a GCHandle from Alloc.
/// </summary>
internal unsafe struct ScannedDevicesHandlerRoot { internal void* handle; }
internal unsafe struct ResolveHandlerRoot { internal void* handle; }
internal unsafe struct StringRoot { internal void* handle; }
internal unsafe struct ScanResultRoot { internal void* handle; }
internal unsafe struct UsbDisconnectHandlerRoot { internal void* handle; }
internal unsafe struct PacketLengthHandlerRoot { internal void* handle; }
internal unsafe struct DisconnectHandlerRoot { internal void* handle; }
internal unsafe struct CharacteristicCallBackListRoot { internal void* handle; }
internal unsafe struct SemaphoreRoot { internal void* handle; }
internal unsafe struct AdaptorCallBacksRoot { internal void* handle; }
internal unsafe struct CpDeviceRoot { internal void* handle; }
internal unsafe struct BleDeviceRoot { internal void* handle; }
internal unsafe struct UuidRoot { internal void* handle; }

// Read from "{Address}-{AddressType}.xml" when there is one.
public class DeviceIdentity
{
    public string Identity;
    public string Name;
}

internal unsafe class ScanResult
{
    internal readonly void* scanContext;

    internal ScanResult(void* scanContext)
    {
        this.scanContext = scanContext;
    }

    /// <summary>
    /// Writes one console line per device in the update, with its address, name and signal
    /// strength.
    /// </summary>
    internal void DeviceFoundEvent(object sender, ScannedDeviceUpdateEventArgs e)
    {
        foreach (IBleDevice device in e.Devices)
            Console.WriteLine("Noahlink device: {0} {1} RSSI {2}", device.Address, device.Name, device.RSSI);
    }
}

// The driver's events, handed on to the adaptor.
internal unsafe class AdaptorCallBacks
{
    /// <summary>
    /// A raw pointer, so the adaptor must not move or be freed while these handlers are subscribed.
    /// </summary>
    private readonly NoahLinkAdaptor* adaptor;

    internal AdaptorCallBacks(NoahLinkAdaptor* adaptor)
    {
        this.adaptor = adaptor;
    }

    internal void NoahLinkDisconnect(object sender, USBDisconnectEventArgs e)
    {
        Module1.NoahLinkAdaptor_NoahLinkDisconnect(adaptor, e.Message);
    }

    internal void UpdatePacketLength(object sender, PacketLengthUpdateEventArgs e)
    {
        Module1.NoahLinkAdaptor_UpdatePacketLength(adaptor, e.MaxRxOctets, e.MaxTxOctets);
    }

    internal void DisconnectCompleted(object sender, DisconnectEventArgs e)
    {
        Module1.NoahLinkAdaptor_DisconnectCompleted(adaptor);
    }
}

// Notifications of the v2 read characteristic: each byte to the adaptor's COBS decoder, 0x00 ends a frame.
internal unsafe class CharacteristicCallBack
{
    private readonly NoahLinkAdaptor* adaptor;
    internal readonly ICharacteristic characteristic;

    internal CharacteristicCallBack(NoahLinkAdaptor* adaptor, ICharacteristic characteristic)
    {
        this.adaptor = adaptor;
        this.characteristic = characteristic;
    }

    internal void Notified(object sender, NotificationEventArgs e)
    {
        // A notification may end mid-frame, and the decoder keeps its state between calls. Each
        // 0x00 releases the semaphore once for Receive2.
        foreach (byte value in e.Data)
        {
            if (value == 0)
                Module1.Get(&adaptor->semaphore).Release();
            else
                Module1.cobs_dec(&adaptor->receiveCobs, value);
        }
    }
}

#pragma warning restore 1591
