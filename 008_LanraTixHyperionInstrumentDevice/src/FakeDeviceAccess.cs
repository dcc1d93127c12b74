/*
 * Implements IDeviceDriver without any hardware. Register reads echo the requested address,
 * register writes are discarded, and every data pointer request returns one of two unmanaged
 * blocks allocated by Create. Create is the only way to build an instance, since the constructor
 * is private. Close releases both blocks, so pointers handed out earlier must not be used after
 * Close.
 */
using System;
using System.Runtime.InteropServices;


namespace LanraTix.Hyperion.Instrument.Device
{
    public class FakeDeviceAccess : IDeviceDriver
    {
        private IntPtr _rawPeaksBuffer;
        /// <summary>
        /// The peak block is 16384 bytes and the spectrum block below is 163840 bytes; the size
        /// properties report these same values.
        /// </summary>
        private const int _peakDmaBufferSizeInBytes = 0x4000;
        private IntPtr _rawSpectraBuffer;
        private const int _spectrumDmaBufferSizeInBytes = 0x28000;
        FakeDeviceAccess(IntPtr rawPeaksBuffer, IntPtr rawSpectraBuffer)
		{
			_rawPeaksBuffer = rawPeaksBuffer;
			_rawSpectraBuffer = rawSpectraBuffer;
		}
        #region IDeviceDriver Members

        public static FakeDeviceAccess Create()
        {
            // The contents of the memory from AllocHGlobal are not set here, so readers see
            // whatever bytes the blocks already held.
            IntPtr rawPeaksBuffer = Marshal.AllocHGlobal(_peakDmaBufferSizeInBytes);
            IntPtr rawSpectraBuffer = Marshal.AllocHGlobal(_spectrumDmaBufferSizeInBytes);
            return new FakeDeviceAccess(rawPeaksBuffer, rawSpectraBuffer);
        }
        public unsafe uint ReadRegister(uint address, bool readFromHardware = false)
        {
            return address;
        }

        public void WriteRegister(uint address, uint value)
        {
        }

        /// <summary>
        /// Every call returns the same address; there is no rotation through PeakDmaBufferCount
        /// buffers.
        /// </summary>
        public IntPtr GetNextPeakDataPointer()
        {
            return _rawPeaksBuffer;
        }

        public IntPtr GetNextFullSpectrumDataPointer()
        {
            return _rawSpectraBuffer;
        }
        public int PeakDmaBufferSizeInBytes
        {
            get
            {
                return _peakDmaBufferSizeInBytes;
            }
        }

        public int PeakDmaBufferCount
        {
            get
            {
                return 512;
            }
        }

        public int SpectrumDmaBufferSizeInBytes
        {
            get
            {
                return _spectrumDmaBufferSizeInBytes;
            }
        }

        public int SpectrumDmaBufferCount
        {
            get
            {
                return 512;
            }
        }

        public Version GetDeviceDriverVersion()
        {
            return Version.Parse("0.0.0.0");
        }

        public int GetNextButtonRelease()
        {
            return 10;
        }
        public void CancelPendingReads()
        {}
        public void Close()
        {
			Marshal.FreeHGlobal(_rawPeaksBuffer);
			Marshal.FreeHGlobal(_rawSpectraBuffer);
        }
        #endregion IDeviceDriver Members
    }
}
