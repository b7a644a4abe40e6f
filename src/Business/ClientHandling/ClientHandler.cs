/*
 * Wraps one accepted TCP connection. The first line the client sends names its type and must
 * arrive within a 5 s read timeout. After that, each line is one JSON Message. Receive turns any
 * read or parse failure into null, and Manager treats null as a disconnect. Send serializes under
 * a lock on the writer, so concurrent callers never interleave lines, and it swallows write
 * errors.
 */
using Newtonsoft.Json;
using System.Net.Sockets;

namespace LANNELIA.TORVORIO.Base.Business.ClientHandling;

public sealed class ClientHandler : IDisposable
{
    public enum ClientType
    {
        Console,
        EndNode
    }

    private TcpClient tcpClient;
    private StreamReader reader;
    private StreamWriter writer;

    public ClientType Type { get; }
    public uint Id { get; }

    public ClientHandler(TcpClient tcpClient, uint id)
    {
        this.tcpClient = tcpClient;
        Id = id;
        try
        {
            reader = new StreamReader(tcpClient.GetStream());
            writer = new StreamWriter(tcpClient.GetStream()) { AutoFlush = true };
            // The timeout applies to the handshake only; a client that sends nothing fails here
            // with an IOException.
            tcpClient.ReceiveTimeout = 5000;
            Type = reader.ReadLine() switch
            {
                "Console" => ClientType.Console,
                "EndNode" => ClientType.EndNode,
                _ => throw new InvalidDataException()
            };
            // Zero means no timeout, so later Receive calls wait indefinitely for the next line.
            tcpClient.ReceiveTimeout = 0;
        }
        catch (Exception e)
        {
            // Every handshake failure, whether timeout, closed stream or unknown name, surfaces as
            // this one exception type.
            throw new TimeoutException($"Client {id} named no known type", e);
        }
    }

    public Message Receive()
    {
        try
        {
            // A null result, from a failed read, bad JSON or a JSON null literal, ends the reader
            // loop in Manager.
            return JsonConvert.DeserializeObject<Message>(reader.ReadLine());
        }
        catch
        {
            return null;
        }
    }

    public void Send(Message message)
    {
        try
        {
            lock (writer)
                writer.WriteLine(JsonConvert.SerializeObject(message));
        }
        catch
        {
        }
    }

    public void Dispose() => tcpClient.Dispose();
}
