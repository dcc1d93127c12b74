/*
 * Exposes three acquisition commands that parse text fields and pass them to
 * PeakOffsetController's conversions between wavelength, count and time-of-flight offset. Each
 * success returns a message formatted to four decimals plus the full double as eight bytes from
 * BitConverter. Wrong field counts or unparsable fields return InvalidCommandParameter, and no
 * conversion runs.
 */
using System;
using LanraTix.Hyperion.Instrument.Commanding;

namespace LanraTix.Hyperion.Instrument.Device
{
    public class PeakOffsetCommandProvider : ICommandProvider
    {
        private PeakOffsetController _peakOffsetController;

        public PeakOffsetCommandProvider(PeakOffsetController peakOffsetController)
        {
            _peakOffsetController = peakOffsetController;
        }

        public Command[] Commands 
        {
            get
            {
                return new Command[] {
                    new Command("#ConvertWavelengthToCount", "Get the count (for the current speed) value that corresponds to the specified wavlength (in nanometers) and offset (in nanoseconds).", ConvertWavelengthToCount, "Acquisition", true),
                    new Command("#ConvertCountToWavelength", "Get the wavelength (in nm) that corresponds to the specified count.", ConvertCountToWavelength, "Acquisition", true),
                    new Command("#ShiftWavelengthByOffset", "Get the wavelength resulting from a time of flight offset. The offset is in nanoseconds and can be positive or negative.", ShiftWavelengthByOffset, "Acquisition", true),
                };
            }
        }

        private CommandResponse ConvertWavelengthToCount(CommandRequest request)
        {
            CommandResponse response;
            string[] fields = request.Content.AsCommandFields();
            double nominalWavelengthInNanometers;
            uint offset;

            // The offset is parsed as an unsigned integer, so a negative offset such as "-5" fails
            // here. ShiftWavelengthByOffset, by contrast, parses a signed one.
            if (fields.Length == 2 && fields[0].TryParseDouble(out nominalWavelengthInNanometers) && fields[1].TryParseUInt32(out offset) && offset >= 0)
            {
                double countAtWavelength = _peakOffsetController.WavelengthToCount(nominalWavelengthInNanometers, offset);
                // The text is rounded by {0:F4}, so 1234.56789 prints as "1234.5679". The byte
                // payload keeps the unrounded double.
                response = new CommandResponse(CommandExitStatus.Success, string.Format("The count corresponding to the wavelength is {0:F4}", countAtWavelength), BitConverter.GetBytes(countAtWavelength));
            }
            else
            {
                response = new CommandResponse(CommandExitStatus.InvalidCommandParameter, "Invalid data. Please specify a valid wavelength (in nm) and an offset (in ns).");
            }

            return response;
        }

        private CommandResponse ConvertCountToWavelength(CommandRequest request)
        {
            CommandResponse response;
            string[] fields = request.Content.AsCommandFields();
            double count;

            // Exactly one field is required, and the count may be fractional because it is parsed
            // as a double.
            if (fields.Length == 1 && fields[0].TryParseDouble(out count))
            {
                double wavelength = _peakOffsetController.CountToWavelength(count);
                response = new CommandResponse(CommandExitStatus.Success, string.Format("The wavelength (in nm) correspondig to the count is {0:F4}", wavelength), BitConverter.GetBytes(wavelength));
            }
            else
            {
                response = new CommandResponse(CommandExitStatus.InvalidCommandParameter, "Invalid data. Please specify a valid count.");
            }

            return response;
        }

        private CommandResponse ShiftWavelengthByOffset(CommandRequest request)
        {
            CommandResponse response;
            string[] fields = request.Content.AsCommandFields();
            double nominalWavelengthInNanometers;
            int offset;

            // Two fields are expected, such as "1550.0 -20", which asks for the wavelength 20 ns
            // earlier in time of flight.
            if (fields.Length == 2 && fields[0].TryParseDouble(out nominalWavelengthInNanometers) && fields[1].TryParseInt32(out offset))
            {
                double shiftedWavelength = _peakOffsetController.ShiftWavelengthByOffset(nominalWavelengthInNanometers, offset);
                response = new CommandResponse(CommandExitStatus.Success, string.Format("The shifted wavelength is {0:F4}", shiftedWavelength), BitConverter.GetBytes(shiftedWavelength));
            }
            else
            {
                response = new CommandResponse(CommandExitStatus.InvalidCommandParameter, "Invalid data. Please specify a valid wavelength (in nm) and an offset (in ns).");
            }

            return response;
        }
    }
}
