/*
 * Exposes the acquisition and user-data commands to the command framework. Each command is routed
 * to a private handler. Peak and spectrum handlers pull the next received buffer from their data
 * controllers. The user-data handler reads and writes numbered flash locations through
 * UserDataController. The channel handler reads or replaces the list of active full-spectrum
 * channels. Users see channel and location numbers starting at 1, but the controllers hold them
 * starting at 0, so every handler converts in both directions.
 */
namespace LanraTix.Hyperion.Instrument.Customer
{
    using System;
    using System.Linq;
    using LanraTix.Hyperion.Instrument.Device;
    using LanraTix.Hyperion.Instrument.Commanding;

    public class UserDataCommandProvider : ICommandProvider
    {
        private const int FullSpectrumDutChannelNumberMinimum = 1;
        private const int FullSpectrumDutChannelNumberMaximum = 16;
        private const int FullSpectrumAverageMinimum = 1;
        private const int FullSpectrumAverageMaximum = 25;

        private UserDataController _userDataController;
        private UserPeakDataController _userPeakDataController;
        private UserFullSpectrumDataController _userFullSpectrumDataController;
        private DetectionController _detectionController;

        public UserDataCommandProvider(UserDataController userDataController, UserFullSpectrumDataController userFullSpectrumDataController, UserPeakDataController userPeakDataController, DetectionController detectionController)
        {
            _userDataController = userDataController;

            _userFullSpectrumDataController = userFullSpectrumDataController;
            _userPeakDataController = userPeakDataController;
            _detectionController = detectionController;
        }

        /// <summary>
        /// A new array is built on each access. Each Get/Set pair shares one handler, and that
        /// handler branches on request.IsGetRequest.
        /// </summary>
        public Command[] Commands => new[]
        {
            new Command(
                "#GetPeaks", "Get the detected optical peaks and valleys.",
                GetPeaks, "Acquisition", isVersioned: true
            ),

            new Command(
                "#GetSpectrum", "Get detected optical spectrum. If no parameter is specified all available channels are returned. Asinge channel number may be specified to return data for only that channel.",
                GetSpectrum, "Acquisition", isVersioned: true
            ),

            new Command(
                "#GetActiveFullSpectrumDutChannelNumbers", "Get the list of active full spectrum channels.",
                ConfigureActiveFullSpectrumDutChannelIndexes, "Acquisition", isVersioned: true
            ),

            new Command(
                "#SetActiveFullSpectrumDutChannelNumbers", "Set the list of active full spectrum channels.",
                ConfigureActiveFullSpectrumDutChannelIndexes, "Acquisition", isVersioned: true
            ),

            new Command(
                "#GetUserData", "Get the user data from the specified location. Valid locations are 1-8. The maximum size is 65534 bytes.",
                ConfigureUserData, "System", isVersioned: true, isHidden: true
            ),
            new Command(
                "#SetUserData", "Set user data for the specified location. Valid locations are 1-8. The maximum size is 65534 bytes. The data is automatically saved when set. The first byte is used to determine the location." +
                " THE PAYLOAD FOR THIS COMMAND IS BINARY AND CANNOT BE EASILY ACCESSED THROUGH A TEXT BASED INTERFACE.",
                ConfigureUserData, "System", isVersioned: true, isHidden: true
            )
        };

        private CommandResponse GetPeaks(CommandRequest request)
        {
            string textResult = null;

            // The controller fills binaryResult through the out parameter. Its return value
            // becomes actualContentLength in the response.
            var lastUserDataBuffer = _userPeakDataController.GetNextReceivedDataBuffer(out byte[] binaryResult);

            // SuppressOutput only skips building the text form. The binary buffer is returned
            // either way.
            if (!request.Options.HasFlag(CommandOptions.SuppressOutput))
            {
                // The DUT channel count is passed along so the converter can split the binary
                // buffer into per-channel peak text.
                textResult = UserPeakDataConverter.CreateUserPeakDataMessage(binaryResult, _detectionController.UserDutChannelCount);
            }

            return new CommandResponse(CommandExitStatus.Success, textResult, binaryResult, actualContentLength: lastUserDataBuffer);
        }

        private CommandResponse GetSpectrum(CommandRequest request)
        {
            string textResult = null;

            string textPayload = null;

            byte[] binaryPayload = default(byte[]);

            int? lastUserDataBuffer;

            var channelNumber = 0;

            // At most one field is accepted: no field means every active channel, and one field
            // names a single channel.
            var fields = request.Content.AsCommandFields();

            // Only one channel argument is accepted.
            if (fields.Length > 1)
            {
                textResult = $"Please specify a channel number between {FullSpectrumDutChannelNumberMinimum} and {FullSpectrumDutChannelNumberMaximum}. " +
                             $"If no channel is specified, allavailable channels will be returned.";

                return new CommandResponse(CommandExitStatus.Failed, textResult, null, null, null);
            }

            if (fields.Length >= 1)
            {
                // A rejected or missing channel leaves channelNumber at 0, which later means "all
                // active channels".
                if (!(fields[0].TryParseInt32(out channelNumber) && channelNumber >= FullSpectrumDutChannelNumberMinimum && channelNumber <= FullSpectrumDutChannelNumberMaximum))
                {
                    textResult = $"Invalid channel number. Please specify a valid channel number ({FullSpectrumDutChannelNumberMinimum} to {FullSpectrumDutChannelNumberMaximum}).";

                    return new CommandResponse(CommandExitStatus.Failed, textResult, null, null, null);
                }
                // Active channels are stored zero-based, so a request for channel 3 checks for
                // index 2.
                if (!_userFullSpectrumDataController.ActiveFullSpectrumChannelIndexes.Contains(channelNumber - 1))
                {
                    textResult = $"Requested channel is not currently active.";

                    return new CommandResponse(CommandExitStatus.Failed, textResult, null, null, null);
                }
            }

            // With no argument, channelNumber stays 0 and null is passed to ask for every active
            // channel. A request for channel 5 passes index 4.
            lastUserDataBuffer = _userFullSpectrumDataController.GetNextReceivedDataBuffer(out binaryPayload, channelNumber > 0 ? (channelNumber - 1) : default(int?));

            // On success textPayload is still null. textResult, which is also null at this point,
            // goes in the fourth argument.
            return new CommandResponse(CommandExitStatus.Success, textPayload, binaryPayload, textResult, lastUserDataBuffer);
        }

        private CommandResponse ConfigureUserData(CommandRequest request)
        {
            string textResult = null;

            if (request.IsGetRequest)
            {
                int locationIndex;

                var fields = request.Content.AsCommandFields();

                byte[] binaryResult;

                // The request must be exactly one integer field. Range checking is left to
                // GetUserData, which throws for anything outside 1-8 once converted.
                if ((fields.Length == 1) && (fields[0].TryParseInt32(out locationIndex)))
                {
                    // Location 1 maps to index 0 and location 8 to index 7.
                    var zeroBasedLocationIndex = locationIndex - 1;

                    binaryResult = _userDataController.GetUserData(zeroBasedLocationIndex);
                }
                else
                {
                    textResult = "Please specify a valid user data location (1-8).";

                    binaryResult = null;

                    return new CommandResponse(CommandExitStatus.Failed, textResult, null);
                }

                textResult = $"{binaryResult.Length} bytes of user returned from storage.";

                return new CommandResponse(CommandExitStatus.Success, textResult, binaryResult);
            }

            // byte one contains the index (1-8).. converting to zero-based.
            byte[] binaryPayload;
            int index;

            // A Set payload is raw binary, not text fields. It needs the location byte plus at
            // least one data byte, so a lone location byte is rejected.
            if (request.Content.Length > 1)
            {
                // A byte value of 1-8 becomes index 0-7. A value of 0 or above 8 reaches
                // SetUserData out of range, and that method throws.
                index = request.Content[0] - 1;

                // Everything after the location byte is stored. For example, 5 bytes of content
                // store 4 bytes of data.
                binaryPayload = request.Content.Skip(1).Take(request.Content.Length - 1).ToArray();

                _userDataController.SetUserData(index, binaryPayload);

                textResult = $"{binaryPayload.Length} bytes of user data were received and stored.";
            }
            else
            {
                textResult = "Please specify a valid user data location (1-8).";

                binaryPayload = null;

                return new CommandResponse(CommandExitStatus.Failed, textResult, null);
            }

            return new CommandResponse(CommandExitStatus.Success, textResult, null);
        }

        private CommandResponse ConfigureActiveFullSpectrumDutChannelIndexes(CommandRequest request)
        {
            string textResult;

            byte[] binaryResult;

            // Used to return the appropriate array of values
            if (request.IsGetRequest)
            {
                // Stored indexes are reported as 1-based numbers. Indexes {0, 2} give the text "1
                // 3" and a binary result of two 4-byte integers, 1 and 3, in BitConverter's byte
                // order.
                if (_userFullSpectrumDataController.ActiveFullSpectrumChannelIndexes.Length > 0)
                {
                    textResult = $"The active DUT channel numbers are {string.Join(" ", _userFullSpectrumDataController.ActiveFullSpectrumChannelIndexes.Select(i => i + 1))}.";

                    binaryResult = _userFullSpectrumDataController.ActiveFullSpectrumChannelIndexes.SelectMany(i => BitConverter.GetBytes(i + 1)).ToArray();
                }
                else
                {
                    textResult = $"There are no active DUT channels.";

                    binaryResult = null;
                }

                return new CommandResponse(CommandExitStatus.Success, textResult, binaryResult);
            }

            // Otherwise, we should be trying to enable channels based on the new parameters...with the following modifications:
            //    1.  If there are no parameters, or the single "none" parameter is specified, then remove all channels from the FS data collection
            //    2.  If the single "all" parameter is specified, then enable the FS data for all DUT channels
            // All other parameters should be integer channel numbers

            var parameters = request.Content.AsCommandFields();

            // Matching is case-insensitive through ToLower, so "NONE" also clears the list.
            if (parameters.Length == 0 || (parameters.Length == 1 && parameters[0].ToLower() == "none"))
            {
                _userFullSpectrumDataController.ActiveFullSpectrumChannelIndexes = new Int32[] { };

                textResult = "The Full Spectrum for all DUT channels has been disabled.";

                return new CommandResponse(CommandExitStatus.Success, textResult, null);
            }

            // The "all" keyword enables one index per DUT channel. A count of 4 gives indexes {0,
            // 1, 2, 3}.
            if (parameters.Length == 0 || (parameters.Length == 1 && parameters[0].ToLower() == "all"))
            {
                _userFullSpectrumDataController.ActiveFullSpectrumChannelIndexes = Enumerable.Range(0, _detectionController.UserDutChannelCount).ToArray();

                textResult = "The Full Spectrum for all DUT channels has been enabled.";

                return new CommandResponse(CommandExitStatus.Success, textResult, null);
            }


            int[] channels;

            try
            {
                // Convert.ToInt32 throws on non-numeric text, and the catch turns that into a
                // failure response. Each number is shifted to zero-based, and duplicates are kept
                // as given.
                channels = parameters.Select(s => Convert.ToInt32(s) - 1).ToArray();
            }
            catch
            {
                return new CommandResponse(CommandExitStatus.Failed, "One or more of the entries are not an integer.", null);
            }

            // Channels are bounded by the current UserDutChannelCount, not by the 1-16 constants.
            // Rejected values are reported back in 1-based form. With a count of 8, the input "0
            // 9" reports "0, 9".
            var invalidChannels = channels.Where(i => i < 0 || i >= _detectionController.UserDutChannelCount).Select(i => i + 1).ToArray();

            if (invalidChannels.Length > 0)
            {
                return new CommandResponse(CommandExitStatus.Failed, "invalid channel numbers: " + string.Join(", ", invalidChannels), null);
            }

            // The whole list is replaced only after every entry passes validation, so a failed
            // request leaves the previous list untouched.
            _userFullSpectrumDataController.ActiveFullSpectrumChannelIndexes = channels;

            return new CommandResponse(CommandExitStatus.Success, "The active full spectrum channels have been successfully updated.", null);
        }
    }
}
