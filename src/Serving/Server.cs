/*
 * Listens on all interfaces at the given port and wraps each accepted connection in a
 * ClientHandler with a sequential id. Console clients go to the GUI manager and end-node clients
 * to the end node manager. Start begins listening and launches the accept loop as a task. Dispose
 * sets the flag, stops the listener to break the pending accept, then waits for that task to
 * finish.
 */
using LANNELIA.TORVORIO.Base.Business.ClientHandling;
using LANNELIA.TORVORIO.Base.Business.Managing;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace LANNELIA.TORVORIO.Base.Serving
{
    public sealed class Server : IDisposable
    {
        private TcpListener tcpServer;
        /// <summary>
        /// Volatile because Dispose writes it on one thread while the accept loop reads it on
        /// another.
        /// </summary>
        private volatile bool disposed = false;

        private Manager endNodeManager;
        private Manager guiManager;

        private Task serverTask;
        private static JsonSerializer jsonSerializer = new JsonSerializer();

        private object acceptanceLock = new object();
        /// <summary>
        /// Advanced only after a ClientHandler is constructed, so a handshake that times out uses
        /// no id.
        /// </summary>
        private uint currentId = 0;

        public Server(Manager endNodeManager, Manager guiManager, ushort port)
        {
            this.endNodeManager = endNodeManager;
            this.guiManager = guiManager;
            tcpServer = new TcpListener(IPAddress.Any, port);
        }

        public void Start()
        {
            tcpServer.Start();
            serverTask = ConnectionHandling();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag is set before the listener is stopped, so the loop exits when the pending
        /// accept fails. Wait then blocks until it has returned. The finalizer path passes false
        /// and does nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (serverTask != null)
                {
                    disposed = true;
                    if (tcpServer != null)
                    {
                        tcpServer.Stop();
                        tcpServer = null;
                    }
                    serverTask.Wait();
                    serverTask.Dispose();
                    serverTask = null;
                }

                if (tcpServer != null)
                {
                    tcpServer.Stop();
                    tcpServer = null;
                }
                jsonSerializer = null;
                endNodeManager = null;
                guiManager = null;
                acceptanceLock = null;
            }
        }

        ~Server()
        {
            Dispose(false);
        }

        #region Server handling
        private async Task ConnectionHandling()
        {
            if (disposed)
                throw new InvalidOperationException();

            while (!disposed)
            {
                TcpClient tcpClient;
                try
                {
                    // Once the listener stops, a pending accept throws. ObjectDisposedException
                    // ends the loop, and SocketException retries, after which the while check sees
                    // the flag.
                    tcpClient = await tcpServer.AcceptTcpClientAsync();
                }
                catch (SocketException)
                {
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }

                // The lock serialises handler construction and id assignment.
                lock (acceptanceLock)
                {
                    ClientHandler client = null;
                    try
                    {
                        // If the handler throws TimeoutException, the raw TcpClient is disposed
                        // and the loop goes on to the next connection.
                        client = new ClientHandler(tcpClient, currentId);
                        currentId += 1;
                    }
                    catch (TimeoutException)
                    {
                        client?.Dispose();
                        tcpClient.Dispose();
                        continue;
                    }

                    if (client.Type == ClientHandler.ClientType.Console)
                        guiManager.AddClient(client);
                    else if (client.Type == ClientHandler.ClientType.EndNode)
                        endNodeManager.AddClient(client);
                    client = null;
                }
            }
        }
        #endregion
    }
}
