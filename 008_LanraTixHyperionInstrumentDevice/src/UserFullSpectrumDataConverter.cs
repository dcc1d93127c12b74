/*
 * Resamples raw full-spectrum frames onto a uniform wavelength grid and packs them, averaged, into
 * a user spectrum buffer made of a 48-byte header followed by one block of 16-bit amplitudes per
 * channel. The constructor builds the grid and allocates unmanaged scratch buffers, and when
 * channel delays are used it keeps per-channel delay counts current through controller events.
 * InitializeUserFullSpectrumDataBuffer writes the header fields that depend only on configuration.
 * UpdateUserFullSpectrumResponse handles one raw frame per call with a running average index: it
 * pairs the frame with a peak frame, passes grid, counts and amplitudes to native routines, and
 * fills serial number, timestamp and channel bitfield. The remaining methods cut a finished buffer
 * down to selected channels, into a managed array or a stream, or draw it as a text chart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace LanraTix.Hyperion.Instrument.Device
{
  public class UserFullSpectrumDataConverter
  {
    /// <summary>
    /// Size of a buffer holding the header and 16 channels, taken as the upper bound: with 200
    /// samples per channel it is 48 + 16 × 400 = 6448 bytes.
    /// </summary>
    internal readonly int MaximumUserFullSpectrumDataBufferSizeInBytes;

    #region Customer Spectrum TLV offsets and lengths

    /// <summary>
    /// Each grid point is stored as one 2-byte amplitude, so a channel block is the sample count
    /// times 2 bytes.
    /// </summary>
    private const int _UserSpectrumResponseAmplitudeSizeInBytes = 2;

    /// <summary>
    /// Header layout: length at 0, reserved at 2 and 4, serial number at 8, timestamp at 16, grid
    /// start at 24, increment at 32, point count at 40, channel count at 44 and active channel
    /// bitfield at 46; amplitude blocks follow from byte 48, channel after channel.
    /// </summary>
    private const UInt16 _UserSpectrumResponseHeaderLengthInBytes = 48;
    private const int _UserSpectrumResponseHeaderLengthOffsetInBytes = 0;
    private const int _UserSpectrumResponseHeaderLengthSizeInBytes = 2;

    private const int _UserSpectrumResponseReserved1OffsetInBytes = 2;
    private const int _UserSpectrumResponseReserved1SizeInBytes = 2;

    private const int _UserSpectrumResponseReserved2OffsetInBytes = 4;
    private const int _UserSpectrumResponseReserved2SizeInBytes = 4;

    private const int _UserSpectrumResponseSerialNumberOffsetInBytes = 8;
    private const int _UserSpectrumResponseSerialNumberSizeInBytes = 8;

    private const int _UserSpectrumResponseTimestampOffsetInBytes = 16;
    private const int _UserSpectrumResponseTimestampSizeInBytes = 8;

    private const int _UserSpectrumResponseWavelengthStartOffsetInBytes = 24;
    private const int _UserSpectrumResponseWavelengthStartSizeInBytes = 8;

    private const int _UserSpectrumResponseWavelengthIncrementOffsetInBytes = 32;
    private const int _UserSpectrumResponseWavelengthIncrementSizeInBytes = 8;

    private const int _UserSpectrumResponseNumberOfPointsOffsetInBytes = 40;
    private const int _UserSpectrumResponseNumberOfPointsSizeInBytes = 4;

    private const int _UserSpectrumResponseChannelCountOffsetInBytes = 44;
    private const int _UserSpectrumResponseChannelCountSizeInBytes = 2;

    private const int _UserSpectrumResponseActiveChannelBitfieldOffsetInBytes = 46;
    private const int _UserSpectrumResponseActiveChannelBitfieldSizeInBytes = 2;
    #endregion

    private RawPeakDataController _rawPeakDataController;
    private DetectionController _detectionController;
    private LaserController _laserController;

    private double _wavelengthStartInNanometers;
    private double _wavelengthStopInNanometers;
    private double _wavelengthDeltaInNanometers;

    private bool _useChannelDelays;

    /// <summary>
    /// Grid wavelengths in nanometers, one double per sample, filled once by the constructor and
    /// passed to the native count mapping on every update.
    /// </summary>
    unsafe private double* _uniformWavelengthsPointer;

    private Int32 _userFullSpectrumNumberOfSamples;
    private Int32 _userFullSpectrumPerChannelSizeInBytes;

    private IntPtr _rawPeakDataPointer;

    unsafe private RawPeakDataHeader* _rawPeakDataHeaderPointer;

    /// <summary>
    /// Without channel delays, each grid point's position in raw scan counts is held split into
    /// these integer and fractional 16-bit parts; with delays, _uniformWavelengthCountsPointer
    /// holds one 32-bit value per point instead.
    /// </summary>
    unsafe private ushort* _uniformWavelengthIntegerCountsPointer;
    unsafe private ushort* _uniformWavelengthFractionalCountsPointer;
    unsafe private UInt32* _uniformWavelengthCountsPointer;
    /// <summary>
    /// Delay correction per DUT channel in 16 slots, written by UpdateChannelDelay; allocated only
    /// when channel delays are used.
    /// </summary>
    unsafe private UInt32* _delayCorrectionCountsPointer;

    /// <summary>
    /// Interpolated amplitudes for all raw channels, laid out megablock after megablock with 4
    /// channel blocks of grid samples each; the accumulator below uses the same layout with 32-bit
    /// sums kept between frames of one averaging run.
    /// </summary>
    unsafe private ushort* _rawInterpolatedAmplitudePointer;
    unsafe private UInt32* _accumulatedInterpolatedAmplitudePointer;

    /// <summary>
    /// Reference channel peak positions in counts and in frequency, set by GetReferenceChannelPeaks
    /// for the paired peak frame.
    /// </summary>
    unsafe private UInt32* _afpiPeakLocationsInCountsPointer;
    unsafe private UInt32* _afpiPeakLocationsInFrequencyPointer;

    unsafe private ushort* _rawDutFullSpectrumPointer;

    /// <summary>
    /// These fields describe the raw frame last passed to UpdateUserFullSpectrumResponse and are
    /// rewritten at the start of each call, so all calls on one instance share them.
    /// </summary>
    private int _rawPeakDataHeaderLength;
    private int _rawFullSpectrumDataHeaderLengthInBytes;
    private int _afpiPeakCount;

    private int _rawFullSpectrumSamplesPerChannel;
    private int _rawFullSpectrumPerChannelSizeInBytes;
    private int _rawFullSpectrumPerMegablockSizeInBytes;

    private UInt32 _rawFullSpectrumSerialNumber;

    /// <summary>
    /// Operation codes passed as an int to the native averaging routine; GetAverageAction picks one
    /// from the frame's position in an averaging run.
    /// </summary>
    private enum AverageAction
    {
      Initialize = 0,
      Accumulate = 1,
      AverageIntoOutput = 2,
      AverageAndDeinterleaveIntoOutput = 3,
      DeinterleaveFromAveraged = 4,
      DeinterleaveFromInput = 5,
      DeinterleaveFromInputNonSSE = 6
    }

    /// <summary>
    /// memcpy from the C library, used to move channel blocks within one unmanaged buffer.
    /// </summary>
    [DllImport("libc", SetLastError = true, EntryPoint = "memcpy")]
    private static extern int UnsafeCopy(IntPtr dest, IntPtr src, int length);

    /// <summary>
    /// Two overloads bind one managed name to separate native entry points: this one is given
    /// integer and fractional 16-bit grid buffers to fill, the next a single 32-bit buffer used
    /// together with the delay corrections.
    /// </summary>
    [DllImport("fs_on_grid.so", EntryPoint = "CreateFullSpectrumInterpolator")]
    unsafe private static extern UInt32 CalculateInterpolatedCounts(UInt32* afpiCounts,
                                                                UInt32* afpiThz,
                                                                int numAfpiPeaks,
                                                                double* outputWavelengthGrid,
                                                                int numberOfCustomerSpectrumPoints,
                                                                ushort* integerCountsOnWavelengthGrid,
                                                                ushort* fractionalCountsOnWavelengthGrid);

    [DllImport("fs_on_grid.so", EntryPoint = "CreateFullSpectrumInterpolatorForDistanceCorrection")]
    unsafe private static extern UInt32 CalculateInterpolatedCounts(UInt32* afpiCounts,
                                                                UInt32* afpiThz,
                                                                int numAfpiPeaks,
                                                                double* outputWavelengthGrid,
                                                                int numberOfCustomerSpectrumPoints,
                                                                UInt32* countsOnWavelengthGrid);

    [DllImport("fs_on_grid.so", EntryPoint = "CreateFullSpectrumOnWavelengthGrid")]
    unsafe private static extern UInt32 CalculateInterpolatedAmplitudes(ushort* rawSpectrum,
                                                                           int numberOfRawSpectrumPoints,
                                                                           int numberOfMegablocks,
                                                                           ushort* countsIntGrid,
                                                                           ushort* countsFracGrid,
                                                                           int numberOfCustomerSpectrumPoints,
                                                                           ushort* spectrumOutNm);

    [DllImport("fs_on_grid.so", EntryPoint = "CreateFullSpectrumOnWavelengthGridForDistanceCorrection")]
    unsafe private static extern UInt32 CalculateInterpolatedAmplitudes(ushort* rawSpectrum,
                                                                           int numberOfRawSpectrumPoints,
                                                                           int numberOfMegablocks,
                                                                           UInt32* correctionCounts,
                                                                           UInt32* countsOnWavelengthGrid,
                                                                           int numberOfCustomerSpectrumPoints,
                                                                           ushort* spectrumOutNm);

    /// <summary>
    /// The operation argument takes an AverageAction value; the accumulator pointer carries running
    /// sums from one call of a run to the next.
    /// </summary>
    [DllImport("fs_on_grid.so", EntryPoint = "CalSpectrumAverage")]
    unsafe private static extern Int32 AverageInterpolatedAmplitudes(ushort* rawInterpolatedAmplitudePointer,
                                                                       Int32 numberOfCustomerSpectrumPoints,
                                                                       Int32 numberOfMegablocks,
                                                                       Int32 numberOfAverages,
                                                                       ushort* averagedInterpolatedAmplitudePointer,
                                                                       UInt32* accumulatedInterpolatedAmplitudePointer,
                                                                       Int32 operation);

    unsafe public UserFullSpectrumDataConverter(RawPeakDataController rawPeakDataController,
                                                DetectionController detectionController,
                                                LaserController laserController,
                                                double wavelengthStart,
                                                double wavelengthStop,
                                                double wavelengthDeltaInNanometers,
                                                bool useChannelDelays)
    {
      _rawPeakDataController = rawPeakDataController;
      _detectionController = detectionController;
      _laserController = laserController;

      _wavelengthStartInNanometers = wavelengthStart;
      _wavelengthStopInNanometers = wavelengthStop;
      _wavelengthDeltaInNanometers = wavelengthDeltaInNanometers;

      // The sample count truncates toward zero, so the stop wavelength itself is left off: start
      // 1500, stop 1600 and delta 0.5 give 200 samples, the last at 1599.5.
      _userFullSpectrumNumberOfSamples = (int)((_wavelengthStopInNanometers - _wavelengthStartInNanometers) / wavelengthDeltaInNanometers);

      _userFullSpectrumPerChannelSizeInBytes = _userFullSpectrumNumberOfSamples * _UserSpectrumResponseAmplitudeSizeInBytes;

      // Sized for 16 channels, the most the buffers and bitfield are laid out for.
      MaximumUserFullSpectrumDataBufferSizeInBytes = GetUserFullSpectrumDataBufferSizeInBytes(16);

      _uniformWavelengthsPointer = (double*)(IntPtr)Marshal.AllocHGlobal(_userFullSpectrumNumberOfSamples * sizeof(double));

      for (var i = 0; i < _userFullSpectrumNumberOfSamples; i++)
      {
        _uniformWavelengthsPointer[i] = _wavelengthStartInNanometers + i * wavelengthDeltaInNanometers;
      }

      _uniformWavelengthIntegerCountsPointer = (ushort*)(IntPtr)Marshal.AllocHGlobal(_userFullSpectrumNumberOfSamples * sizeof(ushort));
      _uniformWavelengthFractionalCountsPointer = (ushort*)(IntPtr)Marshal.AllocHGlobal(_userFullSpectrumNumberOfSamples * sizeof(ushort));

      IntPtr allocatedMemoryAddress;
      var  pointerAlignment = 16;

      // Each of these buffers gets 8 spare bytes and its pointer is rounded up to the next
      // multiple of 16: an address of 4099 becomes (4099 + 15) / 16 × 16 = 4112. This one holds
      // every raw DUT channel at grid resolution.
      allocatedMemoryAddress = Marshal.AllocHGlobal((_userFullSpectrumNumberOfSamples * _detectionController.RawDutChannelCount * sizeof(ushort)) + 8);

      _rawInterpolatedAmplitudePointer = (ushort*)new IntPtr(pointerAlignment * (((long)allocatedMemoryAddress + (pointerAlignment - 1)) / pointerAlignment));

      allocatedMemoryAddress = Marshal.AllocHGlobal((_userFullSpectrumNumberOfSamples * sizeof(uint)) + 8);

      _uniformWavelengthCountsPointer = (UInt32*)new IntPtr(pointerAlignment * (((long)allocatedMemoryAddress + (pointerAlignment - 1)) / pointerAlignment));

      allocatedMemoryAddress = Marshal.AllocHGlobal((_userFullSpectrumNumberOfSamples * _detectionController.RawDutChannelCount * sizeof(uint)) + 8);

      _accumulatedInterpolatedAmplitudePointer = (UInt32*)new IntPtr(pointerAlignment * (((long)allocatedMemoryAddress + (pointerAlignment - 1)) / pointerAlignment));

      _useChannelDelays = useChannelDelays;

      // With delays, the per-channel corrections are computed now and recomputed whenever the
      // laser scan speed changes or one channel's delay changes; without delays the correction
      // buffer stays unallocated and no handlers are attached.
      if (_useChannelDelays)
      {
        allocatedMemoryAddress = Marshal.AllocHGlobal(16 * sizeof(UInt32) + 8);
        _delayCorrectionCountsPointer = (UInt32*)new IntPtr(pointerAlignment * (((long)allocatedMemoryAddress + (pointerAlignment - 1)) / pointerAlignment));

        UpdateChannelDelays();

        laserController.LaserScanSpeedChanging += (sender, e) => UpdateChannelDelays();
        detectionController.DutChannelDelayChanged += (sender, dutChannelIndex) => UpdateChannelDelay(dutChannelIndex);
      }
    }

    /// <summary>
    /// Writes header length, grid start, increment, point count and user channel count; serial
    /// number, timestamp and active bitfield are filled by UpdateUserFullSpectrumResponse, and the
    /// reserved bytes are not written here. BitConverter gives the bytes in the machine's byte
    /// order.
    /// </summary>
    internal void InitializeUserFullSpectrumDataBuffer(IntPtr userFullSpectrumPointer)
    {
      Marshal.Copy(BitConverter.GetBytes(_UserSpectrumResponseHeaderLengthInBytes), 0, userFullSpectrumPointer + _UserSpectrumResponseHeaderLengthOffsetInBytes, 2);

      Marshal.Copy(BitConverter.GetBytes(_wavelengthStartInNanometers), 0, userFullSpectrumPointer + _UserSpectrumResponseWavelengthStartOffsetInBytes, 8);
      Marshal.Copy(BitConverter.GetBytes(_wavelengthDeltaInNanometers), 0, userFullSpectrumPointer + _UserSpectrumResponseWavelengthIncrementOffsetInBytes, 8);
      Marshal.Copy(BitConverter.GetBytes(_userFullSpectrumNumberOfSamples), 0, userFullSpectrumPointer + _UserSpectrumResponseNumberOfPointsOffsetInBytes, 4);
      Marshal.Copy(BitConverter.GetBytes((ushort)_detectionController.UserDutChannelCount), 0, userFullSpectrumPointer + _UserSpectrumResponseChannelCountOffsetInBytes, 2);
    }

    /// <summary>
    /// Header plus one amplitude block per channel, for example 48 + 3 × 400 = 1248 bytes for 3
    /// channels of 200 samples.
    /// </summary>
    unsafe internal int GetUserFullSpectrumDataBufferSizeInBytes(int numberOfChannels)
    {
      return _UserSpectrumResponseHeaderLengthInBytes + (numberOfChannels * _userFullSpectrumPerChannelSizeInBytes);
    }

    /// <summary>
    /// Copies the header and one channel's amplitudes into a managed array, then sets the channel
    /// count to 1 and the bitfield to that channel's bit, so channel 3 gives 2^3 = 8. The array
    /// must hold the header plus one channel block, which is also the length returned.
    /// </summary>
    internal int ReduceToSingleChannel(IntPtr userFullSpectrumDataPointer, byte[] singleChannelUserFullSpectrumDataBuffer, int channelIndex)
    {
      int fullSpectrumDutChannelDataOffset;

      // The source block starts after the header, channelIndex whole blocks in: channel 2 with
      // 400-byte blocks starts at 48 + 800 = 848.
      fullSpectrumDutChannelDataOffset = _UserSpectrumResponseHeaderLengthInBytes + (channelIndex * _userFullSpectrumPerChannelSizeInBytes);

      //Header bytes:
      Marshal.Copy(userFullSpectrumDataPointer, singleChannelUserFullSpectrumDataBuffer, 0, _UserSpectrumResponseHeaderLengthInBytes);

      //Number of channels (1):
      singleChannelUserFullSpectrumDataBuffer[_UserSpectrumResponseChannelCountOffsetInBytes] = 1;
      Array.Copy(BitConverter.GetBytes((UInt16)1), 0, singleChannelUserFullSpectrumDataBuffer, _UserSpectrumResponseChannelCountOffsetInBytes, 2);

      //Active channel indexes as bitfield (channels that don't being transmitted are zeroed):
      Array.Copy(BitConverter.GetBytes((UInt16)Math.Pow(2, channelIndex)), 0, singleChannelUserFullSpectrumDataBuffer, _UserSpectrumResponseActiveChannelBitfieldOffsetInBytes, 2);

      //Amplitude data.
      Marshal.Copy(userFullSpectrumDataPointer + fullSpectrumDutChannelDataOffset, singleChannelUserFullSpectrumDataBuffer, _UserSpectrumResponseHeaderLengthInBytes, _userFullSpectrumPerChannelSizeInBytes);

      return GetUserFullSpectrumDataBufferSizeInBytes(1);
    }

    /// <summary>
    /// Copies the header, writes the number of listed channels, and appends their blocks back to
    /// back in the order given. Returns the bytes written, for example 48 + 2 × 400 = 848 for
    /// indexes {0, 2} with 400-byte blocks; with no indexes only the header is copied. The bitfield
    /// is carried over from the source header as it is.
    /// </summary>
    internal int RemoveInactiveFullSpectrumChannelData(IntPtr userFullSpectrumDataPointer, byte[] userFullSpectrumDataBuffer, params int[] activeFullSpectrumDutChannelIndexes)
    {
      int fullSpectrumDutChannelDataOffset;
      int bufferOffset = _UserSpectrumResponseHeaderLengthInBytes;

      //Header bytes:
      Marshal.Copy(userFullSpectrumDataPointer, userFullSpectrumDataBuffer, 0, _UserSpectrumResponseHeaderLengthInBytes);

      Array.Copy(BitConverter.GetBytes((UInt16)activeFullSpectrumDutChannelIndexes.Length), 0, userFullSpectrumDataBuffer, _UserSpectrumResponseChannelCountOffsetInBytes, 2);

      //Amplitude data of active channels.
      foreach (var dutChannelIndex in activeFullSpectrumDutChannelIndexes)
      {
        fullSpectrumDutChannelDataOffset = _UserSpectrumResponseHeaderLengthInBytes + (dutChannelIndex * _userFullSpectrumPerChannelSizeInBytes);

        Marshal.Copy(userFullSpectrumDataPointer + fullSpectrumDutChannelDataOffset, userFullSpectrumDataBuffer, bufferOffset, _userFullSpectrumPerChannelSizeInBytes);
        bufferOffset += _userFullSpectrumPerChannelSizeInBytes;
      }

      return bufferOffset;
    }

    /// <summary>
    /// Compacts the chosen channels in place inside the unmanaged buffer and then streams the
    /// header plus that many channel blocks. The caller's buffer is overwritten: its channel count
    /// becomes the number of indexes and later blocks move down over those left out. A block
    /// already at its destination offset is not copied, so for indexes {0, 1, 3} only channel 3
    /// moves, from 48 + 3 × size to 48 + 2 × size.
    /// </summary>
    unsafe internal void WriteActiveFullSpectrumChannelIndexesToStream(Stream stream, IntPtr userFullSpectrumDataPointer, params int[] activeFullSpectrumDutChannelIndexes)
    {
      IntPtr dest;
      int sourceChannelDataOffset;
      int destChannelDataOffset;

      *(UInt16*)(userFullSpectrumDataPointer + _UserSpectrumResponseChannelCountOffsetInBytes) = (UInt16)activeFullSpectrumDutChannelIndexes.Length;

      destChannelDataOffset = _UserSpectrumResponseHeaderLengthInBytes;

      foreach (var dutChannelIndex in activeFullSpectrumDutChannelIndexes)
      {
        sourceChannelDataOffset = _UserSpectrumResponseHeaderLengthInBytes + dutChannelIndex * _userFullSpectrumPerChannelSizeInBytes;

        if (sourceChannelDataOffset != destChannelDataOffset)
        {
          // Copy over top of inactive channels
          dest = userFullSpectrumDataPointer + destChannelDataOffset;

          UnsafeCopy(dest, userFullSpectrumDataPointer + sourceChannelDataOffset, _userFullSpectrumPerChannelSizeInBytes);
        }

        destChannelDataOffset += _userFullSpectrumPerChannelSizeInBytes;
      }

      var userFullSpectrumDataSize = GetUserFullSpectrumDataBufferSizeInBytes(activeFullSpectrumDutChannelIndexes.Length);

      // Wraps the compacted bytes in place rather than copying them out first; only the wrapper is
      // disposed here, the target stream stays open.
      var customerSpectrumStream = new UnmanagedMemoryStream((byte*)userFullSpectrumDataPointer, (long)userFullSpectrumDataSize);

      customerSpectrumStream.CopyTo(stream);

      customerSpectrumStream.Dispose();
    }

    /// <summary>
    /// Draws the amplitudes after the 48-byte header as a text chart 120 columns wide, with rows
    /// for amplitude levels, each row ending in a CR LF.
    /// </summary>
    unsafe internal string CreateUserFullSpectrumDataMessage(byte[] customerSpectrumDataResponse, int numberOfPoints)
    {
      var startIndex = 0;

      int stopIndex = numberOfPoints;

      int xAxesChars = 120;
      int yAxesChars = 15;

      // Each column covers region consecutive samples: 2400 points give 20 per column. Samples
      // past 120 × region are not drawn, and fewer than 120 points give 0, leaving every column
      // blank.
      int region = (stopIndex - startIndex) / xAxesChars ;

      // Reads the payload as 16-bit amplitudes starting right after the 48-byte header, so the array
      // must hold at least 48 + 2 * numberOfPoints bytes.
      double[] amplitudeData = Enumerable.Range(0, numberOfPoints).Select(i => (double)BitConverter.ToUInt16(customerSpectrumDataResponse, 48 + i * _UserSpectrumResponseAmplitudeSizeInBytes)).ToArray();

      // Max and Min throw InvalidOperationException when numberOfPoints is 0.
      var maxAmplitude = amplitudeData.Max();
      var minAmplitude = amplitudeData.Min();

      // The row step is the amplitude span divided by 15 and truncated, so a span of 1000 gives
      // 66; a span under 15 gives 0 and every row then uses the same threshold.
      var increment = (int)((maxAmplitude - minAmplitude) / yAxesChars);

      var sb = new StringBuilder(xAxesChars * (yAxesChars + 5));

      // Rows run from yIndex 16 down to -1, 18 in all; a column prints '*' when any of its samples
      // exceeds min + yIndex × increment, so higher rows mark only the tallest parts of the
      // spectrum.
      sb.Append("\r\n");

      //Print the Y lines
      for (int yIndex = yAxesChars + 1; yIndex >= -1; yIndex--)
      {
        for (int xIndex = 0; xIndex < xAxesChars; xIndex++)
        {
          var hasValue = false;
          for (int i = 0; i < region; i++)
          {
            if (amplitudeData[xIndex * region + i] > minAmplitude + yIndex * increment)
            {
              hasValue = true;
              break;
            }
          }
          if (hasValue)
          {
            sb.Append("*");
          }
          else
          {
            sb.Append(" ");
          }
        }
        sb.Append("\r\n");
      }

      return sb.ToString();
    }

    /// <summary>
    /// Puts one raw spectrum on the wavelength grid and takes it into the average in the user
    /// spectrum: the AFPI reference peaks of the peak frame with the same serial number map the
    /// grid to scan positions, each active megablock that the frame carries (its channel count and
    /// first megablock say which) is interpolated there, moved by the channel delays when they are
    /// used, and averaged as the average index says. The user header gets the serial number,
    /// timestamp and active channels.
    /// </summary>
    internal unsafe void UpdateUserFullSpectrumResponse(IntPtr rawFullSpectrumDataPointer, IntPtr userFullSpectrumDataPointer, int averageIndex, int numberOfAverages, bool isSequentialMegablocks, int[] activeMegablockIndexes, ushort activeChannelBitField)
    {
      // The raw frame begins with its own 16-bit header length, and its sample data starts right
      // after that many bytes.
      _rawFullSpectrumDataHeaderLengthInBytes = *(UInt16*)rawFullSpectrumDataPointer;
      _rawFullSpectrumSamplesPerChannel = *(Int32*)(rawFullSpectrumDataPointer + RawFullSpectrumDataController.FullSpectrumSamplesPerChannelOffsetInBytes);
      _rawFullSpectrumPerChannelSizeInBytes = _rawFullSpectrumSamplesPerChannel * RawFullSpectrumDataController.FullSpectrumAmplitudeSizeInBytes;
      // A megablock holds 4 channels of raw samples, so its size is 4 times the per-channel bytes.
      _rawFullSpectrumPerMegablockSizeInBytes = 4 * _rawFullSpectrumPerChannelSizeInBytes;
      _rawFullSpectrumSerialNumber = *(UInt32*)(rawFullSpectrumDataPointer + DataControllerBase.SerialNumberOffsetInBytes);
      // The frame carries megablockCount consecutive megablocks starting at firstMegablockIndex;
      // the channel count byte divided by 4 gives the count, so 8 channels mean 2 megablocks.
      int firstMegablockIndex = *(Int32*)(rawFullSpectrumDataPointer + RawFullSpectrumDataController.FullSpectrumSelectedDutOffsetInBytes);
      int megablockCount = *(byte*)(rawFullSpectrumDataPointer + DataControllerBase.ChannelCountOffsetInBytes) / 4;

      // Pairs the spectrum with the peak frame of the same serial number; if that lookup gives
      // nothing or a frame with another serial, the last received peak frame is used. With no peak
      // frame at all the call returns and the user buffer, header included, is left as it was.
      _rawPeakDataPointer = _rawPeakDataController.GetDataPointer(_rawFullSpectrumSerialNumber);
      if (_rawPeakDataPointer == IntPtr.Zero || *(UInt32*)(_rawPeakDataPointer + DataControllerBase.SerialNumberOffsetInBytes) != _rawFullSpectrumSerialNumber)
      {
        _rawPeakDataPointer = _rawPeakDataController.GetLastReceivedRawPeakDataPointer();
      }
      if (_rawPeakDataPointer == IntPtr.Zero)
      {
        return;
      }
      // The reference channel's peaks, in counts and in frequency, anchor the mapping from grid
      // wavelengths to scan counts for this frame.
      _afpiPeakCount = _rawPeakDataController.GetReferenceChannelPeaks(_rawPeakDataPointer, _laserController.AfpiReferenceChannelIndex, out _afpiPeakLocationsInCountsPointer, out _afpiPeakLocationsInFrequencyPointer);

      // Delay mode keeps one 32-bit count per grid point, which the amplitude step combines with
      // the per-channel corrections; otherwise the counts are split into integer and fractional
      // 16-bit buffers.
      if (_useChannelDelays)
      {
        CalculateInterpolatedCounts(_afpiPeakLocationsInCountsPointer, _afpiPeakLocationsInFrequencyPointer, _afpiPeakCount, _uniformWavelengthsPointer, _userFullSpectrumNumberOfSamples, _uniformWavelengthCountsPointer);
      }
      else
      {
        CalculateInterpolatedCounts(_afpiPeakLocationsInCountsPointer, _afpiPeakLocationsInFrequencyPointer, _afpiPeakCount, _uniformWavelengthsPointer, _userFullSpectrumNumberOfSamples, _uniformWavelengthIntegerCountsPointer, _uniformWavelengthFractionalCountsPointer);
      }

      // Active megablocks outside this frame are skipped: a frame with first index 2 and count 2
      // handles only indexes 2 and 3. After the loop the header's serial number, timestamp and
      // bitfield are written even if no megablock was in range.
      foreach (var megablockIndex in activeMegablockIndexes)
      {
        if (megablockIndex < firstMegablockIndex || megablockIndex >= firstMegablockIndex + megablockCount)
        {
          continue;
        }
        // Raw data is addressed relative to the frame's first megablock, while the interpolation,
        // output and accumulator slots use the absolute index, so a megablock always lands in the
        // same place: megablock 3 writes 3 × 4 channel blocks after the header.
        _rawDutFullSpectrumPointer = (ushort*)(rawFullSpectrumDataPointer + _rawFullSpectrumDataHeaderLengthInBytes + (megablockIndex - firstMegablockIndex) * _rawFullSpectrumPerMegablockSizeInBytes);
        var interpolated = _rawInterpolatedAmplitudePointer + megablockIndex * 4 * _userFullSpectrumNumberOfSamples;
        if (_useChannelDelays)
        {
          // Passes the delay slots of this megablock's 4 channels, starting at slot megablockIndex
          // × 4.
          CalculateInterpolatedAmplitudes(_rawDutFullSpectrumPointer, _rawFullSpectrumSamplesPerChannel, 1, _delayCorrectionCountsPointer + megablockIndex * 4, _uniformWavelengthCountsPointer, _userFullSpectrumNumberOfSamples, interpolated);
        }
        else
        {
          CalculateInterpolatedAmplitudes(_rawDutFullSpectrumPointer, _rawFullSpectrumSamplesPerChannel, 1, _uniformWavelengthIntegerCountsPointer, _uniformWavelengthFractionalCountsPointer, _userFullSpectrumNumberOfSamples, interpolated);
        }
        // The averaging step writes the result for this megablock's 4 channels straight into the
        // user buffer after the header, and the average index decides whether this frame starts,
        // continues or ends a run.
        AverageInterpolatedAmplitudes(interpolated, _userFullSpectrumNumberOfSamples, 1, numberOfAverages,
                                      (ushort*)(userFullSpectrumDataPointer + _UserSpectrumResponseHeaderLengthInBytes + megablockIndex * 4 * _userFullSpectrumPerChannelSizeInBytes),
                                      _accumulatedInterpolatedAmplitudePointer + megablockIndex * 4 * _userFullSpectrumNumberOfSamples,
                                      GetAverageAction(averageIndex, numberOfAverages));
      }

      *(UInt64*)(userFullSpectrumDataPointer + _UserSpectrumResponseSerialNumberOffsetInBytes) = *(UInt64*)(rawFullSpectrumDataPointer + DataControllerBase.SerialNumberOffsetInBytes);
      *(UInt64*)(userFullSpectrumDataPointer + _UserSpectrumResponseTimestampOffsetInBytes) = *(UInt64*)(rawFullSpectrumDataPointer + DataControllerBase.TimestampOffsetInBytes);
      *(UInt16*)(userFullSpectrumDataPointer + _UserSpectrumResponseActiveChannelBitfieldOffsetInBytes) = activeChannelBitField;
    }

    /// <summary>
    /// Recomputes the delay of every user channel; it runs at construction and on each laser scan
    /// speed change, since the conversion to counts goes through the laser controller.
    /// </summary>
    private void UpdateChannelDelays()
    {
      for (var dutChannelIndex = 0; dutChannelIndex < _detectionController.UserDutChannelCount; dutChannelIndex++)
      {
        UpdateChannelDelay(dutChannelIndex);
      }
    }

    /// <summary>
    /// Converts one channel's delay in nanoseconds to fixed-point counts via the laser controller
    /// and stores it in that channel's slot; also called on its own when one channel's delay
    /// changes.
    /// </summary>
    unsafe private void UpdateChannelDelay(int dutChannelIndex)
    {
      _delayCorrectionCountsPointer[dutChannelIndex] =
          (UInt32)_laserController.NanosecondsToFixedPointCounts(_detectionController.GetDutChannelDelayInNanoseconds(dutChannelIndex),
                                                                  _UserSpectrumResponseTimestampOffsetInBytes);
    }

    /// <summary>
    /// With 1 average each frame goes straight out. With 4 averages, index 0 initializes, 1 and 2
    /// accumulate, and 3 averages and writes the output.
    /// </summary>
    private int GetAverageAction(int index, int numberOfAverages)
    {
      if (numberOfAverages == 1)
      {
        return (int)AverageAction.DeinterleaveFromInput;
      }
      else if (index == 0)
      {
        return (int)AverageAction.Initialize;
      }
      else if (index == numberOfAverages - 1)
      {
        return (int)AverageAction.AverageAndDeinterleaveIntoOutput;
      }

      return (int)AverageAction.Accumulate;
    }
  }
}
