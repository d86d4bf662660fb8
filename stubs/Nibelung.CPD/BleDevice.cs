// Stand-in for the Noahlink Wireless driver SDK (Nibelung.CPD): a simulated hearing aid, read from the
// device file, that answers by loopback (see Characteristic).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Nibelung.CPD.GATT;

namespace Nibelung.CPD.Device
{
    public enum AddressType { Public, Random }

    public class PacketLengthUpdateEventArgs : EventArgs
    {
        public PacketLengthUpdateEventArgs(int maxRxOctets, int maxTxOctets) { MaxRxOctets = maxRxOctets; MaxTxOctets = maxTxOctets; }
        public int MaxRxOctets { get; }
        public int MaxTxOctets { get; }
    }

    public class DisconnectEventArgs : EventArgs
    {
    }

    public interface IBleDevice
    {
        string Address { get; }
        AddressType AddressType { get; }
        string Name { get; }
        int RSSI { get; }
        byte[] ManufacturerData { get; }
        int MtuSize { get; }
        GattCollection<IService> Services { get; }
        event EventHandler<PacketLengthUpdateEventArgs> OnPacketLengthUpdate;
        event EventHandler<DisconnectEventArgs> OnDisconnect;
        void Connect();
        void Disconnect();
        void ForgetServices();
    }

    [XmlType("Device")]
    public class BleDevice : IBleDevice
    {
        private CPDevice dongle;
        private bool connected;
        private GattCollection<IService> services;

        [XmlAttribute] public string Address { get; set; }
        [XmlAttribute] public AddressType AddressType { get; set; }
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public int RSSI { get; set; }
        [XmlAttribute(DataType = "hexBinary")] public byte[] ManufacturerData { get; set; }
        [XmlAttribute] public int MtuSize { get; set; }
        [XmlAttribute] public int MaxRxOctets { get; set; }
        [XmlAttribute] public int MaxTxOctets { get; set; }
        [XmlElement("Service")] public List<Service> ServiceList { get; set; } = new List<Service>();

        // Discovered on the first use after connecting, until forgotten.
        [XmlIgnore]
        public GattCollection<IService> Services
        {
            get
            {
                CheckConnected();
                return services ??= new GattCollection<IService>(ServiceList);
            }
        }

        public event EventHandler<PacketLengthUpdateEventArgs> OnPacketLengthUpdate;
        public event EventHandler<DisconnectEventArgs> OnDisconnect;

        internal void Attach(CPDevice dongle)
        {
            this.dongle = dongle;
            foreach (Service service in ServiceList)
                service.Attach(this);
        }

        public void Connect()
        {
            dongle.CheckPlugged();
            if (connected)
                throw new InvalidOperationException($"{Address} is already connected");
            connected = true;
            OnPacketLengthUpdate?.Invoke(this, new PacketLengthUpdateEventArgs(MaxRxOctets, MaxTxOctets));
        }

        // Completed later by OnDisconnect, as the link goes down.
        public void Disconnect()
        {
            CheckConnected();
            Task.Run(() =>
            {
                connected = false;
                OnDisconnect?.Invoke(this, new DisconnectEventArgs());
            });
        }

        public void ForgetServices() { services = null; }

        internal void CheckConnected()
        {
            dongle.CheckPlugged();
            if (!connected)
                throw new InvalidOperationException($"{Address} is not connected");
        }
    }
}
