// A host's part: calls NoahLinkLib's C API in the order a fitting program's BLE layer does and prints
// what comes back. Usage: noah_link_host <nlwpath> <address> <text>
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Runs the library's C API from the command line in the order a host's BLE layer uses it, and
/// prints each result. The first argument opens the shared manager, the second names the aid for
/// the adaptor, and the third is the text used by every exchange: a write and read on the plain
/// characteristic, a v1 command, and a v2 frame when the aid supports it. One buffer, received,
/// takes each result in turn. Teardown runs in reverse order of setup. The exit code is 2 for wrong
/// usage, 1 when no manager or adaptor is had, and 0 otherwise.
/// </summary>
internal static unsafe class Program
{
    /// <summary>
    /// Marked for native callers with the cdecl convention so that its address can be stored in the
    /// delegate struct; the context pointer is ignored.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void DidChangeState(void* context, BleCommunicationAdaptorState state)
    {
        Console.WriteLine("state: {0}", state);
    }

    /// <summary>
    /// Copies the string as NUL-terminated UTF-8 into CoTaskMem memory, which stays valid until it
    /// is freed.
    /// </summary>
    private static sbyte* CString(string value)
    {
        return (sbyte*)Marshal.StringToCoTaskMemUTF8(value);
    }

    private static string Text(sbyte* value)
    {
        return value == null ? "(null)" : new string(value);
    }

    /// <summary>
    /// Decodes the first n bytes as UTF-8 and appends the error only when it is not None, as in
    /// read: "Hi" (2 bytes).
    /// </summary>
    private static void Print(string call, byte* data, uint n, BleError error)
    {
        Console.WriteLine("{0}: \"{1}\" ({2} bytes){3}", call, Encoding.UTF8.GetString(data, (int)n), n,
            error == BleError.None ? "" : ", " + error);
    }

    private static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.WriteLine("usage: noah_link_host <nlwpath> <address> <text>");
            return 2;
        }
        sbyte* nlwpath = CString(args[0]);
        sbyte* service = CString("5a1f0100-8b2c-4d3e-9f40-4e4f41484c4b");
        sbyte* characteristic = CString("5a1f0101-8b2c-4d3e-9f40-4e4f41484c4b");
        byte[] text = Encoding.UTF8.GetBytes(args[2]);
        // At least 4096 bytes and always one more than the text, so a v1 receive of command byte
        // plus text fits: 10 text bytes give 4096, 5000 give 5001.
        uint size = (uint)Math.Max(4096, text.Length + 1);
        byte* received = stackalloc byte[(int)size];
        BleError error;

        void* manager = Module1.BleNoahLinkManager_GetSharedInstance(nlwpath);
        Console.WriteLine("manager: {0}", manager == null ? "null" : "open");
        if (manager == null)
            return 1;
        // The scan is started before the adaptor is created, the same order as in the tests'
        // Host.Create.
        Module1.BleNoahLinkManager_StartScan(manager);

        void* adaptor = Module1.BleNoahLinkCommunicationAdaptor_Create(CString(args[1]), nlwpath, &error);
        Console.WriteLine("adaptor for {0}: {1}", args[1], adaptor == null ? "null" : "created");
        if (adaptor == null)
        {
            Module1.BleNoahLinkManager_StopScan(manager);
            Module1.BleNoahLinkManager_DeleteSharedInstance(manager);
            return 1;
        }
        Console.WriteLine("identity: {0}", Text(Module1.BleNoahLinkCommunicationAdaptor_Identity(adaptor)));
        Console.WriteLine("name: {0}", Text(Module1.BleNoahLinkCommunicationAdaptor_Name(adaptor)));
        Console.WriteLine("rssi: {0}", Module1.BleNoahLinkCommunicationAdaptor_Rssi(adaptor));
        uint n = Module1.BleNoahLinkCommunicationAdaptor_ManufacturingData(adaptor, received, size);
        Console.WriteLine("manufacturing data: {0}", Convert.ToHexString(new ReadOnlySpan<byte>(received, (int)n)));

        // The struct lives in Main's frame, which outlasts the adaptor because Delete runs before
        // Main returns.
        var adaptorDelegate = new BleCommunicationAdaptorDelegate { didChangeState = &DidChangeState };
        Module1.BleNoahLinkCommunicationAdaptor_RegisterDelegate(adaptor, &adaptorDelegate);
        Module1.BleNoahLinkCommunicationAdaptor_Connect(adaptor);
        // Connect's outcome is read from the state afterwards; the description is printed only on
        // Error.
        if (Module1.BleNoahLinkCommunicationAdaptor_GetState(adaptor) == BleCommunicationAdaptorState.Error)
            Console.WriteLine("error: {0}", Text(Module1.BleNoahLinkCommunicationAdaptor_GetErrorDescription(adaptor)));

        fixed (byte* data = text)
        {
            Module1.BleNoahLinkCommunicationAdaptor_Write(adaptor, service, characteristic, data, (uint)text.Length, &error);
            Console.WriteLine("write: {0}", error);
            n = Module1.BleNoahLinkCommunicationAdaptor_Read(adaptor, service, characteristic, received, size, &error);
            Print("read", received, n, error);

            // Command 0x01 goes first on receive, so the capacity is the text length plus one and
            // the text is printed from received + 1.
            Module1.BleNoahLinkCommunicationAdaptor_Send(adaptor, 0x01, data, (uint)text.Length, &error);
            Console.WriteLine("send: {0}", error);
            Module1.BleNoahLinkCommunicationAdaptor_Receive(adaptor, received, (uint)text.Length + 1, &error);
            Console.WriteLine("receive: command {0:X2}", received[0]);
            Print("receive", received + 1, (uint)text.Length, error);

            bool v2 = Module1.BleNoahLinkCommunicationAdaptor_SupportV2(adaptor);
            Console.WriteLine("v2: {0}", v2);
            if (v2)
            {
                Console.WriteLine("send2 MTU: {0}", Module1.BleNoahLinkCommunicationAdaptor_Send2MTU(adaptor));
                Module1.BleNoahLinkCommunicationAdaptor_Send2(adaptor, data, (uint)text.Length, &error);
                Console.WriteLine("send2: {0}", error);
                n = Module1.BleNoahLinkCommunicationAdaptor_Receive2(adaptor, received, size, &error);
                Print("receive2", received, n, error);
            }
        }

        // Disconnect completes later; polling every 10 ms until the state leaves Disconnecting
        // keeps Delete from running during the disconnect.
        Module1.BleNoahLinkCommunicationAdaptor_Disconnect(adaptor);
        while (Module1.BleNoahLinkCommunicationAdaptor_GetState(adaptor) == BleCommunicationAdaptorState.Disconnecting)
            System.Threading.Thread.Sleep(10);
        Module1.BleNoahLinkCommunicationAdaptor_Delete(adaptor);
        Module1.BleNoahLinkManager_StopScan(manager);
        Module1.BleNoahLinkManager_DeleteSharedInstance(manager);
        return 0;
    }
}
