/*
 * Runs the module's start-up and exit work for the managed runtime. The static constructor of
 * Module1 builds a LanguageSupport value, initializes it and destroys it in a finally block.
 * Initialization sets up the per-process exit list once, then the per-app-domain one, recording
 * each step's progress before and after. At exit, a list's stored begin and end pointers are
 * decoded and the functions between them run from last to first; the list is then freed and its
 * pointers reset. ModuleUninitializer keeps a stack of handlers that the ProcessExit event runs,
 * and a lock object is created, read and destroyed through a GCHandle kept in lockHandle.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

#pragma warning disable 1591

internal struct _s__ThrowInfo
{
}

internal struct __std_exception_data
{
}

internal struct EHExceptionRecord
{
    internal uint ExceptionCode;
}

internal unsafe struct _EXCEPTION_POINTERS
{
    internal EHExceptionRecord* ExceptionRecord;
    internal void* ContextRecord;
}

internal unsafe struct _GUID
{
    internal uint Data1;
    internal ushort Data2;
    internal ushort Data3;
    internal fixed byte Data4[8];
}

internal enum __scrt_native_startup_state
{
    uninitialized,
    initializing,
    initialized
}

namespace CrtImplementationDetails
{
    internal enum Progress
    {
        NotStarted,
        Started,
        Finished
    }

    internal struct LanguageSupport
    {
        internal StringRoot ExceptionMessage;
    }

    internal class ThisModule
    {
    }

    internal class ModuleLoadException : Exception
    {
        internal ModuleLoadException(string message) : base(message)
        {
        }

        internal ModuleLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A ModuleLoadException that keeps a second exception, NestedException, beside the inner one.
    /// </summary>
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        internal ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
        {
            NestedException = nestedException;
        }

        internal Exception NestedException { get; }
    }

    // Calls its handlers, last added first, when the process exits.
    internal class ModuleUninitializer : Stack
    {
        /// <summary>
        /// Created when the class is first initialized; its constructor subscribes to ProcessExit,
        /// so the single instance stays reachable for the life of the process.
        /// </summary>
        internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        private ModuleUninitializer()
        {
            AppDomain.CurrentDomain.ProcessExit += SingletonDomainUnload;
        }

        internal void AddHandler(EventHandler handler)
        {
            Push(handler);
        }

        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            // If a handler throws, the exception leaves the loop and the handlers below it on the
            // stack are not called.
            foreach (EventHandler handler in this)
                handler(source, arguments);
        }
    }
}

internal unsafe partial class Module1
{
    /// <summary>
    /// Encoded pointers to the first slot and one past the last slot of the per-process exit list;
    /// _exit_callback decodes them before use.
    /// </summary>
    [FixedAddressValueType]
    internal static delegate*<void>* __onexitbegin_m;
    [FixedAddressValueType]
    internal static delegate*<void>* __onexitend_m;
    [FixedAddressValueType]
    internal static uint __exit_list_size;
    [FixedAddressValueType]
    internal static uint __scrt_native_dllmain_reason = uint.MaxValue;
    /// <summary>
    /// Set only after _initatexit_m returns, so per-process set-up runs once per process;
    /// needsUninitialization is set at the same time.
    /// </summary>
    [FixedAddressValueType]
    internal static bool perProcessInitialized;
    [FixedAddressValueType]
    internal static bool nativeInitialized;
    [FixedAddressValueType]
    internal static __scrt_native_startup_state __scrt_current_native_startup_state;
    [FixedAddressValueType]
    internal static bool needsUninitialization;
    [FixedAddressValueType]
    internal static bool nativeCExitPending;
    [FixedAddressValueType]
    internal static int appDomainCount;

    // The module's start-up, as the C++ module constructor runs it.
    static Module1()
    {
        // Destruct sits in the finally block, so the value is torn down even when initialization
        // throws.
        CrtImplementationDetails.LanguageSupport languageSupport;
        LanguageSupport_Construct(&languageSupport);
        try
        {
            LanguageSupport_Initialize(&languageSupport);
        }
        finally
        {
            LanguageSupport_Destruct(&languageSupport);
        }
    }

    [SecurityCritical]
    internal static void LanguageSupport_InitializeCore(CrtImplementationDetails.LanguageSupport* _this)
    {
        LanguageSupport_InitializeDefaultAppDomain(_this);

        Set(&_this->ExceptionMessage, "The C++ module failed to load during appdomain initialization.\n");
        // perAppDomainProgress is Started before _initatexit_app_domain and Finished after it, so
        // if that call throws, the progress stays at Started.
        perAppDomainProgress = CrtImplementationDetails.Progress.Started;
        _initatexit_app_domain();
        perAppDomainProgress = CrtImplementationDetails.Progress.Finished;

        // Set only after both exit lists are set up, and before the uninitializer is registered.
        initialized = 1;
        LanguageSupport_InitializeUninitializer(_this);
    }

    [SecurityCritical]
    internal static void InitializeDefaultAppDomain()
    {
        // A second app domain finds perProcessInitialized true and skips this. If _initatexit_m
        // throws, the flag stays false and perProcessProgress stays Started.
        if (!perProcessInitialized)
        {
            perProcessProgress = CrtImplementationDetails.Progress.Started;
            _initatexit_m();
            perProcessProgress = CrtImplementationDetails.Progress.Finished;
            perProcessInitialized = true;
            needsUninitialization = true;
        }
    }

    // This module has no initializer tables.
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasPerProcessInitializers()
    {
        return false;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasNativeInitializers()
    {
        return false;
    }

    [SecurityCritical]
    internal static void UninitializeDefaultDomain()
    {
        if (NeedsUninitialization())
            UninitializeNative(null);
    }

    [SecurityCritical]
    internal static void _app_exit_callback()
    {
        _exit_list_call(__onexitbegin_app_domain, __onexitend_app_domain);
        // Both ends are reset to an encoded null, so a later call decodes a null begin and returns
        // at once instead of walking the freed list.
        __onexitbegin_app_domain = __onexitend_app_domain = (delegate*<void>*)EncodePointer(null);
    }

    [SecurityCritical]
    internal static void _exit_callback()
    {
        _exit_list_call(__onexitbegin_m, __onexitend_m);
        __onexitbegin_m = __onexitend_m = (delegate*<void>*)EncodePointer(null);
    }

    // Calls the registered functions, last registered first, then frees the list.
    [SecurityCritical]
    internal static void _exit_list_call(delegate*<void>* __onexitbegin_e, delegate*<void>* __onexitend_e)
    {
        // The list is stored encoded, so both ends are decoded first. A null begin means there is
        // no list, and nothing is freed or released.
        delegate*<void>* onexitbegin_e = (delegate*<void>*)DecodePointer(__onexitbegin_e);
        delegate*<void>* onexitend_e = (delegate*<void>*)DecodePointer(__onexitend_e);
        if (onexitbegin_e == null)
            return;

        try
        {
            // Walks backwards from one before the end. With begin at slot 0 and end at slot 3,
            // slots 2, 1 and 0 are called in that order, and empty slots are skipped.
            while (--onexitend_e >= onexitbegin_e)
            {
                if (*onexitend_e != null)
                    (*onexitend_e)();
            }
        }
        finally
        {
            // Runs even when a function throws, so the list memory is freed and the exit lock
            // released. The functions below the one that threw are then not called.
            Marshal.FreeHGlobal(new IntPtr(onexitbegin_e));
            UninitializeExitLock();
        }
    }

    [SecurityCritical]
    internal static object GetLockObject()
    {
        // GetLockHandle gives a boxed GCHandle or null; with null there is no lock object to
        // return.
        ValueType handle = GetLockHandle();
        return handle != null ? ((GCHandle)handle).Target : null;
    }

    [SecurityCritical]
    internal static void CreateLockHandle(object value)
    {
        // A normal GCHandle keeps the lock object reachable; its IntPtr form is stored as a raw
        // pointer.
        lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    [SecurityCritical]
    internal static void DestroyLock()
    {
        ((GCHandle)GetLockHandle()).Free();
        // Cleared after Free so the released handle is not used again.
        lockHandle = null;
    }
}

#pragma warning restore 1591
