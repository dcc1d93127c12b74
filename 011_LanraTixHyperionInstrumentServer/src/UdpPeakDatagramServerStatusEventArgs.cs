/*
 * Carries whether UDP peak datagram transmission was switched on or off to StatusChanged handlers.
 */
using System;

namespace LanraTix.Hyperion.Instrument.Server
{
    public class UdpPeakDatagramServerStatusEventArgs : EventArgs
    {
        public UdpPeakDatagramServerStatusEventArgs(bool isEnabled)
        {
            IsEnabled = isEnabled;
        }

        public bool IsEnabled
        {
            get;
        }
    }
}
