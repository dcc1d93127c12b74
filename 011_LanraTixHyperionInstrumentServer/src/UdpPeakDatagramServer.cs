/*
 * Forwards peak data from a RawPeakDataController to a UDP destination as datagrams. The
 * constructor prepares one reusable buffer and registers with the controller. Transmission runs as
 * a task started either by EnableTransmittingPeakDatagrams when the service is already enabled, or
 * by Start when a destination was stored earlier. The stored endpoint and the Enabled flag
 * together decide when a task is launched, and StatusChanged tells listeners when transmission is
 * switched on or off.
 */
using LanraTix.Hyperion.Instrument.Commanding;
using LanraTix.Hyperion.Instrument.Device;
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace LanraTix.Hyperion.Instrument.Server
{
    public partial class UdpPeakDatagramServer : INetworkService
    {
        #region Fields

        /// <summary>
        /// Native send taking a raw socket handle and a pinned byte pointer, imported from the Mono
        /// POSIX helper library.
        /// </summary>
        [DllImport("libMonoPosixHelper.so", EntryPoint = "send", SetLastError = true)]
        private static extern unsafe int send(
            [In] IntPtr socketHandle,
            [In] byte* pinnedBuffer,
            [In] int len,
            [In] SocketFlags socketFlags);

        private string _name;
        private RawPeakDataController _rawPeakDataController;
        private UserPeakDataConverter _userPeakDataConverter;
        private IPEndPoint _ipEndPoint;

        private byte[] _userPeakDataBuffer;
        private int _cacheIndex;

        private AutoResetEvent _autoResetEvent = new AutoResetEvent(false);

        #endregion Fields

        #region Constructors

        public UdpPeakDatagramServer(string name, RawPeakDataController rawPeakDataController, UserPeakDataConverter userPeakDataConverter)
        {
            _name = name;
            _rawPeakDataController = rawPeakDataController;
            _userPeakDataConverter = userPeakDataConverter;

            // One buffer sized by the converter for the argument 16, reused for every datagram.
            _userPeakDataBuffer = new byte[_userPeakDataConverter.GetUserPeakDataBufferMaximumSizeInBytes(16)];

            // Writes a fixed 16-bit value into the first two bytes, in the machine's byte order.
            Array.Copy(BitConverter.GetBytes((UInt16)56), 0, _userPeakDataBuffer, 0, 2);

            _rawPeakDataController.RegisterDataReceiver(this, _autoResetEvent, OnReceivedDataError);
        }

        #endregion Constructors

        #region Events

        public event EventHandler<UdpPeakDatagramServerStatusEventArgs> StatusChanged;

        #endregion Events

        #region Properties

        public bool Enabled { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is transmitting.
        /// </summary>
        public bool IsTransmitting { get; private set; }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        #endregion Properties

        #region Methods

        private void OnReceivedDataError(int newIncomingIndex)
        {
            // Registered as the controller's error callback; jumps the read position to the
            // supplied index.
            _cacheIndex = newIncomingIndex;
        }

        private void OnStatusChanged(bool isEnabled)
        {
            if (StatusChanged == null)
            {
                return;
            }

            StatusChanged(this, new UdpPeakDatagramServerStatusEventArgs(isEnabled));
        }

        internal bool EnableTransmittingPeakDatagrams(IPEndPoint ipEndpoint)
        {
            if (ipEndpoint == null)
            {
                return false;
            }

            // Stored even when the service is not enabled, so a later Start picks it up.
            _ipEndPoint = ipEndpoint;

            if (this.Enabled)
            {
                // Returns true and raises StatusChanged only when a task was actually started.
                Task.Factory.StartNew(TransmitPeakDatagrams, TaskCreationOptions.LongRunning);

                OnStatusChanged(true);

                return true;
            }
            
            return false;
        }

        internal void DisableTransmittingPeakDatagrams()
        {
            // Clearing the endpoint is the only change made here; no task is signalled directly.
            _ipEndPoint = null;

            OnStatusChanged(false);
         }

        public bool Start()
        {
            if (!Enabled)
            {
                Enabled = true;

                // Without a stored destination, Start only sets Enabled.
                if (_ipEndPoint != null)
                {
                    Task.Factory.StartNew(TransmitPeakDatagrams);
                }
            }

            return Enabled;
        }

        public void Stop()
        {
            Enabled = false;
        }

        #endregion Methods
    }
}
