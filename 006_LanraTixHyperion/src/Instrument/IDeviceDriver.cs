using System;

namespace LanraTix.Hyperion.Instrument
{
    // This interface allows multiple instruments of DORTEVIK to be integrated 
    // into one host platform
    public interface IDeviceDriver 
    {
        /// <summary>
        /// When readFromHardware is false an implementation may answer from a cached value instead
        /// of reading the device.
        /// </summary>
        uint ReadRegister(uint address, bool readFromHardware=false);
        void WriteRegister(uint address, uint value);
        System.Version GetDeviceDriverVersion();

        // Returns the client session Id number that caused a button release
        int GetNextButtonRelease();
        /// <summary>
        /// Cancels pending reads such as those waiting for a button release or for the next data
        /// buffer, so a blocked caller can return during shutdown.
        /// </summary>
        void CancelPendingReads();

        // Data buffer operations
        IntPtr GetNextPeakDataPointer();
        IntPtr GetNextFullSpectrumDataPointer();
      
        int PeakDmaBufferSizeInBytes { get; }
        int PeakDmaBufferCount { get; }
        int SpectrumDmaBufferSizeInBytes { get; }
        int SpectrumDmaBufferCount { get; }

        void Close();
    }
}
