using System;
using LanraTix.Hyperion.Instrument.Host;

namespace LanraTix.Hyperion
{
    public static class FileSystem
    {
        public const string DortevikDirectory = "/dortevik";

        #region BootPartition Info and Methods

        public const string BootPartitionLabel = "hyperion";
        public const string BootPartitionMountPath = "/ssd";
        public const string BootImagesDirectory = BootPartitionMountPath + "/boot";
        public const string BootImagesArchiveDirectory = BootPartitionMountPath + "/updates";
        public const string BootImagesArchiveFileName = "archive.tar.gz";
        #endregion
        #region Bootloader Info

        // Extlinux is the bootloader.
        public const string BootloaderDirectory = BootImagesDirectory + "/extlinux";
        public const string BootloaderConfigurationFileName = "extlinux.conf";
        #endregion

        #region USB partition Info and Methods
        
        public const string UsbPartitionMountPath = "/usb";
        public const string UsbImagesDirectory = UsbPartitionMountPath + "/";
        #endregion

        public static string BootDevice { get; private set; }
        public static string BootPartitionPrefix { get; private set; }
        public static int BootPartitionNumber { get; private set; }
        public static string BootPartitionCylinders { get; private set; }
        public static string BootPartition
        {
            get { return BootDevice + BootPartitionPrefix + BootPartitionNumber; }
        }

        public static string UsbDevice { get; private set; }
        public static int UsbPartitionNumber { get; private set; }
        public static string UsbPartition
        {
            get { return UsbDevice + UsbPartitionNumber; }
        }
        /// <summary>
        /// Sets the boot and USB device names from the CPU model string; this must run before
        /// BootPartition or UsbPartition are used, since both are built from these properties.
        /// </summary>
        public static void ConfigureBootPartitionInformation(string cpuModelName)
        {
            if (cpuModelName.ToUpper().Contains("E3845") ||
                cpuModelName.ToUpper().Contains("E3827") ||
                cpuModelName.ToUpper().Contains("E3930"))
            {
                // On these CPU models the boot media is an MMC device, whose partitions take a "p"
                // before the number, giving /dev/mmcblk1p1.
                BootDevice = "/dev/mmcblk1";
                BootPartitionPrefix = "p";
                BootPartitionNumber = 1;

                // Note: This must be passed in specified the phpysical sectors/cylinders in 
                // which the SD card/media is partitioned. Failing to do so will result in a 
                // a corrupt extlinux master boot record (MBR), and the embedded device will 
                // not updates will not be applied.
                BootPartitionCylinders = "100000";

                UsbDevice = "/dev/sda";
                UsbPartitionNumber = 1;
            }
            else
            {
                // On any other CPU the boot media is the first SCSI disk, whose partitions have no
                // prefix, giving /dev/sda1.
                BootDevice = "/dev/sda";
                BootPartitionPrefix = string.Empty;
                BootPartitionNumber = 1;
                
                // Note: This must be passed in specified the phpysical sectors/cylinders in 
                // which the SD card/media is partitioned. Failing to do so will result in a 
                // a corrupt extlinux master boot record (MBR), and the embedded device will 
                // not updates will not be applied.
                
                BootPartitionCylinders = string.Empty;

                UsbDevice = "/dev/sdb";
                UsbPartitionNumber = 1;
            }
        }

        /// <summary>
        /// Mounts the /ssd partition. The /ssd partition is the root file system of the embedded linux OS. 
        /// </summary>
        /// <returns>Returns the mounted path</returns>
        public static string MountBootPartition()
        {
            MountDeviceToPath(BootPartition, BootPartitionMountPath); 
            return BootPartitionMountPath;
        }

        /// <summary>
        /// Unmounts the /ssd partition. The /ssd partition is the root file system of the embedded linux OS. 
        /// </summary>
        public static void UnmountBootPartition()
        {
            UnmountDevice(BootPartitionMountPath); 
        }
        /// <summary>
        /// Matches by substring against the whole mount listing, so a device name that is a prefix
        /// of another mounted name also counts as mounted.
        /// </summary>
        static bool PartitionOrPathIsMounted(string device)
        {
            return CommandShell.ExecuteCommand("mount").ToLower().Contains(device.ToLower());
        }

        static void MountDeviceToPath(string device, string path)
        {
            // Mounting is skipped when the device already appears in the mount listing, so calling
            // this twice is harmless.
            if (!PartitionOrPathIsMounted(device))
            {
                CommandShell.ExecuteCommand("mount", device, path);
                // Success is confirmed by looking for the target path in the listing, because the
                // mount command's exit code alone is not relied on.
                if (!PartitionOrPathIsMounted(path))
                {
                    throw new Exception("Unable to mount " + device + " to " + path);
                }
            }
        }

        static void UnmountDevice(string device)
        {
            if (PartitionOrPathIsMounted(device))
            {
                CommandShell.ExecuteCommand("umount", device);
                // After unmounting, the check is against BootPartition rather than the argument,
                // so this only verifies the boot partition.
                if (PartitionOrPathIsMounted(BootPartition))
                {
                    throw new Exception("Unable to unmount " + BootPartition);
                }
            }
        }
    }
}
