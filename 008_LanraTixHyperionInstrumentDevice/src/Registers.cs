namespace LanraTix.Hyperion.Instrument.Device
{
    /// <summary>
    /// The register names of the serial-flash engine and the temperature sensors, at the addresses
    /// that RegisterAddress gives them (the engine's registers in the order the flash controller
    /// uses them).
    /// </summary>
    public static class Registers
    {
        public const uint ExtEnable = RegisterAddress.FlashInitWrite;
        public const uint ExtLength = RegisterAddress.FlashBuildCmd;
        public const uint ExtTransactionSize = RegisterAddress.FlashWriteLength;
        public const uint ExtTransactionResponseLength = RegisterAddress.FlashReadLength;
        public const uint ExtInitiateTransaction = RegisterAddress.FlashExecuteCmd;
        public const uint ExtTransactionDone = RegisterAddress.SpiBusy;
        public const uint ExtResponseData = RegisterAddress.FlashInitRead;
        public const uint ExtResponse = RegisterAddress.FlashDataIn;
        public const uint TS = RegisterAddress.TemperatureSensors;
    }
}
