/*
 * Drives a two-row, 20-character serial LCD by writing raw bytes to a serial port. Text goes out
 * as character bytes, and commands go out as 0xFE followed by a command byte and an optional
 * parameter. Create only configures the port; Initialize opens it, and until that succeeds every
 * send is silently skipped. Each byte is written on its own with a 5 ms pause, and a lock keeps
 * ClearScreen and DisplayMessage output from interleaving between threads.
 */
namespace LanraTix.Hyperion.Instrument.Device
{
    using System;
    using System.IO.Ports;
    using System.Linq;
    using System.Threading;

    public class LcdController
    {
        private SerialPort _serialPort;
        private byte _brightness;
        private byte _contrast;
        private bool _isAvailable;
        private object _lcdLock = new object();

        private LcdController(SerialPort serialPort)
        {
            _serialPort = serialPort;
        }

        public string BannerText { get; set; }

        internal const int BrightnessDefault = 8;
        internal const int BrightnessMinimum = 1;
        internal const int BrightnessMaximum = 8;
        /// <summary>
        /// The field stays 0, not BrightnessDefault, until a value is set. A valid value is stored
        /// even when the port isn't open, in which case the command is dropped.
        /// </summary>
        public byte Brightness
        {
            get { return _brightness; }
            set
            {
                if (value < BrightnessMinimum || value > BrightnessMaximum)
                {
                    throw new ArgumentOutOfRangeException("brightness", value, "Please specify a value from " + BrightnessMinimum + " to " + BrightnessMaximum + ".");
                }
                _brightness = value;
                SendCommand(LcdDisplayCommand.Brightness, _brightness);
            }
        }

        internal const int ContrastDefault = 40;
        internal const int ContrastMinimum = 1;
        internal const int ContrastMaximum = 50;
        public byte Contrast
        {
            get { return _contrast; }
            set
            {
                if (value < ContrastMinimum || value > ContrastMaximum)
                {
                    throw new ArgumentOutOfRangeException("contrast", value, "Please specify a value from " + ContrastMinimum + " to " + ContrastMaximum + ".");
                }
                _contrast = value;
                SendCommand(LcdDisplayCommand.Contrast, _contrast);
            }
        }

        public static int CharactersPerRow = 20;
        public static int NumberOfRows = 2;

        public static LcdController Create(string portName, int baudRate)
        {
            var serialPort = new SerialPort(portName);
            // Keeps the SerialPort's finalizer from running, so garbage collection alone won't
            // close the port.
            GC.SuppressFinalize(serialPort);
            serialPort.DataBits = 8;
            serialPort.StopBits = StopBits.One;
            serialPort.Parity = Parity.None;
            serialPort.Handshake = Handshake.None;
            serialPort.BaudRate = baudRate;
            return new LcdController(serialPort);
        }

        public void Initialize()
        {
            var availableSerialPorts = SerialPort.GetPortNames();
            // Port names are compared case-insensitively. A missing port is only reported on the
            // console and leaves the controller unavailable.
            if (availableSerialPorts.FirstOrDefault(s => s.ToUpper() == _serialPort.PortName.ToUpper()) == null)
            {
                Console.WriteLine($"Serial Port '{_serialPort.PortName.ToLower()}' Does Not Exist For LCD Controller");
                Console.WriteLine("Available Serial Ports:" + string.Join(", ", availableSerialPorts));
            }
            else
            {
                try
                {
                    _serialPort.Open();
                    // The controller is marked available only after Open succeeds, and before
                    // ClearScreen, which would otherwise send nothing.
                    _isAvailable = true;
                    ClearScreen();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"LCD Controller Failed To Initialize: {ex.Message}");
                }
            }
        }

        public void ClearScreen()
        {
            lock (_lcdLock)
            {
                // The sequence is: clear, home, the banner on the first row ("-----" when
                // BannerText is null), then the line-2 command. DisplayMessage re-enters the lock
                // on the same thread, which Monitor allows.
                SendCommand(LcdDisplayCommand.ClearScreen);
                SendCommand(LcdDisplayCommand.HomeCursor);
                DisplayMessage(BannerText ?? "-----");
                SetLine(2);
            }
        }

        public void DisplayMessage(string message, bool isCentered = true)
        {
            lock (_lcdLock)
            {
                if (isCentered)
                {
                    // Adds (20 − length) / 2 spaces on the left using integer division, so both an
                    // 8-character and a 7-character message get 6 spaces. A message longer than 20
                    // gets a target width below its length, so PadLeft returns it unchanged.
                    message = message.PadLeft(message.Length + ((CharactersPerRow - message.Length) / 2));
                }
                foreach (char character in message.ToCharArray())
                {
                    // The char overload casts each character to byte, keeping only its low 8 bits.
                    SendCommand(character);
                }
            }
        }

        private void SetLine(int lineNumber)
        {
            switch (lineNumber)
            {
                case 2:
                    SendCommand(0x45, 0x40);
                    break;
                default:
                    SendCommand(0x45, 0x00);
                    break;
            }
        }

        private void SendCommand(char character)
        {
            SendCommand(new byte[] { (byte)character });
        }

        private void SendCommand(byte command)
        {
            SendCommand(new byte[] { 0xFE, command });
        }

        private void SendCommand(byte command, byte parameter)
        {
            SendCommand(new byte[] { 0xFE, command, parameter });
        }

        private void SendCommand(byte[] buffer)
        {
            if (_isAvailable)
            {
                for (int i = 0; i < buffer.Length; i++)
                {
                    // Sends byte i as its own one-byte write.
                    _serialPort.BaseStream.Write(buffer.Skip(i).Take(1).ToArray(), 0, 1);
                    Thread.Sleep(5);
                }
            }
        }

        private static class LcdDisplayCommand
        {
            internal const byte DisplayOff = 0x42;
            internal const byte HomeCursor = 0x46;
            internal const byte ClearScreen = 0x51;
            internal const byte Contrast = 0x52;
            internal const byte Brightness = 0x53;
        }
    }
}
