/*
 * Handles the detection commands of the instrument's command set by binding nine command names to
 * two handlers that share one DetectionSettingController. ConfigureDetectionSettings lists, reads,
 * adds, removes and updates whole detection settings, while ConfigureChannelDetectionSettingIds
 * reads and assigns the setting ID each channel uses. Both handlers split the request content into
 * fields, choose a branch from the request's Is...Request flags and return a CommandResponse with
 * text and, for reads, a binary payload built by ToConfigurationString and ToConfigurationBytes.
 * Every change to the setting collection is followed by SaveDetectionSettings. Channel numbers in
 * commands are 1-based and become 0-based indices before they reach the controller.
 */
using LanraTix.Hyperion.Instrument.Commanding;
using System;
using System.Linq;

namespace LanraTix.Hyperion.Instrument.Device
{
    /// <summary>
    /// Holds no state of its own beyond the controller, so every command reads and changes the
    /// controller's collection and channel assignments directly.
    /// </summary>
    public class DetectionSettingCommandProvider : ICommandProvider
    {
        private DetectionSettingController _detectionSettingController;

        public DetectionSettingCommandProvider(DetectionSettingController detectionSettingController)
        {
            _detectionSettingController = detectionSettingController;
        }

        /// <summary>
        /// Builds a new array on every get. Each entry pairs a command name and help text with its
        /// handler and the group "Detection". Several commands share one handler, which tells them
        /// apart only through the request's Is...Request flags and not through the command name.
        /// </summary>
        public Command[] Commands
        {
            get
            {
                return new Command[]
                {
                    new Command("#GetAvailableDetectionSettings", "Get the available user and preset peak detection settings that can be assigned to channels to determine the location of peak/valley features. IDs from 1-127 are user definable and 128-255 are fixed presets.", ConfigureDetectionSettings, "Detection"),
                    new Command("#GetDetectionSetting", "Get the peak detection settings for a specified ID (1-127 are user, 128-255 are preset).", ConfigureDetectionSettings, "Detection"),
                    new Command("#AddDetectionSetting", $"Add a new detection setting. The following paramters are required: ID (valid IDs for user created settings are {DetectionSettingController.UserMinimumId}-{DetectionSettingController.UserMaximumId}), name (length <= 32), description (length <= 128), boxcar filter length (in pm), difference filter length (in pm), lockout period (in pm), NTV period (in pm), threshold, and detection mode (0 => Valley, 1 => Peak). If the ID is already in use an error is returned.", ConfigureDetectionSettings, "Detection"),
                    new Command("#RemoveDetectionSetting", $"Remove the user detection setting with the specified ID ({DetectionSettingController.UserMinimumId}-{DetectionSettingController.UserMaximumId}). Settings currently assigned to a channel cannot be removed. ", ConfigureDetectionSettings, "Detection"),
                    new Command("#UpdateDetectionSetting", $"Update existing user detection setting with the specified ID ({DetectionSettingController.UserMinimumId}-{DetectionSettingController.UserMaximumId}). Any channel assigned to the preset immediately begin using the new values.", ConfigureDetectionSettings, "Detection"),
                    new Command("#SetChannelDetectionSettingId", $"Set the ID of the peak detection settings used to determine the location of peak/valley features.", ConfigureChannelDetectionSettingIds, "Detection"),
                    new Command("#GetChannelDetectionSettingId", $"Get the ID of the peak detection settings used to determine the location of peak/valley features.", ConfigureChannelDetectionSettingIds, "Detection"),
                    new Command("#GetAllChannelDetectionSettingIds", $"Get the IDs of the peak detection settings used to determine the location of peak/valley features for all of the channels.", ConfigureChannelDetectionSettingIds, "Detection"),
                    new Command("#RestoreAllChannelDetectionSettings", $"Get the peak detection settings for a specified ID (1-127 are user, 128-255 are preset).", ConfigureChannelDetectionSettingIds, "Detection", false),
                };
            }
        }

        /// <summary>
        /// Branches in order: get-available, get, remove, and then a final branch for all other
        /// requests. Inside that final branch IsAddRequest selects add, and any other request is
        /// handled as an update.
        /// </summary>
        private CommandResponse ConfigureDetectionSettings(CommandRequest request)
        {
            var fields = request.Content.AsCommandFields();
            if (request.IsGetAvailableRequest)
            {
                // The listing takes no arguments, so any field at all produces an error instead of
                // being ignored.
                if (fields.Length == 0)
                {
                    // OrderBy is deferred, so the sort runs twice: once for the text and once for
                    // the bytes. The text separates settings with a dashed line, but the binary
                    // payload is the records back to back with no count or separator. A reader has
                    // to walk it with the length prefixes, as ToDetectionSettings does.
                    var detectionSettings = _detectionSettingController.AvailableDetectionSettings.OrderBy(s => s.Id);
                    return new CommandResponse(CommandExitStatus.Success, string.Join("\r\n\r\n-----\r\n\r\n", detectionSettings.Select(detectionSetting => detectionSetting.ToConfigurationString())), detectionSettings.SelectMany(detectionSetting => detectionSetting.ToConfigurationBytes()).ToArray());
                }
                else
                {
                    return new CommandResponse(CommandExitStatus.Error, string.Format("Command does not accept any parameters."));
                }
            }
            else if (request.IsGetRequest)
            {
                byte id;
                // Needs exactly one field that parses as a byte. Both user and preset IDs can be
                // read here, and an ID with no matching setting yields the "does not exist" error
                // instead of an empty success.
                if (fields.Length == 1 && fields[0].TryParseByte(out id))
                {
                    var detectionSettings = _detectionSettingController.AvailableDetectionSettings.Where(s => s.Id == id).FirstOrDefault();
                    if (detectionSettings != null)
                    {
                        return new CommandResponse(CommandExitStatus.Success, detectionSettings.ToConfigurationString(), detectionSettings.ToConfigurationBytes());
                    }
                    else
                    {
                        return new CommandResponse(CommandExitStatus.Error, string.Format("Detection Setting with ID = {0} does not exist.", id));
                    }
                }
                else
                {
                    return new CommandResponse(CommandExitStatus.Error, "Please specify a valid ID from 1 to 255.");
                }
            }
            else if (request.IsRemoveRequest)
            {
                byte id;
                // All conditions must hold for a removal to go ahead: exactly one field, a byte ID
                // inside the user range and a true result from ExistsOrIsUnspecified. A failure in
                // any one of them gives the same message listing the valid user range.
                if (fields.Length == 1 && fields[0].TryParseByte(out id) && id >= DetectionSettingController.UserMinimumId && id <= DetectionSettingController.UserMaximumId && _detectionSettingController.ExistsOrIsUnspecified(id))
                {
                    // Collects the 1-based channel numbers whose assigned ID equals this ID. For
                    // example, channel IDs [130, 5, 5] with ID 5 give [2, 3]. A setting is removed
                    // only when no channel uses it.
                    var indices = _detectionSettingController.GetAllDutChannelDetectionSettingIds().Select((i, index) => new { Id = i, DutChannelIndex = index }).Where(x => x.Id == id).Select(x => x.DutChannelIndex + 1).ToArray();
                    if (indices.Length == 0)
                    {
                        // Removes the object that GetDetectionSettings returns for the ID and then
                        // persists the collection, so the removal survives a restart of the
                        // settings.
                        _detectionSettingController.AvailableDetectionSettings.Remove(_detectionSettingController.GetDetectionSettings(id));
                        _detectionSettingController.SaveDetectionSettings();
                        return new CommandResponse(CommandExitStatus.Success, string.Format("The detection setting with ID = {0} has been removed.", id));
                    }
                    else
                    {
                        return new CommandResponse(CommandExitStatus.Error, "The detection setting is in use on the following channels and cannot be removed: " + string.Join(" ", indices));
                    }
                }
                else
                {
                    return new CommandResponse(CommandExitStatus.Error, $"Please specify an exisiting USER ({DetectionSettingController.UserMinimumId}-" + $"{DetectionSettingController.UserMaximumId}) detection setting ID. Settings with an ID " + $"greater than {DetectionSettingController.UserMaximumId} are instrument presets and cannot be removed or updated.");
                }
            }
            else
            {
                byte id;
                UInt16 boxcarFilterLengthInPicometers;
                UInt16 differenceFilterLengthInPicometers;
                UInt16 lockoutPeriodInPicometers;
                UInt16 ntvPeriodInPicometers;
                int thresholdLevelPercent;
                byte detectionModeValue;

                // Expects exactly nine fields: ID, name, description, four UInt16 picometer values
                // (0 to 65535), an Int32 threshold and a byte mode. Name and description are taken
                // as raw text. A wrong field count or any failed parse skips to the generic error
                // at the end.
                if (fields.Length == 9 && fields[0].TryParseByte(out id) &&
                    fields[3].TryParseUInt16(out boxcarFilterLengthInPicometers) &&
                    fields[4].TryParseUInt16(out differenceFilterLengthInPicometers) &&
                    fields[5].TryParseUInt16(out lockoutPeriodInPicometers) &&
                    fields[6].TryParseUInt16(out ntvPeriodInPicometers) &&
                    fields[7].TryParseInt32(out thresholdLevelPercent) &&
                    fields[8].TryParseByte(out detectionModeValue))
                {
                    // Accepts only the Valley and Peak values. Any other mode byte also falls
                    // through to the generic error at the end.
                    if (detectionModeValue == (int)DetectionMode.Valley || detectionModeValue == (int)DetectionMode.Peak)
                    {
                        // An overlong name or description is cut to NameMaximumLength or
                        // DescriptionMaximumLength characters instead of being rejected.
                        string name = fields[1].Length > DetectionSettingController.NameMaximumLength ? fields[1].Substring(0, DetectionSettingController.NameMaximumLength) : fields[1];
                        string description = fields[2].Length > DetectionSettingController.DescriptionMaximumLength ? fields[2].Substring(0, DetectionSettingController.DescriptionMaximumLength) : fields[2];
                        if (fields[0].TryParseByte(out id))
                        {
                            // Rejects IDs outside the user range before add or update touches the
                            // collection, so preset IDs can never be created or replaced here.
                            if (id < DetectionSettingController.UserMinimumId || id > DetectionSettingController.UserMaximumId)
                            {
                                return new CommandResponse(CommandExitStatus.Error, "Only user settings can be added / updated / removed. Valid user IDs are from " + DetectionSettingController.UserMinimumId + " to " + DetectionSettingController.UserMaximumId + ".");
                            }
                        }
                        if (request.IsAddRequest)
                        {
                            // An add goes ahead only when ExistsOrIsUnspecified returns false for
                            // the ID. Otherwise the error names the setting that
                            // GetDetectionSettingName reports for that ID.
                            if (fields[0].TryParseByte(out id) && !_detectionSettingController.ExistsOrIsUnspecified(id))
                            {
                                var detectionSettings = new ChannelDetectionSettings(id, name, description, boxcarFilterLengthInPicometers, differenceFilterLengthInPicometers, lockoutPeriodInPicometers, ntvPeriodInPicometers, thresholdLevelPercent, (DetectionMode)detectionModeValue);
                                _detectionSettingController.AvailableDetectionSettings.Add(detectionSettings);
                                _detectionSettingController.SaveDetectionSettings();
                                return new CommandResponse(CommandExitStatus.Success, string.Format("Detection Setting with ID = {0} has been added: \r\n\r\n", id) + detectionSettings.ToConfigurationString());
                            }
                            else
                            {
                                return new CommandResponse(CommandExitStatus.Error, "The specified ID is already assigned to the detection setting named '" + _detectionSettingController.GetDetectionSettingName(id) + "'.");
                            }

                        }
                        else
                        {
                            // Update swaps the stored object for a newly built one instead of
                            // changing fields in place. The new values therefore reach a channel
                            // only when that channel is refreshed below.
                            if (fields[0].TryParseByte(out id) && _detectionSettingController.ExistsOrIsUnspecified(id))
                            {
                                var oldDetectionSetting = _detectionSettingController.GetDetectionSettings(id);
                                _detectionSettingController.AvailableDetectionSettings.Remove(oldDetectionSetting);
                                var newDetectionSetting = new ChannelDetectionSettings(id, name, description, boxcarFilterLengthInPicometers, differenceFilterLengthInPicometers, lockoutPeriodInPicometers, ntvPeriodInPicometers, thresholdLevelPercent, (DetectionMode)detectionModeValue);
                                _detectionSettingController.AvailableDetectionSettings.Add(newDetectionSetting);

                                // Uses 0-based indices here, unlike the 1-based numbers in the
                                // remove branch, because they go straight to
                                // RefreshDutChannelDetectionSettings. The number of indices is the
                                // channel count reported in the reply.
                                var indices = _detectionSettingController.GetAllDutChannelDetectionSettingIds().Select((i, index) => new { Id = i, DutChannelIndex = index }).Where(x => x.Id == id).Select(x => x.DutChannelIndex).ToArray();
                                foreach (var dutChannelIndex in indices)
                                {
                                    _detectionSettingController.RefreshDutChannelDetectionSettings(dutChannelIndex);
                                }

                                // Saves only after the channels are refreshed, so the stored
                                // collection and the channels in use match the same values.
                                _detectionSettingController.SaveDetectionSettings();
                                return new CommandResponse(CommandExitStatus.Success, string.Format("Detection Setting updated ({0} channels updated):\r\n\r\n", indices.Length) + newDetectionSetting.ToConfigurationString());
                            }
                            else
                            {
                                return new CommandResponse(CommandExitStatus.Error, "The specified ID does not exist and thus cannot be updated. Try using #AddDetectionSetting.");
                            }
                        }
                    }
                }

                // Reached whenever parsing fails, the field count is not nine or the mode is
                // neither Valley nor Peak.
                return new CommandResponse(CommandExitStatus.Error, $"One or more of the specified values are invalid. Please specify an unused ID, name, description, boxcar filter length in pm, difference filter length in pm, lockout period in pm, NTV period in pm, threshold, and detection mode (0 - {DetectionMode.Valley}, 1 - {DetectionMode.Peak}).");
            }
        }

        /// <summary>
        /// Each branch fills message, binaryMessage and exitStatus, and one CommandResponse is
        /// built at the end. The branches are checked in order: get-available, get-all, get,
        /// restore, and then set for all other requests.
        /// </summary>
        private CommandResponse ConfigureChannelDetectionSettingIds(CommandRequest request)
        {
            var fields = request.Content.AsCommandFields();

            string message;
            byte[] binaryMessage;
            CommandExitStatus exitStatus;

            if (request.IsGetAvailableRequest)
            {
                if (fields.Length == 0)
                {
                    // Builds the same sorted text and concatenated binary listing as the
                    // get-available branch of ConfigureDetectionSettings.
                    var detectionSettings = _detectionSettingController.AvailableDetectionSettings.OrderBy(s => s.Id);
                    message = string.Join("\r\n\r\n-----\r\n\r\n", detectionSettings.Select(detectionSetting => detectionSetting.ToConfigurationString()));
                    binaryMessage = detectionSettings.SelectMany(detectionSetting => detectionSetting.ToConfigurationBytes()).ToArray();
                    exitStatus = CommandExitStatus.Success;
                }
                else
                {
                    message = string.Format("Command does not accept any parameters.");
                    binaryMessage = null;
                    exitStatus = CommandExitStatus.Error;
                }
            }
            else if (request.IsGetAllRequest)
            {
                if (fields.Length == 0)
                {
                    // The IDs come in channel-index order and are returned unchanged as the binary
                    // payload, one byte per channel. The text pads each line as "{0,2} - {1,3} -
                    // {2}", so channel 1 using ID 130 starts with " 1 - 130 - ".
                    var detectionSettingIds = _detectionSettingController.GetAllDutChannelDetectionSettingIds();
                    message = "The channel detection setting ID are:\r\n\r\n" + "\t" + string.Join("\r\n\t", detectionSettingIds.Select((i, index) => String.Format("{0,2} - {1,3} - {2}", index + 1, i, _detectionSettingController.GetDetectionSettingName(i))));
                    binaryMessage = detectionSettingIds;
                    exitStatus = CommandExitStatus.Success;
                }
                else
                {
                    message = string.Format("Command does not accept any parameters.");
                    binaryMessage = null;
                    exitStatus = CommandExitStatus.Error;
                }
            }
            else if (request.IsGetRequest)
            {
                if (fields.Length == 1 && fields[0].TryParseInt32(out var channelNumber))
                {
                    // The channel number in the command is 1-based, so channel 3 is read from
                    // index 2.
                    var dutChannelIndex = channelNumber - 1;
                    byte detectionSettingId = _detectionSettingController.GetDutChannelDetectionSettingId(dutChannelIndex);
                    message = string.Format("The detection setting ID for Channel {0} is {1} - {2}.", channelNumber, detectionSettingId, _detectionSettingController.GetDetectionSettingName(detectionSettingId));
                    // Widens the ID to Int16 before BitConverter, so the payload is two bytes in
                    // machine byte order. For example, ID 130 gives 0x82 0x00 on a little-endian
                    // machine.
                    binaryMessage = BitConverter.GetBytes((Int16)detectionSettingId);
                    exitStatus = CommandExitStatus.Success;
                }
                else
                {
                    message = string.Format("Please specify a valid channel number.");
                    binaryMessage = null;
                    exitStatus = CommandExitStatus.Error;
                }
            }
            else if (request.IsRestoreRequest)
            {
                // Takes no parameters and does not check the fields, so any content sent with the
                // restore command is ignored.
                _detectionSettingController.RestoreDutChannelDetectionSettings();
                message = "The individual detection settings specifed by each Channels ID have been restored to the active settings.";
                binaryMessage = null;
                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                // Expects exactly two fields: a channel number parsed as Int32 and a setting ID
                // parsed as a byte. The ID must pass ExistsOrIsUnspecified before the controller
                // is asked to assign it.
                if (fields.Length == 2 && fields[0].TryParseInt32(out var channelNumber) && fields[1].TryParseByte(out var detectionSettingId))
                {
                    var dutChannelIndex = channelNumber - 1;
                    if (_detectionSettingController.ExistsOrIsUnspecified(detectionSettingId))
                    {
                        _detectionSettingController.SetDutChannelDetectionSettingId(dutChannelIndex, detectionSettingId, true, false);
                        message = String.Format("The detection setting ID for Channel {0} has been set to '{1}' (ID = {2}).", channelNumber, _detectionSettingController.GetDetectionSettingName(detectionSettingId), detectionSettingId);
                        exitStatus = CommandExitStatus.Success;
                    }
                    else
                    {
                        message = String.Format("Channel Detection Setting with ID = {0} does not exist.", detectionSettingId);
                        exitStatus = CommandExitStatus.Error;
                    }
                    // Set replies carry no binary payload, whether they succeed or fail.
                    binaryMessage = null;
                }
                else
                {
                    message = string.Format("Please specify a valid channel number and the ID of a valid channel detection setting. The list can be retrieved using the #GetAvailableDetectionSettings.");
                    binaryMessage = null;
                    exitStatus = CommandExitStatus.Error;
                }
            }

            return new CommandResponse(exitStatus, message, binaryMessage);
        }
    }
}
