/*
 * Covers the shared manager's lifetime and where it loads the driver from, what a scan prints, an
 * adaptor's queries, an identity file that overrides the advertised identity and name, and
 * StopScan detaching from the driver. It also runs the example host in a child process, with and
 * without a dongle, and checks the exit code and output. Printed captures whatever an action
 * writes to the console.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace NoahLinkLib.Tests
{
    // The shared manager, scanning, an adaptor and its queries; and the host example.
    public unsafe class ManagerTests : Host
    {
        /// <summary>
        /// Console.Out is put back in finally, so an action that throws still restores it.
        /// </summary>
        private static string Printed(Action action)
        {
            var output = new StringWriter();
            TextWriter previous = Console.Out;
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(previous);
            }
            return output.ToString();
        }

        [Fact]
        public void SharedInstanceLoadsTheDriverFromItsFolder()
        {
            Manager* manager = Open(DriverFolder);
            Assert.True(manager != null);
            // A second open gives the same pointer, so the instance is shared.
            Assert.True(Open(DriverFolder) == manager);
            var sdk = AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "Nibelung.CPD");
            // The driver assembly must be loaded from the driver folder itself.
            Assert.Equal(Path.Combine(DriverFolder, "Nibelung.CPD.dll"), sdk.Location);

            Module1.BleNoahLinkManager_DeleteSharedInstance(manager);
            // Deleting the manager clears the library's static instance pointer.
            Assert.True(Module1.BleNoahLinkManagerInstance == null);

            // No device file: no dongle.
            string folder = Directory.CreateTempSubdirectory().FullName;
            Assert.True(Open(folder) == null);
            Directory.Delete(folder);
        }

        [Fact]
        public void ScanFindsTheAidsAndCreatesAnAdaptor()
        {
            Manager* manager = Open(DriverFolder);
            string scan = Printed(() => Module1.BleNoahLinkManager_StartScan(manager));
            Assert.Contains("D0A1B2C3D4E5 Sample Aid V2 RSSI -48", scan);
            Assert.Contains("D0A1B2C3D4E6 Sample Aid V1 RSSI -61", scan);

            BleError error;
            void* adaptor = Module1.BleNoahLinkCommunicationAdaptor_Create(CString(V2Aid), CString(DriverFolder), &error);
            Assert.Equal(V2Aid, Text(Module1.BleNoahLinkCommunicationAdaptor_Identity(adaptor)));
            Assert.Equal("Sample Aid V2", Text(Module1.BleNoahLinkCommunicationAdaptor_Name(adaptor)));
            Assert.Equal(-48, Module1.BleNoahLinkCommunicationAdaptor_Rssi(adaptor));
            Assert.Equal(BleCommunicationAdaptorState.Idle, Module1.BleNoahLinkCommunicationAdaptor_GetState(adaptor));
            var data = new byte[8];
            fixed (byte* p = data)
            {
                // Capacity 8 holds all 5 bytes; with capacity 2 only 2 are copied, so the count
                // never exceeds the buffer.
                Assert.Equal(5u, Module1.BleNoahLinkCommunicationAdaptor_ManufacturingData(adaptor, p, 8));
                Assert.Equal(new byte[] { 0x4E, 0x4C, 0x57, 0x02, 0x01 }, data[..5]);
                Assert.Equal(2u, Module1.BleNoahLinkCommunicationAdaptor_ManufacturingData(adaptor, p, 2));
            }
            Module1.BleNoahLinkCommunicationAdaptor_Delete(adaptor);

            // An address the scan did not find gives a null adaptor.
            Assert.True(Module1.BleNoahLinkCommunicationAdaptor_Create(CString("D0A1B2C3D4FF"), CString(DriverFolder), &error) == null);
        }

        [Fact]
        public void IdentityFileGivesIdentityAndName()
        {
            // Written to the working directory under the aid's address; the adaptor takes its
            // identity and name from this file, and finally removes it so other tests see the
            // aid's own values.
            string file = V1Aid + "-Random.xml";
            File.WriteAllText(file, "<DeviceIdentity><Identity>HA-0042</Identity><Name>Left aid</Name></DeviceIdentity>");
            try
            {
                void* adaptor = Create(V1Aid);
                Assert.Equal("HA-0042", Text(Module1.BleNoahLinkCommunicationAdaptor_Identity(adaptor)));
                Assert.Equal("Left aid", Text(Module1.BleNoahLinkCommunicationAdaptor_Name(adaptor)));
                Module1.BleNoahLinkCommunicationAdaptor_Delete(adaptor);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void StopScanStopsTheUpdates()
        {
            Manager* manager = Open(DriverFolder);
            Module1.BleNoahLinkManager_StartScan(manager);
            Module1.BleNoahLinkManager_StopScan(manager);
            dynamic dongle = Target(manager->noahLinkWirelessDevice.handle);
            // The dongle still raises its update event, but nothing is printed, so the manager's
            // handler was detached.
            Assert.Equal("", Printed(() => dongle.StartScanning(true)));
        }

        private static (int, string) RunHost(params string[] args)
        {
            // Runs dotnet with the host program as its first argument; only standard output is
            // redirected.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (string arg in args.Prepend(HostProgram))
                start.ArgumentList.Add(arg);
            using var host = Process.Start(start);
            // Output is read to the end before WaitForExit, so a full pipe cannot stall the child.
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            return (host.ExitCode, output);
        }

        // In a process of its own, where the driver has not been loaded yet.
        [Fact]
        public void HostExampleRunsThroughTheApi()
        {
            // "Hello, aid" is 10 UTF-8 bytes, and the v2 round trip must print all of them.
            var (exitCode, output) = RunHost(DriverFolder, V2Aid, "Hello, aid");
            Assert.Equal(0, exitCode);
            Assert.Contains("receive2: \"Hello, aid\" (10 bytes)", output);
            Assert.Contains("state: Idle", output);

            (exitCode, output) = RunHost(Path.GetTempPath(), V2Aid, "Hello, aid");
            Assert.Equal(1, exitCode);
            Assert.Contains("Noahlink error", output);
            Assert.Contains("manager: null", output);
        }
    }
}
