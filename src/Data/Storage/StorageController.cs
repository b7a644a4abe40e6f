/*
 * Base for packet storage. Each Add stores a packet and returns its numbered, deciphered form, and
 * PacketAdded then notifies subscribers.
 */
namespace LANNELIA.TORVORIO.Base.Data.Storage;

public abstract class StorageController : IDisposable
{
    /// <summary>
    /// Static, so one logger is shared by every storage instance. Implementations call it directly,
    /// so it must be set first.
    /// </summary>
    public static Action<string> WriteLog;

    public event Action<DecipheredPacket> PacketAdded;

    public abstract DecipheredPacket AddTelemetryPacket(TelemetryPacket packet);
    public abstract DecipheredPacket AddTelecommandPacket(TelecommandPacket packet);
    public abstract void Dispose();

    protected void OnPacketAdded(DecipheredPacket packet) => PacketAdded?.Invoke(packet);
}
