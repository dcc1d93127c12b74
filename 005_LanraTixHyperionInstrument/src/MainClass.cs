/*
 * Boots the instrument's firmware. It opens the device driver and prints a console banner with the
 * firmware, FPGA and driver versions. It then loads the startup, optional OEM, evaluation, user
 * and sensor configurations from separate flash sectors, builds the hardware, data and host
 * controllers, and wires command providers into a development and a user command manager served
 * over TCP and the console. If an FPGA update is applied at startup the unit is rebooted;
 * otherwise network services, data controllers and the console server start, and Main blocks on
 * keepRunningEvent, then stops everything group by group. Static fields carry the objects that the
 * static event handlers need, and the process finally waits for SIGTERM before exiting.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

using Mono.Unix.Native;
using Mono.Unix;

using LanraTix.Hyperion.Instrument.Device;
using LanraTix.Hyperion.Instrument.Host;
using LanraTix.Hyperion.Instrument.Server;
using LanraTix.Hyperion.Instrument.Configuration;


namespace LanraTix.Hyperion.Instrument
{
	/// <summary>
	/// All state is static because Main and the static event handlers below share the same
	/// controllers, servers and configuration manager; no instance of this class is ever created.
	/// </summary>
	class MainClass
	{
		/// <summary>
		/// The four streaming ports are public while the command ports below are private; each TCP
		/// server built in Main is given exactly one of these ports.
		/// </summary>
		public const int _DevelopmentTcpPeakDataStreamingServerPort = 1854;
		public const int _UserTcpPeakDataStreamingServerPort = 51972;
		public const int _UserTcpFullSpectrumDataStreamingServerPort = 51973;
        public const int _UserTcpSensorDataStreamingServerPort = 51974;

		/// <summary>
		/// Command server ports, one per audience; the OEM port is used only when the Oem feature
		/// flag is set in the startup configuration.
		/// </summary>
		const int _DevelopmentTcpCommandServerPort = 1853;
		const int _OemTcpCommandServerPort = 51970;
		const int _UserTcpCommandServerPort = 51971;

		/// <summary>
		/// Connection limits passed to the matching TCP command servers; the OEM server accepts a
		/// single client, the others up to ten each.
		/// </summary>
		const int _DevelopmentMaximumNumberOfConnections = 10;
		const int _OemMaximumNumberOfConnections = 1;
		const int _UserMaximumNumberOfConnections = 10;

		/// <summary>
		/// Assigned in Main before any change handler is registered, so the save handlers below
		/// always find it set; all of them save this one manager, whichever setting changed.
		/// </summary>
		static LanraTix.Hyperion.Instrument.Configuration.ConfigurationManager userConfigurationManager;
		/// <summary>
		/// Static so the UDP status handler can stop and restart it; it is also passed
		/// keepRunningEvent, which Main waits on.
		/// </summary>
		static ConsoleCommandServer consoleCommandServer;
		/// <summary>
		/// Stays null when the Oem feature is off; the Stop and Start calls on it check for null,
		/// and it is handed as is to the network controller's service list.
		/// </summary>
		static TcpCommandServer oemTcpCommandServer;
		static TcpPeakDataStreamServer developmentTcpPeakDataStreamServer;
		static TcpPeakDataStreamServer userTcpPeakDataStreamServer;
		static TcpFullSpectrumDataStreamServer userTcpFullSpectrumDataStreamServer;
		static TcpSensorDataStreamServer userTcpSensorDataStreamServer;
		/// <summary>
		/// The user-facing data controllers are static because the UDP status handler stops and
		/// restarts them.
		/// </summary>
		static UserPeakDataController userPeakDataController;
		static UserFullSpectrumDataController userFullSpectrumDataController;
		static LanraTix.Hyperion.Instrument.Sensing.SensorDataController sensorDataController;
		/// <summary>
		/// Created first because nearly every controller takes it; kept static so the UDP handler
		/// can write the hardware notifications register.
		/// </summary>
		static IDeviceDriver deviceDriver;
		static TcpCommandServer developmentTcpCommandServer;

		public static void Main (string[] args)
		{
			// --- Local Variables ---

			// Driver
			deviceDriver = LinuxDeviceDriver.Create (a_EnableGpio: true);
			// One flash controller instance is shared by every configuration repository and the
			// user data controller; the FPGA update path builds its own instance over the same
			// driver.
			IFlashController flashController = new N25Q128FlashController (deviceDriver);
			// Supplies the firmware, FPGA and driver versions for the banner, and later the CPU
			// model name.
			var versionController = new VersionController (deviceDriver);

            // Start Console Output
            System.Console.Clear ();
			// The boxed banner relies on each padded string having the same width, so changing the
			// message text means re-padding it to keep the box edges aligned.
			System.Console.WriteLine ();
			System.Console.WriteLine ();
			System.Console.WriteLine ();
			System.Console.WriteLine ("     *********************************************************");
			System.Console.WriteLine ("     *                                                       *");
			
			//   Welcome to the Hyperion Command Line interface.
			System.Console.WriteLine ("     *    Welcome to the Hyperion Command Line interface.    *");
			
			//   Enter a valid command or '#help' for commands.
			System.Console.WriteLine ("     *    Enter a valid command or '#help' for commands.     *");
			System.Console.WriteLine ("     *                                                       *");
			System.Console.WriteLine ("     *********************************************************");
			System.Console.WriteLine ();
			System.Console.WriteLine ();
			
			// FW Version
			System.Console.WriteLine (string.Format ("    FW Version: {0}", versionController.FirmwareVersion));
			
			// FPGA Version

			System.Threading.AutoResetEvent keepRunningEvent = new System.Threading.AutoResetEvent (false);

            // The FPGA version word is split into bytes and printed from index 3 down to 0.
            var axiVersion = versionController.FpgaVersion.ToBytes ();
			var fpgaVersion = string.Format ("  FPGA Version: {0}.{1}.{2}.{3}", axiVersion [3] & 0x7F, axiVersion [2], axiVersion [1], axiVersion [0]);

			// That same bit 7 is a flag: with byte 3 equal to 0x81 it is set, so the factory
			// marker is appended to the line.
			if ((axiVersion [3] & 0x80) > 0)
				fpgaVersion += " ( !*!*! FACTORY !*!*! )";

			System.Console.WriteLine (fpgaVersion);

			//   DriVer Version
			System.Console.WriteLine (string.Format ("Driver Version: {0}", versionController.DeviceDriverVersion));
			System.Console.WriteLine ("-----------------------");
			System.Console.WriteLine ();

			// --- Initialize the Startup Configuration ---

			// Create the Configuration and Configuration Manager
			var startupConfigurationRepository = new FlashConfigurationRepository (flashController, FlashSectorMap.StartupConfiguration);
			// The startup configuration is loaded first because its controller's feature flags,
			// DUT channel count and peaks per channel are read by almost everything built
			// afterward.
			var startupConfigurationManager = new LanraTix.Hyperion.Instrument.Configuration.ConfigurationManager (Configuration.ConfigurationType.Startup, startupConfigurationRepository);

			// Create the Configuration Provider (e.g. Low Level Controller) & Connect to the Manager
			var startupController = new StartupController (); 
			var startupConfigurationProvider = new StartupConfigurationProvider (startupController);
			// Each configuration manager in this method connects its providers before calling
			// Load, and startupController's values are read only after this Load.
			startupConfigurationManager.ConnectProvider (startupConfigurationProvider);

			// Load the Configuration
			startupConfigurationManager.Load ();

			// --- Initialize the OEM Configuration ---

			OemController oemController = null;
			// Initialized to null so that, with the Oem feature off, null flows into
			// DisplayController, SystemCommandProvider, ConfigurationCommandProvider and the
			// development command manager.
			LanraTix.Hyperion.Instrument.Configuration.ConfigurationManager oemConfigurationManager = null;
			OemConfigurationProvider oemConfigurationProvider = null;
			OemCommandProvider oemCommandProvider = null;

			oemTcpCommandServer = null;

			// Every OEM object, including its command server, is created only when the startup
			// configuration enables the Oem feature.
			if (startupController.EnabledFeatures.HasFlag (Features.Oem)) {
				oemController = new OemController ();
				oemConfigurationProvider = new OemConfigurationProvider (oemController);

				// The OEM manager uses the Workstation configuration type but stores its data in
				// its own OEM flash sector.
				oemConfigurationManager = new LanraTix.Hyperion.Instrument.Configuration.ConfigurationManager (
						Configuration.ConfigurationType.Workstation,
						new FlashConfigurationRepository (flashController, FlashSectorMap.OemConfiguration)
					);

				oemConfigurationManager.ConnectProvider (oemConfigurationProvider);
				// Loaded before the command provider is created, so the provider starts from the
				// stored OEM settings.
				oemConfigurationManager.Load ();

				// --- Create the OEM Command Provider ---

				oemCommandProvider = new OemCommandProvider (oemController, oemConfigurationManager);

				// --- Create the Command/Control Server ---

				oemTcpCommandServer = new TcpCommandServer ("  --> OEM", _OemTcpCommandServerPort, _OemMaximumNumberOfConnections);

				// --- Create the Command Manager & Connect ---
				var oemCommandManager = new LanraTix.Hyperion.Instrument.Commanding.CommandManager (startupController.EnabledFeatures, true);
				// This manager is a local, reached only through its connected provider and server;
				// it is built with the same true argument as the development manager, whereas the
				// user manager gets false.
				oemCommandManager.ConnectCommandProvider (oemCommandProvider);
				oemCommandManager.ConnectServer (oemTcpCommandServer);
			}

			// --- Initialize the LCD Controller ---



            string cpuModelName = versionController.CpuModelName();
            // The CPU model name chooses the LCD serial port below and is passed to the boot
            // partition setup.
            System.Console.WriteLine(string.Format("CPU Model Name = {0}", cpuModelName));

            // Set the Platform - Determined by CPU Model Name
            LcdController lcdController;

            // With the UsrLed feature set, ttyS1 is used whatever the CPU is.
            if (startupController.EnabledFeatures.HasFlag(Features.UsrLed))
                lcdController = LcdController.Create("/dev/ttyS1", 9600);   // /dev/ttyS1
            else
            {
                // The model string is upper-cased before matching, so "e3930" and "E3930" both
                // select ttyS1; a model containing none of the three listed codes falls back to
                // ttySI2, and every branch uses 9600 baud.
                if (cpuModelName.ToUpper().Contains("E3845") || cpuModelName.ToUpper().Contains("E3827"))
                    lcdController = LcdController.Create("/dev/ttyS1", 9600);
                else if (cpuModelName.ToUpper().Contains("E3930"))
                    lcdController = LcdController.Create("/dev/ttyS1", 9600);   // /dev/ttyS1
                else
                    lcdController = LcdController.Create("/dev/ttySI2", 9600);
            }

            // Boot partition information depends on the same CPU model name used to pick the LCD
            // port.
            FileSystem.ConfigureBootPartitionInformation(cpuModelName);

            // --- Initialize the Internal Controllers ---

            // peak data
            var rawPeakDataController = new RawPeakDataController (deviceDriver, startupController.DutChannelCount, startupController.MaximumPeaksPerDutChannel);

			// full spectrum data
			var rawFullSpectrumDataController = new RawFullSpectrumDataController (deviceDriver);

			// data processing
			var systemController = new LanraTix.Hyperion.Instrument.Host.SystemController (deviceDriver, versionController);
            // Controllers are created in dependency order: each constructor receives only objects
            // already built above.
            var dateTimeController = new LanraTix.Hyperion.Instrument.Host.DateTimeController ();

			// Calibration is created before the laser controller, which takes it together with the
			// raw peak data and version controllers.
			var calibrationController = new CalibrationController (deviceDriver);
			var laserController = new LaserController (deviceDriver, calibrationController, rawPeakDataController, versionController);
			var diagnosticController = new DiagnosticController (deviceDriver);
			var simulationController = new LanraTix.Hyperion.Instrument.Test.SimulationController (deviceDriver);

			// The power controller receives keepRunningEvent, the same event Main blocks on after
			// startup.
			var powerController = new LanraTix.Hyperion.Instrument.Host.PowerController (keepRunningEvent);

			// --- Detection Controller ---

			var detectionController = new DetectionController (deviceDriver, laserController, startupController.DutChannelCount, startupController.MaximumPeaksPerDutChannel, startupController.EnableFullSpectrumReferenceChannels);
            // Detection settings are layered on the detection controller; its change event
            // triggers a user configuration save only when the event asks for it.
            var detectionSettingController = new DetectionSettingController(detectionController);

            // --- FPGA Update Controller ---
            var fpgaFlashController = new N25Q128FlashController (deviceDriver);
            // FPGA updates use this second flash controller rather than the one backing the
            // configuration repositories.
            var fpgaUpdateController = new FpgaUpdateController (fpgaFlashController, versionController);

            // --- Firmware Update Controller ---
            var firmwareUpdateController = new LanraTix.Hyperion.Instrument.Host.FirmwareUpdateController (versionController, fpgaUpdateController);

			// --- Button Controller ---
			var buttonController = new ButtonController (deviceDriver);

			// --- Network Controller ---
			var networkController = new LanraTix.Hyperion.Instrument.Host.NetworkController (buttonController);

			// --- LCD Display Controller ---
			var displayController = new LanraTix.Hyperion.Instrument.Host.DisplayController (
				lcdController, 
				buttonController, 
				networkController,
				deviceDriver,
				laserController,
				fpgaUpdateController,
				systemController,
				firmwareUpdateController,
				powerController,
				oemController
			);


            // --- Peak offset Controller ---
            var peakOffsetController = new PeakOffsetController(laserController, rawPeakDataController);

			// --- User Controllers ---
			var userDataController = new LanraTix.Hyperion.Instrument.Customer.UserDataController (flashController);
			// Sensor settings live in their own configuration manager below, separate from the
			// user configuration.
			var sensorController = new LanraTix.Hyperion.Instrument.Sensing.SensorController ();

            // SSH settings are stored in the user configuration, and changes to them are saved
            // through the SSH change handler.
            var sshController = new LanraTix.Hyperion.Instrument.Host.SshController ();

			// --- Create Configuration Profiles ---

			// Create the Configuration and Configuration Manager
            var evaluationConfigurationManager = new LanraTix.Hyperion.Instrument.Configuration.ConfigurationManager (
				Configuration.ConfigurationType.Evaluation,
				new FlashConfigurationRepository (flashController, FlashSectorMap.InternalConfiguration)
            );

            // Create the Configuration Providers (e.g. Low Level Controller) & Connect to the Manager
            var evaluationLcdConfigurationProvider = new InternalLcdConfigurationProvider (lcdController);
            // Five evaluation providers share one manager and one flash sector; the connection
            // order below differs from the creation order here.
            var evaluationSystemConfigurationProvider = new LanraTix.Hyperion.Instrument.Host.InternalSystemConfigurationProvider (systemController);
            var evaluationCalibrationConfigurationProvider = new InternalCalibrationConfigurationProvider (calibrationController);
			var evaluationLaserConfigurationProvider = new InternalLaserConfigurationProvider (laserController);
			var evaluationDetectionConfigurationProvider = new InternalDetectionConfigurationProvider (detectionController);

            evaluationConfigurationManager.ConnectProvider (evaluationLcdConfigurationProvider);
			evaluationConfigurationManager.ConnectProvider (evaluationSystemConfigurationProvider);
			evaluationConfigurationManager.ConnectProvider (evaluationLaserConfigurationProvider);
            evaluationConfigurationManager.ConnectProvider(evaluationDetectionConfigurationProvider);
            // Calibration is connected last, after laser and detection, just before the single
            // Load for all five providers.
            evaluationConfigurationManager.ConnectProvider(evaluationCalibrationConfigurationProvider);

            // Evaluation settings are loaded before the user configuration is created and loaded.
            evaluationConfigurationManager.Load ();

            // Create the Configuration and Configuration Manager
            userConfigurationManager = new LanraTix.Hyperion.Instrument.Configuration.ConfigurationManager (
				Configuration.ConfigurationType.User,
				new FlashConfigurationRepository (flashController, FlashSectorMap.UserConfiguration)
			);

			// Create the Configuration Provider (e.g. Low Level Controller) & Connect to the Manager
			var userLaserConfigurationProvider = new UserLaserConfigurationProvider (laserController);
			var userNetworkConfigurationProvider = new UserNetworkConfigurationProvider (networkController);
            var userSystemConfigurationProvider = new UserSystemConfigurationProvider(systemController);
            var userDetectionConfigurationProvider = new UserDetectionConfigurationProvider(detectionController);
            // UserDutChannelCount is read from the detection controller at this point, after the
            // evaluation configuration has been loaded; the sensor provider below takes the same
            // value.
            var userDetectionSettingConfigurationProvider = new UserDetectionSettingConfigurationProvider(detectionSettingController, detectionController.UserDutChannelCount);
            var userDateTimeConfigurationProvider = new LanraTix.Hyperion.Instrument.Host.UserDateTimeConfigurationProvider (dateTimeController);
			var userSshConfigurationProvider = new LanraTix.Hyperion.Instrument.Host.SshConfigurationProvider (sshController);

            userConfigurationManager.ConnectProvider (userLaserConfigurationProvider);
			userConfigurationManager.ConnectProvider (userNetworkConfigurationProvider);
            userConfigurationManager.ConnectProvider (userSystemConfigurationProvider);
            userConfigurationManager.ConnectProvider (userDetectionConfigurationProvider);
            userConfigurationManager.ConnectProvider(userDetectionSettingConfigurationProvider);
            userConfigurationManager.ConnectProvider(userDateTimeConfigurationProvider);
			userConfigurationManager.ConnectProvider (userSshConfigurationProvider);
            // Loaded before any change handler is registered, so the values applied during the
            // load cannot trigger a save.
            userConfigurationManager.Load ();

            // Create the Configuration and Configuration Manager
            System.Console.WriteLine("-------------------------------- Before Configuration Manager -------------------------------------");
            // The sensor configuration has its own manager and flash sector; it is handed to both
            // the configuration and sensor command providers.
            var sensorConfigurationManager = new LanraTix.Hyperion.Instrument.Configuration.ConfigurationManager (
				Configuration.ConfigurationType.Sensor,
				new FlashConfigurationRepository (flashController, FlashSectorMap.Sensor)
			);

			// Create the Configuration Provider (e.g. Low Level Controller) & Connect to the Manager
			var sensorConfigurationProvider = new LanraTix.Hyperion.Instrument.Sensing.UserSensorConfigurationProvider (sensorController, detectionController.UserDutChannelCount);
			sensorConfigurationManager.ConnectProvider (sensorConfigurationProvider);
			// Sensor settings load only after the detection controller's channel count has been
			// read for the provider.
			sensorConfigurationManager.Load ();

			// there was a bug where the old evc-III software would write all the evaluation settings as the hardware info
			// we fix this at power up and store it into the startup config
			if (systemController.HardwareInformation.HyperionModel == LanraTix.Hyperion.Instrument.Host.HyperionModel.EvcIII) {
				// Runs after every configuration is loaded, so the scan setting and channel count
				// passed in come from the loaded state.
				systemController.FixupHardwareInformation (laserController.ShutdownSoaOnDownScan, detectionController.UserDutChannelCount);
			}

			// --- Create External Data Converters and Controllers

			var fullSpectrumDataConverter = new UserFullSpectrumDataConverter (rawPeakDataController, detectionController,
				laserController, systemController.WavelengthStart, systemController.WavelengthStop, systemController.WavelengthDelta, startupController.EnabledFeatures.HasFlag (Features.DevelopmentLegacy));
			// The peak converter takes only the start and stop wavelengths, while the full
			// spectrum converter above also takes the wavelength step and the DevelopmentLegacy
			// feature flag.
			var userPeakDataConverter = new UserPeakDataConverter(detectionController, rawPeakDataController, systemController.WavelengthStart, systemController.WavelengthStop);
            // Sensor data is converted from the same raw peak data controller that feeds the user
            // peak path.
            var sensorDataConverter = new LanraTix.Hyperion.Instrument.Sensing.SensorDataConverter(detectionController, rawPeakDataController);

			// Redundancy type is read from hardware information after the EvcIII fixup has had its
			// chance to run.
			userFullSpectrumDataController = new UserFullSpectrumDataController (rawFullSpectrumDataController,
				laserController, fullSpectrumDataConverter, detectionController, systemController.HardwareInformation.RedundancyType);

			// The user peak controller converts raw peaks for the user channel count obtained from
			// the detection controller.
			userPeakDataController = new UserPeakDataController (rawPeakDataController, userPeakDataConverter,
				laserController, detectionController.UserDutChannelCount);
			
			// Stored in a static field so cleanup and the UDP status handler can stop and start
			// it.
			sensorDataController = new LanraTix.Hyperion.Instrument.Sensing.SensorDataController(sensorController, sensorDataConverter, rawPeakDataController);

			// --- Register External Event Handlers

			// network
			networkController.NetworkSettingsChanged += _OnNetworkSettingsChanged;

			// laser
			laserController.LaserScanSpeedChanging += _OnLaserScanSpeedChanged;

			// date or time
			dateTimeController.SettingsChanged += _OnDateTimeSettingsChanged;

			// system
			systemController.InstrumentNameChanged += _OnInstrumentNameChanged;

            // detection
            detectionController.DutChannelDelayChanged += _OnDutChannelDelayChanged;
            // Both detection events pass a channel index, but their handlers ignore it and save
            // the whole user configuration.
            detectionController.PeakOffsetChanged += _OnPeakOffsetChanged;
            // This handler saves only when the event's SaveConfiguration flag is set.
            detectionSettingController.DetectionSettingsChanged += _OnDetectionSettingsChanged;

            // standalone ssh
            sshController.SshSetupChanged += _OnSshSetupChanged;

            // --- Initialize the Command Servers and Providers ---

            // mainly for the API development
            consoleCommandServer = new ConsoleCommandServer (keepRunningEvent);
			// The development command server and the console server are both attached to the
			// development command manager below.
			developmentTcpCommandServer = new TcpCommandServer ("  --> DORTEVIK", _DevelopmentTcpCommandServerPort, _DevelopmentMaximumNumberOfConnections);

			// User
			var userTcpCommandServer = new TcpCommandServer ("  --> User", _UserTcpCommandServerPort, _UserMaximumNumberOfConnections);

			// Streaming
			developmentTcpPeakDataStreamServer = new TcpPeakDataStreamServer ("  --> DORTEVIK", laserController, _DevelopmentTcpPeakDataStreamingServerPort, rawPeakDataController);
			// The development peak stream server is fed by the raw peak data controller, while
			// this user stream server is fed by the converted user peak data controller.
			userTcpPeakDataStreamServer = new TcpPeakDataStreamServer ("  --> User", laserController, _UserTcpPeakDataStreamingServerPort, userPeakDataController);
			// The sensor stream server takes the laser controller as the peak stream servers do;
			// the full spectrum server below does not.
			userTcpSensorDataStreamServer = new TcpSensorDataStreamServer("  --> Sensor", laserController, _UserTcpSensorDataStreamingServerPort, sensorDataController);
			// The full spectrum stream is the only streaming server built without the laser
			// controller.
			userTcpFullSpectrumDataStreamServer = new TcpFullSpectrumDataStreamServer ("  --> User", _UserTcpFullSpectrumDataStreamingServerPort, userFullSpectrumDataController);

			// The UDP server gets its own converter instance, separate from the one used by the
			// user peak data controller.
			var developmentUdpPeakDatagramServer = new UdpPeakDatagramServer (" --> UDP", rawPeakDataController,
				new UserPeakDataConverter (detectionController, rawPeakDataController, systemController.WavelengthStart, systemController.WavelengthStop));

			// --- Command Providers ---

			var startupCommandProvider = new StartupCommandProvider (startupController);
			// Receives all five configuration managers; the OEM one is null when the Oem feature
			// is off.
			var configurationCommandProvider = new LanraTix.Hyperion.Instrument.Configuration.ConfigurationCommandProvider (evaluationConfigurationManager,
				startupConfigurationManager, oemConfigurationManager, userConfigurationManager, sensorConfigurationManager);
			// Register access is connected only to the development command manager, never to the
			// user one.
			var registerCommandProvider = new RegisterCommandProvider (deviceDriver);
			var versionCommandProvider = new Device.VersionCommandProvider (versionController);
			var systemCommandProvider = new LanraTix.Hyperion.Instrument.Host.SystemCommandProvider (systemController, oemController);
			var diagnosticCommandProvider = new DiagnosticCommandProvider (diagnosticController);
			var laserCommandProvider = new LaserCommandProvider (laserController);
			var powerCommandProvider = new LanraTix.Hyperion.Instrument.Host.PowerCommandProvider (powerController);
			// Simulation, register, FPGA update, LCD and raw data providers appear only in the
			// development manager.
			var simulationCommandProvider = new LanraTix.Hyperion.Instrument.Test.SimulationCommandProvider (simulationController);
			var detectionCommandProvider = new DetectionCommandProvider (detectionController, laserController);
			var detectionSettingCommandProvider = new DetectionSettingCommandProvider(detectionSettingController);
			var fpgaUpdateCommandProvider = new FpgaUpdateCommandProvider (fpgaUpdateController);
			var firmwareUpdateCommandProvider = new LanraTix.Hyperion.Instrument.Host.FirmwareUpdateCommandProvider (firmwareUpdateController);
			var networkCommandProvider = new LanraTix.Hyperion.Instrument.Host.NetworkCommandProvider (networkController);
			var calibrationCommandProvider = new CalibrationCommandProvider (calibrationController);
			var lcdCommandProvider =  new LcdCommandProvider (lcdController);
			var dateTimeCommandProvider = new LanraTix.Hyperion.Instrument.Host.DateTimeCommandProvider (dateTimeController);
            var peakOffsetCommandProvider = new PeakOffsetCommandProvider(peakOffsetController);

			// Data Subscription
			var rawPeakDataSubscriptionProvider = new RawPeakDataCommandProvider (rawPeakDataController);
			var rawFullSpectrumDataSubscriptionProvider = new RawFullSpectrumDataCommandProvider (rawFullSpectrumDataController);
			var rawDataSubscriptionProvider = new RawDataCommandProvider (rawPeakDataController, rawFullSpectrumDataController, laserController);
			var developmentTcpPeakDataStreamCommandProvider = new LanraTix.Hyperion.Instrument.Server.TcpPeakDataStreamCommandProvider (developmentTcpPeakDataStreamServer);
			var userTcpPeakDataStreamCommandProvider = new LanraTix.Hyperion.Instrument.Server.TcpPeakDataStreamCommandProvider (userTcpPeakDataStreamServer);
			var tcpFullSpectrumDataStreamCommandProvider = new LanraTix.Hyperion.Instrument.Server.TcpFullSpectrumDataStreamCommandProvider (userTcpFullSpectrumDataStreamServer);
            // The SSD server is created inline, and this single provider instance is shared by
            // both command managers.
            var ssdFullSpectrumCommandProvider = new LanraTix.Hyperion.Instrument.Server.SsdFullSpectrumCommandProvider (new LanraTix.Hyperion.Instrument.Server.SsdFullSpectrumServer (userFullSpectrumDataController));

			// User Commands
			var userDataCommandProvider = new LanraTix.Hyperion.Instrument.Customer.UserDataCommandProvider (userDataController, 
				userFullSpectrumDataController, userPeakDataController, detectionController);

			// Sensing
			var sensorCommandProvider = new LanraTix.Hyperion.Instrument.Sensing.SensorCommandProvider (sensorController, sensorConfigurationManager, detectionController);

            // UDP
          
			var udpPeakDataCommandProvider = new LanraTix.Hyperion.Instrument.Server.UdpPeakDataCommandProvider (developmentUdpPeakDatagramServer);
			// SSH commands are offered through both the development and user command managers.
			var sshCommandProvider = new LanraTix.Hyperion.Instrument.Host.SshCommandProvider (sshController);

            // --- Command Managers
            var developmentCommandManager = new LanraTix.Hyperion.Instrument.Commanding.CommandManager (startupController.EnabledFeatures, true);
            // These divider lines only mark startup progress on the console.
            System.Console.WriteLine("-------------------------------- Before Providers -------------------------------------");
            developmentCommandManager.ConnectCommandProvider (startupCommandProvider);
			developmentCommandManager.ConnectCommandProvider (configurationCommandProvider);
			developmentCommandManager.ConnectCommandProvider (registerCommandProvider);
			developmentCommandManager.ConnectCommandProvider (versionCommandProvider);
			developmentCommandManager.ConnectCommandProvider (systemCommandProvider);
			developmentCommandManager.ConnectCommandProvider (diagnosticCommandProvider);
			developmentCommandManager.ConnectCommandProvider (simulationCommandProvider);
			developmentCommandManager.ConnectCommandProvider (laserCommandProvider);
			developmentCommandManager.ConnectCommandProvider (powerCommandProvider);
			developmentCommandManager.ConnectCommandProvider (detectionCommandProvider);
			developmentCommandManager.ConnectCommandProvider (detectionSettingCommandProvider);
			developmentCommandManager.ConnectCommandProvider (fpgaUpdateCommandProvider);
			developmentCommandManager.ConnectCommandProvider (firmwareUpdateCommandProvider);
			developmentCommandManager.ConnectCommandProvider (networkCommandProvider);
			developmentCommandManager.ConnectCommandProvider (calibrationCommandProvider);
			developmentCommandManager.ConnectCommandProvider (lcdCommandProvider);
			developmentCommandManager.ConnectCommandProvider (dateTimeCommandProvider);
			developmentCommandManager.ConnectCommandProvider (peakOffsetCommandProvider);
			developmentCommandManager.ConnectCommandProvider (userDataCommandProvider);
			developmentCommandManager.ConnectCommandProvider (rawPeakDataSubscriptionProvider);
			developmentCommandManager.ConnectCommandProvider (rawFullSpectrumDataSubscriptionProvider);
			developmentCommandManager.ConnectCommandProvider (rawDataSubscriptionProvider);
			developmentCommandManager.ConnectCommandProvider (developmentTcpPeakDataStreamCommandProvider);
			developmentCommandManager.ConnectCommandProvider (ssdFullSpectrumCommandProvider);
			// Null here when the Oem feature is off, because the OEM command provider is created
			// only inside the feature check.
			developmentCommandManager.ConnectCommandProvider (oemCommandProvider);
			developmentCommandManager.ConnectCommandProvider (sensorCommandProvider);
			developmentCommandManager.ConnectCommandProvider (udpPeakDataCommandProvider);
			developmentCommandManager.ConnectCommandProvider (sshCommandProvider);
            // One development manager answers both the development TCP server and the local
            // console.
            developmentCommandManager.ConnectServer (developmentTcpCommandServer);
			developmentCommandManager.ConnectServer (consoleCommandServer);
            System.Console.WriteLine("-------------------------------- Before Command Manager -------------------------------------");

            // The user manager omits register, simulation, FPGA update, LCD, raw data and OEM
            // providers, and instead adds the user peak and full spectrum stream providers.
            var userCommandManager = new LanraTix.Hyperion.Instrument.Commanding.CommandManager (startupController.EnabledFeatures, false);
            userCommandManager.ConnectCommandProvider (startupCommandProvider);
			userCommandManager.ConnectCommandProvider (configurationCommandProvider);
			userCommandManager.ConnectCommandProvider (versionCommandProvider);
			userCommandManager.ConnectCommandProvider (systemCommandProvider);
			userCommandManager.ConnectCommandProvider (diagnosticCommandProvider);
			userCommandManager.ConnectCommandProvider (laserCommandProvider);
			userCommandManager.ConnectCommandProvider (powerCommandProvider);
			userCommandManager.ConnectCommandProvider (detectionCommandProvider);
			userCommandManager.ConnectCommandProvider (detectionSettingCommandProvider);
			userCommandManager.ConnectCommandProvider (networkCommandProvider);
			userCommandManager.ConnectCommandProvider (calibrationCommandProvider);
			userCommandManager.ConnectCommandProvider (dateTimeCommandProvider);
			userCommandManager.ConnectCommandProvider (peakOffsetCommandProvider);
			userCommandManager.ConnectCommandProvider (userDataCommandProvider);
			userCommandManager.ConnectCommandProvider (userTcpPeakDataStreamCommandProvider);
			userCommandManager.ConnectCommandProvider (tcpFullSpectrumDataStreamCommandProvider);
			userCommandManager.ConnectCommandProvider (ssdFullSpectrumCommandProvider);
			userCommandManager.ConnectCommandProvider (firmwareUpdateCommandProvider);
			userCommandManager.ConnectCommandProvider (sensorCommandProvider);
			userCommandManager.ConnectCommandProvider (udpPeakDataCommandProvider);
			userCommandManager.ConnectCommandProvider (sshCommandProvider);
            // Only the user TCP command server is attached to this manager.
            userCommandManager.ConnectServer (userTcpCommandServer);

            System.Console.WriteLine("-------------------------------- Before LCD -------------------------------------");
            // The LCD is initialized only after all controllers and command managers have been
            // wired.
            Thread.Sleep (250);

			// Initialize LCD
			lcdController.Initialize ();

			// normally we need two reboot to complete the firmware update process; but one is also okay
			System.Console.WriteLine("-------------------------------- After LCD -------------------------------------");
            // When an FPGA update is applied, a reboot is requested and none of the services in
            // the else branch are started.
            if (firmwareUpdateController.CheckAndApplyAvailableFpgaUpdates ())
            {
                // Execution then falls through to the SIGTERM wait, so the process stays alive
                // until the signal arrives.
                powerController.Reboot ();
            } else {
                // --- Execute

                // startup button controller
                System.Console.WriteLine("-------------------------------- Before Button Controller -------------------------------------");
                // Button monitoring starts before network setup; the network controller was
                // constructed with the button controller.
                buttonController.StartMonitoring ();

                // start network
                System.Console.WriteLine("-------------------------------- Before Network -------------------------------------");
                // Every network-facing server plus the date/time controller is handed over in one
                // list; the OEM entry is null when the feature is off.
                networkController.Initialize (new INetworkService[] {
                developmentTcpCommandServer,
                developmentTcpPeakDataStreamServer,
                userTcpCommandServer,
                userTcpPeakDataStreamServer,
                userTcpSensorDataStreamServer,
                userTcpFullSpectrumDataStreamServer,
                developmentUdpPeakDatagramServer,
                oemTcpCommandServer,
				dateTimeController
            });

                // Configure Hardware Notifications - Register for "important" events
                System.Console.WriteLine("-------------------------------- Before Config HW Notifications -------------------------------------");
                // All hardware notifications are enabled here, and cleanup sets them back to None.
                systemController.ConfigureHardwareNotifications(Device.HardwareNotifications.All);

                // Start Data Controllers
                rawPeakDataController.Start();
                // The raw controllers start before the sensor controller that reads raw peak data.
                rawFullSpectrumDataController.Start();
                // The user peak and full spectrum controllers are not started here; only the UDP
                // handler's disable branch starts them.
                sensorDataController.Start();

                // Start Owner (Command) Servers
                consoleCommandServer.Start();

                // Register for the "all important" event to suspend/resume the streaming during a firmware/fpga update
                developmentUdpPeakDatagramServer.StatusChanged += _OnUdpPeakDatagramServerStatusChanged;

                // The AutoResetEvent was created unsignaled, so the main thread blocks here until
                // something holding the event sets it.
                keepRunningEvent.WaitOne();

                // -- Cleanup
                System.Console.Clear();

                // Shutdown order: command servers first so no new commands arrive, then the
                // streaming servers, then the data controllers that feed them.
                developmentTcpCommandServer.Stop();
                userTcpCommandServer.Stop ();
                // The OEM server exists only when the Oem feature is enabled.
                if (oemTcpCommandServer != null)
                    oemTcpCommandServer.Stop ();

                // The streaming servers are stopped before the data controllers they read from.
                developmentTcpPeakDataStreamServer.Stop();
                userTcpPeakDataStreamServer.Stop();
                userTcpSensorDataStreamServer.Stop();
                userTcpFullSpectrumDataStreamServer.Stop();

                // Sensor data stops before the raw peak controller it consumes.
                sensorDataController.Stop();
                rawPeakDataController.Stop();
                // The data controllers stop before the driver is closed.
                rawFullSpectrumDataController.Stop();

                // Stop the button controller
                buttonController.StopMonitoring();

                // Shutdown LED
                systemController.ConfigureHardwareNotifications(Device.HardwareNotifications.None);

                // Close the Driver
                deviceDriver.Close();

                // The console server is stopped last, after the device driver has been closed.
                consoleCommandServer.Stop();
            }

			// The SIGTERM wait uses Mono.Unix and is reached on both the reboot path and the
			// normal shutdown path.
			UnixSignal[] signals = new UnixSignal [] {
				new UnixSignal (Signum.SIGTERM),
			};

			// Prints the signal being waited for.
			System.Console.WriteLine ("Waiting for Unix Signal: " + signals [0].Signum);

			// An infinite timeout means the process stays here until SIGTERM is delivered.
			UnixSignal.WaitAny (signals, System.Threading.Timeout.Infinite);

			// Runs only after SIGTERM arrives.
			System.Console.WriteLine ();
			System.Console.WriteLine ();
			System.Console.WriteLine ("--- Hyperion Application Exited ---");
		}

		/// <summary>
		/// The save runs on a thread-pool task that is never awaited, so the thread raising the
		/// event is not blocked and an exception from Save stays inside the task.
		/// </summary>
		static void _OnNetworkSettingsChanged (object sender, EventArgs e)
		{
			Task.Factory.StartNew (() => {
				userConfigurationManager.Save ();
				System.Console.WriteLine ("User Config Saved: Network Settings");
			});
		}

		/// <summary>
		/// Saves on a background task only when the event asks for it; scan speed changes that do
		/// not ask are left unsaved.
		/// </summary>
		static void _OnLaserScanSpeedChanged (object sender, LaserScanSpeedEventArgs e)
		{
			if (e.SaveConfiguration) {
				Task.Factory.StartNew (() => {
					userConfigurationManager.Save ();
					System.Console.WriteLine ("User Config Saved: Laser Scan Speed");
				});
			}
		}

		/// <summary>
		/// Unlike the network and laser handlers, this save runs synchronously on the thread
		/// raising the event.
		/// </summary>
		static void _OnDateTimeSettingsChanged (object sender, EventArgs e)
		{
			userConfigurationManager.Save ();
			System.Console.WriteLine ("User Config Saved: Host (Date/Time Settings)");
		}

		/// <summary>
		/// The new name in e is not used; saving the user configuration writes whatever the
		/// providers currently hold.
		/// </summary>
		static void _OnInstrumentNameChanged (object sender, string e)
		{
			userConfigurationManager.Save ();
			System.Console.WriteLine ("User Config Saved: System (Instrument Name)");
		}

		/// <summary>
		/// channelIndex is ignored, so one channel's change rewrites the entire user configuration.
		/// </summary>
		static void _OnDutChannelDelayChanged (object sender, int channelIndex)
		{
			userConfigurationManager.Save ();
			System.Console.WriteLine ("User Config Saved: Detection (DUT Channel Delay)");
		}

		/// <summary>
		/// channelIndex is ignored here too; any peak offset change saves the whole user
		/// configuration synchronously.
		/// </summary>
		static void _OnPeakOffsetChanged (object sender, int channelIndex)
		{
			userConfigurationManager.Save ();
			System.Console.WriteLine ("User Config Saved: Detection (Peak Offsets)");
		}

		/// <summary>
		/// Saves synchronously only when SaveConfiguration is true; otherwise the change is not
		/// persisted.
		/// </summary>
		static void _OnDetectionSettingsChanged (object sender, SaveConfigurationEventArgs e)
		{
			if (e.SaveConfiguration) {
				userConfigurationManager.Save ();
				System.Console.WriteLine ("User Config Saved: Detection Settings (Channel Peak Detect Settings)");
			}
		}

		/// <summary>
		/// Same rule as detection settings: nothing is saved unless the event's SaveConfiguration
		/// flag is set.
		/// </summary>
		static void _OnSshSetupChanged (object sender, SaveConfigurationEventArgs e)
		{
			if (e.SaveConfiguration) {
				userConfigurationManager.Save ();
				System.Console.WriteLine ("User Config Saved: SSH Setup Changed");
			}
		}

		/// <summary>
		/// Subscribed only after all servers and controllers are started; it runs on whatever
		/// thread raises StatusChanged and uses only static fields set earlier in Main.
		/// </summary>
		static void _OnUdpPeakDatagramServerStatusChanged (object sender, UdpPeakDatagramServerStatusEventArgs e)
		{
			if (e.IsEnabled) {
				// The console command server is stopped first when UDP mode is entered.
				consoleCommandServer.Stop ();
				if (oemTcpCommandServer != null)
					oemTcpCommandServer.Stop ();
				developmentTcpPeakDataStreamServer.Stop ();
				userTcpPeakDataStreamServer.Stop ();
				userTcpFullSpectrumDataStreamServer.Stop ();
				userTcpSensorDataStreamServer.Stop ();
				// The user peak, user full spectrum and sensor data controllers are stopped after
				// the TCP streaming servers.
				userPeakDataController.Stop ();
				userFullSpectrumDataController.Stop ();
				// The raw peak and raw full spectrum controllers keep running, since the UDP
				// server reads raw peak data.
				sensorDataController.Stop ();
				// Entering UDP mode stops the console server, the OEM command server if it exists,
				// every TCP streaming server and the user-facing data controllers, then writes
				// 0x32 to the hardware notifications register. The TCP command servers are not stopped here.
				deviceDriver.WriteRegister (RegisterAddress.HardwareNotifications, 0x32);
			} else {
				// Leaving UDP mode also starts the development TCP command server, which the
				// enable branch left running; the user TCP command server is touched by neither
				// branch.
				consoleCommandServer.Start ();
				developmentTcpCommandServer.Start ();
				// The OEM server is restarted only when the Oem feature is enabled.
				if (oemTcpCommandServer != null)
					oemTcpCommandServer.Start ();
				developmentTcpPeakDataStreamServer.Start ();
				userTcpPeakDataStreamServer.Start ();
				userTcpFullSpectrumDataStreamServer.Start ();
				userTcpSensorDataStreamServer.Start ();
				// The user peak and full spectrum controllers are started in this branch.
				userPeakDataController.Start ();
				userFullSpectrumDataController.Start ();
				sensorDataController.Start ();
				// Writes 0x36 to the same register the enable branch writes 0x32 to.
				deviceDriver.WriteRegister (RegisterAddress.HardwareNotifications, 0x36);
			}
		}
	}
}
