/*
 * Exposes the handler slot that a manager fills with its request-processing method.
 */
using System;

namespace LanraTix.Hyperion.Instrument.Commanding
{
    public interface ICommandServer : INetworkService
    {
        Func<CommandRequest, CommandResponse> ProcessRequest { get; set; }
    }
}
