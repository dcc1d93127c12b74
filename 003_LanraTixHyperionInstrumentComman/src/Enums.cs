using System;

namespace LanraTix.Hyperion.Instrument.Commanding
{
    /// <summary>
    /// One byte because the response header holds status in a single byte. The aliases share
    /// values, so code can't tell them apart.
    /// </summary>
    public enum CommandExitStatus : byte
    {
        Success = 0,
        Error = 1,
        // Names used by the providers; bit 0 stays the error flag on the wire.
        Complete = Success,
        Failure = Error,
        Failed = Error,
        Failed_IncorrectArguments = Error,
        ArgumentOutOfRange = Error,
        InvalidCommandParameter = Error,
        InvalidArgument = Error,
        InputError = Error,
        ExecutionError = Error,
    }

    /// <summary>
    /// Requests carry 16 bits of options and responses 8, so higher flags never reach the wire.
    /// </summary>
    [Flags]
    public enum CommandOptions : uint
    {
        None = 0,
        SuppressMessage = 1 << 0,
        SuppressContent = 1 << 1,
        CompressResponse = 1 << 2,
        MachineSerialize = 1 << 3,
        // Names used by the providers and servers for the flags above.
        SuppressOutput = SuppressMessage,
        Binary = SuppressMessage,
        BinaryData = SuppressMessage,
        Compress = CompressResponse,
        GZipCompress = CompressResponse,
        // A client's plain request: the whole message and content, uncompressed.
        InstrumentTransaction = None,
    }
}
