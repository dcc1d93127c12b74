/*
 * Writes an FPGA bit file into flash sector by sector on a background task and reports progress
 * through properties and the FpgaUpdateProgressChanged event. Update checks the image
 * synchronously: it locates the sync pattern and, when ApplyValidation is set, picks the sector
 * offset from the image's version byte and the running FPGA's major version. The task then erases
 * and writes the sectors. Failures inside the task are recorded in UpdateFailed and UpdateMessages
 * instead of faulting the returned Task, and IsUpdating stays true until the task ends.
 */
namespace LanraTix.Hyperion.Instrument.Device
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading.Tasks;

    public class FpgaUpdateController
    {
        private IFlashController _flashController;
        private VersionController _versionController;
        public const int FirstFpgaMajorVersionNumberWithFactoryImageSupport = 11;
        private const int _FactoryFpgaOffset = 0;
        private const int _UserFpgaOffset = 0x40;
        /// <summary>
        /// This is the sync pattern searched for in the bit file. The data written to flash starts
        /// at it, or at the run of 0xFF bytes just before it.
        /// </summary>
        private readonly byte[] _fpgaBitFileSync = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xAA, 0x99, 0x55, 0x66 };

        public FpgaUpdateController(IFlashController flashController, VersionController versionController)
        {
            _flashController = flashController;
            _versionController = versionController;
            SectorOffset = 0;
            ApplyValidation = true;
        }

        public int SectorOffset { get; set; }

        public bool ApplyValidation { get; set; }

        internal bool IsUpdating { get; private set; }

        public int PercentageCompleted { get; private set; }

        internal string UpdateMessages { get; private set; }

        internal bool UpdateFailed { get; private set; }

        // They UI should Handle The Finally Calling BulkErase(Handle the Exception)
        public Task Update(byte[] fpgaBits)
        {
            var imageOffset = 0;
            if (IsUpdating)
            {
                throw new InvalidOperationException("An FPGA Firmware update is already in progress.");
            }
            // IndexOf gives a negative value when the pattern is absent. When it is found, the
            // loop below backs up over any 0xFF bytes in front of it, so that leading padding is
            // written too.
            imageOffset = fpgaBits.IndexOf(_fpgaBitFileSync);
            while ((imageOffset > 0) && fpgaBits[imageOffset - 1] == 0xFF) imageOffset--;
            if (ApplyValidation)
            {
                if (imageOffset < 0)
                {
                    throw new ArgumentException("The bit file does not contain the proper sync pattern and may be corrupt.");
                }
                // Validation replaces any SectorOffset set by the caller: it is either sector 0 or
                // 0x40, or an exception is thrown.
                SectorOffset = GetSectorOffset(fpgaBits);
            }
            // Without validation a bit file with no sync pattern is written as it is, from its
            // first byte, at the caller-set SectorOffset.
            if (imageOffset < 0)
                imageOffset = 0;
            // IsUpdating is set only after the synchronous checks pass, so an exception thrown
            // above leaves no update marked as in progress.
            IsUpdating = true;
            UpdateFailed = false;
            return Task.Factory.StartNew(() =>
            {
                Console.WriteLine("SectorOffset = " + SectorOffset);
                var stopwatch = new Stopwatch();
                try
                {
                    PercentageCompleted = 0;
                    UpdateMessages = string.Empty;
                    var fpgaBitsCount = fpgaBits.Length - imageOffset;
                    // The sector count rounds up. For example, 100000 bytes at 65536 bytes per
                    // sector needs 2 sectors.
                    var totalSectorsToWrite = fpgaBitsCount.IntegerDivideRoundUp(_flashController.BytesPerSector);
                    // The image must end at or below sector 0x80, so an image written at 0x40 can
                    // take at most 64 sectors.
                    if ((SectorOffset + totalSectorsToWrite) > 0x80)
                    {
                        throw new InvalidOperationException($"Writing bit file to sector offset {SectorOffset:X} will exceed space alloted and corrupt the system configuration.");
                    }
                    var relativeSectorNumber = 0;
                    // For a non-zero offset, the first sector is erased up front and writing
                    // starts from the second sector. The modulo step below wraps back to relative
                    // sector 0 on the final pass. For example, with 3 sectors at 0x40 the order
                    // is: erase 0x40, write 0x41, write 0x42, then write 0x40. At offset 0,
                    // sectors are written in order 0, 1, 2.
                    if (SectorOffset > 0)  // Erase First
                    {
                        Console.WriteLine("erase " + (relativeSectorNumber + SectorOffset));
                        _flashController.EraseSector(relativeSectorNumber + SectorOffset);
                        relativeSectorNumber++;
                    }
                    for (int sectorWritten = 0; sectorWritten < totalSectorsToWrite; sectorWritten++)
                    {
                        stopwatch.Reset();
                        stopwatch.Start();
                        // Each sector's source bytes are taken at its relative position in the
                        // image, so the out-of-order pass still copies the matching slice. The
                        // image's final slice may be shorter than BytesPerSector.
                        var imageIndex = imageOffset + (relativeSectorNumber * _flashController.BytesPerSector);
                        Console.WriteLine("Write " + (relativeSectorNumber + SectorOffset) + " " + imageIndex + " " + Math.Min(_flashController.BytesPerSector, fpgaBits.Length - imageIndex) + " of " + fpgaBitsCount);
                        _flashController.WriteSector(relativeSectorNumber + SectorOffset, fpgaBits, imageIndex, Math.Min(_flashController.BytesPerSector, fpgaBits.Length - imageIndex), SectorOffset == _FactoryFpgaOffset);
                        // This is an integer percentage of sectors done; with 3 sectors it reports
                        // 33, 66, then 100.
                        PercentageCompleted = (100 * (sectorWritten + 1)) / totalSectorsToWrite;
                        OnFpgaProgressChanged(PercentageCompleted);
                        // New lines are prepended, so UpdateMessages reads newest first.
                        UpdateMessages = $"{PercentageCompleted}% Complete - Sector #{relativeSectorNumber + SectorOffset} ({relativeSectorNumber}) written in {stopwatch.Elapsed.TotalSeconds} seconds.\r\n" + UpdateMessages;
                        relativeSectorNumber = (relativeSectorNumber + 1) % totalSectorsToWrite;
                    }
                    stopwatch.Stop();
                }
                catch (Exception e)
                {
                    UpdateFailed = true;
                    UpdateMessages = UpdateMessages + "*** Update Failed *** The following error occured: " + e.Message;
                }
                finally
                {
                    IsUpdating = false;
                }
            });
        }

        internal void BulkErase() => _flashController.BulkErase();

        /// <summary>
        /// Bit 0x80 of the version byte, four bytes from the end of the image, marks a factory image.
        /// </summary>
        internal static bool IsFactoryImage(byte[] fpgaBits)
        {
            return fpgaBits.Length >= 4 && (fpgaBits[fpgaBits.Length - 4] & 0x80) > 0;
        }

        private int GetSectorOffset(byte[] fpgaBits)
        {
            const int FullUserSector = 0x40;
            var currentFpgaMajorVersionNumber = _versionController.FpgaVersion.Major;
            // This is the same byte that IsFactoryImage tests. The exact value 0x20 has bit 0x80
            // clear and is handled separately below.
            var fpgaBitsVersionByte = fpgaBits[fpgaBits.Length - 4];
            var isFactoryFpga = IsFactoryImage(fpgaBits);
            var isOldFactoryFpga = fpgaBitsVersionByte == 0x20;
            // When the running FPGA is older than major version 11, images with bit 0x80 set or a
            // version byte of 0x20 go to sector 0. An image with bit 0x80 set also erases sector
            // 0x40 first. Any other image throws.
            if (currentFpgaMajorVersionNumber < FirstFpgaMajorVersionNumberWithFactoryImageSupport)
            {
                if (isOldFactoryFpga || isFactoryFpga) // New Fpga with old Mode Controller Version writes all images at Zero
                {
                    Console.WriteLine("OLD FPGA => Writing to offset 0!!! Major version is " + fpgaBitsVersionByte + ".");
                    if (isFactoryFpga) // Init New FPGA with old Mode Controller
                    {
                        Console.WriteLine("Installing Factory Image on OLD system...erasing first sector of user image to ensure proper boot.");
                        _flashController.EraseSector(FullUserSector);
                    }
                    return _FactoryFpgaOffset;
                }
                else
                {
                    Console.WriteLine("FPGA Version 11+ requires that a factory FPGA image be installed first.");
                    throw new Exception("FPGA Version 11+ requires that a factory FPGA image be installed first.");
                }
            }
            // When the running FPGA is major version 11 or later, images with bit 0x80 set go to
            // sector 0, a version byte of 0x20 throws, and all other images go to 0x40.
            if (isFactoryFpga)
            {
                Console.WriteLine($"NEW FPGA => Writing FACTORY to offset {_FactoryFpgaOffset}!!!");
                return _FactoryFpgaOffset;
            }
            if (isOldFactoryFpga)
            {
                throw new Exception("The bit file was created before backup (factory) version was implemented and is incompatible. Please load an FPGA version " + FirstFpgaMajorVersionNumberWithFactoryImageSupport + " or greater.");
            }
            else
            {
                Console.WriteLine($"NEW FPGA => Writing USER to offset {_UserFpgaOffset}!!!");
                return _UserFpgaOffset;
            }
        }

        public event EventHandler<int> FpgaUpdateProgressChanged;
        private void OnFpgaProgressChanged(int percentageComplete)
        {
            var handler = FpgaUpdateProgressChanged;
            if (handler != null)
            {
                handler(this, percentageComplete);
            }
        }
    }
}
