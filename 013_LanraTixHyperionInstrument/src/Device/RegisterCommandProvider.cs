/*
 * Exposes three diagnostic commands that pass text requests to the device driver: read one
 * register, write one or more registers, and cancel pending reads. Each Command is bound to one
 * private handler. The read and write handlers split the request content into fields and convert
 * them to unsigned integers. They turn any exception into an Error response with a prefixed
 * message. The cancel handler has no such guard, and all handlers share only the driver given to
 * the constructor.
 */
using LanraTix.Hyperion.Instrument.Commanding;
using LanraTix.Hyperion.Instrument.Device;
using System;
using System.Linq;
using System.Text;

namespace LanraTix.Hyperion.Instrument.Device
{
    /// <summary>
    /// Provides a set of instrument-specific commands for reading and writing device registers.
    /// </summary>
    public class RegisterCommandProvider : ICommandProvider
    {
        private IDeviceDriver _deviceDriver;

        /// <summary>
        /// Initializes a new instance of the <see cref="RegisterCommandProvider" /> class.
        /// </summary>
        /// <param name="deviceDriver">The device driver with which to work.</param>
        public RegisterCommandProvider(IDeviceDriver deviceDriver)
        {
            _deviceDriver = deviceDriver;
        }

        /// <summary>Gets a collection of commands for testing and debugging the Sensor.</summary>
        /// <returns>Returns a collection of commands for testing and debugging the Sensor.</returns>
        public Command[] Commands
        {
            get
            {
                // Each get builds a new array of new Command objects.
                return new[]
                {
                    new Command("#ReadRegister", "Read the specified device register address.", ReadRegister, "Testing"),
                    new Command("#WriteRegister", "Write value to the specified device register address.", WriteRegister, "Testing"),
                    new Command("#CancelPendingReads", "Cancel any pending reads to the hardware.", CancelPendingReads, "Acquisition")
                };
            }
        }

        private CommandResponse ReadRegister(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string message;
            byte[] returnContent;

            try
            {
                string[] fields = request.Content.AsCommandFields();

                uint address = fields[0].ToUInt32();
                // The second argument is true only when the address is the sole field. Any further
                // field makes it false, and the message then labels the read CACHED instead of
                // HARDWARE.
                uint value = _deviceDriver.ReadRegister(address, fields.Length == 1);

                message = String.Format("[{2}] Value {0} (0x{0:X8}) read from address 0x{1:X8}.", value, address, fields.Length == 1 ? "HARDWARE" : "CACHED");
                // The reply content is the four bytes of the value in the machine's byte order.
                returnContent = BitConverter.GetBytes(value);
                exitStatus = CommandExitStatus.Complete;
            }
            catch (Exception e)
            {
                message = "The following error occured proccessing command: " + e.Message;
                returnContent = null;
                exitStatus = CommandExitStatus.Error;
            }

            return new CommandResponse(exitStatus, message, returnContent);
        }

        private CommandResponse WriteRegister(CommandRequest request)
        {
            CommandExitStatus exitStatus;
            string message;
            byte[] returnContent;

            try
            {
                int count = 0;
                uint value = 0;
                uint address = 0;

                string[] fields = request.Content.AsCommandFields();

                // Fields are taken as address/value pairs, and integer division drops an unpaired
                // last field, so five fields write two registers. If a conversion or write throws
                // partway through, the earlier pairs stay written but the response reports Error.
                for (int i = 0; i < fields.Length / 2; i++)
                {
                    address = fields[i * 2].ToUInt32();
                    value = fields[i * 2 + 1].ToUInt32();

                    _deviceDriver.WriteRegister(address, value);
                    count++;
                }

                // With exactly two fields the single write is described. Any other count,
                // including zero fields, reports how many pairs were written.
                message = fields.Length == 2 ? $"Value {value} (0x{value:X8}) written to address 0x{address:X8}" : $"{count} address/value pairs were written.";
                returnContent = null;
                exitStatus = CommandExitStatus.Complete;
            }
            catch (Exception e)
            {
                message = "The following error occured proccessing command: " + e.Message;
                returnContent = null;
                exitStatus = CommandExitStatus.Error;
            }

            return new CommandResponse(exitStatus, message, returnContent);
        }

        private CommandResponse CancelPendingReads(CommandRequest request)
        {
            // There is no try/catch here, so a driver exception leaves this method instead of
            // becoming an Error response.
            _deviceDriver.CancelPendingReads();

            return new CommandResponse(CommandExitStatus.Complete, "Request to cancel all pending reads has been issued.");
        }
    }
}
