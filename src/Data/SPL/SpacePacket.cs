/*
 * Wire format: a 4-byte id, a service type byte, a subtype byte, 4-byte Unix seconds, then the
 * payload from byte 10 onward. The byte[] constructor parses this layout, and Encode writes it
 * back. The DecipheredPacket constructor copies the id, keys, time and raw payload. The two
 * subclasses differ only in type, which tells the storage which MIB direction to look up.
 */
namespace LANNELIA.TORVORIO.Base.Data.SPL;

public abstract class SpacePacket
{
    public uint Id { get; }
    public byte ServiceType { get; }
    public byte ServiceSubtype { get; }
    public DateTime SatDateTime { get; }
    public byte[] Data { get; }

    protected SpacePacket(uint id, byte serviceType, byte serviceSubtype, DateTime satDateTime, byte[] data)
    {
        Id = id;
        ServiceType = serviceType;
        ServiceSubtype = serviceSubtype;
        SatDateTime = satDateTime;
        Data = data;
    }

    protected SpacePacket(DecipheredPacket packet)
        : this(packet.Id, packet.MetaInfo.ServiceType, packet.MetaInfo.ServiceSubtype, packet.SatDateTime, packet.TotalRawData) { }

    protected SpacePacket(byte[] raw)
        : this(BitConverter.ToUInt32(raw, 0), raw[4], raw[5],
              DateTimeOffset.FromUnixTimeSeconds(BitConverter.ToUInt32(raw, 6)).UtcDateTime, raw[10..]) { }

    public byte[] Encode()
    {
        // DateTimeOffset honours SatDateTime's Kind, so a UTC time read by the parser round-trips.
        // Fractions of a second are dropped.
        return BitConverter.GetBytes(Id).Concat(new[] { ServiceType, ServiceSubtype })
            .Concat(BitConverter.GetBytes((uint)new DateTimeOffset(SatDateTime).ToUnixTimeSeconds())).Concat(Data).ToArray();
    }
}

public sealed class TelecommandPacket : SpacePacket
{
    public TelecommandPacket(uint id, byte serviceType, byte serviceSubtype, DateTime satDateTime, byte[] data)
        : base(id, serviceType, serviceSubtype, satDateTime, data) { }

    public TelecommandPacket(DecipheredPacket packet) : base(packet) { }

    public TelecommandPacket(byte[] raw) : base(raw) { }
}

public sealed class TelemetryPacket : SpacePacket
{
    public TelemetryPacket(DecipheredPacket packet) : base(packet) { }

    public TelemetryPacket(byte[] raw) : base(raw) { }
}
