/*
 * Turns detection text commands into calls on a DetectionController and packs each result into a
 * CommandResponse. One hardware delay value is converted through a LaserController. The Commands
 * table binds each command name to a handler. A handler splits the request content into fields,
 * checks the channel with IsValidChannel, parses the values, and branches on whether the request
 * is a get, set or clear. Replies carry a readable message and, for gets, the value as bytes from
 * BitConverter. A request that fails a check gets a Failure status, a message and null data, and
 * no setting is changed.
 */
namespace LanraTix.Hyperion.Instrument.Device
{
    using System;
    using System.Linq;
    using System.Text;
    using LanraTix.Hyperion.Instrument.Commanding;

    /// <summary>
    /// Keeps no state between requests apart from the two controller references. Each handler works
    /// on one request and builds a new CommandResponse.
    /// </summary>
    public class DetectionCommandProvider : ICommandProvider
    {
        
        /// <summary>
        /// Set once in the constructor. Every handler reads it, both for the channel limits and for
        /// the values themselves.
        /// </summary>
        private DetectionController _detectionController;
        /// <summary>
        /// Only ConfigureChannelDelay uses it, to turn a nanosecond delay into fixed-point counts
        /// for the hardware reply.
        /// </summary>
        private LaserController _laserController;

        /// <summary>
        /// Stores both controllers as given. Neither is checked for null here, so a null one shows
        /// up as an exception the first time a handler uses it.
        /// </summary>
        public DetectionCommandProvider(DetectionController detectionController, LaserController laserController)
        {
            _detectionController = detectionController;
            _laserController = laserController;
        }

        /// <summary>
        /// Channels are 1-based on the wire and run from 1 to UserDutChannelCount inclusive. The
        /// delay and peak offset handlers pass the DUT index channel - 1 to the controller; the
        /// detection parameter handlers pass the hardware index, which counts the four reference
        /// channels first, so DUT channel 1 is hardware channel 4.
        /// </summary>
        private bool IsValidChannel(int channel)
        {
            // For example, with a UserDutChannelCount of 8, channels 1 to 8 pass and 0 or 9 fail.
            // The limit is read on each call rather than cached here.
            return (channel >= 1) && (channel <= _detectionController.UserDutChannelCount);
        }


        /// <summary>
        /// Gets the set of commands defined for this class of device.
        /// </summary>
        public Command[] Commands
        {
            get
            {
                // A new array is built on each read of Commands. Several names share one handler.
                // The four peak offset names all go to ConfigurePeakOffsets, which tells them
                // apart by the request's get, set, clear and clear-all flags. The three names for
                // each filter or period are told apart by the get flag and, for the Hardware
                // names, by the request name. All entries use the Detection group.
                return new Command[]
			    {
				    new Command("#SetPeakOffsets", "Set the distance related time of flight peak offsets (in ns) for the specified channel. The first parameter is the channel number, the second is the number of count/delay pairs, and the remainder of the data are the offset zone. Each zone is defined by the count in the scan and the offset in nanoseconds to apply. Any DUT peak that falls within the zone will be adjusted by the time offset before it is converted to a wavelength value.", ConfigurePeakOffsets, "Detection", true),
				    new Command("#GetPeakOffsets", "Get the distance related time of flight peak offsets (in ns) for the specified channel. The first two bytes are an UInt16 with the number of pairs. This is followed by each time/boundary offset as UInt32 then UInt16.", ConfigurePeakOffsets, "Detection", true),
				    new Command("#ClearPeakOffsets", "Clear the peak offsets for the specifed channel.", ConfigurePeakOffsets, "Detection", true),
				    new Command("#ClearAllPeakOffsets", "Clear the peak offsets for all channels.", ConfigurePeakOffsets, "Detection", true),
				    new Command("#SetChannelDelay", "Set the time of flight delay (in ns) for the specified channel.", ConfigureChannelDelay, "Detection", true, false, Features.CaliberF),
				    new Command("#GetChannelDelay", "Get the time of flight delay (in ns) for the specified channel.", ConfigureChannelDelay, "Detection", true, false, Features.CaliberF),
				    new Command("#GetHardwareChannelDelay", "Get the time of flight delay (in U16.16 counts) for the specified channel.", ConfigureChannelDelay, "Detection", false, false, Features.CaliberF),
				    new Command("#SetBoxcarFilterLength", "Set the length of the boxcar averaging filter (in picometers) used to average the data before the differencing filter is applied.", ConfigureBoxcarFilterLength, "Detection"),
				    new Command("#GetBoxcarFilterLength", "Get the length of the boxcar averaging filter (in picometers) used to average the data before the differencing filter is applied.", ConfigureBoxcarFilterLength, "Detection"),
				    new Command("#GetHardwareBoxcarFilterLength", "Get the length of the boxcar averaging filter (in counts) used to average the data before the differencing filter is applied.", ConfigureBoxcarFilterLength, "Detection"),
				    new Command("#SetDifferenceFilterLength", "Set the length of the differencing filter (in picometers) used to differentiate the data before the thresholding is applied.", ConfigureDifferenceFilterLength, "Detection"),
				    new Command("#GetDifferenceFilterLength", "Get the length of the differencing filter (in picometers) used to differentiate the data before the thresholding is applied.", ConfigureDifferenceFilterLength, "Detection"),
				    new Command("#GetHardwareDifferenceFilterLength", "Get the length of the differencing filter (in counts) used to differentiate the data before the thresholding is applied.", ConfigureDifferenceFilterLength, "Detection"),
				    new Command("#SetLockoutPeriod", "Set the length of the lockout period (in picometers) used to exclude closely packed peaks/valleys.", ConfigureLockoutPeriod, "Detection"),
				    new Command("#GetLockoutPeriod", "Get the length of the lockout period (in picometers) used to excluded closely packed peaks/valleys.", ConfigureLockoutPeriod, "Detection"),
				    new Command("#GetHardwareLockoutPeriod", "Get the length of the lockout period (in counts) used to excluded closely packed peaks/valleys.", ConfigureLockoutPeriod, "Detection"),
				    new Command("#SetNTVPeriod", "Set the length of the NTV period (in picometers) used to ???.", ConfigureNtvPeriod, "Detection"),
				    new Command("#GetNTVPeriod", "Get the length of the NTV period (in picometers) used to ???.", ConfigureNtvPeriod, "Detection"),
				    new Command("#GetHardwareNTVPeriod", "Get the length of the NTV period (in counts) used to ???.", ConfigureNtvPeriod, "Detection"),
				    new Command("#SetThresholdLevel", "Set the threshold level (percent of boxcar * diff filter lengths) used to exclude peaks based on the magnitude of the differentiated spectra.", ConfigureThresholdLevel, "Detection"),
				    new Command("#GetThresholdLevel", "Get the threshold level (percent of boxcar * diff filter lengths) used to exclude peaks based on the magnitude of the differentiated spectra.", ConfigureThresholdLevel, "Detection"),
				    new Command("#GetHardwareThresholdLevel", "Get the threshold level (in counts) used to exclude peaks based on the magnitude of the differentiated spectra.", ConfigureThresholdLevel, "Detection"),
				    new Command("#SetDetectionMode", "Set the type of detection method (peak/valley) for the specified channel. Returned values a 0 for valleys and 1 for peaks.", ConfigureDetectionMode, "Detection"),
				    new Command("#GetDetectionMode", "Get the type of detection method (peak/valley) for the specified channel. Valid values a 0 for valleys and 1 for peaks.", ConfigureDetectionMode, "Detection"),
				    new Command("#SetBaseInternalCountCorrection", "Set the internal count correction required to account for fiber length and other internal delays ata laser speed of 1 Hz.", ConfigureBaseInternalCountCorrection, "Detection"),
				    new Command("#GetBaseInternalCountCorrection", "Get the internal count correction required to account for fiber length and other internal delays ata laser speed of 1 Hz. THIS IS NOT THE ACTIVE COUNT CORRECTION IF THE LASER IS OPERATING ABOVE 1 HZ!!!!", ConfigureBaseInternalCountCorrection, "Detection"),
				    new Command("#GetActiveInternalCountCorrection", "Get the active internal count correction for a specified channel. This is the value currently residing in the hardware. It is valid for the current laser scan speed ONLY.", GetActiveInternalCountCorrection, "Detection"),
				    new Command("#GetMaximumPeakCountPerDutChannel", "Get the maximum number of DUT peaks per optical channel.", ConfigureDutPeakCountMaximum, "Detection", true),
				    new Command("#GetDutPeakCountMaximum", "Get the maximum number of DUT peaks per optical channel.", ConfigureDutPeakCountMaximum, "Detection", true)
                };
            }
        }

        /// <summary>
        /// Serves the four peak offset commands. A get returns the channel's count/delay pairs as
        /// text and binary. A set takes the pairs from the request. A clear empties one channel,
        /// and a clear-all empties every channel. The branches that take a channel pass the DUT
        /// index channel - 1.
        /// </summary>
        private CommandResponse ConfigurePeakOffsets(CommandRequest request)
        {
            string message;
            byte[] data;
            CommandExitStatus status;
            int channel;
            // The fields are parsed once and shared by the branches below. The clear-all branch
            // does not use them.
            string[] fields = request.Content.AsCommandFields();
            if (request.IsGetRequest)
            {
                // A get takes exactly one field, the channel. A second field makes the request
                // fail.
                if (fields.Length == 1 && fields[0].TryParseInt32(out channel) && IsValidChannel(channel))
                {
                    int offset = 0;
                    uint[] delays;
                    ushort[] counts;
                    // The controller fills delays and counts and returns the number of pairs,
                    // which sizes the reply buffer below.
                    int count = _detectionController.GetPeakOffsetsInNanoseconds(channel - 1, out delays, out counts);
                    // The binary reply is a UInt16 pair count followed by each pair as a UInt32
                    // delay and then a UInt16 count, so it is 2 + 6 * count bytes. For example, 3
                    // pairs give 2 + 12 + 6 = 20 bytes. BitConverter writes in host byte order.
                    data = new byte[sizeof(ushort) + (count * sizeof(uint)) + (count * sizeof(ushort))];
                    message = String.Format("{0} peak offsets:", count);
                    // offset tracks the next free byte in data. After the two-byte pair count it
                    // moves on by 6 per pair. With 2 pairs, the pairs start at bytes 2 and 8 and
                    // the buffer ends at 14.
                    Array.Copy(BitConverter.GetBytes((ushort)(counts.Length)), data, sizeof(ushort));
                    offset += sizeof(ushort);
                    for (int i = 0; i < count; i++)
                    {
                        // The text lists each pair as (count, delay), while the binary writes the
                        // delay first and the count second.
                        message += String.Format(" ({0}, {1}) ", counts[i], delays[i]);
                        Array.Copy(BitConverter.GetBytes(delays[i]), 0, data, offset, sizeof(uint));
                        offset += sizeof(uint);
                        Array.Copy(BitConverter.GetBytes(counts[i]), 0, data, offset, sizeof(ushort));
                        offset += sizeof(ushort);
                    }
                    status = CommandExitStatus.Success;
                }
                else
                {
                    message = "Please specify a valid channel number.";
                    data = null;
                    status = CommandExitStatus.Failure;
                }
            }
            else if (request.IsSetRequest)
            {
                // count starts at 0, so the error messages below have a value to show even when
                // the condition stops before parsing it.
                uint count = 0;
                // Each pair must read as the loop below reads it: a UInt16 count, then a UInt32 delay.
                bool pairsAreValid = fields.Skip(2).Select((field, i) => i % 2 == 0 ? UInt16.TryParse(field, out _) : UInt32.TryParse(field, out _)).All(valid => valid);
                // The fields must be the channel, the pair count, then that many count/delay
                // pairs, so fields.Length equals count * 2 + 2. For example, "3 2 100 50 200 75"
                // has 6 fields and sets channel 3 with pairs (100, 50) and (200, 75). A length of
                // at least 4 together with that equality means at least one pair. The pair count
                // may not exceed MaximumPeaksPerDutChannel.
                if (fields.Length >= 4 && (fields.Length % 2) == 0 && fields[0].TryParseInt32(out channel) && (channel >= 1) && (channel <= _detectionController.UserDutChannelCount) && fields[1].TryParseUInt32(out count) && (count <= _detectionController.MaximumPeaksPerDutChannel)
                    && fields.Length == (count * 2 + 2) && pairsAreValid)
                {
                    // Offsets are kept by DUT index, so channel 3 is index 2.
                    int index = channel - 1;
                    ushort[] peakCounts = new ushort[count];
                    uint[] delays = new uint[count];
                    for (int i = 0; i < count; i++)
                    {
                        // Field 2 + 2i is the peak count and the next field is its delay.
                        // pairsAreValid has already parsed both, so these conversions see only
                        // values that parsed.
                        peakCounts[i] = Convert.ToUInt16(fields[2 + (i * 2)]);
                        delays[i] = Convert.ToUInt32(fields[2 + (i * 2 + 1)]);
                    }
                    // The arrays go in as delays then counts, the opposite of their order in the
                    // request. Element i of each belongs to the same pair.
                    _detectionController.SetPeakOffsetsInNanoseconds(index, delays, peakCounts);
                    message = String.Format("The peak offsets for Channel {0} have been updated.", channel);
                    data = null;
                    status = CommandExitStatus.Success;
                }
                else
                {
                    // The message comes from the first check in this chain that matches. For
                    // example, "1 2 5" has 3 fields and gets the at-least-4 message before
                    // anything about its channel or pair count is looked at.
                    if (fields.Length < 4)
                    {
                        message = "Total number of fields must be greater than or equal to 4.";
                    }
                    else if ((fields.Length % 2) != 0)
                    {
                        message = "Total number of fields (" + fields.Length + ") must be even.";
                    }
                    else if (fields.Length != (count * 2 + 2))
                    {
                        message = "Total number of fields (" + fields.Length + ") does not match number of specified offsets " + count + ".";
                    }
                    else if (!pairsAreValid)
                    {
                        message = "Each count must be 0 to 65535 and each delay 0 to 4294967295 ns.";
                    }
                    else if (fields[0].TryParseInt32(out channel) && (channel > 0))
                    {
                        message = "Invalid channel number.";
                    }
                    else if (fields[1].TryParseUInt32(out count))
                    {
                        message = "# Points must be an unsigned integer greater than 0 and less than " + _detectionController.MaximumPeaksPerDutChannel + ".";
                    }
                    else
                    {
                        message = "Please specify a valid channel number, number of offsets, and at least 1 offset/boundary pair.";
                    }
                    data = null;
                    status = CommandExitStatus.Failure;
                }
            }
            else if (request.IsClearAllRequest)
            {
                // Clear-all is tested before the single-channel clear, so a request flagged as
                // clear-all takes this branch without reading any fields.
                _detectionController.ClearAllPeakOffsets();
                message = "Peak offsets for all channels have been cleared.";
                data = null;
                status = CommandExitStatus.Success;
            }
            else if (request.IsClearRequest)
            {
                if (fields.Length == 1 && fields[0].TryParseInt32(out channel) && IsValidChannel(channel))
                {
                    int index = channel - 1;
                    // Clears only the given DUT index. The channel passes the same check as for a
                    // get.
                    _detectionController.ClearPeakOffsets(index, true);
                    message = String.Format("Peak offsets for channel {0} have been cleared.", channel);
                    data = null;
                    status = CommandExitStatus.Success;
                }
                else
                {
                    message = "Please specify a valid channel number.";
                    data = null;
                    status = CommandExitStatus.Failure;
                }
            }
            else
            {
                // Reached when the request is none of get, set, clear or clear-all.
                data = null;
                message = "Invalid command.";
                status = CommandExitStatus.Failure;
            }
            // Every branch assigns message, data and status, so the response is built here in one
            // place.
            return new CommandResponse(status, message, data);
        }

        /// <summary>
        /// Serves the three channel delay commands on the DUT index. A get returns the delay in
        /// nanoseconds, or for the Hardware name in U16.16 counts, as a 4-byte uint. Any request
        /// that is not a get and has exactly a channel and a delay is treated as a set.
        /// </summary>
        private CommandResponse ConfigureChannelDelay(CommandRequest request)
        {
            string message;
            byte[] data;
            CommandExitStatus status;
            int channel;
            uint delay;
            string[] fields = request.Content.AsCommandFields();
            if (request.IsGetRequest)
            {
                if (fields.Length == 1 && fields[0].TryParseInt32(out channel) && IsValidChannel(channel))
                {
                    int index = channel - 1;
                    // Substring(4) drops the first four characters, which are "#Get" in the names
                    // in the Commands table. "#GetHardwareChannelDelay" leaves
                    // "HardwareChannelDelay", which matches after ToUpper, while
                    // "#GetChannelDelay" leaves "ChannelDelay", which does not.
                    if (request.Name.Substring(4).ToUpper().StartsWith("HARDWARE"))
                    {
                        // The stored nanosecond value is read from the detection controller and
                        // converted by the laser controller. Only the reply is in counts; the
                        // stored delay is not changed.
                        delay = _laserController.NanosecondsToFixedPointCounts(_detectionController.GetDutChannelDelayInNanoseconds(index), 4);
                        message = String.Format("The channel (in U16.16 counts) for Channel {0} is {1}.", channel, delay);
                    }
                    else
                    {
                        delay = _detectionController.GetDutChannelDelayInNanoseconds(index);
                        message = String.Format("The channel delay (in ns) for Channel {0} is {1}.", channel, delay);
                    }
                    // Both units reply with the same four bytes of a uint. Only the message says
                    // which unit it is.
                    data = BitConverter.GetBytes(delay);
                    status = CommandExitStatus.Success;
                }
                else
                {
                    message = "Please specify a valid channel number.";
                    data = null;
                    status = CommandExitStatus.Failure;
                }
            }
            else if (fields.Length == 2 && fields[0].TryParseInt32(out channel) && IsValidChannel(channel) && fields[1].TryParseUInt32(out delay))
            {
                // Reached by any request that is not a get, as long as it has two fields, a valid
                // channel and a delay that parses as a uint.
                int index = channel - 1;
                _detectionController.SetDutChannelDelayInNanoseconds(index, delay);
                message = String.Format("The channel delay (in ns) for Channel {0} has been set to {1}.", channel, delay);
                data = null;
                status = CommandExitStatus.Success;
            }
            else
            {
                message = "Please specify a valid channel number and channel delay (in ns). The channel delay MUST be positive.";
                data = null;
                status = CommandExitStatus.Failure;
            }
            return new CommandResponse(status, message, data);
        }

        /// <summary>
        /// Serves the boxcar filter commands on the hardware index. A get replies with the length
        /// in picometers, or in counts for the Hardware name. A set takes picometers only.
        /// </summary>
        private CommandResponse ConfigureBoxcarFilterLength(CommandRequest request)
        {
            string message;
            byte[] data;
            CommandExitStatus status;
            int channel, length;
            string[] fields = request.Content.AsCommandFields();
            if (request.IsGetRequest)
            {
                if (fields.Length == 1 && fields[0].TryParseInt32(out channel) && IsValidChannel(channel))
                {
                    // Channel 3 gives index 3 - 1 + ReferenceChannelCount. The set below uses the
                    // same mapping, so a get reads back the slot that a set wrote.
                    int index = channel - 1 + DetectionController.ReferenceChannelCount;
                    if (request.Name.Substring(4).ToUpper().StartsWith("HARDWARE"))
                    {
                        length = _detectionController.GetBoxcarFilterLengthInCounts(index);
                        message = String.Format("The boxcar filter length (in counts) for Channel {0} is {1}.", channel, length);
                    }
                    else
                    {
                        length = _detectionController.GetBoxcarFilterLengthInPicometers(index);
                        message = String.Format("The boxcar filter length (in pm) for Channel {0} is {1}.", channel, length);
                    }
                    // length is an int here, so the reply is four bytes whichever unit was asked
                    // for.
                    data = BitConverter.GetBytes(length);
                    status = CommandExitStatus.Success;
                }
                else
                {
                    message = "Please specify a valid channel number.";
                    data = null;
                    status = CommandExitStatus.Failure;
                }
            }
            else if (fields.Length == 2 && fields[0].TryParseInt32(out channel) && IsValidChannel(channel) && fields[1].TryParseInt32(out length) && length >= 0 && length <= UInt16.MaxValue)
            {
                // The 0 to 65535 range is checked in the condition above. For example, 65536 or -1
                // parse as ints but fail the range test and take the failure branch.
                int index = channel - 1 + DetectionController.ReferenceChannelCount;
                // The length is parsed as an int and passed as a ushort once it is known to fit in
                // 16 bits.
                _detectionController.SetBoxcarFilterLengthInPicometers(index, (ushort)length);
                message = String.Format("The boxcar filter length for Channel {0} has been set to {1}.", channel, length);
                data = null;
                status = CommandExitStatus.Success;
            }
            else
            {
                message = "Please specify a valid channel number and boxcar filter length.";
                data = null;
                status = CommandExitStatus.Failure;
            }
            return new CommandResponse(status, message, data);
        }

        /// <summary>
        /// Works like ConfigureBoxcarFilterLength for the differencing filter. It uses the same
        /// hardware index, the same 0 to 65535 range on a set, and a four-byte int reply on a get.
        /// </summary>
        private CommandResponse ConfigureDifferenceFilterLength(CommandRequest request)
        {
            string message;
            byte[] data;
            CommandExitStatus status;
            int channel, length;
            string[] fields = request.Content.AsCommandFields();
            if (request.IsGetRequest)
            {
                if (fields.Length == 1 && fields[0].TryParseInt32(out channel) && IsValidChannel(channel))
                {
                    int index = channel - 1 + DetectionController.ReferenceChannelCount;
                    if (request.Name.Substring(4).ToUpper().StartsWith("HARDWARE"))
                    {
                        length = _detectionController.GetDifferenceFilterLengthInCounts(index);
                        message = String.Format("The differentiation filter length (in counts) for Channel {0} is {1}.", channel, length);
                    }
                    else
                    {
                        length = _detectionController.GetDifferenceFilterLengthInPicometers(index);
                        message = String.Format("The differentiation filter length (in pm) for Channel {0} is {1}.", channel, length);
                    }
                    // Whether the value is in counts or picometers, the reply is the four bytes of
                    // an int.
                    data = BitConverter.GetBytes(length);
                    status = CommandExitStatus.Success;
                }
                else
                {
                    message = "Please specify a valid channel number.";
                    data = null;
                    status = CommandExitStatus.Failure;
                }
            }
            else if (fields.Length == 2 && fields[0].TryParseInt32(out channel) && IsValidChannel(channel) && fields[1].TryParseInt32(out length) && length >= 0 && length <= UInt16.MaxValue)
            {
                // A set takes picometers only; no command sets this length in counts.
                int index = channel - 1 + DetectionController.ReferenceChannelCount;
                // As with the boxcar length, only a length that fits in 16 bits reaches the
                // controller.
                _detectionController.SetDifferenceFilterLengthInPicometers(index, (ushort)length);
                message = String.Format("The differentiation filter length for Channel {0} has been set to {1}.", channel, length);
                data = null;
                status = CommandExitStatus.Success;
            }
            else
            {
                message = "Please specify a valid channel number and differentiation filter length.";
                data = null;
                status = CommandExitStatus.Failure;
            }
            return new CommandResponse(status, message, data);
        }

        /// <summary>
        /// Serves the lockout period commands on the hardware index. Unlike the filter lengths, the
        /// value is parsed straight into a ushort by TryParseUInt16, so that parse sets the 16-bit
        /// limit instead of explicit bounds.
        /// </summary>
        private CommandResponse ConfigureLockoutPeriod(CommandRequest request)
        {
            string message;
            byte[] data;
            CommandExitStatus status;
            int channel;
            ushort length;
            string[] fields = request.Content.AsCommandFields();
            if (request.IsGetRequest)
            {
                if (fields.Length == 1 && fields[0].TryParseInt32(out channel) && IsValidChannel(channel))
                {
                    int index = channel - 1 + DetectionController.ReferenceChannelCount;
                    if (request.Name.Substring(4).ToUpper().StartsWith("HARDWARE"))
                    {
                        length = _detectionController.GetLockoutPeriodInCounts(index);
                        message = String.Format("The lockout period (in counts) for Channel {0} is {1}.", channel, length);
                    }
                    else
                    {
                        length = _detectionController.GetLockoutPeriodInPicometers(index);
                        message = String.Format("The lockout period (in pm) for Channel {0} is {1}.", channel, length);
                    }
                    // The ushort is widened to uint so the reply is four bytes, the same width as
                    // the filter length replies.
                    data = BitConverter.GetBytes((uint)length);
                    status = CommandExitStatus.Success;
                }
                else
                {
                    message = "Please specify a valid channel number.";
                    data = null;
                    status = CommandExitStatus.Failure;
                }
            }
            else if (fields.Length == 2 && fields[0].TryParseInt32(out channel) && IsValidChannel(channel) && fields[1].TryParseUInt16(out length))
            {
                // The set takes picometers and uses the same hardware index as the get above.
                int index = channel - 1 + DetectionController.ReferenceChannelCount;
                _detectionController.SetLockoutPeriodInPicometers(index, length);
                message = String.Format("The lockout period for Channel {0} has been set to {1}.", channel, length);
                data = null;
                status = CommandExitStatus.Success;
            }
            else
            {
                message = "Please specify a valid channel number and lockout period.";
                data = null;
                status = CommandExitStatus.Failure;
            }
            return new CommandResponse(status, message, data);
        }

        /// <summary>
        /// Has the same shape as ConfigureLockoutPeriod, for the NTV period. It parses ushort
        /// values with TryParseUInt16, uses the hardware index, and widens the reply to four bytes.
        /// </summary>
        private CommandResponse ConfigureNtvPeriod(CommandRequest request)
        {
            string message;
            byte[] data;
            CommandExitStatus status;
            int channel;
            ushort length;
            string[] fields = request.Content.AsCommandFields();
            if (request.IsGetRequest)
            {
                if (fields.Length == 1 && fields[0].TryParseInt32(out channel) && IsValidChannel(channel))
                {
                    int index = channel - 1 + DetectionController.ReferenceChannelCount;
                    if (request.Name.Substring(4).ToUpper().StartsWith("HARDWARE"))
                    {
                        length = _detectionController.GetNtvPeriodInCounts(index);
                        message = String.Format("The NTV Period (in counts) for Channel {0} is {1}.", channel, length);
                    }
                    else
                    {
                        length = _detectionController.GetNtvPeriodInPicometers(index);
                        message = String.Format("The NTV Period (in pm) for Channel {0} is {1}.", channel, length);
                    }
                    // Widening to uint keeps the reply at four bytes.
                    data = BitConverter.GetBytes((uint)length);
                    status = CommandExitStatus.Success;
                }
                else
                {
                    message = "Please specify a valid channel number.";
                    data = null;
                    status = CommandExitStatus.Failure;
                }
            }
            else if (fields.Length == 2 && fields[0].TryParseInt32(out channel) && IsValidChannel(channel) && fields[1].TryParseUInt16(out length))
            {
                // The set writes picometers to the same hardware index that the get reads.
                int index = channel - 1 + DetectionController.ReferenceChannelCount;
                _detectionController.SetNtvPeriodInPicometers(index, length);
                message = String.Format("The NTV period for Channel {0} has been set to {1}.", channel, length);
                data = null;
                status = CommandExitStatus.Success;
            }
            else
            {
                message = "Please specify a valid channel number and NTV period.";
                data = null;
                status = CommandExitStatus.Failure;
            }
            return new CommandResponse(status, message, data);
        }

        /// <summary>
        /// Serves the threshold level commands on the hardware index. A get returns the level as a
        /// percent or, for the Hardware name, in counts. A set takes a percent.
        /// </summary>
        private CommandResponse ConfigureThresholdLevel(CommandRequest request)
        {
            string message;
            byte[] data;
            CommandExitStatus status;
            int channel, level;
            string[] fields = request.Content.AsCommandFields();
            if (request.IsGetRequest)
            {
                if (fields.Length == 1 && fields[0].TryParseInt32(out channel) && IsValidChannel(channel))
                {
                    int index = channel - 1 + DetectionController.ReferenceChannelCount;
                    if (request.Name.Substring(4).ToUpper().StartsWith("HARDWARE"))
                    {
                        level = _detectionController.GetThresholdLevelInCounts(index);
                        message = String.Format("The threshold level (in counts) for Channel {0} is {1}.", channel, level);
                    }
                    else
                    {
                        level = _detectionController.GetThresholdLevelPercent(index);
                        message = String.Format("The threshold level for Channel {0} is {1}.", channel, level);
                    }
                    // Casting the int to uint keeps the same four bytes, so the reply width
                    // matches the other parameter replies.
                    data = BitConverter.GetBytes((uint)level);
                    status = CommandExitStatus.Success;
                }
                else
                {
                    message = "Please specify a valid channel number.";
                    data = null;
                    status = CommandExitStatus.Failure;
                }
            }
            else if (fields.Length == 2 && fields[0].TryParseInt32(out channel) && IsValidChannel(channel) && fields[1].TryParseInt32(out level))
            {
                // Any value that parses as an int is passed on. This handler applies no range
                // check to the level.
                int index = channel - 1 + DetectionController.ReferenceChannelCount;
                _detectionController.SetThresholdLevelPercent(index, level);
                message = String.Format("The threshold level for Channel {0} has been set to {1}.", channel, level);
                data = null;
                status = CommandExitStatus.Success;
            }
            else
            {
                message = "Please specify a valid channel number and threshold level.";
                data = null;
                status = CommandExitStatus.Failure;
            }
            return new CommandResponse(status, message, data);
        }

        /// <summary>
        /// Serves the detection mode commands on the hardware index. The mode is an integer on the
        /// wire and a DetectionMode inside.
        /// </summary>
        private CommandResponse ConfigureDetectionMode(CommandRequest request)
        {
            string message;
            byte[] data;
            CommandExitStatus status;
            int channel, mode;
            string[] fields = request.Content.AsCommandFields();
            if (request.IsGetRequest)
            {
                if (fields.Length == 1 && fields[0].TryParseInt32(out channel) && IsValidChannel(channel))
                {
                    int index = channel - 1 + DetectionController.ReferenceChannelCount;
                    DetectionMode detectionMode = _detectionController.GetDetectionMode(index);
                    message = String.Format("The detection mode for Channel {0} is {1}.", channel, detectionMode);
                    // The mode goes through byte to uint, so the reply is four bytes that hold the
                    // enum's numeric value.
                    data = BitConverter.GetBytes((uint)(byte)detectionMode);
                    status = CommandExitStatus.Success;
                }
                else
                {
                    message = "Please specify a valid channel number.";
                    data = null;
                    status = CommandExitStatus.Failure;
                }
            }
            else if (fields.Length == 2 && fields[0].TryParseInt32(out channel) && IsValidChannel(channel) && fields[1].TryParseInt32(out mode))
            {
                // Only the Valley and Peak values are accepted. Any other integer that parses,
                // such as 2, takes the failure branch with the same message as a malformed
                // request.
                if (mode == (int)DetectionMode.Valley || mode == (int)DetectionMode.Peak)
                {
                    int index = channel - 1 + DetectionController.ReferenceChannelCount;
                    // The int is narrowed to byte before the enum cast. The check above has
                    // already limited it to one of the two enum values.
                    DetectionMode detectionMode = (DetectionMode)(byte)mode;
                    _detectionController.SetDetectionMode(index, detectionMode);
                    message = String.Format("The mode for Channel {0} has been set to {1}.", channel, detectionMode);
                    data = null;
                    status = CommandExitStatus.Success;
                }
                else
                {
                    message = "Please specify a valid channel number and detection mode ( 0 - Valleys, 1 - Peaks ).";
                    data = null;
                    status = CommandExitStatus.Failure;
                }
            }
            else
            {
                message = "Please specify a valid channel number and detection mode ( 0 - Valleys, 1 - Peaks ).";
                data = null;
                status = CommandExitStatus.Failure;
            }
            return new CommandResponse(status, message, data);
        }

        /// <summary>
        /// Serves the base count correction, a double for each hardware index. A get replies with
        /// the eight bytes of the double.
        /// </summary>
        private CommandResponse ConfigureBaseInternalCountCorrection(CommandRequest request)
        {
            string message;
            byte[] data;
            CommandExitStatus status;
            int channel;
            double count;
            string[] fields = request.Content.AsCommandFields();
            if (request.IsGetRequest)
            {
                if (fields.Length == 1 && fields[0].TryParseInt32(out channel) && IsValidChannel(channel))
                {
                    int index = channel - 1 + DetectionController.ReferenceChannelCount;
                    count = _detectionController.GetBaseInternalCountCorrection(index);
                    message = String.Format("The base internal count correction (at 1 Hz) for Channel {0} is {1}.", channel, count);
                    // BitConverter turns a double into eight bytes, twice the width of the other
                    // parameter replies.
                    data = BitConverter.GetBytes(count);
                    status = CommandExitStatus.Success;
                }
                else
                {
                    message = "Please specify a valid channel number.";
                    data = null;
                    status = CommandExitStatus.Failure;
                }
            }
            else if (fields.Length == 2 && fields[0].TryParseInt32(out channel) && IsValidChannel(channel) && Double.TryParse(fields[1], out count))
            {
                // The value was parsed by Double.TryParse with the current culture, so the decimal
                // separator it accepts follows the host's settings.
                int index = channel - 1 + DetectionController.ReferenceChannelCount;
                _detectionController.SetBaseInternalCountCorrection(index, count);
                message = String.Format("The base internal count correction for Channel {0} has been set to {1}.", channel, count);
                data = null;
                status = CommandExitStatus.Success;
            }
            else
            {
                message = String.Format("Please specify a valid channel number and correction from {0} to {1}.", -100.0, 100.0);
                data = null;
                status = CommandExitStatus.Failure;
            }
            return new CommandResponse(status, message, data);
        }

        /// <summary>
        /// Reads the correction the hardware holds now for one channel. It does not branch on get
        /// or set, so any request with exactly one valid channel field returns the value.
        /// </summary>
        private CommandResponse GetActiveInternalCountCorrection(CommandRequest request)
        {
            string message;
            byte[] data;
            CommandExitStatus status;
            int channel;
            double count;
            string[] fields = request.Content.AsCommandFields();
            if (fields.Length == 1 && fields[0].TryParseInt32(out channel) && IsValidChannel(channel))
            {
                int index = channel - 1 + DetectionController.ReferenceChannelCount;
                // Uses the same hardware index as the base correction, so the base and active
                // values for channel n refer to the same slot.
                count = _detectionController.GetActiveInternalCountCorrection(index);
                message = String.Format("The active internal count correction for Channel {0} is {1}.", channel, count);
                data = BitConverter.GetBytes(count);
                status = CommandExitStatus.Success;
            }
            else
            {
                message = "Please specify a valid channel number.";
                data = null;
                status = CommandExitStatus.Failure;
            }
            return new CommandResponse(status, message, data);
        }

        /// <summary>
        /// Answers both peak count maximum names. It ignores the request content and always returns
        /// Success.
        /// </summary>
        private CommandResponse ConfigureDutPeakCountMaximum(CommandRequest request)
        {
            string message;
            byte[] data;
            CommandExitStatus status;
            message = String.Format("The DUT peak count maximum is {0}.", _detectionController.MaximumPeaksPerDutChannel);
            // The reply width follows the type of MaximumPeaksPerDutChannel. The same value limits
            // the pair count that ConfigurePeakOffsets accepts on a set.
            data = BitConverter.GetBytes(_detectionController.MaximumPeaksPerDutChannel);
            status = CommandExitStatus.Success;
            return new CommandResponse(status, message, data);
        }
    }
}
