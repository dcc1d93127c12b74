/*
 * Exposes two internal commands that move raw binary test-pattern data between a command request
 * and the simulation controller. Both handlers take the channel number from the first content byte
 * and leave the range check to the controller. ReadRam packs the returned 16-bit values into a
 * byte array, and WriteRam unpacks the bytes after the channel into 16-bit values. Any exception
 * becomes an Error response carrying only the exception message.
 */
using LanraTix.Hyperion.Instrument.Commanding;
using System;

namespace LanraTix.Hyperion.Instrument.Test
{
    /// <summary>
    /// Provides a set of instrument-specific commands for manipulating test patterns.
    /// </summary>
    public class SimulationCommandProvider : ICommandProvider
    {
        private SimulationController _simulationController;

        /// <summary>
        /// Initializes a new instance of the <see cref="SimulationCommandProvider" /> class.
        /// </summary>
        /// <param name="simulationController">The simulation controller with which to work.</param>
        public SimulationCommandProvider(SimulationController simulationController)
        {
            _simulationController = simulationController;
        }

        /// <summary>Gets a collection of commands for testing and debugging the Sensor.</summary>
        /// <returns>Returns a collection of commands for testing and debugging the Sensor.</returns>
        public Command[] Commands
        {
            get
            {
                return new[]
                {
                    new Command("#ReadRam", "Read data from the test pattern RAM. The command takes one parameters: channel number (as a byte) to retrieve. Valid values are 1-4.", ReadRam, "Testing", internalCommand : true),
                    new Command("#WriteRam", "Write data to the test pattern RAM. The command takes two parameters: channel number (as a byte) and an array of unsigned 16-bit numbers (little endian). Valid values are 1-4.", WriteRam, "Testing", internalCommand : true)
                };
            }
        }

        private CommandResponse ReadRam(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string message;
            byte[] returnContent;

            try
            {
                // An empty content array makes this index throw, and the catch turns that into an
                // Error response.
                int channelNumber = request.Content[0];

                ushort[] ramContents = _simulationController.ReadTestPattern(channelNumber);

                returnContent = new byte[ramContents.Length * 2];
                // BlockCopy copies two bytes per value in memory order, so 20000 values become
                // 40000 bytes.
                Buffer.BlockCopy(ramContents, 0, returnContent, 0, ramContents.Length * 2);

                message = $"{ramContents.Length} values read from channelNumber {channelNumber} Test Pattern RAM.";
                exitStatus = CommandExitStatus.Complete;
            }
            catch (Exception e)
            {
                message = e.Message;
                returnContent = null;
                exitStatus = CommandExitStatus.Error;
            }

            return new CommandResponse(exitStatus, message, returnContent);
        }

        private CommandResponse WriteRam(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string message;
            byte[] returnContent;

            try
            {
                // As in ReadRam, the byte is used unchecked here and the controller rejects
                // anything outside 1 to 4.
                int channelNumber = request.Content[0];

                // The bytes after the channel form the values, and integer division drops an odd
                // trailing byte, so 40001 content bytes give 20000 values.
                ushort[] values = new ushort[(request.Content.Length - 1) / 2];
                Buffer.BlockCopy(request.Content, 1, values, 0, values.Length * 2);

                // The controller rejects any count other than its fixed per-channel size, so a
                // short payload ends as an Error response.
                _simulationController.WriteTestPattern(channelNumber, values);

                returnContent = null;
                // The reported count is the number of values decoded, which is only reached after
                // the controller accepted them.
                message = $"{values.Length} values written to channelNumber {channelNumber} Test Pattern RAM.";
                exitStatus = CommandExitStatus.Complete;
            }
            catch (Exception e)
            {
                message = e.Message;
                returnContent = null;
                exitStatus = CommandExitStatus.Error;
            }

            return new CommandResponse(exitStatus, message, returnContent);
        }
    }
}
