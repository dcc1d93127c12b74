using System;
using System.Linq;
using LanraTix.Hyperion.Instrument.Host;
using System.Reflection;

namespace LanraTix.Hyperion.Instrument.Device
{
  /// <summary>
  /// Controls FPGA and Application versions
  /// </summary>
  public class VersionController
  {
    #region Fields
    private IDeviceDriver _deviceDriver;    
    private string _cpuModelName;
    #endregion
    #region Constructors
    /// <summary>
    /// Creates new instance of version controller bound to the given device driver
    /// </summary>
    /// <param name="deviceDriver"></param>
    public VersionController(IDeviceDriver deviceDriver)
    {
      _deviceDriver = deviceDriver;
    }
    #endregion
    #region Properties
    /// <summary>
    /// Gets installed FPGA version
    /// </summary>
    public Version FpgaVersion
    {
      get
      {
        // The register is read with the flag false here, while the configuration reads pass true;
        // keep that difference when changing either call.
        return _deviceDriver.ReadRegister(RegisterAddress.FpgaVersion, false).ToVersion();
      }
    }

    /// <summary>
    /// Gets firmware version
    /// </summary>
    public Version FirmwareVersion
    {
        get
        {
          // Comes from the entry assembly, so it reports the version of the hosting executable,
          // not of this library.
          return Assembly.GetEntryAssembly().GetName().Version;
        }
    }

    /// <summary>
    /// Gets device driver version
    /// </summary>
    public Version DeviceDriverVersion
    {
      get
      {
        return _deviceDriver.GetDeviceDriverVersion();
      }
    }

    /// <summary>
    /// Gets a value indicating whether the current instrument is configured as SI255.
    /// </summary>
    public bool IsHardwareSi255
    {
      get
      {
        // Bits 24-26 select the model; 0 and 1 both count as SI255, e.g. 0x01000000 masks to
        // 0x01000000. The register is read twice per call.
        return ((_deviceDriver.ReadRegister(RegisterAddress.SystemConfiguration, true) & 0x07000000) == 0x01000000)
          || ((_deviceDriver.ReadRegister(RegisterAddress.SystemConfiguration, true) & 0x07000000) == 0x00000000);
      }
    }

    /// <summary>
    /// Gets a value indicating whether the current instrument is configured as SI155.
    /// </summary>
    public bool IsHardwareSi155
    {
      get
      {
        // Only the value 2 in bits 24-26 counts as SI155, so a configuration is never both SI255
        // and SI155.
        return ((_deviceDriver.ReadRegister(RegisterAddress.SystemConfiguration, true) & 0x07000000) == 0x02000000);
      }
    }

    /// <summary>
    /// Gets the system configuration.
    /// </summary>
    public uint SystemConfiguration
    {
      get
      {
        return _deviceDriver.ReadRegister(RegisterAddress.SystemConfiguration, true);
      }
    }
        #endregion
    #region Public Methods
    /// <summary>
    /// Gets the model of the CPU.
    /// </summary>
    /// <returns>Model of the CPU.</returns>
    /// <remarks>No exceptions thrown</remarks>
    public string CpuModelName()
    {
      // The result is cached after the first run; if no "model name" line exists it stays null and
      // the command is run again on every call.
      if (_cpuModelName == null)
      {
        // Keeps what follows the label and its separator on the matching line, e.g. the model from
        // "model name : ...".
        _cpuModelName = CommandShell.ExecuteCommand("/bin/cat", "/proc/cpuinfo")
          .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
          .Where(s => s.StartsWith("model name", StringComparison.InvariantCultureIgnoreCase))
          .Select(s => s.Substring(s.IndexOf(':') + 1).Trim())
          .FirstOrDefault();
      }
      return _cpuModelName;
    }
    #endregion
  }
}
