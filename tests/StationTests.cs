/*
 * End-to-end tests. Each test runs the built station as a child process in its own temp folder,
 * with a copied MissionInformation.json. The tests talk to the station over TCP through Client and
 * type console commands into its standard input. Every stdout line goes into a blocking log queue.
 * WaitFor consumes lines until one contains the text, so each wait also discards earlier lines,
 * and waits must follow the station's log order.
 */
using LANNELIA.TORVORIO.Base.Business.ClientHandling;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using Xunit;

namespace LANNELIA.TORVORIO.Base.Tests;

public sealed class StationTests : IDisposable
{
    /// <summary>
    /// The field initializer runs once per test instance, so each test gets a fresh folder and
    /// fresh storage.
    /// </summary>
    private string folder = Directory.CreateTempSubdirectory().FullName;
    private Process process;
    private BlockingCollection<string> log = new BlockingCollection<string>();

    public StationTests()
    {
        File.Copy("MissionInformation.json", folder + "/MissionInformation.json");
        process = Process.Start(new ProcessStartInfo("dotnet", typeof(Program).Assembly.Location)
            { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true });
        // A null Data marks the end of output; it is stored as an empty line.
        process.OutputDataReceived += (sender, e) => log.Add(e.Data ?? "");
        process.BeginOutputReadLine();
        // Blocks until the station logs ACTIVATED, so tests start only once it is ready.
        WaitFor("ACTIVATED");
    }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
        Directory.Delete(folder, true);
    }

    private void Type(string lines) => process.StandardInput.WriteLine(lines);

    private void WaitFor(string text)
    {
        string line = "";
        while (!line.Contains(text))
            Assert.True(log.TryTake(out line, 10000), text);
    }

    private string[] Lines(string path) => File.ReadAllLines(folder + path);

    private Client Connect(string type)
    {
        var client = new Client(type);
        // Waiting for the log line ensures the station has registered the client before anything
        // is sent.
        WaitFor(" connected");
        return client;
    }

    private static byte[] Packet(uint id, byte serviceType, byte serviceSubtype, params byte[] data) =>
        BitConverter.GetBytes(id).Concat(new byte[] { serviceType, serviceSubtype, 0, 0xF1, 0x53, 0x65 }).Concat(data).ToArray();

    [Fact]
    public void EndNodesAndConsolesAreServedUntilKill()
    {
        // Client ids start at 0, and the first client's disconnect must be logged.
        Connect("EndNode").Dispose();
        WaitFor("EndNode 0 disconnected");
        using var endNode = Connect("EndNode");
        using var console = Connect("Console");
        endNode.Send("RawTelemetry", Packet(0, 9, 9));
        WaitFor("No telemetry 9_9 in the MIB");
        endNode.Send("RawTelemetry", Packet(0, 3, 25, 1));
        WaitFor("Housekeeping: data of wrong length 1");
        // The 3_25 payload is 3 bytes, giving values 3300 and 20. The station renumbers it to
        // telemetry id 1.
        endNode.Send("RawTelemetry", Packet(0, 3, 25, 0xE4, 0x0C, 20));
        Assert.Equal(Packet(1, 3, 25, 0xE4, 0x0C, 20), console.Receive("RawTelemetry"));
        // Service 1_1 carries a 4-byte value, 7, that is logged as an acknowledged telecommand. It
        // is stored as telemetry id 2.
        endNode.Send("RawTelemetry", Packet(0, 1, 1, 7, 0, 0, 0));
        WaitFor("Telecommand 7 acknowledged");
        Assert.Equal(Packet(2, 1, 1, 7, 0, 0, 0), console.Receive("RawTelemetry"));
        // The console's id 77 is not kept: the end node receives telecommand id 1, carrying Mode 2
        // and Duration 1000 (E8 03). The console gets the same bytes back.
        console.Send("RawTelecommand", Packet(77, 8, 1, 2, 0xE8, 3, 0, 0));
        var command = endNode.Receive("RawTelecommand");
        Assert.Equal(Packet(1, 8, 1, 2, 0xE8, 3, 0, 0), command);
        Assert.Equal(command, console.Receive("RawTelecommand"));
        Assert.Equal(new[] { "1,2023-11-14T22:13:20Z,3300,20" }, Lines("/Storage/Telemetry/3_25.csv"));

        Type("kill");
        WaitFor("LastTelemetryId 2, LastCommandId 1");
        Assert.True(process.WaitForExit(10000));
        // Once the station has exited, the socket reads end of stream.
        Assert.Null(endNode.ReadLine());
    }

    [Fact]
    public void HandshakeRefusesUnknownAndSilentClients()
    {
        // "Robot" is an unknown type. The silent client sends nothing and is dropped at the 5 s
        // handshake timeout, before its own 10 s read timeout.
        using var robot = new Client("Robot");
        using var silent = new Client(null);
        Assert.Null(robot.ReadLine());
        Assert.Null(silent.ReadLine());
        // The station still accepts valid clients after refusing the bad ones.
        Connect("Console").Dispose();
    }

    [Fact]
    public void ClosingTheConsoleLogsTheLastIds()
    {
        // A SIGHUP must still make the storage log its last ids.
        Process.Start("kill", $"-HUP {process.Id}");
        WaitFor("LastTelemetryId 0");
    }

    [Fact]
    public void StreamSendsTheFilledFormAndReloadMibChangesTheForms()
    {
        using var endNode = Connect("EndNode");
        // The first stream reads a blank form and fails on the empty value. The second stream is
        // then aborted before it is sent.
        Type("blank_forms\nstream\n8\n1\n1\nstream\n8\nabort");
        WaitFor("input string ''");
        WaitFor("Aborted");
        Assert.Equal(new[] { "Mode,", "Duration," }, Lines("/CommandForms/8_1.csv"));
        File.WriteAllText(folder + "/CommandForms/8_1.csv", "Mode,256\nDuration,1000");
        Type("stream\n8\n1\n1");
        // Mode is a 1-byte field, so 256 is refused when the packet is built.
        WaitFor("256 does not fit in 1 bytes");
        File.WriteAllText(folder + "/CommandForms/8_1.csv", "Mode,2\nDuration,1000");
        // Both telecommands carry id 1, and only one telecommand row is stored. The timestamp
        // bytes 6 to 10 hold the current time, so they are not compared.
        Type("stream\n8\n1\nmany\n2");
        for (int i = 0; i < 2; i++)
        {
            var data = endNode.Receive("RawTelecommand");
            Assert.Equal(Packet(1, 8, 1)[..6], data[..6]);
            Assert.Equal(new byte[] { 2, 0xE8, 3, 0, 0 }, data[10..]);
        }
        Assert.Single(Lines("/Storage/Telecommand/8_1.csv"));

        // Replaces the MIB with one 2-byte telecommand. After reload_mib, blank_forms creates its
        // form.
        File.WriteAllText(folder + "/MissionInformation.json",
            "[{'ServiceType':5,'ServiceSubtype':2,'IsTelecommand':true,'Parameters':[{'Name':'Delay','Size':2}]}]");
        Type("reload_mib\nblank_forms\nstream\n5\n2\n1");
        WaitFor("input string ''");
        Assert.Equal(new[] { "Delay," }, Lines("/CommandForms/5_2.csv"));
    }
}

public sealed class Client : TcpClient
{
    private StreamReader reader;
    private StreamWriter writer;

    /// <summary>
    /// Connects on construction to the station's port, 8520 on localhost.
    /// </summary>
    public Client(string firstLine) : base("localhost", 8520)
    {
        // Any read that waits longer than 10 s fails, so a lost message cannot hang a test.
        ReceiveTimeout = 10000;
        reader = new StreamReader(GetStream());
        writer = new StreamWriter(GetStream()) { AutoFlush = true };
        // A null first line skips the handshake, which simulates a silent client.
        if (firstLine != null)
            writer.WriteLine(firstLine);
    }

    public void Send(string type, byte[] packet) => writer.WriteLine(JsonConvert.SerializeObject(new Message(type, packet)));

    public string ReadLine() => reader.ReadLine();

    public byte[] Receive(string type)
    {
        // Reading past end of stream passes null to DeserializeObject and fails the test.
        var message = JsonConvert.DeserializeObject<Message>(ReadLine());
        Assert.Equal(type, message.Type);
        return message.Data;
    }
}
