/*
 * Holds the MIB, a JSON list of packet descriptions read from a file. ChangeFile can replace it
 * while the program runs.
 */
using Newtonsoft.Json;

namespace LANNELIA.TORVORIO.Base.Data.MetaInfo;

public class MetaInfoController
{
    public string FileName { get; private set; }
    public List<PacketMetaInfo> Packets { get; private set; }

    public MetaInfoController(string fileName) => ChangeFile(fileName);

    public void ChangeFile(string fileName)
    {
        // If reading or parsing throws, neither Packets nor FileName is changed.
        Packets = JsonConvert.DeserializeObject<List<PacketMetaInfo>>(File.ReadAllText(fileName));
        FileName = fileName;
    }

    /// <summary>
    /// All three keys must match, so a type/subtype pair can exist once as telemetry and once as
    /// telecommand. On duplicates the first entry wins.
    /// </summary>
    public PacketMetaInfo GetPacket(byte serviceType, byte serviceSubtype, bool isTelecommand) =>
        Packets.FirstOrDefault(p => (p.ServiceType, p.ServiceSubtype, p.IsTelecommand) == (serviceType, serviceSubtype, isTelecommand))
        ?? throw new KeyNotFoundException($"No {(isTelecommand ? "telecommand" : "telemetry")} {serviceType}_{serviceSubtype} in the MIB");
}
