/*
 * Serves end-node clients by decoding each RawTelemetry message and storing it. Other types are
 * dropped. The store fires PacketAdded, which GuiManager forwards to consoles.
 */
namespace LANNELIA.TORVORIO.Base.Business.Managing;

public sealed class EndNodeManager : Manager
{
    private StorageController storageController;
    private byte ackServiceType;
    private byte ackServiceSubtype;

    public EndNodeManager(StorageController storageController, MetaInfoController metaInfoController,
        Action<string> writeLog, byte ackServiceType, byte ackServiceSubtype) : base(writeLog)
    {
        this.storageController = storageController;
        this.ackServiceType = ackServiceType;
        this.ackServiceSubtype = ackServiceSubtype;
    }

    //The storage refuses a type that the MIB lacks
    protected override void HandleMessage(Message message)
    {
        if (message.Type != "RawTelemetry")
            return;

        var packet = new TelemetryPacket(message.Data);
        // A KeyNotFoundException or a length ArgumentException propagates to Manager's loop, which
        // logs its message.
        var stored = storageController.AddTelemetryPacket(packet);
        // For the configured acknowledgement service, the first parameter value is the id of the
        // acknowledged telecommand.
        if (packet.ServiceType == ackServiceType && packet.ServiceSubtype == ackServiceSubtype)
            writeLog($"Telecommand {stored.Values[0]} acknowledged");
    }
}
