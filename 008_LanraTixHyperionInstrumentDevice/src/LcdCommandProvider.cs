/*
 * Offers four host commands that read or set the front-panel LCD brightness and contrast. Each
 * Get/Set pair shares one handler, which branches on request.IsGetRequest. A get returns a text
 * message plus the value as four bytes. A set needs exactly one field that parses as an unsigned
 * integer inside the allowed range; any other input returns InvalidCommandParameter and leaves the
 * controller unchanged.
 */
using LanraTix.Hyperion.Instrument.Commanding;
using System;

namespace LanraTix.Hyperion.Instrument.Device
{
    public class LcdCommandProvider : ICommandProvider
    {
        private LcdController _lcdController;

        public LcdCommandProvider(LcdController lcdController)
        {
            _lcdController = lcdController;
        }

        public Command[] Commands
        {
            get
            {
                // A new array is built on every read of Commands.
                return new Command[] {
                    new Command("#GetLcdBrightness", "Get brightness setting for the front panel LCD dislay. Values range from 1 to 8.", ConfigureBrightness, "Host", false),
                    new Command("#SetLcdBrightness", "Set brightness setting for the front panel LCD dislay. Valid value are from 1 to 8.", ConfigureBrightness, "Host", false),
                    new Command("#GetLcdContrast", "Get contrast setting for the front panel LCD dislay. Values range from 1 to 50.", ConfigureContrast, "Host", false),
                    new Command("#SetLcdContrast", "Set contrast setting for the front panel LCD dislay. Valid value are from 1 to 50.", ConfigureContrast, "Host", false)
                };
            }
        }

        private CommandResponse ConfigureBrightness(CommandRequest request)
        {
            CommandResponse response;

            if (request.IsGetRequest)
            {
                // Widening the byte to uint makes BitConverter.GetBytes produce a four-byte
                // payload in the machine's byte order: brightness 5 becomes four bytes rather than
                // one.
                uint brightness = _lcdController.Brightness;
                response = new CommandResponse(
                    CommandExitStatus.Success,
                    string.Format("The brightness is {0}.", brightness),
                    BitConverter.GetBytes(brightness));
            }
            else
            {
                string[] fields = request.Content.AsCommandFields();
                uint brightness;

                // The checks short-circuit, so the range is tested only after a successful parse.
                // Input "0", "9", "x" or "3 4" is rejected. Because the range stops at 8, the cast
                // to byte below loses nothing.
                if (fields.Length == 1 && fields[0].TryParseUInt32(out brightness) && brightness >= 1 && brightness <= 8)
                {
                    _lcdController.Brightness = (byte)brightness;
                    response = new CommandResponse(
                        CommandExitStatus.Success,
                        string.Format("The brightness has been set to {0}.", brightness));
                }
                else
                {
                    response = new CommandResponse(
                        CommandExitStatus.InvalidCommandParameter,
                        string.Format("Invalid brightness value. Please specify a value from {0} to {1}.", 1, 8));
                }
            }

            return response;
        }

        private CommandResponse ConfigureContrast(CommandRequest request)
        {
            CommandResponse response;

            if (request.IsGetRequest)
            {
                uint contrast = _lcdController.Contrast;
                response = new CommandResponse(
                    CommandExitStatus.Success,
                    string.Format("The contrast is {0}.", contrast),
                    BitConverter.GetBytes(contrast));
            }
            else
            {
                string[] fields = request.Content.AsCommandFields();
                uint contrast;

                // The same rules apply as for brightness, with a range of 1 to 50. Any accepted
                // value fits in the byte cast below.
                if (fields.Length == 1 && fields[0].TryParseUInt32(out contrast) && contrast >= 1 && contrast <= 50)
                {
                    _lcdController.Contrast = (byte)contrast;
                    response = new CommandResponse(
                        CommandExitStatus.Success,
                        string.Format("The contrast has been set to {0}.", contrast));
                }
                else
                {
                    response = new CommandResponse(
                        CommandExitStatus.InvalidCommandParameter,
                        string.Format("Invalid contrast value. Please specify a value from {0} to {1}.", 1, 50));
                }
            }

            return response;
        }
    }
}
