namespace LanraTix.Hyperion.Instrument.Commanding
{
    public interface ICommandManager
    {
        void ConnectCommandProvider(ICommandProvider commandProvider);
        void DisconnectCommandProvider(ICommandProvider commandProvider);
        void ConnectServer(ICommandServer commandProvider);
        void DisconnectServer(ICommandServer commandProvider);
    }
}
