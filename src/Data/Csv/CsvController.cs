/*
 * Storage backend that numbers each packet, appends it to CSV through CsvHandler and then raises
 * PacketAdded. Telemetry and telecommands keep separate counters, seeded from the constructor.
 * Each new id is the last one plus one.
 */
namespace LANNELIA.TORVORIO.Base.Data.Csv;

public sealed class CsvController : StorageController
{
    private MetaInfoController metaInfoController;
    private CsvHandler csvHandler;
    private object idLock = new object();
    private uint lastTelemetryId;
    private uint lastCommandId;

    public CsvController(MetaInfoController metaInfoController, CsvHandler csvHandler, uint lastTelemetryId, uint lastCommandId)
    {
        this.metaInfoController = metaInfoController;
        this.csvHandler = csvHandler;
        this.lastTelemetryId = lastTelemetryId;
        this.lastCommandId = lastCommandId;
    }

    public override DecipheredPacket AddTelemetryPacket(TelemetryPacket packet) => Add(packet, false);

    public override DecipheredPacket AddTelecommandPacket(TelecommandPacket packet) => Add(packet, true);

    private DecipheredPacket Add(SpacePacket packet, bool isTelecommand)
    {
        // The lookup runs before the lock, so an unknown type throws without touching any counter.
        var metaInfo = metaInfoController.GetPacket(packet.ServiceType, packet.ServiceSubtype, isTelecommand);
        DecipheredPacket stored;
        // The lock covers numbering and the file append, so ids and row order agree across
        // concurrent callers.
        lock (idLock)
        {
            // Example: with lastTelemetryId 0 the first telemetry gets id 1. If the constructor
            // throws for a wrong length, the counter is not advanced.
            stored = new DecipheredPacket(metaInfo, (isTelecommand ? lastCommandId : lastTelemetryId) + 1,
                packet.SatDateTime, packet.Data);
            if (isTelecommand)
                lastCommandId = stored.Id;
            else
                lastTelemetryId = stored.Id;
            csvHandler.WritePacket(stored);
        }
        WriteLog($"Stored {metaInfo.Name} {stored.Id}");
        // Raised outside the lock, so subscribers such as GuiManager's forwarding do not hold
        // idLock.
        OnPacketAdded(stored);
        return stored;
    }

    /// <summary>
    /// Disposal only logs the final counters, for example "LastTelemetryId 2, LastCommandId 1".
    /// </summary>
    public override void Dispose() => WriteLog($"LastTelemetryId {lastTelemetryId}, LastCommandId {lastCommandId}");
}
