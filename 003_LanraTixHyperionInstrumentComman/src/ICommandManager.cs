/*
 * Lets providers add and remove their commands, and lets servers attach to or detach from the
 * manager's request handler.
 */
namespace LanraTix.Hyperion.Instrument.Commanding
{
    public interface ICommandManager
    {
        void ConnectCommandProvider(ICommandProvider commandProvider);
        void DisconnectCommandProvider(ICommandProvider commandProvider);
        void ConnectServer(ICommandServer commandServer);
        void DisconnectServer(ICommandServer commandServer);
    }
}
