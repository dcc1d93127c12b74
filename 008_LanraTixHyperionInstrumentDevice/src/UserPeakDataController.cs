using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace LanraTix.Hyperion.Instrument.Device
{
    /// <summary>
    /// This class inherits from PeakDataControllerBase. 
    /// This version of peak data controller takes the raw peak data from the RawPeakDataController and converts each new frame into cached user peak data buffers. 
    /// Each cached buffer holds one peak frame; frames are only accepted with increasing serial numbers.
    /// </summary>
    public class UserPeakDataController : PeakDataControllerBase
    {
        /// <summary>
        /// The slot count must stay a power of two, with _CachedDataBufferMaximumIndex equal to
        /// count - 1, because indices wrap by masking. For example, (4095 + 1) &amp; 4095 = 0.
        /// </summary>
        private const int _NumberOfCachedUserDataBuffers = 4096;
        private const int _CachedDataBufferMaximumIndex = 4095;
        #region Data Members
        private LaserController _laserController;
        private RawPeakDataController _rawPeakDataController;
        private byte[][] _cachedPeakDataBuffers;
        private int[] _cachedPeakDataBufferLengths;
        UserPeakDataConverter _userPeakDataConverter;
        int _rawCacheIndex;
        int _rawMaxCacheIndex;
        IntPtr _rawPeakDataPointer;
        AutoResetEvent _rawPeakAutoResetEvent = new AutoResetEvent(false);
        object _enableLock = new object();
        #endregion Data Members
        public UserPeakDataController(RawPeakDataController rawPeakDataController, UserPeakDataConverter userPeakDataConverter, LaserController laserController, int dutChannelCount)
            : base("User Peak", _NumberOfCachedUserDataBuffers, userPeakDataConverter.UserPeakResponseMaximumSizeInBytes)
        {
            _rawPeakDataController = rawPeakDataController;
            _userPeakDataConverter = userPeakDataConverter;
            _laserController = laserController;

            _cachedPeakDataBuffers = new byte[_NumberOfCachedUserDataBuffers][];
            _cachedPeakDataBufferLengths = new int[_NumberOfCachedUserDataBuffers];
            for (int cachedUserDataBufferIndex = 0; cachedUserDataBufferIndex < _NumberOfCachedUserDataBuffers; cachedUserDataBufferIndex++)
            {
                // The first two bytes of every slot are written once here, before any frame is
                // converted into it.
                _cachedPeakDataBuffers[cachedUserDataBufferIndex] = new byte[_userPeakDataConverter.GetUserPeakDataBufferMaximumSizeInBytes(dutChannelCount)];
                //Every buffer knows its type in the first uint16 payload entry
                Array.Copy(
                    System.BitConverter.GetBytes((ushort)56), 0, _cachedPeakDataBuffers[cachedUserDataBufferIndex], 0, 2);
            }

            _rawPeakDataController.RegisterDataReceiver(this, _rawPeakAutoResetEvent, OnReceivedDataError);
            // Above 100 Hz, notifications use a divider of 8. The handler below recomputes it with
            // the same rule whenever the scan speed changes.
            NotificationDivider = laserController.LaserScanSpeedInHz > 100 ? 8 : 1;
            _laserController.LaserScanSpeedChanging += (object sender, LaserScanSpeedEventArgs e) =>
            {
                NotificationDivider = laserController.LaserScanSpeedInHz > 100 ? 8 : 1;
            };
        }

        /// <summary>
        /// Holds _enableLock, so the continuous loop and single-frame reads never convert at the
        /// same time. Reading starts at the raw controller's incoming index at call time, so only
        /// frames that arrive after the call are converted.
        /// </summary>
        unsafe private void ConvertToUserPeakData(Func<bool> iterationPredicate)
        {
            lock (_enableLock)
            {
                ulong currentSerialNumber;
                // Starts at 0 on every call. A frame with serial 0 is never accepted, and serials
                // are compared only within one call.
                ulong minimumSerialNumber = 0;
                _rawCacheIndex = _rawPeakDataController.IncomingCacheIndex;
                _rawMaxCacheIndex = _rawPeakDataController.NumberOfCachedDataBuffers - 1;
                _rawPeakDataController.ActivateDataReceiver(this);
                while (iterationPredicate())
                {
                    byte[] usrPeakDataBuffer = _cachedPeakDataBuffers[IncomingCacheIndex];
                    // Blocks until the raw incoming index has moved away from _rawCacheIndex.
                    // After each signal the index is checked again.
                    while (_rawCacheIndex == _rawPeakDataController.IncomingCacheIndex) //wait while still the same..
                    {
                        _rawPeakAutoResetEvent.WaitOne();
                    }
                    _rawPeakDataPointer = _rawPeakDataController.GetDataPointer((UInt16)_rawCacheIndex);
                    // Wraps by masking, which assumes the raw buffer count is a power of two. With
                    // 512 buffers, (511 + 1) & 511 = 0.
                    _rawCacheIndex = (_rawCacheIndex + 1) & _rawMaxCacheIndex;
                    currentSerialNumber = *(UInt64*)(_rawPeakDataPointer + 4);

					// A frame is skipped if its serial is not higher than the last accepted one or
					// the raw controller is not ready. The same user slot is then reused for the
					// next frame.
					if (currentSerialNumber > minimumSerialNumber && _rawPeakDataController.IsReady)
					{ 
						_cachedPeakDataBufferLengths[IncomingCacheIndex] = _userPeakDataConverter.CreateUserPeakDataResponse(_rawPeakDataPointer, usrPeakDataBuffer); // conversion

						minimumSerialNumber = currentSerialNumber;
						 
						// Set before OnDataReceived advances the incoming index, so readers see
						// the finished slot as the most recent one.
						MostRecentCacheIndex = IncomingCacheIndex;
						
						OnDataReceived((IncomingCacheIndex + 1) & _CachedDataBufferMaximumIndex) ;
                    }
                }
                _rawPeakDataController.DeactivateDataReceiver(this);
            }
        }

        /// <summary>
        /// Called with a new raw index after a receive error; reading resumes from that index.
        /// </summary>
        private void OnReceivedDataError(int newIndex)
        {
            _rawCacheIndex = newIndex;
        }

        protected override void ReadFromHardware()
        {
            ConvertToUserPeakData(() => Enabled);
        }

        public int GetDataBufferMaximumSizeInBytes(int numberOfChannels)
        {
            return _userPeakDataConverter.GetUserPeakDataBufferMaximumSizeInBytes(numberOfChannels);
        }

        /// <summary>
        /// The returned length belongs to the last conversion into that slot.
        /// </summary>
        public override int GetDataBuffer(int index, out byte[] buffer)
        {
            buffer = _cachedPeakDataBuffers[index];
            return _cachedPeakDataBufferLengths[index];
        }

        /// <summary>
        /// Read the Peak data from the hardware (if the controller is not currently enabled).
        /// Return the current buffer of (possibly new) data and its size.
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public int GetNextReceivedDataBuffer(out byte[] buffer)
        {
            if (!Enabled)
            { 
				//The internal peak loop is not active, so convert a single frame here.
                int iterationCountDown = 0;
                // The counter makes the predicate true exactly once, so one loop iteration runs.
                // If that frame is skipped, the previous most recent slot is returned.
                ConvertToUserPeakData(() => iterationCountDown++ == 0); // true for the first iteration only
            }

            // The index is read once, so the buffer and its length come from the same slot.
            int currentCacheIndex = MostRecentCacheIndex;
            buffer = _cachedPeakDataBuffers[currentCacheIndex];
            return _cachedPeakDataBufferLengths[currentCacheIndex];
        }

    }
}
