/*
 * Contract for components that add their settings to a configuration and apply settings from one.
 */
namespace LanraTix.Hyperion.Instrument.Configuration
{
    public interface IConfigurationProvider
    {
        void GetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings = true);
        void SetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings = true);
    }
}
