/*
 * Connects consoles to end nodes. A console's RawTelecommand is checked against the MIB, turned
 * into a DecipheredPacket, passed through prepareCommand and streamed to every end-node client. In
 * the other direction, every packet the storage adds is streamed to all console clients as raw
 * telemetry or telecommand.
 */
namespace LANNELIA.TORVORIO.Base.Business.Managing;

public sealed class GuiManager : Manager
{
    private Manager endNodeManager;
    private MetaInfoController metaInfoController;
    private StorageController storageController;
    private Func<DecipheredPacket, TelecommandPacket> prepareCommand;

    public GuiManager(Manager endNodeManager, MetaInfoController metaInfoController, StorageController storageController,
        Func<DecipheredPacket, TelecommandPacket> prepareCommand, Action<string> writeLog) : base(writeLog)
    {
        this.endNodeManager = endNodeManager;
        this.metaInfoController = metaInfoController;
        this.storageController = storageController;
        this.prepareCommand = prepareCommand;
    }

    public override void Start()
    {
        // The subscription begins only here, so packets stored before Start are never forwarded.
        storageController.PacketAdded += ForwardPacket;
        base.Start();
    }

    protected override void HandleMessage(Message message)
    {
        if (message.Type != "RawTelecommand")
            return;

        var packet = new TelecommandPacket(message.Data);
        // Throws for an unknown telecommand type, and the DecipheredPacket constructor throws for
        // a wrong payload length; both are logged by the base loop.
        var metaInfo = metaInfoController.GetPacket(packet.ServiceType, packet.ServiceSubtype, true);
        var command = prepareCommand(new DecipheredPacket(metaInfo, packet.Id, packet.SatDateTime, packet.Data));
        endNodeManager.StreamMessage(new Message("RawTelecommand", command.Encode()));
    }

    /// <summary>
    /// Runs on whichever thread stored the packet. The message tag follows MetaInfo.IsTelecommand.
    /// </summary>
    private void ForwardPacket(DecipheredPacket packet) => StreamMessage(packet.MetaInfo.IsTelecommand
        ? new Message("RawTelecommand", new TelecommandPacket(packet).Encode())
        : new Message("RawTelemetry", new TelemetryPacket(packet).Encode()));
}
