/*
 * Turns the two readings packed into the TS register into temperatures at 0.03125 per count.
 */
namespace LanraTix.Hyperion.Instrument.Device
{
    public class DiagnosticController
    {
        IDeviceDriver _deviceDriver;

        public DiagnosticController(IDeviceDriver deviceDriver)
        {
            _deviceDriver = deviceDriver;
        }

        internal double GetFbgTemperature()
        {
            uint msblsb = _deviceDriver.ReadRegister(Registers.TS, true);

            // Bits 0 to 13 form a signed count: the shift and short cast drop bits 14 and 15, and
            // the arithmetic right shift sign-extends. For example, 0x0020 becomes 128, then 32,
            // giving 1.0.
            int lsb = (short)((msblsb & 0x0000FFFF) << 2);

            lsb >>= 2;

            return lsb * 0.03125;
        }

        internal double GetBoardTemperature()
        {
            uint msblsb = _deviceDriver.ReadRegister(Registers.TS, true);

            // Register bits 16 to 29 land in bits 2 to 15 here and are decoded like the low half.
            int msb = (short)((msblsb & 0xFFFF0000) >> 14);
            msb >>= 2;

            return msb * 0.03125;
        }
    }
}
