/*
 * One JSON line on the wire: a type tag plus encoded packet bytes, which Newtonsoft writes as
 * base64.
 */
namespace LANNELIA.TORVORIO.Base.Business.ClientHandling;

public record Message(string Type, byte[] Data);
