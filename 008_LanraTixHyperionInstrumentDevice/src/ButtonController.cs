/*
 * Runs a background thread that keeps asking the device driver for the next button release and
 * raises ButtonReleased with each value it returns. StartMonitoring and StopMonitoring set a
 * shared flag that the loop checks between driver calls. Handlers run on the monitoring thread,
 * not on the caller's thread.
 */
namespace LanraTix.Hyperion.Instrument.Device
{
    using System;
    using System.Threading;

    public class ButtonController
    {
        private IDeviceDriver _deviceDriver;
        private Thread _buttonMonitoringThread;
        private bool _buttonMonitoringEnabled;

        public ButtonController(IDeviceDriver deviceDriver)
        {
            _deviceDriver = deviceDriver;
        }

        public void StartMonitoring()
        {
            if (!_buttonMonitoringEnabled)
            {
                _buttonMonitoringEnabled = true;
                _buttonMonitoringThread = new Thread(MonitorButton);
                _buttonMonitoringThread.IsBackground = true;
                _buttonMonitoringThread.Name = @"Button Monitoring";
                _buttonMonitoringThread.Start();
            }
        }

        public void StopMonitoring()
        {
            if (_buttonMonitoringEnabled)
            {
                _buttonMonitoringEnabled = false;
                // Clearing the flag alone can't end the loop while it is blocked inside
                // GetNextButtonRelease, so the thread is aborted and then given 100 ms to finish.
                _buttonMonitoringThread.Abort();
                if (_buttonMonitoringThread.Join(100))
                {
                    Console.WriteLine("Button Monitor stopped.");
                }
                else
                {
                    Console.WriteLine("Button Monitor failed to stop!");
                }
            }
            else
            {
                Console.WriteLine("Button Monitor already stopped!");
            }
        }

        public event EventHandler<int> ButtonReleased;
        private void OnButtonReleased(int pressedTimeInMilliseconds)
        {
            var handler = ButtonReleased;
            if (handler != null)
            {
                handler(this, pressedTimeInMilliseconds); 
            }
        }

        private void MonitorButton()
        {
            while (_buttonMonitoringEnabled)
            {
                // Each value the driver returns goes straight to subscribers as the pressed time,
                // and the flag is checked again only after that call returns.
                OnButtonReleased(_deviceDriver.GetNextButtonRelease());
            }
        }
    }
}
