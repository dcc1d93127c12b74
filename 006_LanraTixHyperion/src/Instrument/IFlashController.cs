namespace LanraTix.Hyperion.Instrument
{
    public static class FlashSectorMap
    {
        /// <summary>
        /// Sector indexes passed to IFlashController; each configuration area fills one sector of
        /// BytesPerSector bytes.
        /// </summary>
        public const int InternalConfiguration = 128;
        public const int UserConfiguration = 129;
        public const int StartupConfiguration = 130;
        public const int OemConfiguration = 131;

        // This is a temporary sector utilized for block erase of multiple
        // sectors utilized to store sensor information.
        public const int Sensor = 144;
        public const int UserData = 240;
    }

    public interface IFlashController
    {
        int BytesPerSector { get; }
        /// <summary>
        /// Writes count bytes of buffer starting at offset into the sector; when isVerifyRequested
        /// is true the written data is checked.
        /// </summary>
        void WriteSector(int sectorIndex, byte[] buffer, int offset, int count, bool isVerifyRequested);
        byte[] ReadSector(int sectorIndex);
        void EraseSector(int sectorIndex);
        void BulkErase();
    }
}
