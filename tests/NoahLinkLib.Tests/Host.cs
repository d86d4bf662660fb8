/*
 * Base class of the test classes. It holds the two aids' addresses and the GATT UUIDs, paths taken
 * from assembly metadata, and one native delegate struct whose callback appends every reported
 * state to a shared list. Open, Create and Connect wrap the C API in the order the tests need, and
 * Target and Field reach the driver objects behind the adaptor's handles. Tests run one at a time
 * because States, the delegate and the manager are shared by the whole process; xUnit makes a new
 * instance for each test and calls Dispose after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NoahLinkLib.Tests
{
    // The host's side of the C API, shared by the tests; each test closes the shared manager after it.
    public unsafe class Host : IDisposable
    {
        internal const string V2Aid = "D0A1B2C3D4E5";
        internal const string V1Aid = "D0A1B2C3D4E6";
        internal const string AidService = "5a1f0001-8b2c-4d3e-9f40-4e4f41484c4b";
        internal const string V2Write = "5a1f0004-8b2c-4d3e-9f40-4e4f41484c4b";
        internal const string V2Read = "5a1f0005-8b2c-4d3e-9f40-4e4f41484c4b";
        internal const string PlainService = "5a1f0100-8b2c-4d3e-9f40-4e4f41484c4b";
        internal const string PlainCharacteristic = "5a1f0101-8b2c-4d3e-9f40-4e4f41484c4b";

        /// <summary>
        /// Metadata reads an AssemblyMetadata attribute by key; Single throws when the key is
        /// missing or repeated.
        /// </summary>
        internal static readonly string DriverFolder = Metadata("nlwpath");
        internal static readonly string HostProgram = Metadata("host");
        /// <summary>
        /// Guarded by a lock, because state callbacks can come from other threads, such as the one
        /// that completes a disconnect.
        /// </summary>
        internal static readonly List<BleCommunicationAdaptorState> States = new List<BleCommunicationAdaptorState>();
        /// <summary>
        /// Allocated once and zeroed, then never freed, so it stays valid for every adaptor it is
        /// registered with.
        /// </summary>
        private static readonly BleCommunicationAdaptorDelegate* adaptorDelegate = NewDelegate();

        private static string Metadata(string key)
        {
            return Path.GetFullPath(typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value);
        }

        private static BleCommunicationAdaptorDelegate* NewDelegate()
        {
            var d = (BleCommunicationAdaptorDelegate*)NativeMemory.AllocZeroed((nuint)sizeof(BleCommunicationAdaptorDelegate));
            d->didChangeState = &DidChangeState;
            return d;
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void DidChangeState(void* context, BleCommunicationAdaptorState state)
        {
            lock (States)
                States.Add(state);
        }

        internal static sbyte* CString(string value)
        {
            return (sbyte*)Marshal.StringToCoTaskMemUTF8(value);
        }

        internal static Manager* Open(string nlwpath)
        {
            // The tests expect the same pointer on every call, and null for a folder without a
            // device file.
            return (Manager*)Module1.BleNoahLinkManager_GetSharedInstance(CString(nlwpath));
        }

        internal static NoahLinkAdaptor* Create(string address)
        {
            // Starts a scan on the shared manager before each create; the create error is
            // discarded.
            Module1.BleNoahLinkManager_StartScan(Open(DriverFolder));
            BleError error;
            return (NoahLinkAdaptor*)Module1.BleNoahLinkCommunicationAdaptor_Create(CString(address), CString(DriverFolder), &error);
        }

        internal static NoahLinkAdaptor* Connect(string address)
        {
            NoahLinkAdaptor* adaptor = Create(address);
            // The delegate is registered and the list is cleared before Connect, so the recorded
            // states begin with this connection.
            Module1.BleNoahLinkCommunicationAdaptor_RegisterDelegate(adaptor, adaptorDelegate);
            lock (States)
                States.Clear();
            Module1.BleNoahLinkCommunicationAdaptor_Connect(adaptor);
            return adaptor;
        }

        internal static BleCommunicationAdaptorState[] StatesSeen()
        {
            lock (States)
                return States.ToArray();
        }

        // The driver's objects behind the roots, for playing the driver's part.
        internal static dynamic Target(void* handle)
        {
            // The handle is a GCHandle turned into a pointer; dynamic lets the tests call the
            // driver object's members directly.
            return GCHandle.FromIntPtr(new IntPtr(handle)).Target;
        }

        internal static object Field(object instance, string name)
        {
            return instance.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(instance);
        }

        internal static string Text(sbyte* value)
        {
            // Unlike the example host, null stays null, so tests can assert on it.
            return value == null ? null : new string(value);
        }

        internal static void WaitFor(Func<bool> condition)
        {
            Assert.True(SpinWait.SpinUntil(condition, 5000));
        }

        public void Dispose()
        {
            // Deletes the manager through the library's static pointer, which a test may already
            // have cleared.
            Module1.BleNoahLinkManager_DeleteSharedInstance(Module1.BleNoahLinkManagerInstance);
        }
    }
}
