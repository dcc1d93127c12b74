/*
 * Listens on every local address at the given port. One background thread accepts clients, and
 * each accepted client gets its own background thread that reads requests, passes them to
 * ProcessRequest and writes the replies back. The client collection is shared by all these threads
 * and changed under a lock on itself. When the limit is reached, disconnected clients are pruned
 * before a newcomer is refused. Stop clears Enabled, stops the listener and closes every tracked
 * client, which ends the accept loop and the client loops.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;  
using System.Threading;
using System.Collections.ObjectModel;

using LanraTix.Hyperion.Instrument.Commanding;

namespace LanraTix.Hyperion.Instrument.Server
{
    public class TcpCommandServer : ICommandServer, INetworkService
    {
        #region Private
        /// <summary>
        /// This is the cap on tracked clients. At zero, every connection is refused.
        /// </summary>
        private readonly int _MaximumNumberOfConnections;
        private int _port = PortDefault;
        private TcpListener _tcpListener;
        private Collection<TcpClient> _tcpClients = new Collection<TcpClient>();
        /// <summary>
        /// This counter serves only to force a garbage collection periodically.
        /// </summary>
        private int _connectionCount;
        private string _name;
        #endregion

        #region Public Const
        public const int PortDefault = 1853;
        public const int PortMiniumum = 1000;
        public const int PortMaximum = 65535;
        #endregion

        #region Constructors Finalizer
        public TcpCommandServer(string name, int port, int maximumNumberOfConnections)
        {
            _name = name;
            _port = port;
            _MaximumNumberOfConnections = maximumNumberOfConnections;
        }
        #endregion

        #region ICommandService Members

        #region Properties
        public bool Enabled { get; private set; }
        public int Port { get { return _port;  } }
        public int NumberOfClients { get { return _tcpClients.Count; } }

        /// <summary>
        /// This function delegate gets called when this type receives a request.
        /// </summary>
        public Func<CommandRequest, CommandResponse> ProcessRequest { get; set; }
        #endregion
        #region Methods

        private void ReceiveConnections()
        {
            while (Enabled)
            {
                TcpClient tcpClient = null;
                try
                {
                    // Restarts listening whenever the listener has no socket or its socket reports
                    // it is not connected.
                    if (_tcpListener.Server == null || !_tcpListener.Server.Connected)
                    {
                        _tcpListener.Start();
                    }
                    tcpClient = _tcpListener.AcceptTcpClient();
                    // The post-increment tests the old value, so accepts number 0, 100, 200 and so
                    // on trigger a collection, including the very first.
                    if (_connectionCount++ % 100 == 0)
                        GC.Collect();

                    // validate the # connections
                    if (_tcpClients.Count >= _MaximumNumberOfConnections)
                    {
                        // remove disconnected
                        // ReSharper disable LockThisWarning
                        lock (_tcpClients)
                        {
                            // The disconnected clients are copied to an array first so that
                            // removing them does not change the collection while it is being
                            // enumerated.
                            TcpClient[] disconnectedClients = _tcpClients.Where(TcpClientExtensions.HasBeenDisconnected).ToArray();
                            foreach (TcpClient disconnectedClient in disconnectedClients)
                            {
                                if (disconnectedClient.Connected)
                                    disconnectedClient.Close();
                                _tcpClients.Remove(disconnectedClient);
                            }
                        }
                        // ReSharper restore LockThisWarning
                    }

                    // add has slot #connection

                    if (_tcpClients.Count < _MaximumNumberOfConnections)
                    {
                        // Admission is decided after pruning. A client is added only while the
                        // count is below the cap, so with a cap of 2 the third client is accepted
                        // only if one of the first two has disconnected.
                        Console.WriteLine(String.Format("{0} CONNECT (Command To {1}).", _name, tcpClient.Client.RemoteEndPoint));
                        lock (_tcpClients)
                            _tcpClients.Add(tcpClient);
                        // Disabling Nagle's algorithm sends small replies immediately instead of
                        // buffering them.
                        tcpClient.NoDelay = true;

                        // When the client closes the connection the loop will break and this thread will terminate.
                        // Start a thread to receive commands off the network to execute
                        var receiveCommandsThread = new Thread(ReceiveCommands);
                        receiveCommandsThread.Name = String.Format("{0} Receive Commands Connection", tcpClient.Client.RemoteEndPoint);
                        receiveCommandsThread.IsBackground = true;
                        // The client is handed to its own thread, which removes and closes it when
                        // its session ends.
                        receiveCommandsThread.Start(tcpClient);
                    }
                    else
                    {
                        // Over the limit, the accepted socket is closed at once, so it never
                        // occupies a slot.
                        tcpClient.Close();
                        Console.WriteLine(_name + " DENIED (Command Max Connection Count Reached)");
                    }
                }
                catch (Exception e)
                {
                    // A client accepted but not yet added is closed here, as no thread will close it.
                    lock (_tcpClients)
                        if (tcpClient != null && !_tcpClients.Contains(tcpClient))
                            tcpClient.Close();
                    // After Stop, the stopped listener makes the accept call throw. Because
                    // Enabled is then false, nothing is logged and the loop exits.
                    if (Enabled)
                    {
                        Console.WriteLine(String.Format("{0} EXCEPTION (Command Receive Connections) - {1}", _name, DortevikException.GetAllMessages(e)));
                        // The short pause keeps a repeatedly failing accept from spinning the CPU.
                        Thread.Sleep(100);
                    }
                }
            }
        }

        private void ReceiveCommands(object parameter)
        {
            TcpClient tcpClient = null;
            NetworkStream network = null;
            CommandRequest commandRequest;

            // ok, since this is running on a thread we need to wrap this with a try/catch....
            tcpClient = (TcpClient)parameter;

            // this thread will mimic sync sockets and just listen on the stream, but multiple commands get sent...

            // first, create network stream
            try
            {
                network = tcpClient.GetStream();
                while (true)
                {
                    // A null request ends the session, as does any exception while reading or
                    // writing.
                    commandRequest = CommandRequest.CreateFromStream(network);
                    if (commandRequest == null)
                        break;
                    // go execute the command and fwd the framework to send this back to client?
                    var response = ProcessRequest(commandRequest);
                    // Each reply is written using the options of the request it answers.
                    response.WriteResponse(network, commandRequest.Options, false);
                }

            }
            catch (Exception)
            {
                // fail silent
            }

            // The Contains check matters because Stop may already have cleared the collection.
            lock (_tcpClients)
            {
                if (tcpClient != null && _tcpClients.Contains(tcpClient))
                    _tcpClients.Remove(tcpClient);
            }

            // we have closed the connection and are exiting the thread...
            try
            {
                if (network != null)
                    network.Close();
                // The client is closed only if it still reports a connection. Failures here are
                // logged but do not escape the thread.
                if (tcpClient.Connected)
                    tcpClient.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("{0} EXCEPTION (Command Close Connection) - {1}", _name, DortevikException.GetAllMessages(e)));
            }

            tcpClient = null;
        }
        #endregion

        #region Methods .. ICommandServer
        public bool Start()
        {
            if (!Enabled)
            {
                try
                {
                    // IPAddress.Any accepts connections on every local interface.
                    _tcpListener = new TcpListener(new IPEndPoint(IPAddress.Any, Port));
                    _tcpListener.Start();
                    // Enabled must be true before the accept thread starts, because that thread
                    // loops only while Enabled holds.
                    Enabled = true;

                    // Start thread to listen for new TCP connections.
                    var receiveConnectionThread = new Thread(ReceiveConnections);
                    receiveConnectionThread.Name = "Receive Command Connections";
                    receiveConnectionThread.IsBackground = true;
                    receiveConnectionThread.Start();
                }
                catch (Exception)
                {
                }
            }

            // Returns true if the server was already running, and false if creating or starting
            // the listener threw.
            return Enabled;
        }
        public void Stop()
        {
            if (Enabled)
            {
            // shut the TCP connection down...
                Enabled = false;
                // Stopping the listener unblocks the pending accept, which lets the accept thread
                // finish.
                _tcpListener.Stop();
                lock (_tcpClients)
                {
                    // For each connected client, the stream is closed and then the client. An
                    // error on one client is ignored so that the rest still get closed.
                    for (int i = _tcpClients.Count - 1; i >= 0; i--)
                    {
                        if (_tcpClients[i].Connected)
                        {
                            try
                            {
                                NetworkStream network = _tcpClients[i].GetStream();
                                if (network != null)
                                    network.Close();
                                _tcpClients[i].Close();
                            }
                            catch { /* just go on deletin */ }
                        }
                    }
                    // After the collection is cleared, NumberOfClients reads 0, and the exiting
                    // client threads find themselves absent and skip their own removal.
                    _tcpClients.Clear();
                }
            }
        }
        #endregion Methods .. ICommandServer
        #endregion
    }
}
