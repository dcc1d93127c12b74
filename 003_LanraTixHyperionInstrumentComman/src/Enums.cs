using System;

namespace LanraTix.Hyperion.Instrument.Commanding
{
    public enum CommandExitStatus : byte
    {
        Success = 0,
        Error = 1,
    }

    [Flags]
    public enum CommandOptions : uint
    {
        None = 0,
        SuppressMessage = 1 << 0,
        SuppressContent = 1 << 1,
        CompressResponse = 1 << 2,
    }
}
