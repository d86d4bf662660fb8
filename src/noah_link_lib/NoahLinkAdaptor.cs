/*
 * Lets native-style callers drive a BLE device through a driver loaded from a folder, with all
 * state kept in plain structs. A Manager opens the driver from that folder, and first registers an
 * assembly resolver when the folder differs from the application's base directory. A
 * NoahLinkAdaptor holds one BLE device, its characteristic UUIDs, event handlers and a receive
 * buffer, and reaches its managed objects through handle roots filled with Alloc and Set and
 * released with Free. Data goes out either as a command byte plus payload (Send) or as a COBS
 * frame cut into packets (Send2). Notified bytes are COBS-decoded into receiveBuffer; Receive2
 * waits on a semaphore that each frame end releases, then copies the frame out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Nibelung.CPD;
using Nibelung.CPD.Device;
using Uuid = Nibelung.Domain.Uuid;

#pragma warning disable 1591

internal unsafe partial class Module1
{
    internal static void* BleNoahLinkManagerInstance;

    // Loads a requested assembly (the driver SDK) from the driver folder.
    internal static void CreateResolveHandler(ref ResolveEventHandler handler, string nlwpath)
    {
        handler = (sender, args) =>
        {
            string path = Path.Combine(nlwpath, new AssemblyName(args.Name).Name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        };
    }

    internal static Manager* Manager_Construct(Manager* manager, ResolveEventHandler resolveHandler, string nlwpath)
    {
        // All four roots are allocated first, so Manager_Destruct can free each of them even when
        // resolveHandler is never set.
        Alloc(&manager->noahLinkWirelessDevice);
        Alloc(&manager->scanResult);
        Alloc(&manager->scannedDevicesHandler);
        Alloc(&manager->resolveHandler);
        manager->scanContext = null;

        // When nlwpath is the base directory, no resolver is added and resolveHandler stays unset;
        // Manager_Destruct checks that before unsubscribing.
        if (!IsSamePath(nlwpath, AppDomain.CurrentDomain.BaseDirectory))
        {
            Set(&manager->resolveHandler, resolveHandler);
            AppDomain.CurrentDomain.AssemblyResolve += resolveHandler;
        }

        Manager_Open(manager, nlwpath);
        return manager;
    }

    // The SDK's types are resolved when this is compiled: after the resolve handler is registered.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Manager_Open(Manager* manager, string nlwpath)
    {
        Set(&manager->noahLinkWirelessDevice, CPDevice.Open(nlwpath));
    }

    internal static void Manager_Destruct(Manager* manager)
    {
        // The device is closed before the resolver is removed and before any root is freed.
        if (Manager_IsOpen(manager))
            Deref(&manager->noahLinkWirelessDevice).Close();
        if (Get(&manager->resolveHandler) != null)
            AppDomain.CurrentDomain.AssemblyResolve -= Get(&manager->resolveHandler);

        Free(&manager->noahLinkWirelessDevice);
        Free(&manager->scanResult);
        Free(&manager->scannedDevicesHandler);
        Free(&manager->resolveHandler);
    }

    internal static NoahLinkAdaptor* NoahLinkAdaptor_Construct(NoahLinkAdaptor* adaptor, IBleDevice device, ICPDevice noahLinkWirelessDevice)
    {
        // The BLE address and advertised name are the defaults; when an identity file exists for
        // the device, its Identity and Name replace both.
        string identity = device.Address;
        string name = device.Name;
        if (File.Exists(AddressDeviceFileName(device)))
        {
            DeviceIdentity deviceIdentity = ReadDeviceIdentityByDevice(device);
            identity = deviceIdentity.Identity;
            name = deviceIdentity.Name;
        }

        Set(Alloc(&adaptor->noahLinkWirelessDevice), noahLinkWirelessDevice);
        Set(Alloc(&adaptor->device), device);
        Set(Alloc(&adaptor->semaphore), new SemaphoreSlim(0));
        Set(Alloc(&adaptor->characteristicHandler), new List<CharacteristicCallBack>());

        // AdaptorCallBacks keeps the raw adaptor pointer, so this NoahLinkAdaptor must stay at the
        // same address until Delete has unsubscribed its handlers.
        var callBacks = new AdaptorCallBacks(adaptor);
        Set(Alloc(&adaptor->adaptorCallBacks), callBacks);
        // The delegates are stored as well as subscribed, so NoahLinkAdaptor_Delete can remove
        // these same instances.
        Set(Alloc(&adaptor->usbDisconnectHandler), new EventHandler<USBDisconnectEventArgs>(callBacks.NoahLinkDisconnect));
        Set(Alloc(&adaptor->packetLengthHandler), new EventHandler<PacketLengthUpdateEventArgs>(callBacks.UpdatePacketLength));
        Set(Alloc(&adaptor->disconnectHandler), new EventHandler<DisconnectEventArgs>(callBacks.DisconnectCompleted));
        noahLinkWirelessDevice.OnUSBDisconnect += Get(&adaptor->usbDisconnectHandler);
        device.OnPacketLengthUpdate += Get(&adaptor->packetLengthHandler);
        device.OnDisconnect += Get(&adaptor->disconnectHandler);

        // The hearing-aid service: v1 write and read, v2 write without response and read (notified).
        Set(Alloc(&adaptor->serviceUuid), new Uuid("5a1f0001-8b2c-4d3e-9f40-4e4f41484c4b"));
        Set(Alloc(&adaptor->writeUuid), new Uuid("5a1f0002-8b2c-4d3e-9f40-4e4f41484c4b"));
        Set(Alloc(&adaptor->readUuid), new Uuid("5a1f0003-8b2c-4d3e-9f40-4e4f41484c4b"));
        Set(Alloc(&adaptor->writeNoResponseUuid), new Uuid("5a1f0004-8b2c-4d3e-9f40-4e4f41484c4b"));
        Set(Alloc(&adaptor->read2Uuid), new Uuid("5a1f0005-8b2c-4d3e-9f40-4e4f41484c4b"));

        // Native UTF-8 copies, released with free in Delete.
        adaptor->identity = StrDup(identity);
        adaptor->name = StrDup(name);

        byte[] manufacturerData = device.ManufacturerData;
        adaptor->manufacturerDataLength = manufacturerData.Length;
        // The manufacturer data is copied into native memory from @new, exactly as long as the
        // array, and returned with deleteArray in Delete.
        adaptor->manufacturerData = (byte*)@new((uint)manufacturerData.Length);
        Marshal.Copy(manufacturerData, 0, new IntPtr(adaptor->manufacturerData), manufacturerData.Length);

        adaptor->errorString = null;
        adaptor->adaptorCallback = null;
        adaptor->hasDisconnected = false;
        // The BLE default until the driver reports the packet length.
        adaptor->DeviceSendingThresholdLength = 20;
        // The receive decoder writes into the struct's own buffer, limited to ReceiveBufferSize
        // bytes.
        cobs_init(&adaptor->receiveCobs, adaptor->receiveBuffer, NoahLinkAdaptor.ReceiveBufferSize);
        adaptor->adaptorState = BleCommunicationAdaptorState.Idle;
        return adaptor;
    }

    internal static sbyte* StrDup(string value)
    {
        // The string is encoded to UTF-8 in temporary COM task memory and duplicated with _strdup,
        // and the temporary is then freed. The caller owns the copy and releases it with free.
        IntPtr utf8 = Marshal.StringToCoTaskMemUTF8(value);
        sbyte* copy = _strdup((sbyte*)utf8.ToPointer());
        Marshal.FreeCoTaskMem(utf8);
        return copy;
    }

    internal static void NoahLinkAdaptor_ChangeState(NoahLinkAdaptor* adaptor, BleCommunicationAdaptorState state, String error)
    {
        adaptor->adaptorState = state;
        // A null error keeps the previous error text. A new one replaces it, and the old copy is
        // freed first.
        if (error != null)
        {
            free(adaptor->errorString);
            adaptor->errorString = StrDup(error);
        }
        // The host hears of every state change, together with the context it registered, but only
        // when a delegate is set.
        if (adaptor->adaptorCallback != null)
            adaptor->adaptorCallback->didChangeState(adaptor->adaptorCallback->context, state);
    }

    internal static void NoahLinkAdaptor_Connect(NoahLinkAdaptor* adaptor)
    {
        NoahLinkAdaptor_ChangeState(adaptor, BleCommunicationAdaptorState.Connecting, null);
        try
        {
            // A failure anywhere from here until the Connected state lands in the catch block.
            // That block shows the Failed LED pattern and stores the exception text with the Error
            // state.
            Deref(&adaptor->device).Connect();

            // When the lookup gives null, no notifications are enabled and the adaptor still
            // becomes Connected.
            var characteristic = Deref(&adaptor->device).Services[Get(&adaptor->serviceUuid)].Characteristics[Get(&adaptor->read2Uuid)];
            if (characteristic != null)
            {
                // A fresh receive: no frame begun, no release left over from the last disconnect.
                cobs_init(&adaptor->receiveCobs, adaptor->receiveBuffer, NoahLinkAdaptor.ReceiveBufferSize);
                while (Get(&adaptor->semaphore).Wait(0)) { }
                var characteristicCallBack = new CharacteristicCallBack(adaptor, characteristic);
                characteristic.EnableNotification(characteristicCallBack.Notified);
                // Kept so Delete can disable this notification later.
                Get(&adaptor->characteristicHandler).Add(characteristicCallBack);
            }

            Deref(&adaptor->noahLinkWirelessDevice).LED.SetLeds(LedPattern.Connected);
            NoahLinkAdaptor_ChangeState(adaptor, BleCommunicationAdaptorState.Connected, null);
        }
        catch (Exception e)
        {
            Deref(&adaptor->noahLinkWirelessDevice).LED.SetLeds(LedPattern.Failed);
            NoahLinkAdaptor_ChangeState(adaptor, BleCommunicationAdaptorState.Error, e.ToString());
        }
    }

    internal static void NoahLinkAdaptor_Send(NoahLinkAdaptor* adaptor, byte cmd, byte* data, uint n, BleError* error)
    {
        *error = BleError.Exception;
        // The error is preset to Exception, so this early return in the Error state reports a
        // failure.
        if (adaptor->adaptorState == BleCommunicationAdaptorState.Error) return;

        try
        {
            var characteristic = Deref(&adaptor->device).Services[Get(&adaptor->serviceUuid)].Characteristics[Get(&adaptor->writeUuid)];
            // The write is the command byte followed by the n payload bytes: cmd 0x10 with 3 bytes
            // sends 4 bytes.
            var writeData = new Byte[(int)n + 1];
            writeData[0] = cmd;
            Marshal.Copy(new IntPtr(data), writeData, 1, (int)n);
            characteristic.WriteValue(writeData);
            *error = BleError.None;
        }
        catch (Exception)
        {
            *error = BleError.Exception;
        }
    }

    // One COBS frame (the data encoded, then 0x00) in pieces of at most DeviceSendingThresholdLength.
    internal static void NoahLinkAdaptor_Send2(NoahLinkAdaptor* adaptor, byte* data, uint n, BleError* error)
    {
        *error = BleError.Exception;
        if (adaptor->adaptorState == BleCommunicationAdaptorState.Error) return;

        try
        {
            var characteristic = Deref(&adaptor->device).Services[Get(&adaptor->serviceUuid)].Characteristics[Get(&adaptor->writeNoResponseUuid)];
            // Worst-case frame size is one extra code byte per 254 data bytes, plus the first code
            // byte and the terminating zero. For n = 254 nonzero bytes that is 254 + 1 + 2 = 257.
            // The encoder fills it exactly: code 0xFF at index 0, the data at 1 to 254, code 0x01
            // at 255, and the zero at 256.
            var frame = new Byte[n + n / 254 + 2];
            int length;
            fixed (byte* buf = frame)
            {
                cobs_t cobs;
                cobs_init(&cobs, buf, (uint)frame.Length);
                // With the code slot at 0 and data starting at 1, data 11 00 22 encodes to 02 11
                // 02 22, and cobs_enc_finish returns 4.
                for (uint i = 0; i < n; i++)
                    cobs_enc(&cobs, data[i]);
                length = (int)cobs_enc_finish(&cobs);
            }
            frame[length++] = 0;

            // Packets are cut at DeviceSendingThresholdLength. A 45-byte frame with the default of
            // 20 goes out as writes of 20, 20 and 5 bytes.
            for (int offset = 0; offset < length; offset += adaptor->DeviceSendingThresholdLength)
                characteristic.WriteValueWithoutResponse(frame[offset..Math.Min(length, offset + adaptor->DeviceSendingThresholdLength)]);
            *error = BleError.None;
        }
        catch (Exception)
        {
            *error = BleError.Exception;
        }
    }

    // Waits for a frame from the v2 read characteristic; a disconnect releases the wait with nothing.
    internal static uint NoahLinkAdaptor_Receive2(NoahLinkAdaptor* adaptor, byte* data, uint n, BleError* error)
    {
        *error = BleError.Exception;
        // Waits only while connected. The state is checked again afterwards, so a release that
        // comes with a disconnect or error returns 0 with the error still Exception.
        if (adaptor->adaptorState == BleCommunicationAdaptorState.Connected && !adaptor->hasDisconnected)
            Get(&adaptor->semaphore).Wait();
        if (adaptor->adaptorState != BleCommunicationAdaptorState.Connected || adaptor->hasDisconnected)
            return 0;

        // A decoder error (truncated or overflowed frame) leaves the error at Exception, but the
        // bytes decoded so far are still copied out.
        uint length = cobs_dec_finish(&adaptor->receiveCobs);
        if (cobs_error(&adaptor->receiveCobs) == cobs_error_e.COBS_E_NONE)
            *error = BleError.None;
        // Bytes beyond n are dropped. A 100-byte frame read with n = 64 returns 64, and
        // re-initializing the decoder discards the rest.
        length = Math.Min(length, n);
        memmove(data, adaptor->receiveBuffer, length);
        cobs_init(&adaptor->receiveCobs, adaptor->receiveBuffer, NoahLinkAdaptor.ReceiveBufferSize);
        return length;
    }

    internal static void NoahLinkAdaptor_Delete(NoahLinkAdaptor* adaptor)
    {
        // Handlers are removed first, while the roots still hold the device objects and the stored
        // delegates.
        Deref(&adaptor->noahLinkWirelessDevice).OnUSBDisconnect -= Get(&adaptor->usbDisconnectHandler);
        Deref(&adaptor->device).OnPacketLengthUpdate -= Get(&adaptor->packetLengthHandler);
        Deref(&adaptor->device).OnDisconnect -= Get(&adaptor->disconnectHandler);
        foreach (var characteristicCallBack in Get(&adaptor->characteristicHandler))
            characteristicCallBack.characteristic.DisableNotification();

        free(adaptor->identity);
        free(adaptor->name);
        free(adaptor->errorString);
        deleteArray(adaptor->manufacturerData, (uint)adaptor->manufacturerDataLength);

        Free(&adaptor->noahLinkWirelessDevice);
        Free(&adaptor->device);
        Free(&adaptor->semaphore);
        Free(&adaptor->characteristicHandler);
        Free(&adaptor->adaptorCallBacks);
        Free(&adaptor->usbDisconnectHandler);
        Free(&adaptor->packetLengthHandler);
        Free(&adaptor->disconnectHandler);
        Free(&adaptor->serviceUuid);
        Free(&adaptor->writeUuid);
        Free(&adaptor->readUuid);
        Free(&adaptor->writeNoResponseUuid);
        Free(&adaptor->read2Uuid);
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static UuidRoot* Alloc(UuidRoot* _this)
    {
        // A normal GCHandle with no target yet; Set fills in the target. While the handle lives,
        // the Uuid it holds cannot be collected.
        IntPtr lHandle = (IntPtr)GCHandle.Alloc(null);
        _this->handle = lHandle.ToPointer();
        return _this;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static UuidRoot* Set(UuidRoot* _this, Uuid __value)
    {
        // The stored pointer is turned back into the same GCHandle, and only its target is
        // replaced.
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        lGCHandle.Target = __value;
        return _this;
    }

    // The streaming COBS encoder: encoder_buf_next_value_index is where the block's code goes,
    // encoder_buf_offset the next byte's place, encoder_buf_next_value the bytes in the block.
    internal static void cobs_enc(cobs_t* c, byte value)
    {
        byte* buf = (byte*)c->buf;
        if (value != 0)
        {
            buf[c->encoder_buf_offset++] = value;
            c->encoder_buf_next_value++;
        }
        // A block closes on a zero or when it holds 254 nonzero bytes. Its code is the count plus
        // one (0xFF for a full block), and a new code slot is reserved at the next place.
        if (value == 0 || c->encoder_buf_next_value == 0xFE)
        {
            buf[c->encoder_buf_next_value_index] = (byte)(c->encoder_buf_next_value + 1);
            c->encoder_buf_next_value_index = (int)c->encoder_buf_offset++;
            c->encoder_buf_next_value = 0;
        }
    }

    // Return value: the length of the frame in buf, without the terminating 0x00.
    internal static UInt32 cobs_enc_finish(cobs_t* c)
    {
        ((byte*)c->buf)[c->encoder_buf_next_value_index] = (byte)(c->encoder_buf_next_value + 1);
        return c->encoder_buf_offset;
    }

    // The streaming COBS decoder, for the bytes before the terminating 0x00: encoder_buf_next_value_index is
    // the decoded length, encoder_buf_offset where the block's data starts, encoder_buf_next_value its code.
    internal static void cobs_dec(cobs_t* c, byte value)
    {
        // The block's data is complete when the bytes written since it began equal its code minus
        // one. After code 02 and one data byte, 1 == 2 - 1, so the next byte is read as a code.
        if (c->encoder_buf_next_value_index - (int)c->encoder_buf_offset == c->encoder_buf_next_value - 1)
        {
            // A code byte: the block before it ended in a zero, unless it was the first or a full one.
            byte code = c->encoder_buf_next_value;
            c->encoder_buf_next_value = value;
            if (code == 0 || code == 0xFF)
            {
                c->encoder_buf_offset = (UInt32)c->encoder_buf_next_value_index;
                return;
            }
            // Any other code means the previous block ended in a zero, which is written here. When
            // decoding 02 11 02 22, this step gives the 00 in 11 00 22.
            value = 0;
            // The new block's data starts after that zero, so the zero does not count toward the
            // block's length.
            c->encoder_buf_offset = (UInt32)c->encoder_buf_next_value_index + 1;
        }

        // Once buf_size bytes are written (3328 for the adaptor), further bytes are dropped and
        // COBS_E_OVERFLOW is set; Receive2 then reports Exception.
        if ((UInt32)c->encoder_buf_next_value_index < c->buf_size)
            ((byte*)c->buf)[c->encoder_buf_next_value_index++] = value;
        else
            c->cobs_error = cobs_error_e.COBS_E_OVERFLOW;
    }
}

#pragma warning restore 1591
