using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;

using LanraTix.Hyperion.Instrument.Commanding;

namespace LanraTix.Hyperion.Instrument.Server
{
    /// <summary>
    /// This type implements a server for receiving machine messages and sending them to the host for processsing.
    /// </summary>
    public class SerialCommandServer : ICommandServer, INetworkService
    {
        #region Private
        private SerialPort _serialPort;
        #endregion

        #region Constructors Finalizer
        public SerialCommandServer(string portName)
        {
            _serialPort = new SerialPort(portName);
            // Only the baud rate is set; the other line settings keep their SerialPort defaults.
            _serialPort.BaudRate = 115200;
        }
        #endregion

        #region Methods
        private void ReceiveCommands(object state)
        {
            try
            {
                Stream serialStream = _serialPort.BaseStream;
                while (true)
                {
                    // A null request ends the loop and the thread, with no error logged.
                    CommandRequest message = CommandRequest.CreateFromStream(serialStream);
                    if (message != null)
                    {
                        CommandResponse response = ProcessRequest(message);
                        // Writes go out under a lock on the stream so a response is never
                        // interleaved with another write made under the same lock.
                        lock (serialStream)
                        {
                            response.WriteResponse(serialStream, message.Options, false);
                        }
                    }
                    else
                        break;

                    // Each response is flushed before the next request is read, so the host is not
                    // left waiting on buffered bytes.
                    serialStream.Flush();
                }
            }
            catch (Exception e)
            {
                // SerialPort will throw an exception if the port is removed from the computer.
                // The error is logged and the server stops, as nothing reads the port any more.
                if (Enabled)
                {
                    Console.WriteLine(String.Format("EXCEPTION (Receive Commands on {0}) - {1}", _serialPort.PortName, DortevikException.GetAllMessages(e)));
                    Stop();
                }
            }
        }
        #endregion

        #region Methods .. ICommandServer
        public bool Start()
        {
            // start serial port assuming it allow communcation
            try
            {
                _serialPort.Open();
                // Bytes left from before the port was opened are dropped, so the first request is
                // read from a clean buffer.
                _serialPort.DiscardInBuffer();
                _serialPort.DiscardOutBuffer();

                // Start thread to read requests sent to serial port.
                Thread receiveConnectionThread = new Thread(ReceiveCommands);
                receiveConnectionThread.Name = string.Format("Receive Commands on {0}", _serialPort.PortName);
                receiveConnectionThread.IsBackground = true;
                receiveConnectionThread.Start(null);

                // Enabled is set only after the port opened and the reader started; any failure
                // returns false with Enabled unchanged.
                Enabled = true;

                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }
        public void Stop()
        {
            if (Enabled)
            {
                _serialPort.Close();
                Enabled = false;
            }
        }
        public bool Enabled { get; private set; }
        /// <summary>
        /// This function delegate gets called when this type receives a request.
        /// </summary>
        public Func<CommandRequest, CommandResponse> ProcessRequest { get; set; }
        #endregion Methods .. ICommandServer
    }
}
