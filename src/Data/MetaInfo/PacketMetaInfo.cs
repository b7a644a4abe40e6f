/*
 * MIB entries: a packet type keyed by service, subtype and direction, with its ordered, sized
 * parameters.
 */
namespace LANNELIA.TORVORIO.Base.Data.MetaInfo;

public record PacketMetaInfo(byte ServiceType, byte ServiceSubtype, string Name, bool IsTelecommand,
    List<ParameterMetaInfo> Parameters);

public record ParameterMetaInfo(string Name, int Size);
