/*
 * Supplies the commands a manager registers on connect and removes by name on disconnect.
 */
namespace LanraTix.Hyperion.Instrument.Commanding
{
    public interface ICommandProvider
    {
        Command[] Commands { get; }        
    }
}
