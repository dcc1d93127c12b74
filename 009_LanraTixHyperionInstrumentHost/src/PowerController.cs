using System;
using System.Threading;
using System.Threading.Tasks;

namespace LanraTix.Hyperion.Instrument.Host
{
    /// <summary>
    /// Reboots or powers off the instrument host after a short delay, so that the reply to the
    /// command still reaches the client. The instrument's run ends first, through the event that
    /// its main loop waits on.
    /// </summary>
    public class PowerController
    {
        private const int _DelayInMilliseconds = 2000;

        private AutoResetEvent _keepRunningEvent;

        public PowerController(AutoResetEvent keepRunningEvent)
        {
            _keepRunningEvent = keepRunningEvent;
        }

        /// <summary>
        /// Raised when a reboot or power off begins, with the command that the host runs.
        /// </summary>
        public event EventHandler<string> PowerStateChanging;

        public void Reboot()
        {
            ChangePowerState("/sbin/reboot");
        }

        public void Shutdown()
        {
            ChangePowerState("/sbin/poweroff");
        }

        private void ChangePowerState(string command)
        {
            var handler = PowerStateChanging;
            if (handler != null)
            {
                handler(this, command);
            }
            Task.Factory.StartNew(() =>
            {
                Thread.Sleep(_DelayInMilliseconds);
                _keepRunningEvent.Set();
                CommandShell.ExecuteCommand("/bin/sync");
                CommandShell.ExecuteCommand(command);
            });
        }
    }
}
