using System;

namespace LanraTix.Hyperion.Instrument.Device
{
  /// <summary>
  /// Provides extension methods dedicated to versioning approach implemented in FPGA with source release
  /// </summary>
  public static class VersionExtensions
  {
    /// <summary>
    /// Constructs version from the provided big-endian unsigned integer
    /// </summary>
    /// <param name="version">4-byte (32-bit) version</param>
    /// <returns>Constructed version</returns>
    public static System.Version ToVersion(this uint version)
    {
      // BitConverter uses the host byte order, so on a little-endian CPU the low byte becomes the
      // revision, e.g. 0x0B020304 gives 11.2.3.4.
      return ToVersion(BitConverter.GetBytes(version));
    }

    /// <summary>
    /// Converts version into little-endian array of bytes [revision, build, minor, major]
    /// </summary>
    /// <param name="bytes">Little-endian array of bytes</param>
    /// <returns>Version</returns>
    public static System.Version ToVersion(this byte[] bytes)
    {
      // Needs at least four bytes, otherwise an IndexOutOfRangeException is thrown; index 3 is the
      // major version.
      return new System.Version(bytes[3], bytes[2], bytes[1], bytes[0]);
    }

    /// <summary>
    /// Converts version to little-endian array of bytes [revision, build, minor, major]
    /// </summary>
    /// <param name="version"></param>
    /// <returns></returns>
    public static byte[] ToBytes(this System.Version version)
    {
      // Each part is cast to a byte, so values above 255 wrap and an undefined Build or Revision
      // of -1 becomes 255.
      return new[] { (byte)version.Revision, (byte)version.Build, (byte)version.Minor, (byte)version.Major };
    }

    /// <summary>
    /// Converts version into big-endian unsigned integer
    /// </summary>
    /// <param name="version"></param>
    /// <returns></returns>
    public static uint ToUInt32(this System.Version version)
    {
      return BitConverter.ToUInt32(version.ToBytes(), 0);
    }

    /// <summary>
    /// Determines whether version is a backup FPGA based on the MSB bit of Major version
    /// </summary>
    /// <param name="version"></param>
    /// <returns></returns>
    public static bool IsFpgaBackup(this System.Version version)
    {
      // Bit 7 of the major byte marks the backup image, e.g. major 0x8B is backup build 11.
      return (version.Major & 0x80) > 0;
    }

    /// <summary>
    /// Determines whether version is considered as user-accessible version based on the MSB bit of Major version
    /// </summary>
    /// <param name="version"></param>
    /// <returns></returns>
    public static bool IsUser(this System.Version version)
    {
      return (version.Major & 0x80) == 0;
    }

    /// <summary>
    /// Returns version which is considered as user-accessible version
    /// </summary>
    /// <param name="version"></param>
    /// <returns></returns>
    public static System.Version ToUser(this System.Version version)
    {
      return new System.Version(version.Major & 0x7F, version.Minor, version.Build, version.Revision);
    }

    /// <summary>
    /// Determines whether current FPGA version is pre-BackupFpga version
    /// </summary>
    /// <param name="version"></param>
    /// <returns></returns>
    public static bool IsPreFpgaBackup(this System.Version version)
    {
      // Ignores the backup bit before comparing, so 0x8A (10) is still pre-backup; this is the
      // exact complement of IsBackupFpgaAware.
      return (version.Major & 0x7F) < 11;
    }

    /// <summary>
    /// Determines whether current FPGA version is BackupFpga version
    /// </summary>
    /// <param name="version"></param>
    /// <returns></returns>
    public static bool IsBackupFpgaAware(this System.Version version)
    {
      return (version.Major & 0x7F) >= 11;
    }
  }
}
