/*
 * Streams raw sensor data buffers from a SensorDataController to one TCP client at a time. Start
 * opens a listener on every local address and launches a background thread running
 * ReceiveConnections. That thread accepts clients, refuses any beyond the first, and hands each
 * accepted client to its own StreamSensorData thread. The streaming thread waits on the shared
 * AutoResetEvent for the controller's incoming cache index to move ahead, frames each new buffer
 * as a CommandResponse, batches the frames into one send buffer and writes them to the socket. The
 * read position _cacheIndex and the client collection are shared between these threads and Stop,
 * which clears Enabled before closing the listener and clients so the loops end quietly.
 */
using LanraTix.Hyperion;
using LanraTix.Hyperion.Instrument.Commanding;
using LanraTix.Hyperion.Instrument.Device;
using LanraTix.Hyperion.Instrument.Sensing;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LanraTix.Hyperion.Instrument.Server
{
    /// <summary>
    /// Serves raw sensor data to the network via TCP. 
    /// </summary>
    public class TcpSensorDataStreamServer : INetworkService
    {
 #region Constants

        private const int _MaximumNumberOfConnections = 1;
        /// <summary>
        /// Send timeout applied to each accepted client; a write blocked longer than 15000 ms
        /// throws and ends that client's stream.
        /// </summary>
        private const int _TcpSendTimeoutInMilliseconds = 15000;

        /// <summary>
        /// Public bounds for callers choosing a port; the Port setter in this class does not check
        /// them.
        /// </summary>
        public const int PortMiniumum = 1000;
        public const int PortMaximum = UInt16.MaxValue;

        #endregion Constants

        #region Fields

        private string _name;
        private int _port;
        private LaserController _laserController;
        private SensorDataController _sensorDataController;
        private TcpListener _tcpListener;
       private Collection<TcpClient> _tcpClients = new Collection<TcpClient>();
        /// <summary>
        /// Ring position of the next cached buffer to send, advanced by the streaming thread and
        /// reset by OnReceivedDataError; it wraps using the mask derived from the controller's
        /// buffer count.
        /// </summary>
        private int _cacheIndex;
        /// <summary>
        /// Sends one of every _divider buffers; 1 sends them all.
        /// </summary>
        private int _divider = 1;
        
        /// <summary>
        /// Passed to the controller at registration; the streaming thread blocks on it between
        /// buffers.
        /// </summary>
        private AutoResetEvent _autoResetEvent = new AutoResetEvent(false);

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpSensorDataStreamServer"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="laserController">The laser controller.</param>
        /// <param name="port">The port.</param>
        /// <param name="sensorDataController">The sensor data controller.</param>
        public TcpSensorDataStreamServer(string name, LaserController laserController, int port, SensorDataController sensorDataController)
        {
            _name = name;
            _port = port;
            _laserController = laserController;
            _sensorDataController = sensorDataController;
            OutputEnabled = true;
            // Registers as a receiver now, but the controller is only told to activate it once a
            // client connects in StreamSensorData.
            _sensorDataController.RegisterDataReceiver(this, _autoResetEvent, OnReceivedDataError);
            // Above 100 Hz up to 32 frames share one network write; at 100 Hz or below each frame
            // is sent alone. The handler below keeps this in step with speed changes, and the
            // streaming loop picks up a new value at the start of its next pass.
            MultipleSensorDataResponseBufferCount = (_laserController.LaserScanSpeedInHz > 100) ? 32 : 1;
            _laserController.LaserScanSpeedChanging += (sender, e) =>
            {
                MultipleSensorDataResponseBufferCount = (_laserController.LaserScanSpeedInHz > 100) ? 32 : 1;
            };
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets or sets the multiple sensor data response buffer count.
        /// </summary>
        /// <value>The multiple sensor data response buffer count.</value>
        public int MultipleSensorDataResponseBufferCount { get; set; }
        
        /// <summary>
        /// Gets the percent progress through the oldest unconverted SensorDataBuffer
        /// </summary>
        /// <value>The cache progress.</value>
        public int AvailableBufferPercentage
        {
            get
            {
                // With no client there is no active read position, so report 0.
                if (NumberOfClients > 0)
                {
                    return _sensorDataController.GetAvailableBufferPercentage(_cacheIndex);
                }

                return 0;
            }
        }

        public bool Enabled { get; private set; }

        public bool OutputEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether sensor data will be compressed using GZip.
        /// </summary>
        /// <value><c>true</c> if compression is enabled; otherwise, <c>false</c>.</value>
        public bool CompressionEnabled { get; set; }

        /// <summary>
        /// Gets or sets the port.
        /// </summary>
        /// <value>The port.</value>
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        /// <summary>
        /// Gets the number of clients.
        /// </summary>
        /// <value>The number of clients.</value>
        public int NumberOfClients
        {
            get { return _tcpClients.Count; }
        }

        /// <summary>
        /// Gets or sets the divider.
        /// </summary>
        /// <value>The divider.</value>
        public int Divider
        {
            get
            {
                return _divider;
            }
            set
            {
                // Zero would make the modulo in StreamSensorData divide by zero, and a negative
                // value has no meaning as a rate.
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException(
                        "Divider", value, "Must be greater than 0."
                    );
                }

                _divider = value;
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Receives the connections.
        /// </summary>
        private void ReceiveConnections()
        {
            while (Enabled)
            {
                try
                {
                    // Listen for connections.
                    if (_tcpListener.Server == null || !_tcpListener.Server.Connected)
                    {
                        // Starts the listener again whenever its socket is not reported connected,
                        // before blocking on the next accept.
                        _tcpListener.Start();
                    }

                    // Blocks until a client arrives; Stop closing the listener makes this throw,
                    // and the catch below stays silent because Enabled is already false.
                    TcpClient tcpClient = _tcpListener.AcceptTcpClient();

                    // Allow only 1 connection.
                    if (_tcpClients.Count < 1)
                    {
                        Console.WriteLine(string.Format("{0} CONNECT (Sensor Data Streaming To {1}).", _name, tcpClient.Client.RemoteEndPoint));

                        // Configure SendTimeout to throw an exception if the TCP client is unresponsive.

                        tcpClient.SendTimeout = _TcpSendTimeoutInMilliseconds;

                        // The lock matches the ones in Stop and at the end of StreamSensorData,
                        // which also change this collection from other threads.
                        lock (_tcpClients)
                        {
                            _tcpClients.Add(tcpClient);
                        }

                        Thread streamingThread = new Thread(StreamSensorData);

                        // Name the thread for debugging purposes.

                        streamingThread.Name = string.Format(_name + " Sensor Data stream to {0}", tcpClient.Client.RemoteEndPoint);

                        // Background thread, so an open stream does not keep the process alive.
                        streamingThread.IsBackground = true;

                        streamingThread.Start(tcpClient);
                    }
                    else
                    {
                        // Extra clients are closed at once rather than queued.
                        tcpClient.Close();

                        Console.WriteLine(_name + " DENIED (Sensor Data Streaming Max Connection Count Reached)");
                    }
                }
                catch (Exception exception)
                {
                    if (Enabled)
                    {
                        Console.WriteLine(
                            string.Format(
                                "{0} EXCEPTION (Sensor Data Streaming Receive Connections) - {1}",
                                _name,
                                exception.GetAllMessages()
                            )
                        );

                        // After an unexpected failure, pause half a second so a persistent error
                        // does not spin the loop.
                        GC.Collect();

                        Thread.Sleep(500);
                    }
                }
            }
        }

        /// <summary>
        /// Acts as a worker thread. Responds to TCP requests received by the specified <see cref="TcpClient"/>
        /// </summary>
        /// <param name="parameter">an objec comtaining references to a TcpClient.</param>
        private void StreamSensorData(object parameter)
        {
            // The using block disposes the client even if the cleanup below does not run.
            using (TcpClient tcpClient = (TcpClient) parameter)
            {
                NetworkStream networkStream = null;

                try
                {
                    networkStream = tcpClient.GetStream();

                    byte[] responseBuffer;

                    int outputCount = 0;

                    int cacheMask;

                    CommandResponse commandResponse;

                    CommandOptions commandOptions;
                    
                    int multipleDataResponseBufferCount = 0;

                    MemoryStream memoryStream = null;

                    byte[] multipleDataResponseBuffer = null;

                    int actualContentLength;

                    commandResponse = new CommandResponse(CommandExitStatus.Success, null, null);

                    // Options are fixed for the life of the connection, so changing
                    // CompressionEnabled only affects clients that connect later.
                    commandOptions = CommandOptions.BinaryData | (CompressionEnabled ? CommandOptions.GZipCompress : CommandOptions.None);

                    // Assign default item index. This will be changed after the first call to ReadLine is returned.
                    _cacheIndex = _sensorDataController.IncomingCacheIndex;

                    // Mask for wrapping the ring index; correct only when the buffer count is a
                    // power of two, e.g. 8 buffers give mask 7 and index 7 advances to 8 & 7 = 0.
                    cacheMask = _sensorDataController.NumberOfCachedDataBuffers - 1;

                    // Activated only after _cacheIndex points at the current incoming slot, so
                    // streaming starts with the next new buffer rather than older ones.
                    _sensorDataController.ActivateDataReceiver(this);

                    // While there is a TCP connection.
                    while (true)
                    {
                        // Rebuilds the batch buffer whenever the wanted count changed, sizing it
                        // for that many buffers at their maximum size and matching the socket send
                        // buffer to it.
                        if (multipleDataResponseBufferCount != MultipleSensorDataResponseBufferCount)
                        {
                            multipleDataResponseBufferCount = MultipleSensorDataResponseBufferCount;
                            
                            multipleDataResponseBuffer = new byte[multipleDataResponseBufferCount * _sensorDataController.CachedDataBufferMaximumSizeInBytes];
                            
                            memoryStream = new MemoryStream(multipleDataResponseBuffer);

                            tcpClient.SendBufferSize = multipleDataResponseBuffer.Length;

                        }

                        // Taken before waiting, so the percentage reflects the backlog at the end
                        // of the previous send.
                        byte metaData = (byte) AvailableBufferPercentage;

                        // Wait until we have a new buffer.

                        while (_cacheIndex == _sensorDataController.IncomingCacheIndex)
                        {
                            // Re-checks after each wake, since a wake alone does not mean the
                            // incoming index moved.
                            tcpClient.WaitForData(_autoResetEvent);
                        }

                        // With a divider of 3, buffers at outputCount 0, 3, 6 and so on are sent
                        // and the others skipped, though the read position still advances past
                        // them.
                        if (OutputEnabled && (_divider == 1 || outputCount % _divider == 0))
                        {
                            actualContentLength = _sensorDataController.GetDataBuffer(_cacheIndex, out responseBuffer);

                            // Pack the percent meta data into an unusd part of the buffer to pass it onto the UI.
                            responseBuffer[2] = metaData;

                            commandResponse.ActualContentLength = actualContentLength;

                            commandResponse.Content = responseBuffer;

                            // Appends one framed response to the batch held in
                            // multipleDataResponseBuffer.
                            commandResponse.WriteResponse(memoryStream, commandOptions, true);

                            // Flushes once the batch position plus the latest frame's content
                            // length passes 1400 bytes, or at once when batching is off. For
                            // example, ignoring framing overhead, with 500-byte frames the first
                            // gives 500 + 500 = 1000 and is held; the second gives 1000 + 500 =
                            // 1500, so both are written together.
                            if (commandResponse.ActualContentLength + memoryStream.Position > 1400 || multipleDataResponseBufferCount == 1)
                            {
                                networkStream.Write(multipleDataResponseBuffer, 0, (int)memoryStream.Position);

                                // Rewinding reuses the same array for the next batch.
                                memoryStream.Seek(0, SeekOrigin.Begin);
                            }
                        }
                        else
                        {
                            // Disconnection is checked only on skipped passes; while sending, a
                            // dead client shows up as a write exception or send timeout caught
                            // below.
                            if (tcpClient.HasBeenDisconnected())
                            {
                                break;
                            }
                        }

                        // Advances and wraps the ring index.
                        _cacheIndex = ++_cacheIndex & cacheMask;

                        // Counts every buffer passed, sent or not, which drives the divider.
                        outputCount++;
                    }
                }
                catch (Exception)
                {
                    // This thread will throw an exception when the thread is stopped. We dont need to catch this.
                }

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
                catch (Exception exception)
                {
                    Console.WriteLine(string.Format("{0} EXCEPTION (Sensor Data Streaming Close Connection) - {1}", _name, exception.GetAllMessages()));
                }

                // Stop may already have removed this client, hence the Contains check.
                lock (_tcpClients)
                {
                    if (tcpClient != null)
                    {
                        if ( _tcpClients.Contains(tcpClient))
                        {
                            _tcpClients.Remove(tcpClient);
                        }
                    }
                }

                // Paired with the ActivateDataReceiver call made when streaming began.
                _sensorDataController.DeactivateDataReceiver(this);
            }
        }

        private void OnReceivedDataError(int newIncomingIndex)
        {
            // Registered as the controller's error callback; moves the read position to the index
            // the controller supplies, so streaming continues from there.
            _cacheIndex = newIncomingIndex;
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        /// <returns></returns>
        public bool Start()
        {
            if (!Enabled)
            {
                try
                {
                    // Listens on every local interface at the current Port; a port change takes
                    // effect on the next Start.
                    _tcpListener = new TcpListener(new IPEndPoint(IPAddress.Any, Port));

                    _tcpListener.Start();

                    // Set before the thread starts because ReceiveConnections loops only while
                    // Enabled is true; any failure above leaves it false, which is what gets
                    // returned.
                    Enabled = true;
                    // Start the connection thread.

                    Thread connectionThread = new Thread(this.ReceiveConnections);
                    connectionThread.Name = "Receive Streaming Connections";
                    connectionThread.IsBackground = true;
                    connectionThread.Start();
                }
                catch (Exception)
                {
                }
            }

            return Enabled;
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void Stop()
        {
            if (Enabled)
            {
                // Cleared first so the accept loop treats the exception from the closed listener
                // as shutdown.
                Enabled = false;

                _tcpListener.Stop();

                lock (_tcpClients)
                {
                    // Walks backwards so RemoveAt does not shift entries not yet visited.
                    for (int i = _tcpClients.Count - 1; i >= 0; i--)
                    {
                        if (_tcpClients[i].Connected)
                        {
                            try
                            {
                                // Closing the stream makes the streaming thread's next write fail,
                                // ending its loop.
                                _tcpClients[i].GetStream().Close();
                                _tcpClients[i].Close();
                                _tcpClients.RemoveAt(i);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }

        #endregion Methods

    }
}
