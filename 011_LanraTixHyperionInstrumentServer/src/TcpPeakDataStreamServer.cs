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
    using Commanding;

    /// <summary>
    /// Streams peak data over TCP.
    /// </summary>
    public class TcpPeakDataStreamServer : INetworkService
    {
        /// <summary>
        /// The maximum number of connections for peak data streaming.
        /// </summary>
        private const Int32 _MaximumNumberOfConnections = 1;

        /// <summary>
        /// The TCP send timeout for peak data streaming.
        /// </summary>
        private const Int32 _TcpSendTimeoutInMilliseconds = 15000;

        /// <summary>
        /// The minimum supported peak data streaming port number.
        /// </summary>
        public const Int32 PortMiniumum = 1000;

        /// <summary>
        /// The maximum supported peak data streaming port number.
        /// </summary>
        public const Int32 PortMaximum = UInt16.MaxValue;

        /// <summary>
        /// The name of the peak data streaming server.
        /// </summary>
        private String _name;

        /// <summary>
        /// The TCP port on which the peak data server is listening.
        /// </summary>
        private Int32 _port;

        private LaserController _laserController;

        private PeakDataControllerBase _peakDataController;

        /// <summary>
        /// The TCP listener that handles peak data streaming connections.
        /// </summary>
        private TcpListener _tcpListener;

        /// <summary>
        /// The TCP clients that are currently connected to the peak data streaming server.
        /// </summary>
        private Collection<TcpClient> _tcpClients = new Collection<TcpClient>();

        /// <summary>
        /// The index of the next data value in the cache that will be sent to a TCP peak data streaming client.
        /// </summary>
        private Int32 _cacheIndex;

        /// <summary>
        /// The divider that is used to control the outgoing data rate on a TCP/IP streaming connection.
        /// </summary>
        private Int32 _divider = 1;

        private AutoResetEvent _autoResetEvent = new AutoResetEvent(false);

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpPeakDataStreamServer" /> class that listens for incoming connection attempts on the specified
        /// local port.
        /// </summary>
        /// <param name="name">
        /// The name of the peak data streaming server.
        /// </param>
        /// <param name="port">
        /// An <see cref="T:System.Int32" /> value that contains the port number on which to listen for connection attempts.
        /// </param>
        /// <param name="dataController">
        /// The instance of the peak data controller that will supply the peak data that will be transmitted.
        /// </param>
        public TcpPeakDataStreamServer(String name, LaserController laserController, Int32 port, PeakDataControllerBase dataController)
        {
            _name = name;
            _port = port;
            _laserController = laserController;
            _peakDataController = dataController;
            OutputEnabled = true;
            _peakDataController.RegisterDataReceiver(this, _autoResetEvent, OnReceivedDataError);
            // Responses are batched 32 per write above a 100 Hz scan speed, otherwise 1. The
            // handler below recomputes this on every scan speed change, and the streaming thread
            // picks up the new value on its next loop.
            MultiplePeakDataResponseBufferCount = _laserController.LaserScanSpeedInHz > 100 ? 32 : 1;
            _laserController.LaserScanSpeedChanging += (sender, e) => MultiplePeakDataResponseBufferCount = _laserController.LaserScanSpeedInHz > 100 ? 32 : 1;
        }

        public Int32 MultiplePeakDataResponseBufferCount
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the indication in percent of the current buffer availability of the peak data streaming socket buffer.
        /// </summary>
        public Int32 AvailableBufferPercentage
        {
            get
            {
                if (NumberOfClients > 0)
                {
                    // The percentage is relative to the streaming read position, so it is only
                    // meaningful while a client holds that position. With no client it reports 0.
                    return _peakDataController.GetAvailableBufferPercentage(_cacheIndex);
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Gets an <see cref="T:System.Boolean" /> value indicating whether the streaming server is listening on the <see cref="Port" />.
        /// </summary>
        public Boolean Enabled
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a <see cref="T:System.Boolean" /> determining if peak data processing is going to be sent at all.
        /// </summary>
        public Boolean OutputEnabled
        {
            get;
            set;
        }

        /// <summary>
        /// Gets a <see cref="T:System.Boolean" /> determining if peak data processing is going to be compressed before transmission.
        /// </summary>
        public Boolean CompressionEnabled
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

            set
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
                    // The divider is used as a modulus in the streaming loop, so 0 or negative
                    // values are rejected here.
                    throw new ArgumentOutOfRangeException("Divider", value, "Must be greater than 0.");
                }

                _divider = value;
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
                    // This allows one client at a time, which matches _MaximumNumberOfConnections.
                    // Extra connections are accepted and then closed at once, so the client sees a
                    // disconnect rather than a refusal.
                    if (_tcpClients.Count < 1)
                    {
                        Console.WriteLine(String.Format("{0} CONNECT (Peak Data Streaming To {1}).", _name, newTcpClient.Client.RemoteEndPoint));
                        newTcpClient.SendTimeout = _TcpSendTimeoutInMilliseconds;
                        lock (_tcpClients)
                        {
                            _tcpClients.Add(newTcpClient);
                        }
                        Thread streamPeakDataThread = new Thread(StreamPeakData);
                        streamPeakDataThread.Name = String.Format(_name + " Peak Data stream to {0}", newTcpClient.Client.RemoteEndPoint);
                        streamPeakDataThread.IsBackground = true;
                        streamPeakDataThread.Start(newTcpClient);
                    }
                    else
                    {
                        newTcpClient.Close();
                        Console.WriteLine(_name + " DENIED (Peak Data Streaming Max Connection Count Reached)");
                    } 
                }
                catch (Exception e)
                {
                    // Stop clears Enabled before stopping the listener. The exception that this
                    // raises in AcceptTcpClient is therefore dropped silently, and the loop ends.
                    if (Enabled)
                    {
                        Console.WriteLine(String.Format("{0} EXCEPTION (Peak Data Streaming Receive Connections) - {1}", _name, e.GetAllMessages()));
                        GC.Collect();
                        // The pause keeps a repeating accept failure from spinning the thread.
                        Thread.Sleep(500);
                    }
                }
            }
        }

        /// <summary>
        /// Streams Peak Data acquired from the controller over TCP/IP socket until the streaming connection is disconnected.
        /// </summary>
        /// <param name="parameter">
        /// Contains a <see cref="System.Net.Sockets.TcpClient"/> instance that supplies the TCP client across which to send the
        /// peak data.
        /// </param>
        private void StreamPeakData(Object parameter)
        {
            Byte availableBufferPercentage;
            CommandOptions options;
            TcpClient tcpClient = null;
            NetworkStream networkStream = null;
            Byte[] buffer;
            Int32 counter = 0;
            // The mask only wraps correctly if NumberOfCachedDataBuffers is a power of two. For
            // example, 64 buffers give a mask of 63, and index 63 + 1 becomes 0.
            Int32 cachedDataBufferMask = _peakDataController.NumberOfCachedDataBuffers - 1;
            MemoryStream memoryStream = null;
            Byte[] multipleResponseBuffer = null;
            Int32 MultiplePeakDataResponseBufferCount1 = 0;

            using (tcpClient = (TcpClient)parameter)
            {
                // Try to read and transmit the specified amount of Peak Data from the cached tuning data.
                try
                {
                    // Get the TCP network stream.
                    networkStream = tcpClient.GetStream();

                    // Peak data streaming sends multiple lasers sweeps in a single response.
                    var response = new CommandResponse(CommandExitStatus.Success);

                    options = CommandOptions.Binary; // Set for binary response (no " or " - ").
                    if (CompressionEnabled)
                    {
                        options |= CommandOptions.Compress;
                    }

                    // Starting at the controller's current incoming index means a new client
                    // receives only data that arrives after it connects.
                    _cacheIndex = _peakDataController.IncomingCacheIndex;

                    _peakDataController.ActivateDataReceiver(this);

                    // Only a UserPeakDataController is started and stopped per connection. Other
                    // controllers keep running whether or not a client is connected.
                    if (_peakDataController is UserPeakDataController)
                    {
                        _peakDataController.Start();
                    }

                    while (true)
                    {
                        // The local copy means the batch buffer is reallocated only when the batch
                        // count has changed. Its size is the count times the largest cached buffer
                        // size, so a full batch always fits.
                        if (MultiplePeakDataResponseBufferCount1 != MultiplePeakDataResponseBufferCount)
                        {
                            MultiplePeakDataResponseBufferCount1 = MultiplePeakDataResponseBufferCount;
                            multipleResponseBuffer = new Byte[MultiplePeakDataResponseBufferCount1 * _peakDataController.CachedDataBufferMaximumSizeInBytes];
                            memoryStream = new MemoryStream(multipleResponseBuffer);
                            // The socket send buffer is matched to the batch buffer so that one
                            // flush can be queued whole.
                            tcpClient.SendBufferSize = multipleResponseBuffer.Length;
                        }

                        // Get the available buffer.
                        availableBufferPercentage = (Byte)AvailableBufferPercentage;

                        // Wait while the peak data is being acquired. This condition check prevents the expensive
                        // construction of the auto reset event and waiting if the server is connected and not under-buffered.
                        while (_cacheIndex == _peakDataController.IncomingCacheIndex)
                        {
                            // Wait for new peak data.
                            tcpClient.WaitForData(_autoResetEvent);
                        }

                        // Only every Nth cache entry is sent, counting from the first. With a
                        // divider of 5, entries 0, 5, 10 and so on are sent. Disconnection is only
                        // checked on the skipped path, because on the send path a failed write
                        // throws and ends the loop.
                        if (OutputEnabled && (_divider == 1 || counter % _divider == 0))
                        {
                            // Determine the length of the data.
                            response.ActualContentLength = _peakDataController.GetDataBuffer(_cacheIndex, out buffer);

                            // Indicate the percentage of available streaming buffer that follows.
                            buffer[2] = availableBufferPercentage;

                            // Assign the content as the buffer.
                            response.Content = buffer;

                            // To stream we are going to increment the address in byte boundaries when packing up.
                            response.WriteResponse(memoryStream, options, true);

                            Int64? deltaLength = response.ActualContentLength;

                            // The batch is flushed when the current position plus the length of
                            // the response just written would pass 1400 bytes. For example,
                            // position 1300 plus length 200 gives 1500, which flushes. With a
                            // batch count of 1, every response is flushed at once. A null length
                            // compares as false, so only the batch count of 1 can flush then.
                            if ((deltaLength != default(Int64?) ? memoryStream.Position + deltaLength.GetValueOrDefault() : default(Int64?)) > 1400 || MultiplePeakDataResponseBufferCount1 == 1)
                            {
                                // Copy the data to the network stream so that it is transmitted.
                                networkStream.Write(multipleResponseBuffer, 0, (Int32)memoryStream.Position);

                                // Move memory stream back to beggining
                                memoryStream.Seek(0, SeekOrigin.Begin);
                            }
                        }
                        else if (tcpClient.HasBeenDisconnected())
                        {
                            break;
                        }

                        // Advancing after both the send and skip paths keeps the counter and the
                        // cache index in step.
                        _cacheIndex = ++_cacheIndex & cachedDataBufferMask;
                        counter++;
                    }
                }
                catch (Exception)
                {
                    // Ignore all exceptions as the sockets are expected to be forcibly closed.
                }

                // Close the client connection.
                try
                {
                    if (tcpClient.Connected)
                    {
                        // Close the peak data streaming binary stream.
                        if (networkStream != null)
                        {
                            networkStream.Close();
                        }

                        tcpClient.Close();
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(String.Format("{0} EXCEPTION (Peak Data Streaming Close Connection) - {1}", _name, e.GetAllMessages()));
                }

                // Remove the forgotten TCP client.
                lock (_tcpClients)
                {
                    // Stop may already have removed this client, so it is removed only if still
                    // present.
                    if (tcpClient != null && _tcpClients.Contains(tcpClient))
                    {
                        _tcpClients.Remove(tcpClient);
                    }
                }

                if (_peakDataController is UserPeakDataController)
                {
                    _peakDataController.Stop();
                }

                // The receiver is deactivated last, after the client is gone, so the controller
                // stops signalling for this server.
                _peakDataController.DeactivateDataReceiver(this);
            }
        }

        /// <summary>
        /// After a receive error the read position jumps to the controller's new incoming index.
        /// Any entries between the old and new positions are never sent.
        /// </summary>
        private void OnReceivedDataError(Int32 newIncomingIndex)
        {
            _cacheIndex = newIncomingIndex;
        }

        #region INetworkService Implementation

        /// <summary>
        /// Starts the peak data streaming server.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.Boolean" /> indicating whether Stream is enabled.
        /// </returns>
        public bool Start()
        {
            if (!Enabled)
            {
                try
                {
                    // Build our IP end point for connection control and peak data streaming.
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
        /// Stops the peak data streaming server.
        /// </summary>
        public void Stop()
        {
            if (Enabled)
            {
                Enabled = false;
                // Stopping the listener unblocks the accept thread, which then sees Enabled false
                // and exits.
                _tcpListener.Stop();

                lock (_tcpClients)
                {
                    // Walking backwards keeps RemoveAt from shifting entries that have not been
                    // visited yet.
                    for (Int32 index = _tcpClients.Count - 1; index >= 0; index--)
                    {
                        if (_tcpClients[index].Connected)
                        {
                            try
                            {
                                _tcpClients[index].GetStream().Close();
                                _tcpClients[index].Close(); 
                                _tcpClients.RemoveAt(index);
                            }
                            catch { }
                        }
                    }
                }
            }
        }

        #endregion
    }
}
