/*
 * Exposes two text commands that switch UDP peak datagram transmission on and off. Both are
 * handled by ConfigureDataStreaming, which uses the request's enable flag to tell them apart and
 * forwards to the UdpPeakDatagramServer passed in. Enable parses a destination IP address and port
 * from the request fields before asking the server to transmit.
 */
using LanraTix.Hyperion.Instrument.Commanding;
using LanraTix.Hyperion.Instrument.Device;
using System;
using System.Net;

namespace LanraTix.Hyperion.Instrument.Server
{
    public class UdpPeakDataCommandProvider : ICommandProvider
    {
        #region Fields

        private UdpPeakDatagramServer _udpPeakDatagramServer;

        #endregion Fields

        #region Constructors

        public UdpPeakDataCommandProvider(UdpPeakDatagramServer udpPeakDatagramServer)
        {
            _udpPeakDatagramServer = udpPeakDatagramServer;
        }

        #endregion Constructors

        /// <summary>
        /// Built anew on each read; both entries route to the same handler.
        /// </summary>
        public Command[] Commands
        {
            get
            {
                return new Command[]{
                    new Command("#EnableUdpPeakDatagrams", "Enable transmittng UDP peak datagrams to the specified IP Address and Port. If the network is disconnected, transmission will resume when connectivity is restored.", ConfigureDataStreaming, "Acquisition", true, false, 0),
                    new Command("#DisableUdpPeakDatagrams", "Disable transmitting UDP peak data grams.", ConfigureDataStreaming, "Acquisition", true, false, 0),

                };
            }
        }

        #region Methods

        /* Enable Request
         *                                                F1    F2
         * Enable UDP Forwarding - #EnableUdpPeakDatagrams,<ip>,<port>
         *   <ip>   = Destination IP Address
         *   <port> = Destination Port
         * Enable UDP Forwarding - #EnableUdpPeakDatagrams,127.0.0.1,21000
         */
        private CommandResponse ConfigureDataStreaming(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string message;
            // These commands return only a message, never content.
            byte[] responseContent = null;

            if (request.IsEnableRequest)
            {
                IPAddress ipAddress;
                ushort port;
                string[] args;

                args = request.Content.AsCommandFields();

                // Exactly two fields, address then port, are required; extra fields fail as well.
                if (args.Length != 2)
                {
                    message = "Incorrect number of arguments. Please specify the destination ip address and port.";
                    exitStatus = CommandExitStatus.Failure;
                }
                else if (!IPAddress.TryParse(args[0], out ipAddress) || !UInt16.TryParse(args[1], out port))
                {
                    // The port must fit a 16-bit unsigned value, so 21000 passes while 70000 or -1
                    // fails here.
                    message = "Incorrect argument. Please specify a valid destination ip address and port.";
                    exitStatus = CommandExitStatus.Failure;
                }
                else if (_udpPeakDatagramServer.IsTransmitting)
                {
                    // Refuses a second destination while one is active rather than redirecting it.
                    message = "UDP peak datagram server is already transmitting. Disable before attempting to begin transmitting.";
                    exitStatus = CommandExitStatus.Failure;
                }
                else
                {
                    // Reports success even when transmission could not start, since the server
                    // keeps the endpoint and begins sending once it is started.
                    message = _udpPeakDatagramServer.EnableTransmittingPeakDatagrams(new IPEndPoint(ipAddress, port) ) ? "The UDP Datagram Server has been started" : "The UDP Datagram Server has been configured but could not begin transmitting. Check network connectivity.";
                    exitStatus = CommandExitStatus.Success;
                }
            }
            else
            {
                // Disable ignores any arguments and always succeeds.
                _udpPeakDatagramServer.DisableTransmittingPeakDatagrams();

                message = string.Format("The UDP datagram transmission has been disabled.");

                exitStatus = CommandExitStatus.Success;
            }

            return new CommandResponse(exitStatus, message, responseContent);
        }

        #endregion Methods
    }
}
