// Stand-in for the Noahlink Wireless driver SDK (Nibelung.CPD): the USB dongle.
// The hearing aids in range are those of the device file (devices.xml) in the driver folder;
// a dongle is found when that file is there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Nibelung.CPD.Device;

namespace Nibelung.CPD
{
    public enum LedPattern { OFF, Connected, Failed }

    public interface ILed
    {
        void SetLeds(LedPattern pattern);
    }

    public class Led : ILed
    {
        public LedPattern Pattern { get; private set; }

        public void SetLeds(LedPattern pattern) { Pattern = pattern; }
    }

    public class ScannedDeviceUpdateEventArgs : EventArgs
    {
        public ScannedDeviceUpdateEventArgs(IEnumerable<IBleDevice> devices) { Devices = devices; }
        public IEnumerable<IBleDevice> Devices { get; }
    }

    public class USBDisconnectEventArgs : EventArgs
    {
        public USBDisconnectEventArgs(string message) { Message = message; }
        public string Message { get; }
    }

    public interface ICPDevice
    {
        ILed LED { get; }
        IEnumerable<IBleDevice> ScannedDevices { get; }
        event EventHandler<ScannedDeviceUpdateEventArgs> OnScannedDevicesUpdates;
        event EventHandler<USBDisconnectEventArgs> OnUSBDisconnect;
        void StartScanning(bool activeScan);
        void StopScanning();
        void Close();
    }

    public class CPDevice : ICPDevice
    {
        public const string DeviceFileName = "devices.xml";
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(List<BleDevice>), new XmlRootAttribute("Devices"));
        private readonly string deviceFile;
        private List<BleDevice> scannedDevices = new List<BleDevice>();
        private bool unplugged;

        private CPDevice(string deviceFile) { this.deviceFile = deviceFile; }

        // The dongle of the driver folder, or null when none is plugged in.
        public static ICPDevice Open(string driverFolder)
        {
            string deviceFile = Path.Combine(driverFolder, DeviceFileName);
            return File.Exists(deviceFile) ? new CPDevice(deviceFile) : null;
        }

        public ILed LED { get; } = new Led();

        public IEnumerable<IBleDevice> ScannedDevices { get { CheckPlugged(); return scannedDevices; } }

        public event EventHandler<ScannedDeviceUpdateEventArgs> OnScannedDevicesUpdates;
        public event EventHandler<USBDisconnectEventArgs> OnUSBDisconnect;

        // Reports the aids of the device file once.
        public void StartScanning(bool activeScan)
        {
            CheckPlugged();
            using (var reader = File.OpenRead(deviceFile))
                scannedDevices = (List<BleDevice>)serializer.Deserialize(reader);
            foreach (BleDevice device in scannedDevices)
                device.Attach(this);
            OnScannedDevicesUpdates?.Invoke(this, new ScannedDeviceUpdateEventArgs(scannedDevices));
        }

        public void StopScanning() { CheckPlugged(); }

        public void Close() { }

        // The dongle pulled from USB: from then on its calls and its aids' calls throw.
        public void Unplug()
        {
            unplugged = true;
            OnUSBDisconnect?.Invoke(this, new USBDisconnectEventArgs("Noahlink Wireless removed"));
        }

        internal void CheckPlugged()
        {
            if (unplugged)
                throw new InvalidOperationException("Noahlink Wireless is not connected to USB");
        }
    }
}
