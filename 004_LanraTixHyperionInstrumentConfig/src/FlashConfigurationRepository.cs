/*
 * Stores one InstrumentConfiguration in a single flash sector. Write flattens the configuration to
 * the binary record format, compresses it and writes it to the sector; Read decompresses the
 * sector's contents and parses them back, yielding null if the version byte differs.
 */
using LanraTix.Hyperion.Extensions;
namespace LanraTix.Hyperion.Instrument.Configuration
{
    public class FlashConfigurationRepository : IConfigurationRepository
    {
        private const int _NumberOfSectors = 1;

        public FlashConfigurationRepository(IFlashController flashController, int sector)
        {
            _flashController = flashController;
            _sector = sector;
        }

        public void Write(InstrumentConfiguration configuration)
        {
            byte[] buffer = configuration.FlattenToBytes().Compress();
            _flashController.WriteSector(_sector, buffer, 0, buffer.Length, true);
        }

        public InstrumentConfiguration Read()
        {
            return InstrumentConfiguration.CreateFromBytes(_flashController.ReadSector(_sector).Decompress());
        }

        private IFlashController _flashController;
        private int _sector;
    }
}
