/*
 * Turns text commands into calls on one shared SsdFullSpectrumServer, so a client can record full
 * spectra to internal storage for a fixed time, read them back, set how many spectra are kept or
 * averaged, and poll progress. The Commands property binds seven command names to five handlers,
 * and each Get and Set pair shares one handler that branches on request.IsGetRequest. A typical
 * sequence is to set the divider and average, start a timed recording, poll the percent complete
 * until it reaches 100, then stream the stored spectra back. Both streaming handlers refuse to run
 * while the server reports Enabled, which is true from the start of a recording until Stop runs.
 */
using System;
using System.Text;
using LanraTix.Hyperion.Instrument.Commanding;

namespace LanraTix.Hyperion.Instrument.Server
{
    public class SsdFullSpectrumCommandProvider : ICommandProvider
    {
        /// <summary>
        /// The single server whose recording state, divider and averaging count every handler reads
        /// or changes; it is supplied by the constructor and never replaced.
        /// </summary>
        private SsdFullSpectrumServer _ssdFullSpectrumServer;


        public SsdFullSpectrumCommandProvider(SsdFullSpectrumServer ssdFullSpectrumServer)
        {
            _ssdFullSpectrumServer = ssdFullSpectrumServer;
        }


        public Command[] Commands
        {
            get
            {
                // A new array is built on each read of Commands. The Get and Set forms of the
                // divider and average commands point at the same handler method.
                Command[] ssdFullSpectrumCommands = { 
                    new Command("#StreamFullSpectrumToStorage", "Write full spectrum data to internal storage for a specified number of seconds.",StreamFullSpectrumToStorage,
                                                                    "Acquisition", true, false, Features.None),

                    new Command("#StreamFullSpectrumFromStorage", "Read full spectrum data from internal storage. After issueing this command continue to perform response reads until " +
                                                                    "a zero lenght content is received. This will indicate the end of the internally stored " +
                                                                    "data.", StreamFullSpectrumFromStorage,
                                                                    "Acquisition", true, false, Features.None),
                    
                    new Command("#SetFullSpectrumStreamToStorageDivider", "Set the value of the divider used when streaming full spectrum data to storage. For example, a value of 5, " +
                                                                        "will store every fifth value.",
                                                                     ConfigureFullSpectrumStreamToStorageDivider, "Acquisition", true, false, Features.None),
                    
                    new Command("#GetFullSpectrumStreamToStorageDivider", "Get the value of the divider used when streaming full spectrum data to storage. For example, a value of 5, " +
                                                                        "will store every fifth value.",
                                                                    ConfigureFullSpectrumStreamToStorageDivider, "Acquisition", true, false, Features.None),

                     new Command("#SetFullSpectrumStreamToStorageAverage", "Set the number of averages used when streaming full spectrum data to storage. For example, a value of 5, " +
                                                                        "will aveage 5 consecutive spectra and write the result to storage.",
                                                                    ConfigureFullSpectrumStreamToStorageAverage, "Acquisition", true, false, Features.None),

                     new Command("#GetFullSpectrumStreamToStorageAverage", "Get the number of averages used when streaming full spectrum data to storage. For example, a value of 5, " +
                                                                        "will aveage 5 consecutive spectra and write the result to storage.",
                                                                    ConfigureFullSpectrumStreamToStorageAverage, "Acquisition", true, false, Features.None),

                     new Command("#GetFullSpectrumStreamToStoragePercentComplete", "Get the status of the current stream to storage request as a percentage. Once the operation " +
                                                                                        "is complete 100 will be returned. The value will hold near 99% after the acquisition " +
                                                                                        "completes while the" +
                                                                    "storage media is unmounted.",
                                                                    ConfigureFullSpectrumStreamToStoragePercentComplete, "Acquisition", true, false, Features.None),

                };


                return ssdFullSpectrumCommands;
            }
        }




        /// <summary>
        /// Reports progress as text and as a four-byte integer in host byte order. While storage is
        /// in progress the server computes elapsed milliseconds / (duration × 1000), caps it at 1,
        /// scales it by 99 and truncates, so 5000 ms into a 10 s recording gives 0.5 × 99 = 49.5,
        /// reported as 49. The value stays at most 99 until Stop has joined the writer thread and
        /// unmounted the partition. It is 100 whenever no storage is in progress, including before
        /// any recording.
        /// </summary>
        private CommandResponse ConfigureFullSpectrumStreamToStoragePercentComplete(CommandRequest request)
        {
   
            CommandExitStatus exitStatus;
            string message;
            byte[] binaryContentBuffer;
            int percentComplete = _ssdFullSpectrumServer.PercentComplete;

            message = string.Format("The current operation is {0}% complete.", percentComplete);
            binaryContentBuffer = BitConverter.GetBytes((int)percentComplete);
            exitStatus = CommandExitStatus.Success;

            return new CommandResponse(exitStatus, message, binaryContentBuffer);            
        }

        private CommandResponse StreamFullSpectrumToStorage(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string message;
            byte[] binaryContentBuffer;
            uint durationInSeconds;
            // The argument must be exactly one field that parses as an unsigned integer from 1 to
            // DurationInSecondsMaximum (30). "10" records for ten seconds, while "0", "31", a
            // non-number or two fields fall to the failure branch.
            var fields = request.Content.AsCommandFields();

            // Checked first, so a second start during a recording fails whatever its argument.
            if (_ssdFullSpectrumServer.Enabled)
            {
                message = "Internal Full spectrum acquisition is already in progress.";
                binaryContentBuffer = null;
                exitStatus = CommandExitStatus.Failure; 
            }
            else if (fields.Length == 1 && fields[0].TryParseUInt32(out durationInSeconds) && durationInSeconds > 0 && durationInSeconds <= SsdFullSpectrumServer.DurationInSecondsMaximum)
            {
                // StreamToStorage starts the writer thread and arms a one-shot timer for duration
                // × 1000 ms (10 s gives 10000 ms), whose callback calls Stop. This handler
                // therefore returns before any data is written. StreamToStorage throws instead if
                // stored data is still being enumerated.
                _ssdFullSpectrumServer.StreamToStorage(durationInSeconds);
                message = "Full spectrum will be internally acquired for " + durationInSeconds + " seconds.";
                binaryContentBuffer = null;
                exitStatus = CommandExitStatus.Success; 
            }
            else
            {
                message = "Please specify a valid duration in seconds that is greater than 0 and less than or equal to" + SsdFullSpectrumServer.DurationInSecondsMaximum + " seconds.";
                binaryContentBuffer = null;
                exitStatus = CommandExitStatus.Failure; 
            }

            return new CommandResponse(exitStatus, message, binaryContentBuffer);            
        }

        /// <summary>
        /// Sends the stored spectra as a series of responses on the request stream before returning
        /// its own final response. Each stored record becomes one Success response carrying that
        /// record's bytes. The returned response has null content and a message with the record
        /// count. When no file exists the loop runs zero times, and only the final response, "0
        /// Full Spectra returned", is sent.
        /// </summary>
        private CommandResponse StreamFullSpectrumFromStorage(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string message;
            byte[] binaryContentBuffer;
  
            if (_ssdFullSpectrumServer.Enabled)
            {
                message = "Internal Full spectrum acquisition in progress must complete before the data can be returned.";
                binaryContentBuffer = null;
                exitStatus = CommandExitStatus.Failure; 
            }
            else
            {
                CommandResponse fullSpectrumResponse = new CommandResponse(CommandExitStatus.Success);
                int count = 0;

                // GetStoredFullSpectrum mounts the partition on the first iteration. Through its
                // finally block it unmounts the partition and clears its retrieval flag when the
                // foreach ends or is disposed. It yields the same buffer array for every record,
                // sized by the four-byte length at the head of the file, so each record must be
                // written out before the loop advances.
                foreach (byte[] fullSpectrum in _ssdFullSpectrumServer.GetStoredFullSpectrum())
                {
                    count++;
                    // One response object is reused for every record; only its Content changes.
                    fullSpectrumResponse.Content = fullSpectrum;
                    fullSpectrumResponse.WriteResponse(request.Stream);                   
                }

                message = count + " Full Spectra returned";
                binaryContentBuffer = null;
                exitStatus = CommandExitStatus.Success; 
            }

            return new CommandResponse(exitStatus, message, binaryContentBuffer);            
        }

        /// <summary>
        /// Get returns the divider as text and as a four-byte unsigned integer; Set parses and
        /// applies a new value.
        /// </summary>
        private CommandResponse ConfigureFullSpectrumStreamToStorageDivider(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string message;
            byte[] binaryContentBuffer;

            if (request.IsGetRequest)
            {
                message = string.Format("The stream to storage divider is currently {0}.", _ssdFullSpectrumServer.Divider);
                binaryContentBuffer = BitConverter.GetBytes((uint)_ssdFullSpectrumServer.Divider);
                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                int divider;
                var fields = request.Content.AsCommandFields();

                // Accepts exactly one integer of at least 1, matching the server setter, which
                // throws ArgumentOutOfRangeException below 1. The writer thread rereads the
                // divider for every cached buffer, so a change takes effect during a recording.
                // With 5 it keeps the 5th, 10th, 15th buffer and skips the rest, and with 1 it
                // keeps all of them.
                if (fields.Length == 1 && fields[0].TryParseInt32(out divider) && divider >= 1)
                {
                    _ssdFullSpectrumServer.Divider = divider;
                    // The message reads the property back after the assignment.
                    message = string.Format("The stream to storage divider has been set to {0}.", _ssdFullSpectrumServer.Divider);
                    binaryContentBuffer = null;
                    exitStatus = CommandExitStatus.Success; 
                }
                else
                {
                    message = "Please specify a valid data stream to storage divider that is greater than 1.";
                    binaryContentBuffer = null;
                    exitStatus = CommandExitStatus.Failure;
                }
            }

            return new CommandResponse(exitStatus, message, binaryContentBuffer);
        }

        /// <summary>
        /// Same get and set pattern as the divider handler, applied to the averaging count.
        /// </summary>
        private CommandResponse ConfigureFullSpectrumStreamToStorageAverage(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string message;
            byte[] binaryContentBuffer;

            if (request.IsGetRequest)
            {
                message = string.Format("The stream to storage average is currently {0}.", _ssdFullSpectrumServer.NumberOfAverages);
                binaryContentBuffer = BitConverter.GetBytes((uint)_ssdFullSpectrumServer.NumberOfAverages);
                exitStatus = CommandExitStatus.Success;
            }
            else
            {
                int average;
                var fields = request.Content.AsCommandFields();

                if (fields.Length == 1 && fields[0].TryParseInt32(out average) && average >= 1)
                {
                    // The writer thread copies this value into the device controller once, when a
                    // recording starts, and restores the controller's previous count when it ends.
                    // A change made during a recording therefore applies only to the next one.
                    _ssdFullSpectrumServer.NumberOfAverages = average;
                    message = string.Format("The stream to storage average has been set to {0}.", _ssdFullSpectrumServer.NumberOfAverages);
                    binaryContentBuffer = null;
                    exitStatus = CommandExitStatus.Success; 
                }
                else
                {
                    message = "Please specify a valid data stream to storage average that is greater than 1.";
                    binaryContentBuffer = null;
                    exitStatus = CommandExitStatus.Failure;
                }
            }

            return new CommandResponse(exitStatus, message, binaryContentBuffer);
        }
    }
}
