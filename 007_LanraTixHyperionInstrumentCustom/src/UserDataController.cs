/*
 * Stores up to eight user-data blocks in consecutive flash sectors, starting at
 * FlashSectorMap.UserData. Each sector holds a 2-byte length prefix followed by the content.
 * SetUserData builds that layout and writes it. GetUserData reads the sector back and uses the
 * prefix to cut out the content. Indexes here are zero-based, 0-7.
 */
namespace LanraTix.Hyperion.Instrument.Customer
{
    using System;
    using System.Linq;

    public class UserDataController
    {
        private const int _MinimumIndex = 0;
        private const int _MaximumIndex = 7;
        private const int _UserDataSectorIndex = FlashSectorMap.UserData;
        private readonly int _MaximumContentSizeInBytes;
        private const int _ContentLengthOffsetInBytes = 0;
        private const int _ContentLengthSizeInBytes = 2;
        private const int _ContentOffsetInBytes = _ContentLengthOffsetInBytes + _ContentLengthSizeInBytes;
        private IFlashController _flashController;
        public UserDataController(IFlashController flashController)
        {
            _flashController = flashController;
            // The content limit is the sector size minus the 2-byte prefix. A 4096-byte sector
            // allows 4094 bytes.
            _MaximumContentSizeInBytes = _flashController.BytesPerSector - _ContentLengthSizeInBytes;
        }
        internal void SetUserData(int index, byte[] contents)
        {
            if ((index < _MinimumIndex) || (index > _MaximumIndex))
            {
                throw new Exception("The specified location is invalid.");
            }
            if ((contents == null) || (contents.Length > _MaximumContentSizeInBytes))
            {
                throw new Exception("Invalid contents. The size of the contents must be" +
                    "less than " + _MaximumContentSizeInBytes + " bytes");
            }
            var sector = new byte[contents.Length + _ContentLengthSizeInBytes];
            // The length is written as a UInt16 in BitConverter's byte order, and GetUserData
            // reads it back the same way.
            Array.Copy(BitConverter.GetBytes((UInt16)contents.Length), 0, sector, _ContentLengthOffsetInBytes, _ContentLengthSizeInBytes);
            Array.Copy(contents, 0, sector, _ContentOffsetInBytes, contents.Length);
            // Location index 3 writes sector UserData + 3, so each location owns exactly one
            // sector.
            var sectorIndex = _UserDataSectorIndex + index;
            _flashController.WriteSector(sectorIndex, sector, 0, sector.Length, true);
        }
        internal byte[] GetUserData(int locationIndex)
        {
            if ((locationIndex < _MinimumIndex) || (locationIndex > _MaximumIndex))
            {
                throw new Exception("The specified location is invalid.");
            }
            var flash = _flashController.ReadSector(_UserDataSectorIndex + locationIndex);
            // The stored length is capped at the maximum, so a prefix read from unwritten or
            // corrupted flash cannot request more than a sector's worth of content.
            var numberOfBytes = Math.Min(BitConverter.ToUInt16(flash, _ContentLengthOffsetInBytes), _MaximumContentSizeInBytes);
            var contents = new byte[numberOfBytes];
            Array.Copy(flash, _ContentOffsetInBytes, contents, 0, numberOfBytes);
            return contents;
        }
    }
}
