using System;
using System.IO;
using System.Linq;
using LanraTix.Hyperion.Instrument.Device;

namespace LanraTix.Hyperion.Instrument.Host
{
    /// <summary>
    /// Updates the instrument's firmware: upgrade files are kept in the archive directory of the boot
    /// partition and extracted into its boot images directory; FPGA images (*.bit) found there at
    /// start are written to the FPGA's flash. The boot partition is mounted for each operation and
    /// unmounted after it.
    /// </summary>
    public class FirmwareUpdateController
    {
        public const string FpgaImageSearchPattern = "*.bit";
        private const string _MasterBootRecordFileName = "mbr.bin";

        private VersionController _versionController;
        private FpgaUpdateController _fpgaUpdateController;

        public FirmwareUpdateController(VersionController versionController, FpgaUpdateController fpgaUpdateController)
        {
            _versionController = versionController;
            _fpgaUpdateController = fpgaUpdateController;
            // The backdoor program reaches the boot partition only through this controller.
            FileSystem.ConfigureBootPartitionInformation(_versionController.CpuModelName());
        }

        /// <summary>
        /// Raised with the percentage reached while the firmware is written.
        /// </summary>
        public event EventHandler<int> FirmwareInstallProgressChanged;

        public void UpdateSystemFromArchive(byte[] archive)
        {
            OnBootPartition(() =>
            {
                OnFirmwareInstallProgressChanged(0);
                WriteArchiveFile(FileSystem.BootImagesArchiveFileName, archive, true, 0);
                OnFirmwareInstallProgressChanged(50);
                ExtractArchiveFile(FileSystem.BootImagesArchiveFileName);
                OnFirmwareInstallProgressChanged(100);
                return true;
            });
        }

        public void ExtractFirmwareUpgradeFile(string updateFileName)
        {
            OnBootPartition(() => ExtractArchiveFile(updateFileName));
        }

        /// <summary>
        /// Appends the content from startIndex on to the upgrade file, after deleting the file when asked.
        /// </summary>
        public void WriteUpdateFile(string fileName, byte[] content, bool deleteExisting, int startIndex)
        {
            OnBootPartition(() => WriteArchiveFile(fileName, content, deleteExisting, startIndex));
        }

        public string[] GetAvailableUpgradeFileNames()
        {
            return OnBootPartition(() => Directory.Exists(FileSystem.BootImagesArchiveDirectory)
                                         ? Directory.GetFiles(FileSystem.BootImagesArchiveDirectory).Select(Path.GetFileName).OrderBy(name => name).ToArray()
                                         : new string[0]);
        }

        /// <summary>
        /// Returns false when there was no such upgrade file.
        /// </summary>
        public bool DeleteFirmwareUpgradeFile(string fileName)
        {
            return OnBootPartition(() =>
            {
                var path = ArchiveFilePath(fileName);
                if (!File.Exists(path))
                    return false;
                File.Delete(path);
                return true;
            });
        }

        /// <summary>
        /// Partitions and formats the internal drive, then copies the firmware from the USB drive onto
        /// it and makes it bootable. Everything on the internal drive is lost.
        /// </summary>
        public string InstallOnInternalSsdDrive()
        {
            FileSystem.UnmountBootPartition();
            CommandShell.ExecuteCommand("mount", FileSystem.UsbPartition, FileSystem.UsbPartitionMountPath);
            try
            {
                OnFirmwareInstallProgressChanged(0);
                // One bootable primary partition over the given cylinders, or over the whole drive.
                CommandShell.ExecuteCommandWithInput("fdisk", "o\nn\np\n1\n\n" + FileSystem.BootPartitionCylinders + "\na\nw", FileSystem.BootDevice);
                CommandShell.ExecuteCommand("mkfs.ext4", "-F", "-L", FileSystem.BootPartitionLabel, FileSystem.BootPartition);
                OnFirmwareInstallProgressChanged(25);
                OnBootPartition(() =>
                {
                    CommandShell.ExecuteCommand("/bin/cp", "-R", FileSystem.UsbImagesDirectory + ".", FileSystem.BootPartitionMountPath);
                    OnFirmwareInstallProgressChanged(75);
                    Directory.CreateDirectory(FileSystem.BootloaderDirectory);
                    CommandShell.ExecuteCommand("extlinux", "--install", FileSystem.BootloaderDirectory);
                    CommandShell.ExecuteCommand("/bin/dd", "if=" + FileSystem.UsbImagesDirectory + _MasterBootRecordFileName, "of=" + FileSystem.BootDevice, "bs=440", "count=1", "conv=notrunc");
                    CommandShell.ExecuteCommand("/bin/sync");
                    return true;
                });
                OnFirmwareInstallProgressChanged(100);
            }
            finally
            {
                CommandShell.ExecuteCommand("umount", FileSystem.UsbPartitionMountPath);
            }
            return string.Format("The firmware has been installed on the internal drive {0} ({1}). Please remove the USB drive and reboot.", FileSystem.BootDevice, FileSystem.BootPartitionLabel);
        }

        /// <summary>
        /// Writes the FPGA images that an update left in the boot images directory, factory images
        /// first, and deletes each one that was written. Returns true when any was written, as the
        /// instrument must then reboot.
        /// </summary>
        public bool CheckAndApplyAvailableFpgaUpdates()
        {
            return OnBootPartition(() =>
            {
                var applied = false;
                if (!Directory.Exists(FileSystem.BootImagesDirectory))
                    return false;
                var images = Directory.GetFiles(FileSystem.BootImagesDirectory, FpgaImageSearchPattern)
                                      .Select(path => Tuple.Create(path, File.ReadAllBytes(path)))
                                      .OrderByDescending(image => FpgaUpdateController.IsFactoryImage(image.Item2));
                foreach (var image in images)
                {
                    var file = image.Item1;
                    try
                    {
                        Console.WriteLine("Applying the FPGA image " + file + " (the instrument is " + _versionController.FpgaVersion + ").");
                        _fpgaUpdateController.Update(image.Item2).Wait();
                        if (_fpgaUpdateController.UpdateFailed)
                            throw new Exception(_fpgaUpdateController.UpdateMessages);
                        File.Delete(file);
                        applied = true;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("The FPGA image " + file + " was not applied: " + e.GetAllMessages());
                    }
                }
                return applied;
            });
        }

        private static string ArchiveFilePath(string fileName)
        {
            return Path.Combine(FileSystem.BootImagesArchiveDirectory, Path.GetFileName(fileName));
        }

        private static bool WriteArchiveFile(string fileName, byte[] content, bool deleteExisting, int startIndex)
        {
            Directory.CreateDirectory(FileSystem.BootImagesArchiveDirectory);
            var path = ArchiveFilePath(fileName);
            if (deleteExisting && File.Exists(path))
                File.Delete(path);
            using (var file = new FileStream(path, FileMode.Append))
                file.Write(content, startIndex, content.Length - startIndex);
            return true;
        }

        /// <summary>
        /// The archive is listed before it is extracted, so a damaged one changes nothing.
        /// </summary>
        private static bool ExtractArchiveFile(string fileName)
        {
            var path = ArchiveFilePath(fileName);
            if (!File.Exists(path))
                throw new FileNotFoundException("The upgrade file '" + fileName + "' does not exist.");
            CommandShell.ExecuteCommand("/bin/tar", "-tzf", path);
            Directory.CreateDirectory(FileSystem.BootImagesDirectory);
            CommandShell.ExecuteCommand("/bin/tar", "-xzf", path, "-C", FileSystem.BootImagesDirectory);
            CommandShell.ExecuteCommand("/bin/sync");
            return true;
        }

        private static T OnBootPartition<T>(Func<T> action)
        {
            FileSystem.MountBootPartition();
            try
            {
                return action();
            }
            finally
            {
                FileSystem.UnmountBootPartition();
            }
        }

        private void OnFirmwareInstallProgressChanged(int percentage)
        {
            var handler = FirmwareInstallProgressChanged;
            if (handler != null)
            {
                handler(this, percentage);
            }
        }
    }
}
