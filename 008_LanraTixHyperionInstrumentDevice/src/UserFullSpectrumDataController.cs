/*
 * Builds averaged user spectra from the raw full-spectrum ring. ProcessAveragedFullSpectrum
 * follows the raw ring with its own read index. It first skips a set number of spectra, then
 * passes each newly arrived raw spectrum to the converter, which writes into one of 128 unmanaged
 * output slots. After a full round of averaging it publishes the slot, but only if the raw data
 * reports ready. This runs continuously from the base-class hardware loop while Enabled, or once
 * on demand from GetNextReceivedDataBuffer. The active channel set, its bit field, megablock lists
 * and buffer size are shared state; changes made while enabled are queued and applied between
 * output slots. The number of averages is recomputed whenever the laser scan speed changes.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using LanraTix.Hyperion.Instrument.Device;

#endregion Using Directives

namespace LanraTix.Hyperion.Instrument.Device
{
    public class UserFullSpectrumDataController : DataControllerBase
    {
        /// <summary>
        /// Enumerable.Range takes a start and a count, so this yields the 16 indexes 0 through 15.
        /// </summary>
        internal static readonly int[] ActiveFullSpectrumDutChannelIndexesDefault = Enumerable.Range(RawFullSpectrumDataController.FullSpectrumDutChannelIndexMinimum, RawFullSpectrumDataController.FullSpectrumDutChannelIndexMaximum).ToArray();

        private const Int32 _NumberOfCachedUserDataBuffers = 128;
        /// <summary>
        /// The mask wraps output slot indexes over 128 slots, so slot 127 advances to 0.
        /// </summary>
        private const Int32 _CachedUserDataBufferMaximumIndex = _NumberOfCachedUserDataBuffers - 1;

        private byte[] _userFullSpectrumDataBuffer;
        private UserFullSpectrumDataConverter _userFullSpectrumDataConverter;
        private RawFullSpectrumDataController _rawFullSpectrumDataController;
        private LaserController _laserController;
        private DetectionController _detectionController;
        private RedundancyType _redundancy;

        private int[] _activeFullSpectrumDutChannelIndexes;
        private int _activeFullSpectrumDataBufferSizeInBytes;
        private ushort _activeFullSpectrumDataBufferBitField;
        private object _updateActiveFullSpectrumDutChannelIndexesLock = new object();
        private int[] _updatedActiveFullSpectrumDutChannelIndexes;
        private bool _isActiveFullSpectrumDutChannelIndexesUpdate;

        private IntPtr[] _cachedFullSpectrumPointers;

        /// <summary>
        /// Each output slot keeps the channel list and buffer size that were in force when it was
        /// filled, so older slots are read with their own layout.
        /// </summary>
        int[][] _cachedActiveFullSpectrumDutChannelIndexes = new int[_NumberOfCachedUserDataBuffers][];
        public int[] CachedFullSpectrumDataBufferSizesInBytes = new int[_NumberOfCachedUserDataBuffers];

        /// <summary>
        /// A megablock is a group of four channels (channel / 4), split into even and odd lists for
        /// checkerboard averaging.
        /// </summary>
        int[] _activeMegablockIndexes;
        int[] _oddActiveMegablockIndexes;
        int[] _evenActiveMegablockIndexes;

        public UserFullSpectrumDataController(RawFullSpectrumDataController rawFullSpectrumDataController, LaserController laserController, UserFullSpectrumDataConverter userFullSpectrumDataConverter, DetectionController detectionController, RedundancyType redundancy)
            : base("User Full Spectrum", _NumberOfCachedUserDataBuffers)
        {
            _rawFullSpectrumDataController = rawFullSpectrumDataController;
            _laserController = laserController;
            _userFullSpectrumDataConverter = userFullSpectrumDataConverter;
            _detectionController = detectionController;
            _laserController.LaserScanSpeedChanging += LaserController_LaserScanSpeedChanging;

            _cachedFullSpectrumPointers = new IntPtr[_NumberOfCachedUserDataBuffers];
            // Each slot is sized at twice the converter's size for the raw channel count.
            int bufferSizeInBytes = 2 * _userFullSpectrumDataConverter.GetUserFullSpectrumDataBufferSizeInBytes(_detectionController.RawDutChannelCount);
            for (int bufferIndex = 0; bufferIndex < _NumberOfCachedUserDataBuffers; bufferIndex++)
            {
                IntPtr memory = Marshal.AllocHGlobal(bufferSizeInBytes + 8);
                // The address is rounded up to a 16-byte boundary; 0x1008 becomes 0x1010 and
                // 0x1010 stays as it is.
                _cachedFullSpectrumPointers[bufferIndex] = new IntPtr(16 * ((memory.ToInt64() + 15L) / 16));

                _userFullSpectrumDataConverter.InitializeUserFullSpectrumDataBuffer(_cachedFullSpectrumPointers[bufferIndex]);
            }

            _userFullSpectrumDataBuffer = new byte[userFullSpectrumDataConverter.MaximumUserFullSpectrumDataBufferSizeInBytes];

            // This only registers with the raw controller; ProcessAveragedFullSpectrum activates
            // and deactivates the receiver around each run.
            _rawFullSpectrumDataController.RegisterDataReceiver(this, _rawFullSpectrumAutoResetEvent, null);

            UpdateNumberOfAverages();

            ActiveFullSpectrumChannelIndexes = ActiveFullSpectrumDutChannelIndexesDefault;
            _redundancy = redundancy;
        }

        private AutoResetEvent _rawFullSpectrumAutoResetEvent = new AutoResetEvent(false);
        private int _rawCacheIndex;
        private int _rawMaxCacheIndex;
        private UInt64 _serialNumber;
        private object _enableLock = new object();
        private IntPtr _rawFullSpectrumDataPointer;
        public int NumberOfAverages
        {
            get
            {
                return _numberOfAverages;
            }
            set
            {
                // At least one average is required; the averaging loop and the checkerboard
                // doubling depend on it.
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("#Averages", value, "Must be greater than 0.");
                }
                _numberOfAverages = value;
            }
        }
        private int _numberOfAverages;

        public int NumberOfSkips
        {
            get
            {
                return _numberOfSkips;
            }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("#Skips", value, "Must be greater than or equal to 0.");
                }
                _numberOfSkips = value;
            }
        }
        private int _numberOfSkips;

        public int[] ActiveFullSpectrumChannelIndexes
        {
            get
            {
                return _activeFullSpectrumDutChannelIndexes;
            }
            set
            {
                lock (_updateActiveFullSpectrumDutChannelIndexesLock)
                {
                    // While processing runs, only the latest requested list is kept and picked up
                    // before the next output slot is built; otherwise it is applied at once.
                    if (Enabled)
                    {
                        _updatedActiveFullSpectrumDutChannelIndexes = value;
                        _isActiveFullSpectrumDutChannelIndexesUpdate = true;
                    }
                    else
                    {
                        UpdateActiveFullSpectrumDutChannelIndexes(value);
                    }
                }
            }
        }

        public int ActiveFullSpectrumDataBufferSizeInBytes
        {
            get { return _activeFullSpectrumDataBufferSizeInBytes; }
        }

        private unsafe void ProcessAveragedFullSpectrum(Func<bool> iterationPredicate)
        {
            // The lock keeps the continuous loop and an on-demand single pass from running
            // together on the shared read index and slots.
            lock (_enableLock)
            {
                UInt64 previousSerialNumber = 0;
                int averagingIteration;
                int localNumAvg = _numberOfAverages;
                bool useMegablockCheckerboard = false;

                // Reading starts at the raw controller's current incoming slot, so only spectra
                // that arrive after this point are used.
                _rawCacheIndex = _rawFullSpectrumDataController.IncomingCacheIndex;
                _rawMaxCacheIndex = _rawFullSpectrumDataController.NumberOfCachedDataBuffers - 1;
                _rawFullSpectrumDataController.ActivateDataReceiver(this);

                while (iterationPredicate())
                {
                    averagingIteration = 0;
                    int skipIteration = 0;
                    useMegablockCheckerboard = _redundancy == RedundancyType.Full && _laserController.IsAcquiringSimultaneousFullSpectra;
                    // In checkerboard mode (full redundancy while acquiring simultaneous spectra)
                    // each output consumes twice as many raw spectra; 10 averages read 20.
                    localNumAvg = useMegablockCheckerboard ? _numberOfAverages * 2 : _numberOfAverages;
                    // Skips are counted in whole averaging rounds: 2 skips with 10 averages
                    // discard 20 raw spectra, or 40 in checkerboard mode.
                    for(; skipIteration < _numberOfSkips*localNumAvg; skipIteration++) //Skipping the first X full spectra
                    {
                        // The loop rechecks the index after every wake-up, because one signal may
                        // stand for several arrivals or for none beyond the current read position.
                        while (_rawCacheIndex == _rawFullSpectrumDataController.IncomingCacheIndex)
                        {
                            _rawFullSpectrumAutoResetEvent.WaitOne();
                        }
                        _rawCacheIndex = (_rawCacheIndex + 1) & _rawMaxCacheIndex;
                    }
                    
                    //Check for/execute any pending DUT updates
                    if (_isActiveFullSpectrumDutChannelIndexesUpdate)
                    {
                        // Applying the update only here, under the setter's lock, keeps the
                        // channel layout fixed for the whole averaging of one slot.
                        lock (_updateActiveFullSpectrumDutChannelIndexesLock)
                        {
                            UpdateActiveFullSpectrumDutChannelIndexes(_updatedActiveFullSpectrumDutChannelIndexes);
                            _isActiveFullSpectrumDutChannelIndexesUpdate = false;
                        }
                    }
                    // The current layout is recorded for this slot before it is filled, for use by
                    // later readers.
                    _cachedActiveFullSpectrumDutChannelIndexes[IncomingCacheIndex] = _activeFullSpectrumDutChannelIndexes;
                    CachedFullSpectrumDataBufferSizesInBytes[IncomingCacheIndex] = _activeFullSpectrumDataBufferSizeInBytes;
                    while (averagingIteration < localNumAvg)
                    {
                        while (_rawCacheIndex == _rawFullSpectrumDataController.IncomingCacheIndex)
                        {
                            _rawFullSpectrumAutoResetEvent.WaitOne();
                        }
                        _rawFullSpectrumDataPointer = _rawFullSpectrumDataController.GetRawDataPointer(_rawCacheIndex);
                        // The serial is read at byte offset 4, the same offset the raw controller
                        // logs.
                        _serialNumber = (UInt64)(*(Int64*)(_rawFullSpectrumDataPointer + 4));
                        // A spectrum is only used when its serial differs from the last one, which
                        // also takes serials that restart lower after a device reset; otherwise the
                        // position does not advance and the same slot is checked again.
                        if (_serialNumber != previousSerialNumber)
                        {
                            if (useMegablockCheckerboard)
                            {
                                var isAcquiringSimultaneousFullSpectra = _laserController.IsAcquiringSimultaneousFullSpectra;
                                int[] mainActiveMegablocks;
                                // Megablocks alternate with serial parity: an even serial selects
                                // the odd megablocks and an odd serial the even ones.
                                if (_serialNumber % 2 == 0)
                                {
                                    mainActiveMegablocks = _oddActiveMegablockIndexes;
                                }
                                else
                                {
                                    mainActiveMegablocks = _evenActiveMegablockIndexes;
                                }

                                // Halving the iteration gives each pair of raw spectra one
                                // averaging step: iterations 0 and 1 pass 0, and 2 and 3 pass 1.
                                _userFullSpectrumDataConverter.UpdateUserFullSpectrumResponse(_rawFullSpectrumDataPointer, _cachedFullSpectrumPointers[IncomingCacheIndex], averagingIteration / 2, _numberOfAverages, !isAcquiringSimultaneousFullSpectra, mainActiveMegablocks, _activeFullSpectrumDataBufferBitField);
                            }
                            else
                            {
                                _userFullSpectrumDataConverter.UpdateUserFullSpectrumResponse(_rawFullSpectrumDataPointer, _cachedFullSpectrumPointers[IncomingCacheIndex], averagingIteration, _numberOfAverages, !_laserController.IsAcquiringSimultaneousFullSpectra, _activeMegablockIndexes, _activeFullSpectrumDataBufferBitField);
                            }
                            // The read index and the iteration count move on only after a new
                            // serial has been used.
                            _rawCacheIndex = (_rawCacheIndex + 1) & _rawMaxCacheIndex;
                            averagingIteration++;
                            previousSerialNumber = _serialNumber;
                        }
                    }
                    // IsReady reads the raw controller's newest spectrum. When it is false,
                    // MostRecentCacheIndex is left as it was and no receiver is signalled.
                    if (_rawFullSpectrumDataController.IsReady)
                    {
                        MostRecentCacheIndex = IncomingCacheIndex;
                        OnDataReceived((IncomingCacheIndex + 1) & _CachedUserDataBufferMaximumIndex);
                    }
                }
                // Deactivated only after the predicate ends the loop.
                _rawFullSpectrumDataController.DeactivateDataReceiver(this);
            }
        }

        private void UpdateActiveFullSpectrumDutChannelIndexes(int[] activeFullSpectrumDutChannelIndexes)
        {
            var activeMegaBlockIndexes = new List<int>();
            var odds = new List<int>();
            var evens = new List<int>();

            // Only indexes within the user channel count are kept, with duplicates removed, in
            // ascending order; with 8 channels, {9, 3, 3, 1} becomes {1, 3}.
            _activeFullSpectrumDutChannelIndexes = Enumerable.Range(0, _detectionController.UserDutChannelCount).Intersect(activeFullSpectrumDutChannelIndexes.Distinct()).ToArray();
            _activeFullSpectrumDataBufferBitField = 0;
            foreach (int activeDutChannelIndex in _activeFullSpectrumDutChannelIndexes)
            {
                _activeFullSpectrumDataBufferBitField |= (ushort)(1 << activeDutChannelIndex);
                // For channels {1, 3, 5, 12} the bit field is 0x102A and the megablocks are 0, 1
                // and 3: evens {0}, odds {1, 3}.
                int megablockIndex = activeDutChannelIndex / 4;
                if (!activeMegaBlockIndexes.Contains(megablockIndex))
                {
                    activeMegaBlockIndexes.Add(megablockIndex);
                    if (megablockIndex % 2 == 0)
                    {
                        evens.Add(megablockIndex);
                    }
                    else
                    {
                        odds.Add(megablockIndex);
                    }
                }
            }

            _activeMegablockIndexes = activeMegaBlockIndexes.ToArray();
            _oddActiveMegablockIndexes = odds.ToArray();
            _evenActiveMegablockIndexes = evens.ToArray();

            // The active size is computed from how many channels survived the filter.
            _activeFullSpectrumDataBufferSizeInBytes = _userFullSpectrumDataConverter.GetUserFullSpectrumDataBufferSizeInBytes(_activeFullSpectrumDutChannelIndexes.Length);
        }

        private void UpdateNumberOfAverages()
        {
            // Speeds not listed fall back to a single average.
            switch (_laserController.LaserScanSpeedInHz)
            {
                case 1:
                case 2:
                case 3:
                case 10:
                case 11:
                    NumberOfAverages = 1;
                    break;
                case 100:
                    NumberOfAverages = 10;
                    break;
                case 101:
                    NumberOfAverages = 1;
                    break;
                case 1000:
                    NumberOfAverages = 25;
                    break;
                case 4000:
                case 5000:
                    NumberOfAverages = 10;
                    break;
                default:
                    NumberOfAverages = 1;
                    break;
            }
        }

        protected override void ReadFromHardware()
        {
            ProcessAveragedFullSpectrum(() => Enabled);
        }
        public void WriteDataBufferToStream(System.IO.Stream stream, int index)
        {
            // The slot is written using the channel list stored for it, not the current one.
            _userFullSpectrumDataConverter.WriteActiveFullSpectrumChannelIndexesToStream(stream, _cachedFullSpectrumPointers[index], _cachedActiveFullSpectrumDutChannelIndexes[index]);
        }
        public int GetNextReceivedDataBuffer(out byte[] buffer, int? channelIndex = null)
        {
            if (!Enabled)
            {
                int count = 0;
                // When processing is not running, this runs exactly one pass: the predicate is
                // true on its first call (count 0) and false after. That pass activates the raw
                // receiver and waits for fresh spectra. When enabled, the newest published slot is
                // returned without waiting.
                ProcessAveragedFullSpectrum(() => count++ == 0);
            }
            if (channelIndex.HasValue)
            {
                buffer = _userFullSpectrumDataBuffer;
                // The single-channel path uses the channel index given, not the slot's stored
                // channel list.
                return _userFullSpectrumDataConverter.ReduceToSingleChannel(_cachedFullSpectrumPointers[MostRecentCacheIndex], _userFullSpectrumDataBuffer, channelIndex.Value);
            }

            // The same managed array is returned on every call and overwritten by the next one.
            buffer = _userFullSpectrumDataBuffer;
            var activeIndex = _cachedActiveFullSpectrumDutChannelIndexes[MostRecentCacheIndex];
            return _userFullSpectrumDataConverter.RemoveInactiveFullSpectrumChannelData(_cachedFullSpectrumPointers[MostRecentCacheIndex], buffer, activeIndex);
        }

        private void LaserController_LaserScanSpeedChanging(object sender, LaserScanSpeedEventArgs e)
        {
            // Runs on the scan-speed-changing event, so averaging follows the new speed from the
            // next round.
            UpdateNumberOfAverages();
        }
    }
}
