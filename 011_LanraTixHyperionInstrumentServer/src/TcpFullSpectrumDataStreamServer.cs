namespace LanraTix.Hyperion.Instrument.Server
{
    using Device;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// Streams full spectrum data over TCP.
    /// </summary>
    public class TcpFullSpectrumDataStreamServer : INetworkService
    {
        /// <summary>
        /// The maximum number of connections for full spectrum data streaming.
        /// </summary>
        private const Int32 _MaximumNumberOfConnections = 1;

        /// <summary>
        /// The TCP send timeout for full spectrum data streaming.
        /// </summary>
        private const Int32 _TcpSendTimeoutInMilliseconds = 15000;

        /// <summary>
        /// The minimum supported streaming port number.
        /// </summary>
        public const Int32 PortMiniumum = 1000;

        /// <summary>
        /// The maximum supported streaming port number.
        /// </summary>
        public const Int32 PortMaximum = UInt16.MaxValue;

        /// <summary>
        /// The name of the streaming server.
        /// </summary>
        private String _name;

        /// <summary>
        /// The TCP port on which the streaming server is listening.
        /// </summary>
        private Int32 _port;

        private UserFullSpectrumDataController _userFullSpectrumDataController;

        /// <summary>
        /// The TCP listener that handles streaming connections.
        /// </summary>
        private TcpListener _tcpListener;

        /// <summary>
        /// The TCP clients that are currently connected to the streaming server.
        /// </summary>
        private Collection<TcpClient> _tcpClients = new Collection<TcpClient>();

        /// <summary>
        /// The index to the next data value in the cache that will be sent to a TCP streaming client.
        /// </summary>
        private Int32 _readIndex;

        private Int32 _maxIndex;

        /// <summary>
        /// The divider that is used to control the outgoing data rate on a TCP/IP streaming connection.
        /// </summary>
        private Int32 _divider = 1;

        private AutoResetEvent _averagedDataAutoResetEvent = new AutoResetEvent(false);

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpFullSpectrumDataStreamServer" /> class that listens for incoming connection attempts on the specified
        /// local port.
        /// </summary>
        /// <param name="name">
        /// The name of the streaming server.
        /// </param>
        /// <param name="port">
        /// An <see cref="System.Int32" /> value that contains the port number on which to listen for connection attempts.
        /// </param>
        public TcpFullSpectrumDataStreamServer(String name, Int32 port, UserFullSpectrumDataController userFullSpectrumDataController)
        {
            _name = name;
            _port = port;
            _userFullSpectrumDataController = userFullSpectrumDataController;
            OutputEnabled = true;
            _userFullSpectrumDataController.RegisterDataReceiver(this, _averagedDataAutoResetEvent);
        }

        /// <summary>
        /// Gets the indication in percent of the current buffer availability of the streaming socket buffer.
        /// </summary>
        public Int32 AvailableBufferPercentage
        {
            get
            {
                if (NumberOfClients > 0)
                {
                    return _userFullSpectrumDataController.GetAvailableBufferPercentage(_readIndex);
                }
                else
                {
                    return 0;
                }
            }
        }


        /// <summary>
        /// Gets an <see cref="Boolean" /> value indicating whether the streaming server is listening on the <see cref="Port" />.
        /// </summary>
        public Boolean Enabled
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a <see cref="Boolean" /> determining if full spectrum data is going to be sent at all.
        /// </summary>
        public Boolean OutputEnabled
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the TCP port on which the streaming service is listening.
        /// </summary>
        public Int32 Port
        {
            get
            {
                return _port;
            }
            private set
            {
                _port = value;
            }
        }

        /// <summary>
        /// Gets the number of connected streaming clients.
        /// </summary>
        public Int32 NumberOfClients
        {
            get
            {
                return _tcpClients.Count;
            }
        }

        /// <summary>
        /// Gets or sets the current pauses value for streaming.
        /// </summary>
        public Int32 Divider
        {
            get
            {
                return _divider;
            }

            set
            {
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("Divider", value, "Must be greater than 0.");
                }

                _divider = value;
                // The controller performs the skipping itself. A divider of 5 gives 4 skipped
                // entries per sent entry, and the streaming loop sends everything it is given.
                _userFullSpectrumDataController.NumberOfSkips = _divider - 1;
            }
        }

        /// <summary>
        /// Receives client connections.
        /// </summary>
        private void ReceiveConnections()
        {
            while (Enabled)
            {
                try
                {
                    if (_tcpListener.Server == null || !_tcpListener.Server.Connected)
                    {
                        _tcpListener.Start();
                    }

                    // Pass any client connections to a separate client-specific thread.
                    TcpClient newTcpClient = _tcpListener.AcceptTcpClient();
                    if (_tcpClients.Count < 1)
                    {
                        Console.WriteLine(String.Format("{0} CONNECT (Full Spectrum Data Streaming To {1}).", _name, newTcpClient.Client.RemoteEndPoint));
                        newTcpClient.SendTimeout = _TcpSendTimeoutInMilliseconds;
                        // The send buffer is fixed at 1 MiB (1024 × 1024 bytes) for the larger
                        // full-spectrum packets.
                        newTcpClient.SendBufferSize = 1048576; // 1024 (KiB) * 1024 (MiB ) = 1048576, 1 Mebibyte send buffer
                        lock (_tcpClients)
                            _tcpClients.Add(newTcpClient);
                        Thread streamFullSpectrumDataThread = new Thread(StreamFullSpectrumData);
                        streamFullSpectrumDataThread.Name = String.Format("Full Spectrum data stream to {0} ", newTcpClient.Client.RemoteEndPoint);
                        streamFullSpectrumDataThread.IsBackground = true;
                        streamFullSpectrumDataThread.Start(newTcpClient);
                    }
                    else
                    {
                        newTcpClient.Close();
                        Console.WriteLine(_name + " DENIED (Full Spectrum Data Streaming Max Connection Count Reached)");
                    } 
                }
                catch (Exception e)
                {
                    if (Enabled)
                    {
                        Console.WriteLine(String.Format("{0} EXCEPTION (Full Spectrum Data Streaming Receive Connections) - {1}", _name, e.GetAllMessages()));
                        GC.Collect();
                        Thread.Sleep(500);
                    }
                }
            }
        }

        /// <summary>
        /// Streams full spectrum data over TCP/IP socket until the streaming connection is disconnected.
        /// </summary>
        /// <param name="parameter">
        /// Contains the <see cref="System.Net.Sockets.TcpClient"/> across which to send the data.
        /// </param>
        private void StreamFullSpectrumData(Object parameter)
        {
            TcpClient tcpClient = null;
            NetworkStream networkStream = null;
            var response = new Commanding.CommandResponse(Commanding.CommandExitStatus.Success);
            // The read position starts at the current incoming index, so only data arriving after
            // the connection is sent.
            _readIndex = _userFullSpectrumDataController.IncomingCacheIndex;
            // Used as a mask, this wraps correctly only if the cache count is a power of two. For
            // example, 32 buffers give 31, and 31 + 1 becomes 0.
            _maxIndex = _userFullSpectrumDataController.NumberOfCachedDataBuffers - 1;
            // Clearing the event discards any signal left from an earlier connection before the
            // wait loop starts.
            _averagedDataAutoResetEvent.Reset();

            using (tcpClient = (TcpClient)parameter)
            {
                // Try to read and transmit the cached full spectrum data.
                try
                {
                    // Get the TCP network stream.
                    networkStream = tcpClient.GetStream();

                    _userFullSpectrumDataController.ActivateDataReceiver(this);

                    // The controller is started for each connection and stopped when the client
                    // leaves.
                    _userFullSpectrumDataController.Start();

                    while (true)
                    {
                        // Wait while the data is being acquired. This condition check prevents the expensive
                        // construction of the auto reset event and waiting if the server is connected and not under-buffered.
                        while (_readIndex == _userFullSpectrumDataController.IncomingCacheIndex)
                        {
                            // Wait for new data.
                            tcpClient.WaitForData(_averagedDataAutoResetEvent);
                        }

                        if (OutputEnabled)
                        {
                            // The header must precede the buffer content on the same stream.
                            // Header and content are written separately, with no batching.
                            response.WriteStreamingResponseHeader(networkStream, _userFullSpectrumDataController.CachedFullSpectrumDataBufferSizesInBytes[_readIndex]);

                            // Write the content from the buffer.
                            _userFullSpectrumDataController.WriteDataBufferToStream(networkStream, _readIndex);
                        }
                        else if (tcpClient.HasBeenDisconnected())
                        {
                            break;
                        }

                        _readIndex = ++_readIndex & _maxIndex;
                    }
                }
                catch (Exception)
                {
                    // Ignore all exceptions as the sockets are expected to be forcibly closed.
                }

                // Close the streaming binary stream.
                try
                {
                    if (tcpClient.Connected)
                    {
                        if (networkStream != null)
                        {
                            networkStream.Close();
                        }

                        tcpClient.Close();
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(String.Format("{0} EXCEPTION (Full Spectrum Data Streaming Close Connection) - {1}", _name, e.GetAllMessages()));
                }

                // Remove the forgotten TCP client.
                lock (_tcpClients)
                {
                    if (tcpClient != null && _tcpClients.Contains(tcpClient))
                    {
                        _tcpClients.Remove(tcpClient);
                    }
                }

                _userFullSpectrumDataController.Stop();
                _userFullSpectrumDataController.DeactivateDataReceiver(this);
            }
        }

        #region INetworkService Implementation

        /// <summary>
        /// Starts the full spectrum data streaming server.
        /// </summary>
        /// <returns>
        /// A <see cref="Boolean" /> indicating whether Stream is enabled.
        /// </returns>
        public bool Start()
        {
            if (!Enabled)
            {
                try
                {
                    // Build our IP end point for connection control and data streaming.
                    _tcpListener = new TcpListener(new IPEndPoint(IPAddress.Any, Port));

                    // Start connection control listener.
                    _tcpListener.Start();

                    Enabled = true;

                    // Start client connection listening.
                    Thread receiveConnectionsThread = new Thread(ReceiveConnections);
                    receiveConnectionsThread.Name = "Receive Streaming Connections";
                    receiveConnectionsThread.IsBackground = true;
                    receiveConnectionsThread.Start();
                }
                catch (Exception)
                {
                    // Ignore all exceptions, i.e., panic, as they will mean that we were unable to
                    // acquire the TCP port and won't be accepting client connections.
                }
            }

            return Enabled;
        }

        /// <summary>
        /// Stops the full spectrum data streaming server.
        /// </summary>
        public void Stop()
        {
            if (Enabled)
            {
                Enabled = false;
                _tcpListener.Stop();

                lock (_tcpClients)
                {
                    for (Int32 index = _tcpClients.Count - 1; index >= 0; index--)
                    {
                        NetworkStream stream = null;
                        try
                        {
                            if (_tcpClients[index].Connected)
                            {
                                stream = _tcpClients[index].GetStream();
                                stream.Close();
                                _tcpClients[index].Close();
                                _tcpClients.RemoveAt(index);
                            }
                        }
                        catch { }
                    }
                }
            }
        }
        #endregion
    }
}
