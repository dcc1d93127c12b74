using System;
using System.Threading;

namespace LanraTix.Hyperion.Instrument.Device
{

    /// <summary>
    /// This will call the event that the data controller uses to processed the incoming data whenever it is activated.
    /// ResetEvent and DataReceiver are set up by the DataController.RegisterDataReceiver method. Set IsActivated in DataController.ActivateReceiver and 
    /// DataController.DeactivateReceiver methods.
    /// </summary>
    internal class DataReceiver
    {
        /// <summary>
        /// UserPeakDataController passes itself as the tag, then uses the same object to activate
        /// and deactivate the receiver.
        /// </summary>
        internal DataReceiver(object tag, AutoResetEvent signal, Action<int> onReceivedDataError)
        {
            Tag = tag;
            Signal = signal;
            NotifyDataReceiveError = onReceivedDataError;
        }

        /// <summary>
        /// Object used to identify the receiver for activating / deactivating
        /// </summary>
        internal object Tag { get; private set; }
        /// <summary>
        /// Signal to trigger
        /// </summary>
        internal AutoResetEvent Signal { get; private set; }
        /// <summary>
        /// Called when an error is encountered while receiving data; the "new" index is provided as the argument.
        /// </summary>
        internal Action<int> NotifyDataReceiveError { get; private set; }
        /// <summary>
        /// Not set by the constructor, so a new receiver starts out inactive.
        /// </summary>
        internal bool IsActivated { get; set; }
    }
}
