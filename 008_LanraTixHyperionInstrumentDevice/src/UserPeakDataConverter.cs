/*
 * Turns a raw peak frame into the user peak response: a 56-byte header with status, available
 * buffer percentage, serial number, timestamp and one 16-bit peak count per DUT channel, followed
 * by the wavelengths, as doubles, of the peaks inside the configured range.
 * CreateUserPeakDataResponse converts each DUT channel's frequencies to wavelengths and filters
 * them into two scratch arrays sized by the constructor, then copies those into the caller's
 * buffer. Since the arrays and the running total are fields, all calls on one instance share them.
 * CreateUserPeakDataMessage reads such a response back into text.
 */
using System;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace LanraTix.Hyperion.Instrument.Device
{
  public class UserPeakDataConverter
  {
    internal readonly int UserPeakResponseMaximumSizeInBytes;

    /// <summary>
    /// Peak counts start at offset 24, so the 32 bytes up to 56 hold 16 two-byte counts;
    /// wavelengths follow from byte 56.
    /// </summary>
    public const UInt16 UserPeakResponseHeaderLengthInBytes = 56;

    private const int _UserPeakResponseWavelengthSizeInBytes = 8;
    private readonly int _UserPeakResponseChannelPeakCountsSizeInBytes;

    private const int _UserPeakResponseHeaderLengthOffsetInBytes = 0;
    private const int _UserPeakResponseHeaderLengthSizeInBytes = 2;

    private const int _UserPeakResponseStatusOffsetInBytes = 2;
    private const int _UserPeakResponseStatusSizeInBytes = 1;

    private const int _UserPeakResponseAvailableBufferPercentageOffsetInBytes = 3;
    private const int _UserPeakResponseAvailableBufferPercentageSizeInBytes = 1;

    private const int _UserPeakResponseReserved2OffsetInBytes = 4;
    private const int _UserPeakResponseReserved2SizeInBytes = 4;

    private const int _UserPeakResponseSerialNumberOffsetInBytes = 8;
    private const int _UserPeakResponseSerialNumberSizeInBytes = 8;

    private const int _UserPeakResponseTimestampOffsetInBytes = 16;
    private const int _UserPeakResponseTimestampSizeInBytes = 8;

    private const int _UserPeakResponseFirstPerChannelPeakCountOffsetInBytes = 24;
    private const int _UserPeakResponsePerChannelPeakCountSizeInBytes = 2;

    private DetectionController _detectionController;
    private RawPeakDataController _rawPeakDataController;

    private double _wavelengthStartInNanometers;
    private double _wavelengthStopInNanometers;

    /// <summary>
    /// Scratch space reused on every call: in-range wavelengths packed across channels with no
    /// gaps, and the per-channel counts that tell where each channel's run ends.
    /// </summary>
    private double[] _dutInRangeWavelengths;
    private ushort[] _dutInRangePerChannelPeakCounts;

    private int _customerTotalPeakCount;

    private double _wavelength;

    private int _rawPeakFrequencyOffsetInBytes;
    unsafe private RawPeakDataHeader* _rawPeakDataHeaderPointer;

    public unsafe UserPeakDataConverter(DetectionController detectionController, RawPeakDataController rawPeakDataController, double wavelengthStart, double wavelengthStop)
    {
      _detectionController = detectionController;
      _rawPeakDataController = rawPeakDataController;

      _dutInRangeWavelengths = new double[_detectionController.UserDutChannelCount * _detectionController.MaximumPeaksPerDutChannel];
      _dutInRangePerChannelPeakCounts = new ushort[_detectionController.UserDutChannelCount];

      UserPeakResponseMaximumSizeInBytes = _detectionController.UserDutChannelCount * _detectionController.MaximumPeaksPerDutChannel * _UserPeakResponseWavelengthSizeInBytes;

      _wavelengthStartInNanometers = wavelengthStart;
      _wavelengthStopInNanometers = wavelengthStop;

      _UserPeakResponseChannelPeakCountsSizeInBytes = sizeof(UInt16) * _detectionController.UserDutChannelCount;
    }

    /// <summary>
    /// Lists each channel that has peaks under a heading, with its wavelengths to 4 decimals.
    /// </summary>
    public static string CreateUserPeakDataMessage(byte[] customerPeakDataResponse, int dutChannelCount)
    {
      var sb = new StringBuilder();

      var channelPeakCountsOffset = _UserPeakResponseFirstPerChannelPeakCountOffsetInBytes;
      int wavelengthOffset = UserPeakResponseHeaderLengthInBytes;

      for (var i = 0; i < dutChannelCount; i++)
      {
        var currentCharCount = 0;
        var numberOfPeaksPerChannel = customerPeakDataResponse[channelPeakCountsOffset];

        // The count offset moves on for every channel, even one with no peaks, while the
        // wavelength offset moves only past printed values, matching the packed layout.
        channelPeakCountsOffset += sizeof(UInt16);

        if (numberOfPeaksPerChannel > 0)
        {
          sb.AppendFormat("Channel {0} - {1} Peaks\r\n", i + 1, numberOfPeaksPerChannel);
          sb.AppendLine("-----------------------\r\n");

          for (var m = 0;m < numberOfPeaksPerChannel; m++)
          {
            var wavelength = BitConverter.ToDouble(customerPeakDataResponse, wavelengthOffset);

            sb.AppendFormat("{0,9:F4}", wavelength);

            // Seven values per line: after the seventh a line break replaces the two-space gap,
            // unless it is the channel's last value.
            if (((currentCharCount += 1) < 7) || m + 1 == numberOfPeaksPerChannel)
            {
              sb.Append("  ");
            }
            else
            {
              sb.Append("\r\n");
              currentCharCount = 0;
            }

            wavelengthOffset += _UserPeakResponseWavelengthSizeInBytes;
          }
          sb.Append("\r\n");
          sb.Append("\r\n");
        }
      }
      return sb.ToString();
    }

    /// <summary>
    /// Writes the response for a raw peak frame: the frame's status, serial number and timestamp,
    /// then for each DUT channel the number of its peaks within the wavelength range, then their
    /// wavelengths, channel by channel. Returns the length of the response.
    /// </summary>
    public unsafe int CreateUserPeakDataResponse(IntPtr rawPeakDataPointer, byte[] userPeakDataBuffer)
    {
      _rawPeakDataHeaderPointer = (RawPeakDataHeader*)rawPeakDataPointer;
      _rawPeakFrequencyOffsetInBytes = _rawPeakDataHeaderPointer->HeaderLength;
      var frequencies = (uint*)(rawPeakDataPointer + _rawPeakFrequencyOffsetInBytes);
      _customerTotalPeakCount = 0;
      for (var dutChannelIndex = 0; dutChannelIndex < _detectionController.UserDutChannelCount; dutChannelIndex++)
      {
        // DUT counts start at entry 4 of the frame's PeakCounts, and at most
        // MaximumPeaksPerDutChannel are read per channel, which keeps the scratch array within its
        // size.
        var peakCount = Math.Min((int)_rawPeakDataHeaderPointer->PeakCounts[4 + dutChannelIndex], _detectionController.MaximumPeaksPerDutChannel);
        // Each channel's frequencies start at an offset from the raw peak data controller, counted
        // in 32-bit values from the end of the frame header.
        var channelFrequencies = frequencies + _rawPeakDataController.GetDutChannelFrequencyOffset(dutChannelIndex);
        ushort inRangePeakCount = 0;
        for (var i = 0; i < peakCount; i++)
        {
          // Wavelength is the constant divided by the peak's frequency value; only results between
          // start and stop, both inclusive, are kept.
          _wavelength = DataControllerBase.CountsToWavelengthSpeedOfLight / channelFrequencies[i];
          if (_wavelength >= _wavelengthStartInNanometers && _wavelength <= _wavelengthStopInNanometers)
          {
            _dutInRangeWavelengths[_customerTotalPeakCount++] = _wavelength;
            inRangePeakCount++;
          }
        }
        _dutInRangePerChannelPeakCounts[dutChannelIndex] = inRangePeakCount;
      }

      Array.Copy(BitConverter.GetBytes(UserPeakResponseHeaderLengthInBytes), 0, userPeakDataBuffer, _UserPeakResponseHeaderLengthOffsetInBytes, _UserPeakResponseHeaderLengthSizeInBytes);
      // The status byte comes from the raw frame's status offset, the buffer percentage from its
      // header.
      userPeakDataBuffer[_UserPeakResponseStatusOffsetInBytes] = *((byte*)rawPeakDataPointer + DataControllerBase.StatusOffsetInBytes);
      userPeakDataBuffer[_UserPeakResponseAvailableBufferPercentageOffsetInBytes] = _rawPeakDataHeaderPointer->AvailableBuffer;
      Array.Clear(userPeakDataBuffer, _UserPeakResponseReserved2OffsetInBytes, _UserPeakResponseReserved2SizeInBytes);
      Array.Copy(BitConverter.GetBytes(_rawPeakDataHeaderPointer->SerialNumber), 0, userPeakDataBuffer, _UserPeakResponseSerialNumberOffsetInBytes, _UserPeakResponseSerialNumberSizeInBytes);
      Array.Copy(BitConverter.GetBytes(_rawPeakDataHeaderPointer->Timestamp), 0, userPeakDataBuffer, _UserPeakResponseTimestampOffsetInBytes, _UserPeakResponseTimestampSizeInBytes);
      Buffer.BlockCopy(_dutInRangePerChannelPeakCounts, 0, userPeakDataBuffer, _UserPeakResponseFirstPerChannelPeakCountOffsetInBytes, _UserPeakResponseChannelPeakCountsSizeInBytes);
      Buffer.BlockCopy(_dutInRangeWavelengths, 0, userPeakDataBuffer, UserPeakResponseHeaderLengthInBytes, _customerTotalPeakCount * _UserPeakResponseWavelengthSizeInBytes);
      // Header plus 8 bytes per kept peak: 5 peaks give 56 + 40 = 96.
      return UserPeakResponseHeaderLengthInBytes + _customerTotalPeakCount * _UserPeakResponseWavelengthSizeInBytes;
    }

    /// <summary>
    /// Upper bound with every channel full: 8 channels of 100 peaks give 56 + 8 × 100 × 8 = 6456
    /// bytes.
    /// </summary>
    public int GetUserPeakDataBufferMaximumSizeInBytes(int dutChannelCount)
    {
      return UserPeakResponseHeaderLengthInBytes + (dutChannelCount * _detectionController.MaximumPeaksPerDutChannel * _UserPeakResponseWavelengthSizeInBytes);
    }
  }
}
