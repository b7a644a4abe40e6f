/*
 * Handles the CSV files, one file per packet type named ServiceType_ServiceSubtype.csv. Stored
 * telemetry, stored telecommands and editable command forms each live in their own folder. A form
 * has one "Name,value" line per parameter, in MIB order. ResetAllCommandForms blanks the forms,
 * GetCommandOutOfForm parses a filled one, and WritePacket appends stored packets.
 */
namespace LANNELIA.TORVORIO.Base.Data.Csv;

public class CsvHandler
{
    private MetaInfoController metaInfoController;
    private string telemetryPath;
    private string telecommandPath;
    private string commandFormsLocation;
    private Action<string> writeLog;

    public CsvHandler(MetaInfoController metaInfoController, string telemetryPath, string telecommandPath,
        string commandFormsLocation, Action<string> writeLog)
    {
        this.metaInfoController = metaInfoController;
        this.telemetryPath = telemetryPath;
        this.telecommandPath = telecommandPath;
        this.commandFormsLocation = commandFormsLocation;
        this.writeLog = writeLog;
        // CreateDirectory leaves existing folders and their files untouched.
        Directory.CreateDirectory(telemetryPath);
        Directory.CreateDirectory(telecommandPath);
        Directory.CreateDirectory(commandFormsLocation);
    }

    public void ResetAllCommandForms()
    {
        // Overwrites each telecommand form with names and an empty value column, for example
        // "Mode," and "Duration,".
        foreach (var packet in metaInfoController.Packets.Where(p => p.IsTelecommand))
            File.WriteAllLines(CsvPath(commandFormsLocation, packet), packet.Parameters.Select(p => p.Name + ","));
    }

    public DecipheredPacket GetCommandOutOfForm(byte serviceType, byte serviceSubtype)
    {
        try
        {
            var metaInfo = metaInfoController.GetPacket(serviceType, serviceSubtype, true);
            // Takes the second comma-separated field of each line as a ulong. For example,
            // "Mode,2" gives 2. An empty value makes ulong.Parse fail with a message about input
            // string '', and a line with no comma throws an index error.
            var values = File.ReadAllLines(CsvPath(commandFormsLocation, metaInfo))
                .Select(line => ulong.Parse(line.Split(',')[1])).ToArray();
            // Id 0 and the current UTC time fill the packet. DecipheredPacket then rejects a wrong
            // value count or a value too large for its field.
            return new DecipheredPacket(metaInfo, 0, DateTime.UtcNow, values);
        }
        catch (Exception e)
        {
            // Every failure, including an unknown type, a missing form or a bad value, is logged
            // and turned into null.
            writeLog($"No telecommand: {e.Message}");
            return null;
        }
    }

    public void WritePacket(DecipheredPacket packet)
    {
        // Example row: "1,2023-11-14T22:13:20Z,3300,20". The "s" format has no zone, so Z is
        // appended after converting to UTC. Callers must serialize appends; CsvController does
        // this with its lock.
        File.AppendAllText(CsvPath(packet.MetaInfo.IsTelecommand ? telecommandPath : telemetryPath, packet.MetaInfo),
            $"{packet.Id},{packet.SatDateTime.ToUniversalTime():s}Z{string.Concat(packet.Values.Select(v => "," + v))}\n");
    }

    private static string CsvPath(string folder, PacketMetaInfo metaInfo) =>
        Path.Combine(folder, $"{metaInfo.ServiceType}_{metaInfo.ServiceSubtype}.csv");
}
