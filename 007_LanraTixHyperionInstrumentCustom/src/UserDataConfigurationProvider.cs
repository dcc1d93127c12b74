/*
 * Implements the configuration provider for user data with no effect: the constructor ignores its
 * controller, and both methods leave the configuration unchanged whether or not unit-specific
 * settings are requested.
 */
namespace LanraTix.Hyperion.Instrument.Customer
{
    using LanraTix.Hyperion.Instrument.Configuration;

    public class UserDataConfigurationProvider : IConfigurationProvider
    {
        public UserDataConfigurationProvider(UserDataController userDataController)
        {
        }
        public void GetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            if (includeUnitSpecificSettings)
            {
            }
        }
        public void SetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            if (includeUnitSpecificSettings)
            {
            }
        }
    }
}
