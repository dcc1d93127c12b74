/*
 * Declares a service that can be started, stopped and queried as enabled.
 */
namespace LanraTix.Hyperion.Instrument
{
    public interface INetworkService
    {
        bool Start();
        void Stop();
        bool Enabled { get; }
    }
}
