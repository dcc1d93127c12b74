using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace LanraTix.Hyperion.Instrument.Server
{
    /// <summary>
    /// Records full spectrum data from the user full spectrum data controller into one file on the
    /// boot partition for a set time, then reads that file back. Two flags keep storage and
    /// retrieval from overlapping.
    /// </summary>
    public class SsdFullSpectrumServer
    {
        /// <summary>
        /// The maximum duration in seconds.
        /// </summary>
        internal const int DurationInSecondsMaximum = 30;

        /// <summary>
        /// The name of the file.
        /// </summary>
        private const string _FastFullSpectrumFileName = "fastfullspectrum.bin";

        /// <summary>
        /// The fast full spectrum directory
        /// </summary>
        private const string _FastFullSpectrumDirectory = "/ssd/data/ffs/";

        /// <summary>
        /// The fast full spectrum path
        /// </summary>
        private const string _FastFullSpectrumPath = _FastFullSpectrumDirectory + _FastFullSpectrumFileName;

        /// <summary>
        /// The user full spectrum data controller
        /// </summary>
        private LanraTix.Hyperion.Instrument.Device.UserFullSpectrumDataController _userFullSpectrumDataController;
        
        /// <summary>
        /// Ring position of the next cached buffer to write. It is advanced with &amp; _maxIndex.
        /// </summary>
        private int _readIndex;
        
        /// <summary>
        /// NumberOfCachedDataBuffers - 1, used as the wrap mask for _readIndex.
        /// </summary>
        private int _maxIndex;

        /// <summary>
        /// The save to SSD thread
        /// </summary>
        private Thread _saveToSsdThread;

        /// <summary>
        /// The acquisition timer
        /// </summary>
        private Timer _acquisitionTimer;

        /// <summary>
        /// The data retrieval in progress flag
        /// </summary>
        private Boolean _isDataRetrievalInProgress;

        /// <summary>
        /// The data storage in progress flag
        /// </summary>
        private Boolean _isDataStorageInProgress;

        /// <summary>
        /// The acquisition duration
        /// </summary>
        private UInt32 _acquisitionDurationInSeconds;

        /// <summary>
        /// The number of averages
        /// </summary>
        private int _numberOfAverages = 1;

        /// <summary>
        /// The divider
        /// </summary>
        private int _divider = 1;

        /// <summary>
        /// The averaged data auto reset event
        /// </summary>
        private AutoResetEvent _averagedDataAutoResetEvent = new AutoResetEvent(false);

        /// <summary>
        /// The lock
        /// </summary>
        private object _lock = new object();

        /// <summary>
        /// The acquisition stopwatch
        /// </summary>
        private Stopwatch _acquisitionStopwatch = new Stopwatch();

        /// <summary>
        /// Initializes a new instance of the <see cref="SsdFullSpectrumServer" /> class.
        /// </summary>
        /// <param name="userFullSpectrumDataController">The user full spectrum data controller.</param>
        public SsdFullSpectrumServer(LanraTix.Hyperion.Instrument.Device.UserFullSpectrumDataController userFullSpectrumDataController)
        {
            _userFullSpectrumDataController = userFullSpectrumDataController;

            _userFullSpectrumDataController.RegisterDataReceiver(this, _averagedDataAutoResetEvent);

            // One-shot timer armed by StreamToStorage. Its callback runs on a thread-pool thread
            // and ends the acquisition.
            _acquisitionTimer = new Timer(o => { Stop(); });
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="SsdFullSpectrumServer"/> is enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if enabled; otherwise, <c>false</c>.
        /// </value>
        internal Boolean Enabled { get; private set; }

        /// <summary>
        /// The acquisitions divider.
        /// </summary>
        internal int Divider
        {
            get { return _divider; }
            set {
                
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("Divider", value, "Must be greater than 0.");
                }
                _divider = value; 
            }
        }

        /// <summary>
        /// The acquisitions number of averages.
        /// </summary>
        internal int NumberOfAverages
        {
            get { return _numberOfAverages; }
            set
            {

                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("#Averages", value, "Must be greater than 0.");
                }
                _numberOfAverages = value;
            }
        }

        /// <summary>
        /// Percent complete is the percent complete for the entire operation
        /// </summary>
        internal int PercentComplete
        {
            get
            {
                if (_isDataStorageInProgress)
                {
                    // Capped at 99, so 100 appears only once Stop has unmounted and cleared the
                    // flag. Example: 10 s requested and 4000 ms elapsed gives 4000 / 10000 = 0.4,
                    // times 99 = 39.6, truncated to 39.
                    return (int)(Math.Min((_acquisitionStopwatch.ElapsedMilliseconds / (1000.0 * _acquisitionDurationInSeconds)), 1.0) * (99));
                }
                return 100;
            }
        }

        /// <summary>
        /// Start runs before the timer is armed, so the duration counts from when the write thread
        /// starts. The due time is in milliseconds: 30 s gives 30000.
        /// </summary>
        internal void StreamToStorage(uint durationInSeconds)
        {
            if (_isDataRetrievalInProgress)
            {
                throw new Exception("An acquistion cannot be started while data is being returned."); 
            }
            _acquisitionDurationInSeconds = durationInSeconds;
            Start();
            _acquisitionTimer.Change(durationInSeconds * 1000, Timeout.Infinite);
        }

        /// <summary>
        /// Iterator: nothing in the body runs until the first MoveNext. The in-progress check, the
        /// flag and the mount all happen then. The finally block, which clears the flag and
        /// unmounts, runs when enumeration ends or the enumerator is disposed.
        /// </summary>
        internal IEnumerable<byte[]> GetStoredFullSpectrum()
        {
            if (_isDataStorageInProgress)
            {
                throw new Exception("Stored Full Spectrum data cannot be retrieved while new data is being acquired and stored.");
            }
            
            _isDataRetrievalInProgress = true;
            FileSystem.MountBootPartition();

            try
            {
                if (File.Exists(_FastFullSpectrumDirectory + "fs.bin"))
                {
                    using (FileStream fileStream = new FileStream(_FastFullSpectrumDirectory + "fs.bin", FileMode.Open))
                    {
                        BinaryReader binaryReader = new BinaryReader(fileStream);
                        // The file starts with the Int32 spectrum size written by WriteToSsd,
                        // followed by spectra of that size back to back.
                        int sizeInBytes = binaryReader.ReadInt32();
                        byte[] buffer = new byte[sizeInBytes];

                        while (binaryReader.Read(buffer, 0, sizeInBytes) > 0)
                        {
                            // The same array is yielded every time, so each spectrum must be used
                            // before the next iteration overwrites it.
                            yield return buffer;
                        }
                    }
                }
            }
            finally
            {
                _isDataRetrievalInProgress = false;
                FileSystem.UnmountBootPartition();
            }       
        }

        /// <summary>
        /// Initializes the file system.
        /// </summary>
        private void InitializeFileSystem()
        {
            //mount boot partition
            FileSystem.MountBootPartition();

            //create the directory if it doesnt exist
            if (!Directory.Exists(_FastFullSpectrumDirectory))
            {
                Directory.CreateDirectory(_FastFullSpectrumDirectory);
            }

            //delete the file if it exists
            if (File.Exists(_FastFullSpectrumDirectory + "fs.bin"))
            {
                // The file must be gone before WriteToSsd opens it with FileMode.CreateNew, which
                // throws if it exists.
                File.Delete(_FastFullSpectrumDirectory + "fs.bin");
            }

            //DO NOT UNMOUNT AS THE STREAMING SERVICE WILL ALSO BE WRITING TO THE DEVICE
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        private void Start()
        {
            // Start the capture operation if it is not already occuring
            if (!_isDataStorageInProgress)
            {
                // Enabled goes true before the thread starts, so the write loop does not exit on
                // its first check. Stop clears it to end the loop.
                Enabled = true;
                _isDataStorageInProgress = true;
                InitializeFileSystem();
                _saveToSsdThread = new Thread(WriteToSsd);
                _saveToSsdThread.Name = "Save To SSD";
                _saveToSsdThread.IsBackground = true;
                _saveToSsdThread.Start();
                Console.WriteLine("Fast FS Save To SSD Started");
            }
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        private void Stop()
        {
            // The lock stops two Stop calls from both joining and unmounting. The Enabled check
            // makes any later call do nothing.
            lock (_lock)
            {
                if (Enabled)
                {
                    Enabled = false;
                    // Waits up to 30 s for the write loop to see Enabled false and close the file
                    // before the partition is unmounted.
                    if (!_saveToSsdThread.Join(30000))
                    {
                        Console.WriteLine("Save To SSD failed to exit...attempting to abort.");
                        _saveToSsdThread.Abort();
                    }
                    _saveToSsdThread = null;

                    Console.Write("Unmounting partition....");
                    FileSystem.UnmountBootPartition();
                    Console.WriteLine("COMPLETED");

                    // Cleared last, after the unmount. Until then PercentComplete stays at 99 or
                    // below and GetStoredFullSpectrum refuses to read.
                    _isDataStorageInProgress = false;
                    Console.WriteLine("Fast FS Save To SSD Completed");
                }
            }
        }

        private void WriteToSsd()
        {
            
            //cache index
            int dividerIndex = 0;
           
            int fullSpectrumByteLength = _userFullSpectrumDataController.ActiveFullSpectrumDataBufferSizeInBytes;
            // Starts at the controller's current incoming position, so only buffers that arrive
            // from now on are written.
            _readIndex = _userFullSpectrumDataController.IncomingCacheIndex;
            _maxIndex = _userFullSpectrumDataController.NumberOfCachedDataBuffers - 1;
            // Reset before the receiver is activated, so a signal left over from earlier cannot
            // wake the loop without new data.
            _averagedDataAutoResetEvent.Reset();
           
            // The controller's averaging is replaced for this run and restored afterwards. The
            // controller is started here and stopped afterwards only if it was not already
            // scanning.
            int originalNumberOfAverages = _userFullSpectrumDataController.NumberOfAverages;
            
            _userFullSpectrumDataController.NumberOfAverages = NumberOfAverages;
            _userFullSpectrumDataController.ActivateDataReceiver(this);
            
            
            Boolean isScanning = _userFullSpectrumDataController.Enabled;

            if (!isScanning)
            {
                _userFullSpectrumDataController.Start();
            }            

            using (FileStream fileStream = new FileStream(_FastFullSpectrumDirectory + "fs.bin", FileMode.CreateNew))
            {
                // Restarted here so PercentComplete measures from when writing begins.
                _acquisitionStopwatch.Restart();

                //size of array
                fileStream.Write(BitConverter.GetBytes(fullSpectrumByteLength), 0, 4);
                
                while (Enabled)
                {
                    // Waits until the controller has moved past the read position. The loop
                    // re-checks after each wake because each signal releases only one wait.
                    while (_readIndex == _userFullSpectrumDataController.IncomingCacheIndex)
                    {
                        _averagedDataAutoResetEvent.WaitOne();
                    }

                    //if the user has requested to skip data
                    if (_divider != 1)
                    {
                        dividerIndex++;
                        // With a divider of 5, only the 5th, 10th and later multiples are written.
                        // Skipped buffers still advance the read position.
                        if ((dividerIndex % _divider) != 0)
                        {
                            // The mask wraps the index correctly only when
                            // NumberOfCachedDataBuffers is a power of two. For example, 8 buffers
                            // give mask 7, and 7 + 1 wraps to 0.
                            _readIndex = ++_readIndex & _maxIndex;
                            continue;
                        }
                    }

                    //write the byte array
                    _userFullSpectrumDataController.WriteDataBufferToStream(fileStream, _readIndex);

                    //next index
                    _readIndex = ++_readIndex & _maxIndex;
                }

                _acquisitionStopwatch.Stop();

            }

            // Bytes divided by 1024 twice gives MB.
            Console.WriteLine("File Size = " + ((new FileInfo(_FastFullSpectrumDirectory + "fs.bin").Length) / 1024f / 1024f) + " MB");

            _userFullSpectrumDataController.NumberOfAverages = originalNumberOfAverages;

            if (!isScanning)
            {
                _userFullSpectrumDataController.Stop();
            }

            _userFullSpectrumDataController.DeactivateDataReceiver(this);
        }

    }


}
