/*
 * Checks that the C++ runtime part's start-up has run and hooked its unload handler, then adds two
 * callbacks to each of its two exit lists and calls that handler by hand. The recorded order shows
 * the app-domain list runs before the process list, each newest first, and that both lists are
 * cleared afterwards.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace NoahLinkLib.Tests
{
    // The C++ runtime part's start-up and shut-down.
    public unsafe class ModuleTests
    {
        /// <summary>
        /// Each exit callback appends its label here, so the order in which shut-down ran them can
        /// be compared.
        /// </summary>
        private static readonly List<string> calls = new List<string>();
        private static void AppDomainFirst() { calls.Add("app domain first"); }
        private static void AppDomainSecond() { calls.Add("app domain second"); }
        private static void ProcessFirst() { calls.Add("process first"); }
        private static void ProcessSecond() { calls.Add("process second"); }

        [Fact]
        public void StartUpSetsUpTheExitListsThatShutDownRuns()
        {
            Assert.Equal(1, Module1.initialized);
            Assert.Contains((EventHandler)Module1.DomainUnload, CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.ToArray());
            // Pinning the static size and bound fields lets _atexit_helper update them in place
            // through the pointers; each add is expected to return 0.
            fixed (uint* size = &Module1.__exit_list_size_app_domain)
            fixed (delegate*<void>** begin = &Module1.__onexitbegin_app_domain, end = &Module1.__onexitend_app_domain)
            {
                Assert.Equal(0, Module1._atexit_helper(&AppDomainFirst, size, end, begin));
                Assert.Equal(0, Module1._atexit_helper(&AppDomainSecond, size, end, begin));
            }
            fixed (uint* size = &Module1.__exit_list_size)
            fixed (delegate*<void>** begin = &Module1.__onexitbegin_m, end = &Module1.__onexitend_m)
            {
                Assert.Equal(0, Module1._atexit_helper(&ProcessFirst, size, end, begin));
                Assert.Equal(0, Module1._atexit_helper(&ProcessSecond, size, end, begin));
            }

            // Calls the unload handler directly, with no sender, so that it runs both exit lists.
            Module1.DomainUnload(null, EventArgs.Empty);
            Assert.Equal(new[] { "app domain second", "app domain first", "process second", "process first" }, calls);
            // After shut-down, each list's begin pointer decodes to null.
            Assert.True(Module1.DecodePointer(Module1.__onexitbegin_app_domain) == null);
            Assert.True(Module1.DecodePointer(Module1.__onexitbegin_m) == null);
        }
    }
}
