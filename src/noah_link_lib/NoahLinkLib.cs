/*
 * Exposes a flat, pointer-based API over BLE devices reached through an ICPDevice. A shared
 * Manager, created lazily by BleNoahLinkManager_GetSharedInstance, scans for devices and builds
 * NoahLinkAdaptor instances for scanned addresses in malloc'd memory. Each adaptor reads, writes
 * and receives GATT characteristic data into caller buffers, reports failures through BleError
 * out-parameters and an adaptor state, and returns early once that state is Error. Managed objects
 * referenced from these unmanaged structs live behind GCHandle "Root" wrappers, which must be
 * Alloc'd before Set or Get and Free'd once. The rest holds COBS decoder bookkeeping and module
 * load and unload support: a reference-counted exit lock, growable exit-callback lists stored as
 * encoded pointers, and per-domain teardown that runs once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Xml;
using System.Xml.Serialization;
using Nibelung.CPD;
using Nibelung.CPD.Device;
using Nibelung.CPD.GATT;
using System.Threading;
using Uuid = Nibelung.Domain.Uuid;

#pragma warning disable 1591

internal unsafe partial class Module1
{
    private static readonly uint NoahLinkAdaptorSize = (uint)sizeof(NoahLinkAdaptor);
    private static readonly uint ManagerSize = (uint)sizeof(Manager);
    /// <summary>
    /// ModuleLoadExceptionFilter compares exception records against this code; only records
    /// carrying it are recorded as the current exception before terminate is called.
    /// </summary>
    private const uint EH_EXCEPTION_NUMBER = 0xE06D7363u;

    /// <summary>
    /// The begin and end pointers of both exit lists are kept in EncodePointer form; _atexit_helper
    /// decodes them before use and re-encodes them after appending, so any new code touching them
    /// must do the same.
    /// </summary>
    [FixedAddressValueType]
    internal static delegate*<void>* __onexitend_app_domain;
    /// <summary>
    /// Raw value of a GCHandle that holds the lock object; null means no lock exists and
    /// GetLockHandle returns null.
    /// </summary>
    [FixedAddressValueType]
    internal static void* lockHandle;
    /// <summary>
    /// Counts InitializeLock calls; UninitializeLock destroys the lock only when the count falls
    /// back to zero.
    /// </summary>
    [FixedAddressValueType]
    internal static int lockRefCount;
    /// <summary>
    /// Capacity of the app-domain exit list in entries; _initatexit_app_domain starts it at 32 over
    /// a 128-byte block, and _atexit_helper raises it as the block grows.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;
    [FixedAddressValueType]
    internal static delegate*<void>* __onexitbegin_app_domain;
    /// <summary>
    /// The Progress fields record how far each initialization stage got; the Reset methods at the
    /// end of the class put them back to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress vtablesProgress;
    /// <summary>
    /// Set to 1 by the Interlocked.Exchange in DomainUnload, so the teardown inside that method
    /// runs at most once even if several unload events arrive.
    /// </summary>
    [FixedAddressValueType]
    internal static int uninitialized;
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress nativeProgress;
    /// <summary>
    /// DomainUnload does nothing while this is 0, so an unload event that arrives before
    /// initialization completes tears nothing down.
    /// </summary>
    [FixedAddressValueType]
    internal static int initialized;
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress perProcessProgress;
    [FixedAddressValueType]
    internal static bool initializedFromCctor;
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress perAppDomainProgress;

    /// <summary>
    /// Paired with EncodePointer below; a pointer must be decoded with the same mechanism that
    /// encoded it before it is dereferenced.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    public static extern void* DecodePointer(void* _Ptr);

    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    public static extern void* EncodePointer(void* _Ptr);

    /// <summary>
    /// free, delete and deleteArray all bind to the CRT free; the size argument of the last two is
    /// pushed by the caller under cdecl but free takes only the pointer.
    /// </summary>
    [DllImport("ucrtbase.dll", EntryPoint = "free", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void free(void* memory);

    [DllImport("vcruntime140.dll", EntryPoint = "_CxxThrowException", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _CxxThrowException(void* exceptionObject, _s__ThrowInfo* throwInfo);

    [DllImport("ucrtbase.dll", EntryPoint = "free", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void delete(void* memory, uint size);

    [DllImport("ucrtbase.dll", EntryPoint = "_strdup", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte* _strdup(sbyte* value);

    [DllImport("vcruntime140.dll", EntryPoint = "__std_exception_copy", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __std_exception_copy(__std_exception_data* from, __std_exception_data* to);

    [DllImport("ucrtbase.dll", EntryPoint = "malloc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* @new(uint size);

    /// <summary>
    /// Used to copy manufacturer data into the caller's buffer; memmove also tolerates overlapping
    /// source and destination.
    /// </summary>
    [DllImport("vcruntime140.dll", EntryPoint = "memmove", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* memmove(void* destination, void* source, uint count);

    [DllImport("ucrtbase.dll", EntryPoint = "free", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void deleteArray(void* memory, uint size);

    [DllImport("vcruntime140.dll", EntryPoint = "__std_exception_destroy", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __std_exception_destroy(__std_exception_data* data);

    [DllImport("vcruntime140.dll", EntryPoint = "__FrameUnwindFilter", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* exceptionPointers);

    [DllImport("vcruntime140.dll", EntryPoint = "__current_exception_context", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void** __current_exception_context();

    [DllImport("ucrtbase.dll", EntryPoint = "terminate", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void terminate();

    [DllImport("vcruntime140.dll", EntryPoint = "__current_exception", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void** __current_exception();

    [DllImport("vcruntime140.dll", EntryPoint = "_getFiberPtrId", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* _getFiberPtrId();

    [DllImport("ucrtbase.dll", EntryPoint = "_cexit", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();

    [DllImport("KERNEL32.dll", EntryPoint = "Sleep", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint milliseconds);

    [DllImport("ucrtbase.dll", EntryPoint = "abort", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void abort();

    [DllImport("vcruntime140.dll", EntryPoint = "__security_init_cookie", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();

    /// <summary>
    /// The state goes to Disconnecting before any device call so observers see the transition
    /// first. Any exception from switching the LEDs off or from Disconnect is turned into the Error
    /// state carrying the exception text, so callers learn of the failure through GetState and
    /// GetErrorDescription, never through a throw.
    /// </summary>
    internal static void NoahLinkAdaptor_Disconnect(NoahLinkAdaptor* adaptor)
    {
        NoahLinkAdaptor_ChangeState(adaptor, BleCommunicationAdaptorState.Disconnecting, null);
        try
        {
            Deref(&adaptor->noahLinkWirelessDevice).LED.SetLeds(LedPattern.OFF);
            Deref(&adaptor->device).Disconnect();
        }
        catch (Exception e)
        {
            NoahLinkAdaptor_ChangeState(adaptor, BleCommunicationAdaptorState.Error, e.ToString());
        }
    }

    // This completes the Disconnect asynchronous method call.
    // Must willingly indicate all servicecallback Handling have seized to happen by releasing the semaphore.
    internal static void NoahLinkAdaptor_DisconnectCompleted(NoahLinkAdaptor* adaptor)
    {
        // Notifications are disabled for every registered callback before the list is cleared;
        // clearing first would lose the characteristic references needed to disable them.
        foreach (var characteristicCallBack in Get(&adaptor->characteristicHandler))
            characteristicCallBack.characteristic.DisableNotification();
        Get(&adaptor->characteristicHandler).Clear();
        // Services are dropped only after the loop above, because that loop still reaches
        // characteristics belonging to those services.
        Deref(&adaptor->device).ForgetServices();
        // The semaphore is released before the state becomes Idle, so a waiter may resume while
        // the state still reads Disconnecting.
        Get(&adaptor->semaphore).Release();

        NoahLinkAdaptor_ChangeState(adaptor, BleCommunicationAdaptorState.Idle, null);
    }

    /// <summary>
    /// Sets the largest user-data length that one send may carry, from the device MTU and the
    /// smaller of the two negotiated octet limits; BleNoahLinkCommunicationAdaptor_Send2MTU returns
    /// the result.
    /// </summary>
    internal static void NoahLinkAdaptor_UpdatePacketLength(NoahLinkAdaptor* adaptor, int maxRxOctets, int maxTxOctets)
    {
        int mtuSize = Deref(&adaptor->device).MtuSize;

        // Max packet Length supported by central and peripheral
        var mlen = Math.Min(maxRxOctets, maxTxOctets);

        // Calculate the max number of packets that will fit into MTU (COBS++ 4 Preamble + payload + CRC)
        // Remove the maximum COBS++ Overhead the resulting number reflect the max length of user data
        adaptor->DeviceSendingThresholdLength = ((mtuSize + 4) / mlen) * mlen - 7;
    }

    /// <summary>
    /// Error is preset to Exception so every early exit, including the Error-state return, reports
    /// a failure. The value is copied into data up to n bytes and the count copied is returned. A
    /// longer value is cut off without notice, so callers should compare the count against n.
    /// </summary>
    internal static uint NoahLinkAdaptor_Read(NoahLinkAdaptor* adaptor, sbyte* serviceUuid, sbyte* charUuid, byte* data, uint n, BleError* error)
    {
        *error = BleError.Exception;
        if (adaptor->adaptorState == BleCommunicationAdaptorState.Error) return 0;

        try
        {
            var services = Deref(&adaptor->device).Services;
            // The UUID arguments are read as null-terminated strings; a null lookup result becomes
            // ServiceNotFound, and an exception from the lookup becomes BleError.Exception.
            IService service = services[new string(serviceUuid)];
            if (service != null)
            {
                var characteristics = service.Characteristics;
                ICharacteristic characteristic = characteristics[new string(charUuid)];
                if (characteristic != null)
                {
                    var readData = characteristic.ReadValue().Data.GetEnumerator();
                    uint i = 0;
                    // MoveNext is evaluated before the bound check, so a truncated read consumes
                    // one extra element that is then discarded. Example: a 20-byte value with n =
                    // 8 returns 8 and fills data[0..7].
                    while (readData.MoveNext() && i < n)
                        data[i++] = readData.Current;
                    *error = BleError.None;
                    return i;
                }
                else
                    *error = BleError.CharacteristicNotFound;
            }
            else
                *error = BleError.ServiceNotFound;
        }
        catch (Exception)
        {
            *error = BleError.Exception;
        }

        return 0;
    }

    /// <summary>
    /// Copies the n caller bytes into a managed array and writes them to the named characteristic.
    /// The write goes without response only when that characteristic's UUID equals the adaptor's
    /// writeNoResponseUuid; otherwise it waits for a response. Errors follow the same scheme as
    /// Read.
    /// </summary>
    internal static void NoahLinkAdaptor_Write(NoahLinkAdaptor* adaptor, sbyte* serviceUuid, sbyte* charUuid, byte* data, uint n, BleError* error)
    {
        *error = BleError.Exception;
        if (adaptor->adaptorState == BleCommunicationAdaptorState.Error) return;

        try
        {
            var services = Deref(&adaptor->device).Services;
            IService service = services[new string(serviceUuid)];
            if (service != null)
            {
                var characteristics = service.Characteristics;
                ICharacteristic characteristic = characteristics[new string(charUuid)];
                if (characteristic != null)
                {
                    // An n above int.MaxValue becomes negative in this cast; the array allocation
                    // then throws, and the exception is reported as BleError.Exception.
                    var writeData = new Byte[(int)n];
                    Marshal.Copy(new IntPtr(data), writeData, 0, (int)n);
                    if (characteristic.Uuid == Get(&adaptor->writeNoResponseUuid))
                        characteristic.WriteValueWithoutResponse(writeData);
                    else
                        characteristic.WriteValue(writeData);
                    *error = BleError.None;
                }
                else
                    *error = BleError.CharacteristicNotFound;
            }
            else
                *error = BleError.ServiceNotFound;
        }
        catch (Exception)
        {
            *error = BleError.Exception;
        }
    }

    /// <summary>
    /// Fills exactly n bytes from the adaptor's read characteristic, reading it repeatedly because
    /// one read may return fewer bytes than needed. Bytes of the last read beyond n are dropped.
    /// Example: n = 50 with 20-byte reads takes 20, 20 and then 10 of the third read. With n = 0 no
    /// read happens and the call succeeds at once.
    /// </summary>
    internal static void NoahLinkAdaptor_Receive(NoahLinkAdaptor* adaptor, byte* data, uint n, BleError* error)
    {
        *error = BleError.Exception;
        if (adaptor->adaptorState == BleCommunicationAdaptorState.Error) return;

        try
        {
            var services = Deref(&adaptor->device).Services;
            // Unlike Read, these lookups are not tested for null; a missing service or
            // characteristic surfaces as an exception and is reported as BleError.Exception.
            var service = services[Get(&adaptor->serviceUuid)];
            var characteristics = service.Characteristics;
            var characteristic = characteristics[Get(&adaptor->readUuid)];

            while (n > 0)
            {
                var readData = characteristic.ReadValue().Data;
                if (readData.Count == 0)
                {
                    // An empty read would make the outer loop spin forever, so it moves the
                    // adaptor to Error with a fixed text and lights the failure pattern. The error
                    // out-parameter keeps the Exception preset.
                    NoahLinkAdaptor_ChangeState(adaptor, BleCommunicationAdaptorState.Error, "0 length cmd_recv length");
                    Deref(&adaptor->noahLinkWirelessDevice).LED.SetLeds(LedPattern.Failed);
                    return;
                }
                var bytes = readData.GetEnumerator();
                while (bytes.MoveNext() && n > 0)
                {
                    *data = bytes.Current;
                    data++;
                    n--;
                }
            }
            // The Connected LED pattern is set only after all n bytes arrive, so it signals a
            // finished receive.
            Deref(&adaptor->noahLinkWirelessDevice).LED.SetLeds(LedPattern.Connected);
            *error = BleError.None;
        }
        catch (Exception)
        {
            *error = BleError.Exception;
        }
    }

    /// <summary>
    /// Returns true when the adaptor's service exposes the read2Uuid characteristic. This call has
    /// no try block, so lookup exceptions reach the caller.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NoahLinkAdaptor_SupportV2(NoahLinkAdaptor* adaptor)
    {
        var services = Deref(&adaptor->device).Services;
        var service = services[Get(&adaptor->serviceUuid)];
        var characteristic = service.Characteristics[Get(&adaptor->read2Uuid)];
        return (characteristic != null);
    }

    internal static String AddressDeviceFileName(IBleDevice device)
    {
        // The name joins the device address and address type with a dash and is resolved against
        // the current directory; for example, address A and type T give "A-T.xml".
        return $"{device.Address}-{device.AddressType}.xml";
    }

    /// <summary>
    /// Deserializes the DeviceIdentity stored in the file named by AddressDeviceFileName. DTD
    /// processing is prohibited and no resolver is set, so the reader neither processes a document
    /// type definition nor fetches external entities. A missing file throws from the StreamReader
    /// constructor.
    /// </summary>
    internal static DeviceIdentity ReadDeviceIdentityByDevice(IBleDevice device)
    {
        var fileName = AddressDeviceFileName(device);
        var serializer = new XmlSerializer(typeof(DeviceIdentity));
        var reader = XmlReader.Create(new StreamReader(fileName), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        return (DeviceIdentity)serializer.Deserialize(reader);
    }

    /// <summary>
    /// Reports Error with a fixed text and then Idle, marks the adaptor as disconnected, and
    /// releases the semaphore the same way DisconnectCompleted does, so a waiter is not left
    /// blocked after the USB link goes away.
    /// </summary>
    internal static void NoahLinkAdaptor_NoahLinkDisconnect(NoahLinkAdaptor* adaptor, String message)
    {
        NoahLinkAdaptor_ChangeState(adaptor, BleCommunicationAdaptorState.Error, "Noahlink Wireless disconnected from USB");
        NoahLinkAdaptor_ChangeState(adaptor, BleCommunicationAdaptorState.Idle, null);
        adaptor->hasDisconnected = true;

        Get(&adaptor->semaphore).Release();
    }

    /// <summary>
    /// Both paths are made absolute and lose trailing backslashes, then are compared
    /// case-insensitively; for example, C:\Data\ and c:\DATA are the same path.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsSamePath(string p1, string p2)
    {
        string fullPath2 = Path.GetFullPath(p2).TrimEnd('\\');
        string fullPath1 = Path.GetFullPath(p1);
        return string.Compare(fullPath1.TrimEnd('\\'), fullPath2, StringComparison.InvariantCultureIgnoreCase) == 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool Manager_IsOpen(Manager* manager)
    {
        // The manager counts as open while its device root holds a non-null target; every Manager
        // entry point below checks this before touching the device.
        return Get(&manager->noahLinkWirelessDevice) != null;
    }

    /// <summary>
    /// Each start creates a fresh ScanResult bound to the manager's scanContext and subscribes its
    /// DeviceFoundEvent. The delegate is kept in scannedDevicesHandler so StopScan can remove that
    /// exact instance. Failures are only written to the console.
    /// </summary>
    internal static void Manager_StartScan(Manager* manager)
    {
        try
        {
            if (Manager_IsOpen(manager))
            {
                // The ScanResult is stored in a root so it stays reachable while the device raises
                // events through the handler.
                Set(&manager->scanResult, new ScanResult(manager->scanContext));
                Set(&manager->scannedDevicesHandler, new EventHandler<ScannedDeviceUpdateEventArgs>(Get(&manager->scanResult).DeviceFoundEvent));
                Deref(&manager->noahLinkWirelessDevice).OnScannedDevicesUpdates += Get(&manager->scannedDevicesHandler);
                Deref(&manager->noahLinkWirelessDevice).StartScanning(true);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Noahlink error: {0}", e.ToString());
        }
    }

    /// <summary>
    /// Stops scanning and unsubscribes the delegate stored by StartScan; event removal matches by
    /// delegate, so it must be the same stored instance and not a newly built one. Exceptions are
    /// logged and swallowed.
    /// </summary>
    internal static void Manager_StopScan(Manager* manager)
    {
        try
        {
            if (Manager_IsOpen(manager))
            {
                Deref(&manager->noahLinkWirelessDevice).StopScanning();
                Deref(&manager->noahLinkWirelessDevice).OnScannedDevicesUpdates -= Get(&manager->scannedDevicesHandler);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Noahlink error: {0}", e.ToString());
        }
    }

    /// <summary>
    /// Walks the scanned devices and builds an adaptor for the first whose Address equals the given
    /// string with an ordinal, case-sensitive comparison. It returns null when the manager is
    /// closed, when nothing matches, when malloc fails, or when an exception is logged.
    /// </summary>
    internal static void* Manager_CreateAdaptor(Manager* manager, sbyte* uuid)
    {
        try
        {
            if (Manager_IsOpen(manager))
            {
                string address = new string(uuid);
                var devices = Deref(&manager->noahLinkWirelessDevice).ScannedDevices.GetEnumerator();
                while (devices.MoveNext())
                {
                    IBleDevice device = devices.Current;
                    if (device.Address == address)
                    {
                        NoahLinkAdaptor* memory = (NoahLinkAdaptor*)@new(NoahLinkAdaptorSize);
                        NoahLinkAdaptor* adaptor;
                        bool constructed = false;
                        try
                        {
                            // If NoahLinkAdaptor_Construct throws, constructed stays false and the
                            // finally block frees the raw memory before the outer catch logs the
                            // exception and returns null.
                            adaptor = memory != null ? NoahLinkAdaptor_Construct(memory, device, Get(&manager->noahLinkWirelessDevice)) : null;
                            constructed = true;
                        }
                        finally
                        {
                            if (!constructed)
                                delete(memory, NoahLinkAdaptorSize);
                        }
                        return adaptor;
                    }
                }
            }
            return null;
        }
        catch (Exception e)
        {
            Console.WriteLine("Noahlink error: {0}", e.ToString());
            return null;
        }
    }

    /// <summary>
    /// Lazily creates the shared manager on the first call; later calls return the existing
    /// instance and ignore nlwpath. A manager that fails to open is destroyed and the field reset
    /// to null, so the next call tries again. All exceptions are logged and the call returns the
    /// current field, which is null after a failed first attempt.
    /// </summary>
    internal static void* BleNoahLinkManager_GetSharedInstance(sbyte* nlwpath)
    {
        if (BleNoahLinkManagerInstance == null)
        {
            ResolveEventHandler resolveHandler = null;
            // The resolve handler is built from nlwpath before the manager is constructed, because
            // Manager_Construct takes the handler as an argument.
            CreateResolveHandler(ref resolveHandler, new string(nlwpath));
            try
            {
                Manager* memory = (Manager*)@new(ManagerSize);
                Manager* manager;
                bool constructed = false;
                try
                {
                    manager = memory != null ? Manager_Construct(memory, resolveHandler, new string(nlwpath)) : null;
                    constructed = true;
                }
                finally
                {
                    if (!constructed)
                        delete(memory, ManagerSize);
                }
                // The instance is published before the open check so the cleanup below can destroy
                // it through the same field.
                BleNoahLinkManagerInstance = manager;
                if (!Manager_IsOpen(manager))
                {
                    if (BleNoahLinkManagerInstance != null)
                        Manager_DeletingDestructor((Manager*)BleNoahLinkManagerInstance, 1u);
                    BleNoahLinkManagerInstance = null;
                }
            }
            catch (MissingMethodException e)
            {
                // A MissingMethodException gets its own message, separate from the generic log
                // line used for other exceptions.
                Console.WriteLine("Update Noahlink drivers to version 1.3.0");
                Console.WriteLine("{0}", e.ToString());
            }
            catch (Exception e)
            {
                Console.WriteLine("Noahlink error: {0}", e.ToString());
            }
        }
        return BleNoahLinkManagerInstance;
    }

    /// <summary>
    /// Always runs the destructor; bit 0 of flags also frees the memory. The same address is
    /// returned in both cases, so after a freeing call it must not be used.
    /// </summary>
    internal static void* Manager_DeletingDestructor(Manager* manager, uint flags)
    {
        Manager_Destruct(manager);
        if ((flags & 1u) != 0u)
            delete(manager, ManagerSize);
        return manager;
    }

    /// <summary>
    /// Destroys and frees the given manager, then clears the shared field so a later
    /// GetSharedInstance builds a new one; null is ignored.
    /// </summary>
    internal static void BleNoahLinkManager_DeleteSharedInstance(void* manager)
    {
        if (manager != null)
        {
            Manager_Destruct((Manager*)manager);
            delete(manager, ManagerSize);
            BleNoahLinkManagerInstance = null;
        }
    }

    internal static void BleNoahLinkManager_StartScan(void* manager)
    {
        Manager_StartScan((Manager*)manager);
    }

    internal static void BleNoahLinkManager_StopScan(void* manager)
    {
        Manager_StopScan((Manager*)manager);
    }

    /// <summary>
    /// Error is set to None before the call, and it stays None when the returned adaptor is null,
    /// so callers must check the pointer itself.
    /// </summary>
    internal static void* BleNoahLinkCommunicationAdaptor_Create(SByte* uuid, SByte* nlwpath, BleError* error)
    {
        *error = BleError.None;

        return Manager_CreateAdaptor((Manager*)BleNoahLinkManager_GetSharedInstance(nlwpath), uuid);
    }

    internal static SByte* BleNoahLinkCommunicationAdaptor_Identity(void* adaptor)
    {
        // Returns the adaptor's own identity pointer, not a copy, or null in the Error state; Name
        // and ErrorDescription follow the same pattern.
        return (((NoahLinkAdaptor*)adaptor)->adaptorState == BleCommunicationAdaptorState.Error) ? null : ((NoahLinkAdaptor*)adaptor)->identity;
    }

    internal static Int32 BleNoahLinkCommunicationAdaptor_Rssi(void* adaptor)
    {
        // Reports 0 in the Error state and otherwise the device's current RSSI.
        return (((NoahLinkAdaptor*)adaptor)->adaptorState == BleCommunicationAdaptorState.Error) ? 0 : Deref(&((NoahLinkAdaptor*)adaptor)->device).RSSI;
    }

    internal static SByte* BleNoahLinkCommunicationAdaptor_Name(void* adaptor)
    {
        return (((NoahLinkAdaptor*)adaptor)->adaptorState == BleCommunicationAdaptorState.Error) ? null : ((NoahLinkAdaptor*)adaptor)->name;
    }

    /// <summary>
    /// Copies min(max_n, manufacturerDataLength) bytes and returns that count; for example, 12
    /// stored bytes with max_n 8 copies 8. Nothing is copied in the Error state.
    /// </summary>
    internal static UInt32 BleNoahLinkCommunicationAdaptor_ManufacturingData(void* adaptor, Byte* data, UInt32 max_n)
    {
        if(((NoahLinkAdaptor*)adaptor)->adaptorState == BleCommunicationAdaptorState.Error)
        {
            return 0;
        }

        UInt32 n = (UInt32)((NoahLinkAdaptor*)adaptor)->manufacturerDataLength;
        n = (max_n > n) ? n : max_n;
        memmove(data, ((NoahLinkAdaptor*)adaptor)->manufacturerData, n);
        return n;
    }

    internal static BleCommunicationAdaptorState BleNoahLinkCommunicationAdaptor_GetState(void* adaptor)
    {
        // Unlike the accessors around it, this one reads the state even when it is Error.
        return ((NoahLinkAdaptor*)adaptor)->adaptorState;
    }

    internal static SByte* BleNoahLinkCommunicationAdaptor_GetErrorDescription(void* adaptor)
    {
        // The description is returned only in the Error state; in any other state the result is
        // null.
        return (((NoahLinkAdaptor*)adaptor)->adaptorState != BleCommunicationAdaptorState.Error) ? null : ((NoahLinkAdaptor*)adaptor)->errorString;
    }

    /// <summary>
    /// This wrapper and the forwarding ones after it cast the opaque handle back to
    /// NoahLinkAdaptor* and call the matching NoahLinkAdaptor_ function without a null check.
    /// </summary>
    internal static void BleNoahLinkCommunicationAdaptor_Connect(void* adaptor)
    {
        NoahLinkAdaptor_Connect((NoahLinkAdaptor*)adaptor);
    }

    internal static void BleNoahLinkCommunicationAdaptor_Disconnect(void* adaptor)
    {
        NoahLinkAdaptor_Disconnect((NoahLinkAdaptor*)adaptor);
    }

    internal static UInt32 BleNoahLinkCommunicationAdaptor_Read(void* adaptor, SByte* serviceUuid, SByte* charUuid, Byte* data, UInt32 n, BleError* error)
    {
        return NoahLinkAdaptor_Read((NoahLinkAdaptor*)adaptor, serviceUuid, charUuid, data, n, error);
    }

    internal static void BleNoahLinkCommunicationAdaptor_Write(void* adaptor, SByte* serviceUuid, SByte* charUuid, Byte* data, UInt32 n, BleError* error)
    {
        NoahLinkAdaptor_Write((NoahLinkAdaptor*)adaptor, serviceUuid, charUuid, data, n, error);
    }

    internal static void BleNoahLinkCommunicationAdaptor_Receive(void* adaptor, Byte* data, UInt32 n, BleError* error)
    {
        NoahLinkAdaptor_Receive((NoahLinkAdaptor*)adaptor, data, n, error);
    }

    internal static void BleNoahLinkCommunicationAdaptor_Send(void* adaptor, Byte cmd, Byte* data, UInt32 n, BleError* error)
    {
        NoahLinkAdaptor_Send((NoahLinkAdaptor*)adaptor, cmd, data, n, error);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static Boolean BleNoahLinkCommunicationAdaptor_SupportV2(void* adaptor)
    {
        return NoahLinkAdaptor_SupportV2((NoahLinkAdaptor*)adaptor);
    }

    internal static UInt32 BleNoahLinkCommunicationAdaptor_Send2MTU(void* adaptor)
    {
        // A negative threshold wraps around in this cast; for example, mtuSize 20 with mlen 251
        // gives (24 / 251) * 251 - 7 = -7, returned as 4294967289.
        return (UInt32) ((NoahLinkAdaptor*)adaptor)->DeviceSendingThresholdLength;
    }

    internal static UInt32 BleNoahLinkCommunicationAdaptor_Receive2(void* adaptor, Byte* data, UInt32 n, BleError* error)
    {
        return NoahLinkAdaptor_Receive2((NoahLinkAdaptor*)adaptor, data, n, error);
    }

    internal static void BleNoahLinkCommunicationAdaptor_Send2(void* adaptor, Byte* data, UInt32 n, BleError* error)
    {
        NoahLinkAdaptor_Send2((NoahLinkAdaptor*)adaptor, data, n, error);
    }

    /// <summary>
    /// Only the pointer is stored, so the delegate structure must stay valid for as long as the
    /// adaptor may call it.
    /// </summary>
    internal static void BleNoahLinkCommunicationAdaptor_RegisterDelegate(void* adaptor, BleCommunicationAdaptorDelegate* @delegate)
    {
        ((NoahLinkAdaptor*)adaptor)->adaptorCallback = @delegate;
    }

    /// <summary>
    /// Runs the adaptor's cleanup before freeing its memory with the same size it was allocated
    /// with; null is ignored.
    /// </summary>
    internal static void BleNoahLinkCommunicationAdaptor_Delete(void* adaptor)
    {
        if (adaptor != null)
        {
            NoahLinkAdaptor_Delete((NoahLinkAdaptor*)adaptor);
            delete(adaptor, NoahLinkAdaptorSize);
        }
    }

    /// <summary>
    /// Every Root type follows one pattern: Alloc creates a GCHandle with a null target and stores
    /// its raw value, Set replaces the target, Get casts the target back, and Free releases the
    /// handle and nulls the field. Calling Get or Set after Free reads a null handle, which
    /// GCHandle rejects with InvalidOperationException.
    /// </summary>
    [SecuritySafeCritical]
    internal static EventHandler<ScannedDeviceUpdateEventArgs> Get(ScannedDevicesHandlerRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        return (EventHandler<ScannedDeviceUpdateEventArgs>)lGCHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static ScannedDevicesHandlerRoot* Set(ScannedDevicesHandlerRoot* _this, EventHandler<ScannedDeviceUpdateEventArgs> __value)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        // Only the target changes; the handle stays the same, so the struct field needs no update.
        lGCHandle.Target = __value;

        return _this;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void Free(ScannedDevicesHandlerRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        // The field is nulled right after the release so that a stray reuse hits a null handle
        // instead of a released one.
        lGCHandle.Free();
        _this->handle = null;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static ScannedDevicesHandlerRoot* Alloc(ScannedDevicesHandlerRoot* _this)
    {
        // The handle exists before any value does, letting Set fill it later without changing the
        // pointer held in the struct.
        IntPtr lHandle = (IntPtr)GCHandle.Alloc(null);
        _this->handle = lHandle.ToPointer();

        return _this;
    }

    [SecuritySafeCritical]
    internal static ResolveEventHandler Get(ResolveHandlerRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        // Holds the resolve handler passed to Manager_Construct; the cast assumes the target was
        // set with that delegate type.
        return (ResolveEventHandler)lGCHandle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static ResolveHandlerRoot* Set(ResolveHandlerRoot* _this, ResolveEventHandler __value)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        lGCHandle.Target = __value;
        return _this;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void Free(ResolveHandlerRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        lGCHandle.Free();
        _this->handle = null;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static ResolveHandlerRoot* Alloc(ResolveHandlerRoot* _this)
    {
        IntPtr lHandle = (IntPtr)GCHandle.Alloc(null);
        _this->handle = lHandle.ToPointer();

        return _this;
    }

    [SecuritySafeCritical]
    internal static String Get(StringRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        // LanguageSupport stores its ExceptionMessage in this root type; the message is read back
        // when a module load fails.
        return (String)lGCHandle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static StringRoot* Set(StringRoot* _this, String __value)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        lGCHandle.Target = __value;
        return _this;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void Free(StringRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        lGCHandle.Free();
        _this->handle = null;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static StringRoot* Alloc(StringRoot* _this)
    {
        IntPtr lHandle = (IntPtr)GCHandle.Alloc(null);
        _this->handle = lHandle.ToPointer();

        return _this;
    }

    [SecuritySafeCritical]
    internal static ScanResult Get(ScanResultRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        // Holds the ScanResult created by Manager_StartScan; each new scan replaces the target
        // here.
        return (ScanResult)lGCHandle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static ScanResultRoot* Set(ScanResultRoot* _this, ScanResult __value)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        lGCHandle.Target = __value;
        return _this;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void Free(ScanResultRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        lGCHandle.Free();
        _this->handle = null;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static ScanResultRoot* Alloc(ScanResultRoot* _this)
    {
        IntPtr lHandle = (IntPtr)GCHandle.Alloc(null);
        _this->handle = lHandle.ToPointer();

        return _this;
    }

    [SecuritySafeCritical]
    internal static EventHandler<USBDisconnectEventArgs> Get(UsbDisconnectHandlerRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        // Keeps the USB-disconnect delegate reachable through a handle, so the same instance can
        // later be removed from the event it was added to.
        return (EventHandler<USBDisconnectEventArgs>)lGCHandle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static UsbDisconnectHandlerRoot* Set(UsbDisconnectHandlerRoot* _this, EventHandler<USBDisconnectEventArgs> __value)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        lGCHandle.Target = __value;
        return _this;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void Free(UsbDisconnectHandlerRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        lGCHandle.Free();
        _this->handle = null;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static UsbDisconnectHandlerRoot* Alloc(UsbDisconnectHandlerRoot* _this)
    {
        IntPtr lHandle = (IntPtr)GCHandle.Alloc(null);
        _this->handle = lHandle.ToPointer();

        return _this;
    }

    [SecuritySafeCritical]
    internal static EventHandler<PacketLengthUpdateEventArgs> Get(PacketLengthHandlerRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        // Roots the packet-length delegate the same way.
        return (EventHandler<PacketLengthUpdateEventArgs>)lGCHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static PacketLengthHandlerRoot* Set(PacketLengthHandlerRoot* _this, EventHandler<PacketLengthUpdateEventArgs> __value)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        lGCHandle.Target = __value;
        return _this;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void Free(PacketLengthHandlerRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        lGCHandle.Free();
        _this->handle = null;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static PacketLengthHandlerRoot* Alloc(PacketLengthHandlerRoot* _this)
    {
        IntPtr lHandle = (IntPtr)GCHandle.Alloc(null);
        _this->handle = lHandle.ToPointer();

        return _this;
    }

    [SecuritySafeCritical]
    internal static EventHandler<DisconnectEventArgs> Get(DisconnectHandlerRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        // Roots the disconnect delegate the same way.
        return (EventHandler<DisconnectEventArgs>)lGCHandle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static DisconnectHandlerRoot* Set(DisconnectHandlerRoot* _this, EventHandler<DisconnectEventArgs> __value)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        lGCHandle.Target = __value;
        return _this;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void Free(DisconnectHandlerRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        lGCHandle.Free();
        _this->handle = null;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static DisconnectHandlerRoot* Alloc(DisconnectHandlerRoot* _this)
    {
        IntPtr lHandle = (IntPtr)GCHandle.Alloc(null);
        _this->handle = lHandle.ToPointer();

        return _this;
    }

    [SecuritySafeCritical]
    internal static List<CharacteristicCallBack> Get(CharacteristicCallBackListRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        // The list behind this root is what DisconnectCompleted walks to disable notifications and
        // then clears.
        return (List<CharacteristicCallBack>)lGCHandle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static CharacteristicCallBackListRoot* Set(CharacteristicCallBackListRoot* _this, List<CharacteristicCallBack> __value)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        lGCHandle.Target = __value;
        return _this;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void Free(CharacteristicCallBackListRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        lGCHandle.Free();
        _this->handle = null;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static CharacteristicCallBackListRoot* Alloc(CharacteristicCallBackListRoot* _this)
    {
        IntPtr lHandle = (IntPtr)GCHandle.Alloc(null);
        _this->handle = lHandle.ToPointer();

        return _this;
    }

    [SecuritySafeCritical]
    internal static SemaphoreSlim Get(SemaphoreRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        // The semaphore released by DisconnectCompleted and NoahLinkDisconnect is reached through
        // this root.
        return (SemaphoreSlim)lGCHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static SemaphoreRoot* Set(SemaphoreRoot* _this, SemaphoreSlim __value)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        lGCHandle.Target = __value;
        return _this;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void Free(SemaphoreRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        lGCHandle.Free();
        _this->handle = null;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static SemaphoreRoot* Alloc(SemaphoreRoot* _this)
    {
        IntPtr lHandle = (IntPtr)GCHandle.Alloc(null);
        _this->handle = lHandle.ToPointer();

        return _this;
    }

    [SecuritySafeCritical]
    internal static AdaptorCallBacks Get(AdaptorCallBacksRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        // Roots the adaptor callback object the same way.
        return (AdaptorCallBacks)lGCHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static AdaptorCallBacksRoot* Set(AdaptorCallBacksRoot* _this, AdaptorCallBacks __value)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        lGCHandle.Target = __value;
        return _this;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void Free(AdaptorCallBacksRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        lGCHandle.Free();
        _this->handle = null;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static AdaptorCallBacksRoot* Alloc(AdaptorCallBacksRoot* _this)
    {
        IntPtr lHandle = (IntPtr)GCHandle.Alloc(null);
        _this->handle = lHandle.ToPointer();

        return _this;
    }

    /// <summary>
    /// Deref and Get are identical for this root; both return the handle target cast to ICPDevice.
    /// </summary>
    [SecuritySafeCritical]
    internal static ICPDevice Deref(CpDeviceRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        return (ICPDevice)lGCHandle.Target;
    }

    [SecuritySafeCritical]
    internal static ICPDevice Get(CpDeviceRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        return (ICPDevice)lGCHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static CpDeviceRoot* Set(CpDeviceRoot* _this, ICPDevice __value)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        lGCHandle.Target = __value;
        return _this;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void Free(CpDeviceRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        lGCHandle.Free();
        _this->handle = null;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static CpDeviceRoot* Alloc(CpDeviceRoot* _this)
    {
        IntPtr lHandle = (IntPtr)GCHandle.Alloc(null);
        _this->handle = lHandle.ToPointer();
        return _this;
    }

    /// <summary>
    /// Same pair for IBleDevice; both return the handle target.
    /// </summary>
    [SecuritySafeCritical]
    internal static IBleDevice Deref(BleDeviceRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        return (IBleDevice)lGCHandle.Target;
    }

    [SecuritySafeCritical]
    internal static IBleDevice Get(BleDeviceRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        return (IBleDevice)lGCHandle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static BleDeviceRoot* Set(BleDeviceRoot* _this, IBleDevice __value)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        lGCHandle.Target = __value;
        return _this;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void Free(BleDeviceRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        lGCHandle.Free();
        _this->handle = null;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static BleDeviceRoot* Alloc(BleDeviceRoot* _this)
    {
        IntPtr lHandle = (IntPtr)GCHandle.Alloc(null);
        _this->handle = lHandle.ToPointer();
        return _this;
    }

    /// <summary>
    /// The Uuid roots have no Set; their values arrive through Assign.
    /// </summary>
    [SecuritySafeCritical]
    internal static Uuid Deref(UuidRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        return (Uuid)lGCHandle.Target;
    }

    [SecuritySafeCritical]
    internal static Uuid Get(UuidRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        return (Uuid)lGCHandle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void Free(UuidRoot* _this)
    {
        IntPtr lHandle = new IntPtr(_this->handle);
        var lGCHandle = (GCHandle)lHandle;
        lGCHandle.Free();
        _this->handle = null;
    }

    /// <summary>
    /// Allocates a new handle to the other root's target instead of sharing its handle, so each
    /// root can Free its own handle independently.
    /// </summary>
    [SpecialName]
    internal static UuidRoot* Assign(UuidRoot* _this, UuidRoot* other)
    {
        IntPtr lHandle = new IntPtr(other->handle);
        var lGCHandle = (GCHandle)lHandle;

        IntPtr rHandle = (IntPtr)GCHandle.Alloc(lGCHandle.Target);
        _this->handle = rHandle.ToPointer();
        return _this;
    }

    /// <summary>
    /// Records the caller's buffer and size and resets the error and progress fields; the index
    /// starts at 0, the offset at 1 and the next value at 0.
    /// </summary>
    internal static void cobs_init(cobs_t* c, void* buf, UInt32 n)
    {
        c->buf = buf;
        c->buf_size = n;

        c->cobs_error = cobs_error_e.COBS_E_NONE;
        c->encoder_buf_next_value_index = 0;
        c->encoder_buf_offset = 1;
        c->encoder_buf_next_value = 0;
    }

    internal static cobs_error_e cobs_error(cobs_t* c)
    {
        return c->cobs_error;
    }

    /// <summary>
    /// Checks that the decoded length minus the offset equals the pending code value minus one.
    /// Example: index 10, offset 6 and next value 5 give 4 == 4 and return 10; a mismatch sets
    /// COBS_E_TRUNCATED and returns 0.
    /// </summary>
    internal static UInt32 cobs_dec_finish(cobs_t* c)
    {
        UInt32 actualLength = (UInt32)c->encoder_buf_next_value_index;

        if ((int)actualLength - (int)c->encoder_buf_offset != c->encoder_buf_next_value - 1)
            c->cobs_error = cobs_error_e.COBS_E_TRUNCATED;

        // Return value: 0 error, above 0 the length of the data into buf (excluding the terminating 0x00).
        return (c->cobs_error == cobs_error_e.COBS_E_NONE) ? actualLength : 0u;
    }

    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityPermission(SecurityAction.Assert, UnmanagedCode = true)]
    internal static int ModuleLoadExceptionFilter(_EXCEPTION_POINTERS* pExPtrs)
    {
        // Only records with the expected code are recorded as the current exception and context
        // before terminate; every other code gets 0 so the exception keeps searching for a
        // handler.
        EHExceptionRecord* pExcept = pExPtrs->ExceptionRecord;

        if (pExcept->ExceptionCode != EH_EXCEPTION_NUMBER)
        {
            return 0;
        }

        *__current_exception() = pExcept;
        *__current_exception_context() = pExPtrs->ContextRecord;

        terminate();
        return 0;
    }

    /// <summary>
    /// Returns the GCHandle rebuilt from the stored raw value, boxed as ValueType, or null when no
    /// lock handle exists.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static ValueType GetLockHandle()
    {
        if (lockHandle != null)
            return GCHandle.FromIntPtr(new IntPtr(lockHandle));
        return null;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void SetLockObject(object value)
    {
        // The field is cleared first, so CreateLockHandle starts from an empty slot.
        lockHandle = null;
        CreateLockHandle(value);
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLockInitialized()
    {
        return GetLockObject() != null;
    }

    /// <summary>
    /// The first caller creates the lock and resets the count; every caller then adds one. Two
    /// InitializeLock calls leave the count at 2, and the second matching UninitializeLock brings
    /// it to 0 and destroys the lock.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void InitializeLock()
    {
        if (!IsLockInitialized())
        {
            SetLockObject(new object());
            lockRefCount = 0;
        }
        lockRefCount = lockRefCount + 1;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void UninitializeLock()
    {
        lockRefCount = lockRefCount - 1;
        if (lockRefCount == 0)
            DestroyLock();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void EnterLock()
    {
        Monitor.Enter(GetLockObject());
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ExitLock()
    {
        Monitor.Exit(GetLockObject());
    }

    /// <summary>
    /// Returns false without blocking when no lock exists; _atexit_helper then registers nothing
    /// and returns -1.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool AcquireExitLock()
    {
        bool acquired = false;
        if (IsLockInitialized())
        {
            EnterLock();
            acquired = true;
        }
        return acquired;
    }

    /// <summary>
    /// Exits only if a lock exists and reports whether it did, mirroring AcquireExitLock.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool ReleaseExitLock()
    {
        bool released = false;
        if (IsLockInitialized())
        {
            ExitLock();
            released = true;
        }
        return released;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool InitializeExitLock()
    {
        InitializeLock();
        return IsLockInitialized();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void UninitializeExitLock()
    {
        UninitializeLock();
    }

    /// <summary>
    /// Appends func to an exit list under the exit lock and returns 0 on success or -1 for a null
    /// func, a missing lock or a failed allocation. The list pointers are decoded on entry and
    /// re-encoded after the append, and growth happens before the write when the list is full.
    /// </summary>
    [SecurityCritical]
    internal static int _atexit_helper(delegate*<void> func, uint* __pexit_list_size, delegate*<void>** __ponexitend_e, delegate*<void>** __ponexitbegin_e)
    {
        delegate*<void> registered = null;
        if (func == null)
            return -1;

        if (AcquireExitLock())
        {
            try
            {
                try
                {
                    delegate*<void>* ponexitbegin_e = (delegate*<void>*)DecodePointer(*__ponexitbegin_e);
                    delegate*<void>* ponexitend_e = (delegate*<void>*)DecodePointer(*__ponexitend_e);
                    // The used length of the list in bytes; shifted right by 2 it is compared with
                    // the capacity held in *__pexit_list_size.
                    int size = (int)((nint)ponexitend_e - (nint)ponexitbegin_e);
                    if (*__pexit_list_size - 1 < (uint)size >> 2)
                    {
                        try
                        {
                            // Growth adds min(current bytes, 2048) bytes and min(capacity, 512)
                            // entries. Example: capacity 32 over 128 bytes grows to 256 bytes and
                            // 64 entries, while a capacity of 1024 grows by 512 entries.
                            uint byteSize = *__pexit_list_size * 4;
                            uint addByteSize = byteSize < 2048u ? byteSize : 2048u;
                            var nBytes = new IntPtr((int)(byteSize + addByteSize));

                            IntPtr pBytes = new IntPtr(ponexitbegin_e);
                            IntPtr newBlock = Marshal.ReAllocHGlobal(pBytes, nBytes);

                            // The end pointer is rebuilt from the byte offset because
                            // ReAllocHGlobal may move the block, which would leave the old end
                            // pointer unusable.
                            ponexitend_e = (delegate*<void>*)((nint)newBlock.ToPointer() + size);
                            ponexitbegin_e = (delegate*<void>*)newBlock.ToPointer();
                            uint listSize = *__pexit_list_size;
                            uint addListSize = 512u < listSize ? 512u : listSize;
                            *__pexit_list_size = listSize + addListSize;
                        }
                        catch (OutOfMemoryException)
                        {
                            // If the larger growth fails, a second attempt asks for only 16 more
                            // bytes and 4 more entries; if that also fails, the outer catch leaves
                            // the list unchanged.
                            var bytes = new IntPtr(*__pexit_list_size * 4 + 16);

                            IntPtr pBytes = new IntPtr(ponexitbegin_e);
                            IntPtr newBlock = Marshal.ReAllocHGlobal(pBytes, bytes);

                            // The old end-minus-begin distance is added to the new base, the same
                            // rebase as above written in a different form.
                            ponexitend_e = (delegate*<void>*)((nint)newBlock.ToPointer() - (nint)ponexitbegin_e + (nint)ponexitend_e);
                            ponexitbegin_e = (delegate*<void>*)newBlock.ToPointer();
                            *__pexit_list_size = *__pexit_list_size + 4;
                        }
                    }

                    *ponexitend_e = func;
                    ponexitend_e++;
                    // registered is set only after the entry is written, so an
                    // OutOfMemoryException anywhere earlier leaves it null and the result -1.
                    registered = func;
                    *__ponexitbegin_e = (delegate*<void>*)EncodePointer(ponexitbegin_e);
                    *__ponexitend_e = (delegate*<void>*)EncodePointer(ponexitend_e);
                }
                catch (OutOfMemoryException)
                {
                }
            }
            finally
            {
                // Runs on every path, including the swallowed OutOfMemoryException, so the lock is
                // never left held.
                ReleaseExitLock();
            }

            if (registered != null)
                return 0;
        }

        return -1;
    }

    /// <summary>
    /// Creates an empty module exit list with a 128-byte block and a capacity of 32, where equal
    /// begin and end pointers mean no entries; returns 1 on success and 0 when no lock could be
    /// created.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static int _initatexit_m()
    {
        int result = 0;
        if (InitializeExitLock())
        {
            IntPtr block = Marshal.AllocHGlobal(128);
            __onexitbegin_m = (delegate*<void>*)EncodePointer(block.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32u;
            result = 1;
        }

        return result;
    }

    /// <summary>
    /// Same setup for the app-domain list, except that the result is 1 even when the lock is
    /// missing.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static int _initatexit_app_domain()
    {
        if (InitializeExitLock())
        {
            IntPtr block = Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(block.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }

        return 1;
    }

    /// <summary>
    /// Raised when cleanup after a failed load throws as well; both exceptions go into the new one.
    /// </summary>
    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        throw new CrtImplementationDetails.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new CrtImplementationDetails.ModuleLoadException(errorMessage);
    }

    internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
    {
        throw new CrtImplementationDetails.ModuleLoadException(errorMessage, innerException);
    }

    /// <summary>
    /// DomainUnload is passed through here during initialization, so teardown runs on the module's
    /// unload events.
    /// </summary>
    internal static void RegisterModuleUninitializer(EventHandler handler)
    {
        CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    /// <summary>
    /// Copies a native GUID field by field; Data4 supplies the last eight bytes in order.
    /// </summary>
    [SecuritySafeCritical]
    internal static Guid FromGUID(_GUID* guid)
    {
        return new Guid(guid->Data1,
                        guid->Data2,
                        guid->Data3,
                        guid->Data4[0],
                        guid->Data4[1],
                        guid->Data4[2],
                        guid->Data4[3],
                        guid->Data4[4],
                        guid->Data4[5],
                        guid->Data4[6],
                        guid->Data4[7]);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        // Managed code is refused while the recorded DllMain reason is 0 or 1; any other value
        // allows it.
        switch (__scrt_native_dllmain_reason)
        {
            case 0:
            case 1:
                return false;
        }
        return true;
    }

    /// <summary>
    /// Returns 0 with no other effect; the KeepAlive call gives the method a body that does nothing
    /// observable.
    /// </summary>
    [SecuritySafeCritical]
    internal static int DoNothing(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// True when per-process initializers exist and have not run, or when native initializers
    /// exist, have not run, and native startup is still uninitialized.
    /// </summary>
    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsInitialization()
    {
        return HasPerProcessInitializers() && !perProcessInitialized
            || HasNativeInitializers() && !nativeInitialized && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsUninitialization()
    {
        return needsUninitialization;
    }

    internal static void ResetInitialized()
    {
        initialized = 0;
    }

    internal static void ResetUninitialized()
    {
        uninitialized = 0;
    }

    internal static void ResetInitializedFromCctor()
    {
        initializedFromCctor = false;
    }

    internal static void ResetPerAppDomainProgress()
    {
        perAppDomainProgress = CrtImplementationDetails.Progress.NotStarted;
    }

    internal static void ResetPerProcessProgress()
    {
        perProcessProgress = CrtImplementationDetails.Progress.NotStarted;
    }

    internal static void ResetVtablesProgress()
    {
        vtablesProgress = CrtImplementationDetails.Progress.NotStarted;
    }

    internal static void ResetNativeProgress()
    {
        nativeProgress = CrtImplementationDetails.Progress.NotStarted;
    }

    [SecuritySafeCritical]
    internal static void LanguageSupport_InitializeDefaultAppDomain(CrtImplementationDetails.LanguageSupport* _this)
    {
        // Each stage stores its own failure text first, so a failure inside it reports that
        // stage's message.
        Set(&_this->ExceptionMessage, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeDefaultAppDomain();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void LanguageSupport_InitializeUninitializer(CrtImplementationDetails.LanguageSupport* _this)
    {
        Set(&_this->ExceptionMessage, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(new EventHandler(DomainUnload));
    }

    [SecurityCritical]
    internal static void UninitializeAppDomain()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs the native exit callbacks and clears both initialized flags. _cexit runs only when a
    /// native exit is still pending, and that flag is cleared afterwards so a second call does not
    /// repeat it.
    /// </summary>
    [SecurityCritical]
    internal static int UninitializeNative(void* cookie)
    {
        _exit_callback();
        perProcessInitialized = false;

        if (nativeCExitPending)
        {
            _cexit();
            __scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
            nativeCExitPending = false;
        }

        nativeInitialized = false;
        return 0;
    }

    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod]
    internal static void DomainUnload(object source, EventArgs arguments)
    {
        // Teardown requires completed initialization and wins the exchange only once. The domain
        // that brings appDomainCount to zero also uninitializes the default domain after its own
        // cleanup.
        if (initialized != 0 && Interlocked.Exchange(ref uninitialized, 1) == 0)
        {
            bool lastDomain = Interlocked.Decrement(ref appDomainCount) == 0;
            UninitializeAppDomain();
            if (lastDomain)
                UninitializeDefaultDomain();
        }
    }

    /// <summary>
    /// Mirrors the DomainUnload teardown for a failed load; an exception during cleanup is raised
    /// as a nested load exception carrying both the original and the new error.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void LanguageSupport_Cleanup(CrtImplementationDetails.LanguageSupport* _this, Exception innerException)
    {
        try
        {
            bool lastDomain = Interlocked.Decrement(ref appDomainCount) == 0;
            UninitializeAppDomain();
            if (lastDomain)
                UninitializeDefaultDomain();
        }
        catch (Exception nestedException)
        {
            ThrowNestedModuleLoadException(innerException, nestedException);
        }
    }

    [SecurityCritical]
    internal static CrtImplementationDetails.LanguageSupport* LanguageSupport_Construct(CrtImplementationDetails.LanguageSupport* _this)
    {
        Alloc(&_this->ExceptionMessage);
        return _this;
    }

    [SecurityCritical]
    internal static void LanguageSupport_Destruct(CrtImplementationDetails.LanguageSupport* _this)
    {
        Free(&_this->ExceptionMessage);
    }

    /// <summary>
    /// Sets a generic failure message, counts the domain, then runs the core initialization. On
    /// failure it undoes the count only if it was taken, then throws a load exception carrying the
    /// latest stored message.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void LanguageSupport_Initialize(CrtImplementationDetails.LanguageSupport* _this)
    {
        bool domainCounted = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            Set(&_this->ExceptionMessage, "The C++ module failed to load.\n");

            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                // Doing the increment in the finally block of a constrained region keeps it from
                // being cut off by an asynchronous abort, so domainCounted always matches whether
                // appDomainCount was raised.
                Interlocked.Increment(ref appDomainCount);
                domainCounted = true;
            }
            LanguageSupport_InitializeCore(_this);
        }
        catch (Exception e)
        {
            if (domainCounted)
            {
                LanguageSupport_Cleanup(_this, e);
            }

            // The message read here is whichever stage wrote last, such as the default-appdomain
            // text set in LanguageSupport_InitializeDefaultAppDomain.
            ThrowModuleLoadException(Get(&_this->ExceptionMessage), e);
        }
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetCurrentModuleHandle()
    {
        return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// The incoming pointer value is treated as a metadata method token of this module, resolved to
    /// a method handle, and turned into a callable function pointer.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        ModuleHandle module = GetCurrentModuleHandle();
        RuntimeMethodHandle method = module.ResolveMethodHandle((int)(void*)methodToken);
        IntPtr functionPointer = method.GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }
}

#pragma warning restore 1591
