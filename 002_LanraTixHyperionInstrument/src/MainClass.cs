/*
 * Starts a TCP command service for the instrument. It opens the device driver, builds version,
 * FPGA, firmware and power controllers on top of it, and wraps the update and power controllers in
 * command providers. The providers and the TCP server are all connected to one command manager.
 * The server then runs until SIGTERM arrives, after which it is stopped and the driver is closed.
 */
using System;
using System.IO;
using System.Threading;
using LanraTix.Hyperion;
using LanraTix.Hyperion.Instrument.Commanding;
using LanraTix.Hyperion.Instrument.Device;
using LanraTix.Hyperion.Instrument.Host;
using LanraTix.Hyperion.Instrument.Server;
using Mono.Unix;
using Mono.Unix.Native;

namespace LanraTix.Hyperion.Instrument
{
    class MainClass
    {
        const int _MaximumNumberOfConnections = 10;
        const int _CommandServerPort = 51969;
      
        /// <summary>
        /// Starts unsignalled and is handed to the power controller; Main itself never waits on it.
        /// </summary>
        static AutoResetEvent _autoResetEvent = new AutoResetEvent(false);

        public MainClass()
        {
            
        }

        public static void Main(string[] args)
        {
            Console.WriteLine("Backdoor: Enter");

            IDeviceDriver driver = LinuxDeviceDriver.Create(false);
            VersionController versionController = new VersionController(driver);
            Console.WriteLine("Backdoor: Device Driver Loaded");
            
            // The version controller must exist first, because both update controllers are built
            // on it.
            FpgaUpdateController updateController = new FpgaUpdateController(new N25Q128FlashController(driver), versionController);
            FirmwareUpdateController firmwareUpdateController = new FirmwareUpdateController(versionController, updateController);
            
            PowerController powerController =  new PowerController(_autoResetEvent);
            TcpCommandServer commandServer = new TcpCommandServer("backdoor",_CommandServerPort,_MaximumNumberOfConnections);

            FpgaUpdateCommandProvider updateCommandProvider = new FpgaUpdateCommandProvider(updateController);
            FirmwareUpdateCommandProvider firmwareUpdateCommandProvider = new FirmwareUpdateCommandProvider(firmwareUpdateController);
            PowerCommandProvider powerCommandProvider = new PowerCommandProvider(powerController);

            ICommandManager commandManager = new CommandManager(Features.None, true);
            commandManager.ConnectCommandProvider(updateCommandProvider);
            commandManager.ConnectCommandProvider(firmwareUpdateCommandProvider);            
            commandManager.ConnectCommandProvider(powerCommandProvider);
            // The providers and the server are all registered with the manager before Start opens
            // the port.
            commandManager.ConnectServer(commandServer);
                       
            commandServer.Start();
            Console.WriteLine("Backdoor: TCP Command Server Started - Open for business");

            // Only SIGTERM is registered, so other signals do not reach this shutdown path.
            UnixSignal[] signals = new UnixSignal [] { new UnixSignal(Signum.SIGTERM), };

            // Wait for a signal to be delivered
            UnixSignal.WaitAny (signals, Timeout.Infinite);
            Console.WriteLine ("Backdoor Signal Received");

            // The server is stopped before the driver is closed, so no command reaches a closed
            // driver.
            commandServer.Stop();
            driver.Close();

            Console.WriteLine("Backdoor Exit");
        }
    }
}
