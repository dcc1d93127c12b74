/*
 * Persists and retrieves a single InstrumentConfiguration for a manager.
 */
namespace LanraTix.Hyperion.Instrument.Configuration
{
    public interface IConfigurationRepository
    {
        void Write(InstrumentConfiguration configuration);
        InstrumentConfiguration Read();
    }
}
