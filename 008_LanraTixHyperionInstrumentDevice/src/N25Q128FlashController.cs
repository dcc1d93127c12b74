/*
 * Drives a serial NOR flash through a register-based transaction engine on the device driver,
 * treating it as 248 sectors of 64 KiB built from 256-byte pages. Every public operation goes
 * through AccessFlash, which packs an opcode, a 24-bit address and an optional payload into
 * register writes, starts the transaction and spins until it finishes. Erase and program commands
 * are preceded by a WriteEnable and followed by polling the flag status register until the chip
 * reports ready. Writing a sector always erases it first, then programs it page by page with
 * optional readback.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace LanraTix.Hyperion.Instrument.Device
{
    public class N25Q128FlashController : IFlashController
    {
        /// <summary>
        /// 248 sectors of 65536 bytes end at 0xF80000, so every sector address still fits in the
        /// 24-bit address AccessFlash sends.
        /// </summary>
        const int _NumberOfSectors = 248;
        // NOTE! The file could be up to 4.5 MB and needs to be stored on the flash. 
        // Subsequently, we need 5 MB max in the flash to store all 1024 laser grid data. 
        // Therefore we expand the sector size so that we can store higher order grid file sizes directly.
        const int _BytesPerSector = 65536;
        /// <summary>
        /// A page program writes at most one page, so a full sector takes 256 page transactions.
        /// </summary>
        const int _BytesPerPage = 256;

        readonly IDeviceDriver _deviceAccess;

        public N25Q128FlashController(IDeviceDriver deviceAccess)
        {
            _deviceAccess = deviceAccess;
        }

        public int BytesPerSector{ get { return _BytesPerSector; } }

        /// <summary>
        /// Only indices past the last sector are rejected. The erase address is the sector start,
        /// so sector 3 sends 3 * 65536 = 0x030000.
        /// </summary>
        public void EraseSector(int sectorIndex)
        {
            if(sectorIndex + 1 > _NumberOfSectors)
                throw new ArgumentException(string.Format("Invalid sectror channelIndex {0}. Flash contains {1} sectors.", sectorIndex, _NumberOfSectors));

            Console.WriteLine("erase => "+sectorIndex);
            AccessFlash(FlashCommand.WriteEnable);
            AccessFlash(FlashCommand.SectorErase, sectorIndex * BytesPerSector);
        }

        /// <summary>
        /// Because the whole sector is erased first, any bytes of it beyond count are left erased.
        /// offset and count must lie within buffer or BlockCopy throws, and a count of 0 erases the
        /// sector and programs nothing.
        /// </summary>
        public void WriteSector(int sectorIndex, byte[] buffer, int offset, int count, bool isVerifyRequested = true)
        {
            if(count < 0) 
                throw new ArgumentOutOfRangeException("Count", count, "Requested write size is less than 0.");

            if(count > _BytesPerSector)
                throw new ArgumentOutOfRangeException("Count", count, string.Format("Requested write count exceeds sector size of {0}.", _BytesPerSector));

            if(sectorIndex < 0 || sectorIndex >= _NumberOfSectors)
                throw new ArgumentOutOfRangeException("Sector Index", sectorIndex, string.Format("Requested sector index is invalid. Valid values are between 0 and {0}.", _NumberOfSectors-1));

            var bytesToWrite = count;
            var memoryOffset = sectorIndex * _BytesPerSector;
            
            EraseSector(sectorIndex);

            var writeBuffer = new byte[_BytesPerPage];
            var readBuffer = new byte[_BytesPerPage];
            // Rounds up so a partial last page is still written: a count of 600 gives 3 pages of
            // 256, 256 and 88 bytes.
            var pageCount = bytesToWrite.IntegerDivideRoundUp(_BytesPerPage);
            for(var p = 0; p < pageCount; p++)
            {
                // count is not always a multiple of the page size, or less than page size: need to cover case where the
                // last page of data is a subset of actual page size.
                var writeCount = bytesToWrite > _BytesPerPage ? _BytesPerPage : bytesToWrite;

                // copy the data we want to write into a temporary buffer.
                Buffer.BlockCopy(buffer, offset + (p * _BytesPerPage), writeBuffer, 0, writeCount);

                // calculate the address and write the page.
                var pageAddress = memoryOffset + (p * _BytesPerPage);
                // The flash clears its write-enable latch after each program or erase, so every
                // page needs its own WriteEnable just before PageProgram.
                AccessFlash(FlashCommand.WriteEnable);
                AccessFlash(FlashCommand.PageProgram, pageAddress, writeBuffer);

                // a quick readback verification of what we wrote. This is not mandatory, 
                // but is retained because writing the flash is the same as writing the region
                // and that region doesn't have ECC.
                if (isVerifyRequested)
                {
                    // Only writeCount bytes are read back. On the first mismatch it prints up to
                    // 100 written and read byte pairs and throws, leaving the sector partly
                    // programmed.
                    readBuffer = AccessFlash(FlashCommand.Read, pageAddress, null, writeCount);
                    for (var x = 0; x < writeCount; x++)
                    {
                        if (writeBuffer[x] != readBuffer[x])
                        {
                            for (int i = 0; i < Math.Min(100, writeCount); i++)
                                Console.WriteLine(writeBuffer[i] + " " + readBuffer[i]);
                            throw new Exception("The current flash memory data page failed readback verification. Sector index = " + sectorIndex);
                        }
                    }
                }

                bytesToWrite -= writeCount;
            }
        }

        public Byte[] ReadSector(int sectorIndex)
        {
            if(sectorIndex < 0 || sectorIndex >= _NumberOfSectors)
                throw new ArgumentOutOfRangeException("Sector Index", sectorIndex, string.Format("Requested sector index is invalid. Valid values are between 0 and {0}.", _NumberOfSectors-1));


            // Reads all 256 pages of the sector; since 65536 is a multiple of 256, every copy
            // moves a full page.
            var buffer = new byte[_BytesPerSector];

            var bytesToRead = _BytesPerSector;
            var memoryOffset = sectorIndex * BytesPerSector;
            var pageCount = bytesToRead.IntegerDivideRoundUp(_BytesPerPage);
            for(var p = 0; p < pageCount; p++)
            {
                var data = AccessFlash(FlashCommand.Read, memoryOffset + (p * _BytesPerPage), null, _BytesPerPage);
                Buffer.BlockCopy(data, 0, buffer, p * _BytesPerPage, bytesToRead > _BytesPerPage ? _BytesPerPage : bytesToRead);
                bytesToRead -= _BytesPerPage;
            }

            return buffer;
        }

        /// <summary>
        /// Erases the whole chip, and AccessFlash does not return until the flag status register
        /// reports ready.
        /// </summary>
        public void BulkErase()
        {
            AccessFlash(FlashCommand.WriteEnable);
            AccessFlash(FlashCommand.BulkErase);
        }

        /// <summary>
        /// Returns the response bytes when readLength is given and null otherwise. Erase and
        /// program commands block until the flash is ready.
        /// </summary>
        byte[] AccessFlash(FlashCommand flashCommand, int? address = null, byte[] inputBuffer = null, int? readLength = null)
        {
            // perform a command
            byte[] outputBuffer = null;
            
            _deviceAccess.WriteRegister(Registers.ExtEnable, 0x00); //BEN_18_ENABLE, extension disabled
            // The first word goes out little-endian: the opcode in the low byte, then the address
            // high byte first. A sector erase at 0x030000 packs 0x000003D8, giving bytes D8 03 00
            // 00. Without an address the upper three bytes are zero.
            _deviceAccess.WriteRegister(Registers.ExtLength, (uint)(((byte)flashCommand) + ((address.GetValueOrDefault(0) & 0xff) << 24) + ((address.GetValueOrDefault(0) & 0xff00) << 8) + ((address.GetValueOrDefault(0) & 0xff0000) >> 8)));
            // The size counts bytes: 1 for the opcode, plus 3 for an address, plus the payload
            // length. A page program is therefore 1 + 3 + 256 = 260.
            uint transactionSize = 1;
            if (address != null)
            {
                transactionSize += 3;
                if (inputBuffer != null && inputBuffer.Length > 0)
                {
                    transactionSize += (uint)inputBuffer.Length;
                    // The payload is sent four bytes per register write, packed little-endian like
                    // the first word. The loop reads i + 3, so the payload length must be a
                    // multiple of 4, which 256 is.
                    for (int i = 0; i < inputBuffer.Length; i += 4)
                    {
                        _deviceAccess.WriteRegister(Registers.ExtLength, ((uint)inputBuffer[i + 3] << 24) + ((uint)inputBuffer[i + 2] << 16) + ((uint)inputBuffer[i + 1] << 8) + (inputBuffer[i]));
                    }
                }
            }
            _deviceAccess.WriteRegister(Registers.ExtTransactionSize, transactionSize);

            if (readLength.HasValue)
                _deviceAccess.WriteRegister(Registers.ExtTransactionResponseLength, (uint)readLength.Value);
            else
                _deviceAccess.WriteRegister(Registers.ExtTransactionResponseLength, 0);

            // This is issued after the size and response length are set. The loop below then spins
            // without delay until ExtTransactionDone reads 0.
            _deviceAccess.WriteRegister(Registers.ExtInitiateTransaction, 0x00); //BEN_73_INITIATE_TRANSACTION

            // waiting for trasaction to finish
            while (_deviceAccess.ReadRegister(Registers.ExtTransactionDone, true) != 0) {}

            // Get the response!
            if ((flashCommand == FlashCommand.SectorErase || flashCommand == FlashCommand.PageProgram || flashCommand == FlashCommand.BulkErase))
            {
                bool busy;

                do
                {
                    // Polls with a nested AccessFlash call; ReadFlagStatusRegister takes the read
                    // branch, so the recursion is one level deep. Bit 7 clear means busy, and it
                    // is rechecked about every millisecond.
                    busy = 0 == (AccessFlash(FlashCommand.ReadFlagStatusRegister, null, null, 1)[0] & 0x80); //Bit 7: P/E Controller 0 = Busy, 1 = Ready
                    Thread.Sleep(1);
                }
                while (busy);
            }
            else if (readLength.HasValue) //transaction with response (read)
            {
                // ExtResponseData is written before reading; each ExtResponse read then yields one
                // response byte in its low 8 bits.
                _deviceAccess.WriteRegister(Registers.ExtResponseData, 0x0); //BEN_19_EXTRESPONSEDATA
                outputBuffer = new byte[readLength.Value];
                int i = 0;
                while (readLength.HasValue && i < readLength)
                {
                    uint rvalue = _deviceAccess.ReadRegister(Registers.ExtResponse, true) & 0xFF; //BEN_20_EXTRESPONSE
                    outputBuffer[i] = (byte)rvalue;
                    i++;
                }
            }

            return outputBuffer;
        }

        /// <summary>
        /// Each value is placed in the low byte of the first transaction word.
        /// </summary>
        enum FlashCommand : byte
        {
            WriteEnable = 0x06,
            WriteDisable = 0x04,
            ReadIdentification = 0x9F,
            ReadStatusRegister = 0x05,
            WriteStatusRegister = 0x01,
            Read = 0x03,
            FastRead = 0x0B,
            PageProgram = 0x02,
            SectorErase = 0xD8,
            BulkErase = 0xC7,
            ReadFlagStatusRegister = 0x70,
            ClearFlagStatusRegister = 0x50,
        }
    }
}
