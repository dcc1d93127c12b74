/*
 * The signature every command handler has: it takes the request and returns the response.
 */
namespace LanraTix.Hyperion.Instrument.Commanding
{
    public delegate CommandResponse CommandDelegate(CommandRequest request);
}
