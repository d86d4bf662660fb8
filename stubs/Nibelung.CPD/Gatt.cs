// Stand-in for the Noahlink Wireless driver SDK (Nibelung.CPD): GATT services and characteristics of a
// simulated hearing aid, and the SDK's UUID type.
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Nibelung.CPD.Device;
using Nibelung.Domain;

namespace Nibelung.Domain
{
    public sealed class Uuid : IEquatable<Uuid>
    {
        private readonly Guid value;

        public Uuid(string uuid) { value = Guid.Parse(uuid); }

        public bool Equals(Uuid other) { return other is not null && value == other.value; }
        public override bool Equals(object obj) { return Equals(obj as Uuid); }
        public override int GetHashCode() { return value.GetHashCode(); }
        public static bool operator ==(Uuid left, Uuid right) { return left is null ? right is null : left.Equals(right); }
        public static bool operator !=(Uuid left, Uuid right) { return !(left == right); }
    }
}

namespace Nibelung.CPD.GATT
{
    public interface IGattAttribute
    {
        Uuid Uuid { get; }
    }

    // Services or characteristics by UUID; null for one the aid lacks.
    public class GattCollection<T> : List<T> where T : IGattAttribute
    {
        public GattCollection(IEnumerable<T> items) : base(items) { }

        public T this[string uuid] => this[new Uuid(uuid)];
        public T this[Uuid uuid] => Find(item => item.Uuid == uuid);
    }

    public class CharacteristicValue
    {
        public CharacteristicValue(byte[] data) { Data = data; }
        public IReadOnlyList<byte> Data { get; }
    }

    public class NotificationEventArgs : EventArgs
    {
        public NotificationEventArgs(byte[] data) { Data = data; }
        public IReadOnlyList<byte> Data { get; }
    }

    public interface IService : IGattAttribute
    {
        GattCollection<ICharacteristic> Characteristics { get; }
    }

    public interface ICharacteristic : IGattAttribute
    {
        CharacteristicValue ReadValue();
        void WriteValue(byte[] value);
        void WriteValueWithoutResponse(byte[] value);
        void EnableNotification(EventHandler<NotificationEventArgs> handler);
        void DisableNotification();
    }

    public class Service : IService
    {
        internal BleDevice device;

        [XmlAttribute("Uuid")] public string UuidText { get; set; }
        [XmlElement("Characteristic")] public List<Characteristic> CharacteristicList { get; set; } = new List<Characteristic>();

        public Uuid Uuid => new Uuid(UuidText);

        [XmlIgnore]
        public GattCollection<ICharacteristic> Characteristics => new GattCollection<ICharacteristic>(CharacteristicList);

        internal void Attach(BleDevice device)
        {
            this.device = device;
            foreach (Characteristic characteristic in CharacteristicList)
                characteristic.service = this;
        }
    }

    // Loopback: what is written goes to the echo target (itself when it names none), notified there while
    // the target's notifications are on, else kept for the target's next reads, one value a read.
    public class Characteristic : ICharacteristic
    {
        internal Service service;
        private readonly Queue<byte[]> values = new Queue<byte[]>();
        private EventHandler<NotificationEventArgs> notification;

        [XmlAttribute("Uuid")] public string UuidText { get; set; }
        [XmlAttribute] public string EchoTarget { get; set; }

        public Uuid Uuid => new Uuid(UuidText);

        public CharacteristicValue ReadValue()
        {
            service.device.CheckConnected();
            return new CharacteristicValue(values.Count > 0 ? values.Dequeue() : Array.Empty<byte>());
        }

        public void WriteValue(byte[] value)
        {
            service.device.CheckConnected();
            Echo(value);
        }

        // Without response a value must fit into one packet: the MTU less the ATT header.
        public void WriteValueWithoutResponse(byte[] value)
        {
            service.device.CheckConnected();
            if (value.Length > service.device.MtuSize - 3)
                throw new ArgumentException($"{value.Length} bytes do not fit into MTU {service.device.MtuSize}");
            Echo(value);
        }

        public void EnableNotification(EventHandler<NotificationEventArgs> handler)
        {
            service.device.CheckConnected();
            notification = handler;
        }

        public void DisableNotification() { notification = null; }

        private void Echo(byte[] value)
        {
            var target = EchoTarget == null ? this : (Characteristic)service.Characteristics[EchoTarget];
            if (target.notification != null)
                target.notification(target, new NotificationEventArgs(value));
            else
                target.values.Enqueue(value);
        }
    }
}
