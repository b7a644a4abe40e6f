/*
 * Base of a message hub. Each added client gets its own long-running reader task, which pushes
 * messages into one shared blocking queue. A single handler task, started by Start, drains that
 * queue in arrival order through HandleMessage. StreamMessage broadcasts under the clients lock.
 * Dispose completes the queue, waits for the handler to finish the queued messages, then disposes
 * the remaining clients, which ends their reader tasks.
 */
using System.Collections.Concurrent;

namespace LANNELIA.TORVORIO.Base.Business.Managing;

public abstract class Manager : IDisposable
{
    protected Action<string> writeLog;
    private List<ClientHandler> clients = new List<ClientHandler>();
    private BlockingCollection<Message> messages = new BlockingCollection<Message>();
    private Task handlingTask;

    protected Manager(Action<string> writeLog)
    {
        this.writeLog = writeLog;
    }

    public void AddClient(ClientHandler client)
    {
        lock (clients)
            clients.Add(client);
        writeLog($"{client.Type} {client.Id} connected");

        Task.Factory.StartNew(() =>
        {
            try
            {
                // Stops at the first null from Receive, which covers disconnects, bad JSON and
                // disposal.
                for (var message = client.Receive(); message != null; message = client.Receive())
                    messages.Add(message);
            }
            finally
            {
                // Runs even when Add throws after CompleteAdding, so a client is always removed,
                // disposed and logged as disconnected.
                lock (clients)
                    clients.Remove(client);
                client.Dispose();
                writeLog($"{client.Type} {client.Id} disconnected");
            }
        }, TaskCreationOptions.LongRunning);
    }

    public virtual void Start()
    {
        handlingTask = Task.Factory.StartNew(() =>
        {
            foreach (var message in messages.GetConsumingEnumerable())
            {
                try
                {
                    HandleMessage(message);
                }
                catch (Exception e)
                {
                    // Only the exception message is logged, and the loop goes on with the next
                    // message.
                    writeLog(e.Message);
                }
            }
        }, TaskCreationOptions.LongRunning);
    }

    public void StreamMessage(Message message)
    {
        // The lock is held while sending to every client; Send swallows failures, so one broken
        // client does not stop the others.
        lock (clients)
            clients.ForEach(client => client.Send(message));
    }

    public void Dispose()
    {
        messages.CompleteAdding();
        // The null check covers a Manager disposed before Start was called.
        handlingTask?.Wait();
        lock (clients)
            clients.ForEach(client => client.Dispose());
    }

    protected abstract void HandleMessage(Message message);
}
