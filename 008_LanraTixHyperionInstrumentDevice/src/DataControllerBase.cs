namespace LanraTix.Hyperion.Instrument.Device
{
    using System;
    using System.Collections.ObjectModel;
    using System.Threading;
    using System.Linq;

    /// <summary>
    /// Base for a capture thread that fills a ring of NumberOfCachedDataBuffers buffers and wakes
    /// registered readers through their AutoResetEvents.
    /// </summary>
    public abstract class DataControllerBase
    {
        private string _name;
        private Thread _readFromHardwareThread;
        public const int HeaderLengthOffsetInBytes = 0; // All Headers Have Header Length At Offset Zero.
        public const int SerialNumberOffsetInBytes = sizeof(uint);
        public const int TimestampOffsetInBytes = SerialNumberOffsetInBytes + sizeof(ulong);
        public const int ChannelCountOffsetInBytes = TimestampOffsetInBytes + sizeof(ulong);
        public const int StatusOffsetInBytes = ChannelCountOffsetInBytes + sizeof(byte);
        private const uint FrequencyFixedPointCountShift = 0x0400000;
        private const uint GigahertzPerTerahertz = 1000;
        /// <summary>
        /// Counts are 2^22 per THz, so dividing this constant by a frequency count gives a
        /// wavelength.
        /// </summary>
        public const double CountsToWavelengthSpeedOfLight = (double)PhysicalConstant.SpeedOfLight * FrequencyFixedPointCountShift / GigahertzPerTerahertz;    // Hz * counts per THz / (GHz/THz)

        private Collection<DataReceiver> _dataReceivers = new Collection<DataReceiver>();

        public DataControllerBase(string name, int numberOfCachedDataBuffers)
        {
            _name = name;
            NumberOfCachedDataBuffers = numberOfCachedDataBuffers;
            NotificationDivider = 1;
        }

        public bool Enabled { get; private set; }

        public int IncomingCacheIndex { get; private set; }

        public int MostRecentCacheIndex { get; protected set; }

        public int NumberOfCachedDataBuffers { get; private set; }

        public int NotificationDivider { get; set; }

        public void Start()
        {
            if (!Enabled)
            {
                Enabled = true;
                _readFromHardwareThread = new Thread(ReadFromHardware);
                _readFromHardwareThread.IsBackground = true;
                _readFromHardwareThread.Name = "Cache " + _name + " Data";
                _readFromHardwareThread.Start();
            }
        }

        public void Stop()
        {
            if (Enabled)
            {
                Enabled = false;
                // Join has no timeout; ReadFromHardware must poll Enabled and return, or Stop
                // blocks forever.
                _readFromHardwareThread.Join();
            }
        }

        protected abstract void ReadFromHardware();

        public void RegisterDataReceiver(object tag, AutoResetEvent signal, Action<int> onReceivedDataError = null)
        {
            // Tags are compared by reference, and a duplicate tag is ignored. The signal is reset
            // only for a new registration. The lock keeps the capture thread's notify loops from
            // reading the list while it grows.
            lock (_dataReceivers)
            if (_dataReceivers.FirstOrDefault(dr => dr.Tag == tag) == null)
            {
                _dataReceivers.Add(new DataReceiver(tag, signal, onReceivedDataError));
                signal.Reset();
            }
        }

        public void ActivateDataReceiver(object tag)
        {
            var dataReceiver = _dataReceivers.FirstOrDefault(dr => dr.Tag == tag);
            if (dataReceiver != null)
            {
                dataReceiver.Signal.Reset();
                dataReceiver.IsActivated = true;
            }
        }

        // DeactivateDataReceiver(),should be called by a reader if the reader should stop what it is doing (done, interrupt, error, etc.)
        public void DeactivateDataReceiver(object tag)
        {
            var dataReceiver = _dataReceivers.FirstOrDefault(dr => dr.Tag == tag);
            if (dataReceiver != null)
            {
                dataReceiver.IsActivated = false;
                dataReceiver.Signal.Set();
            }
        }

        // Core data receiver thread calls this when it has reserved space and is about to begin processing.
        protected void OnDataReceived(int newIncomingCacheIndex)
        {
            IncomingCacheIndex = newIncomingCacheIndex;
            lock (_dataReceivers)
            for (int index = 0; index < _dataReceivers.Count; index++)
            {
                if (_dataReceivers[index].IsActivated)
                {
                    // With a divider of N, readers are woken only on indexes that are multiples of
                    // N. A divider of 0 would throw, because of the modulo.
                    if (NotificationDivider == 1 || (newIncomingCacheIndex % NotificationDivider) == 0)
                    {
                        _dataReceivers[index].Signal.Set();
                    }
                }
            }
        }

        protected void OnDataReceiveError(int newIncomingCacheIndex)
        {
            IncomingCacheIndex = newIncomingCacheIndex;
            lock (_dataReceivers)
            for (int index = 0; index < _dataReceivers.Count; index++)
            {
                if (_dataReceivers[index].NotifyDataReceiveError != null) // tell them what their handle is even if they are no longer interested.
                {
                    _dataReceivers[index].NotifyDataReceiveError(newIncomingCacheIndex);
                }
            }
        }

        /// <summary>
        /// Returns the percentage of the ring not yet overwritten ahead of a reader at cacheIndex.
        /// It returns 0 once capture is stopped.
        /// </summary>
        public int GetAvailableBufferPercentage(int cacheIndex)
        {
            // Check that Data Collection is still enabled.
            if (!Enabled) { return 0; }
            int currentCacheIndex = IncomingCacheIndex;
            // Check Cache Index Is In Front Of Next Incoming Data Block.
            if (cacheIndex <= currentCacheIndex)
            {
                // 		 Handle 					  [     Cached Data Buffer    ]
                //								 ^		 ^						 ^
                //	 Current Position-----^		 ^-------------|-------------|
                //								 |	 Elements Available To  |
                //	 Next Data Block---------------Read----------------------|
                return 100 - (int)((double)(100 * (currentCacheIndex - cacheIndex)) / NumberOfCachedDataBuffers);
            }
            else
            {
                // 		 Handle 					  [     Cached Data Buffer    ]
                //								 ^		 ^						 ^
                //	 Current Position-----^		 ^-------------|-------------|
                //								 |	 Elements Available To  |
                //	 Next Data Block---------------Read------------------------------------|
                return 100 - (int)((double)(100 * (NumberOfCachedDataBuffers - cacheIndex + currentCacheIndex)) / NumberOfCachedDataBuffers);
            }
        }
    }
}
