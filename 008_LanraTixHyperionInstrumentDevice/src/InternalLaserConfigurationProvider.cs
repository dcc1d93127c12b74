/*
 * Copies laser tuning settings between a LaserController and an InstrumentConfiguration store, in
 * both directions. GetConfiguration reads each controller property and stores it under a fixed key
 * as bytes plus a readable form. SetConfiguration reads the same keys back and pushes each value
 * into the controller through a setter lambda. The grating amplitude threshold dictionary has its
 * own six-bytes-per-entry encoding, built by ConvertGratingAmplitudeThresholdToConfiguration and
 * read back by PopulateGratingAmplitudeThresholdFromConfiguration.
 */
namespace LanraTix.Hyperion.Instrument.Device
{
    using Configuration;
    using Extensions.Configuration;
    using System;
    using System.Linq;

    public class InternalLaserConfigurationProvider : IConfigurationProvider
    {
        //  LaserController settings
        private const string _SoaAmplitudeKey = "SoaAmplitude";
        private const string _SoaShutdownOnDownScan = "SoaShutdownOnDownScan";
        private const string _VoaAmplitudeKey = "VoaAmplitude";
        private const string _PeaksLeftKey = "PeaksLeft";
        private const string _PeaksRightKey = "PeaksRight";
        private const string _TargetScanAmpSpanKey = "TargetScanAmpSpanAsPercentage";
        private const string _TargetGratingLocationKey = "TargetGratingLocationAsPercentage";
        private const string _GratingAmplitudeThresholdKey = "GratingAmplitudeThreshold";
        private const string _GratingAmplitudeThresholdDictionaryKey = "GratingAmplitudeThresholdDictionary";
        private const string _BiasGainKey = "BiasGain";
        private const string _ScanGainKey = "ScanGain";
        private const string _ScanAmpFixedChangeKey = "ScanAmpFixedChange";
        private const string _ReadyCountMinKey = "ReadyCountMin";
        private const string _ReadyCountMaxKey = "ReadyCountMax";
        private const string _BiasIsReadyTargetWidthKey = "BiasIsReadyTargetWidth";
        /// <summary>
        /// The controller supplied at construction; both directions read and write its properties
        /// directly, so changes made through SetConfiguration are visible to every other holder of
        /// this controller.
        /// </summary>
        LaserController _laserController;
        /// <summary>
        /// Configuration key for the scan speed list, used for both writing and reading it.
        /// </summary>
        string _AvailableLaserScanSpeeds = "AvailableLaserScanSpeeds";

        public InternalLaserConfigurationProvider(LaserController laserController)
        {
            _laserController = laserController;
        }

        /// <summary>
        /// The includeUnitSpecificSettings flag does not change which keys are written here.
        /// </summary>
        public void GetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            // Each call stores the raw BitConverter bytes, so the byte layout follows the host's
            // endianness, together with the property value itself for display.
            configuration.SetInstrumentSetting(_SoaAmplitudeKey, BitConverter.GetBytes(_laserController.SoaAmplitude), _laserController.SoaAmplitude);
            configuration.SetInstrumentSetting(_SoaShutdownOnDownScan, BitConverter.GetBytes(_laserController.ShutdownSoaOnDownScan), _laserController.ShutdownSoaOnDownScan);
            configuration.SetInstrumentSetting(_VoaAmplitudeKey, BitConverter.GetBytes(_laserController.VoaAmplitude), _laserController.VoaAmplitude);
            configuration.SetInstrumentSetting(_PeaksLeftKey, BitConverter.GetBytes(_laserController.PeaksLeft), _laserController.PeaksLeft);
            configuration.SetInstrumentSetting(_PeaksRightKey, BitConverter.GetBytes(_laserController.PeaksRight), _laserController.PeaksRight);
            configuration.SetInstrumentSetting(_TargetScanAmpSpanKey, BitConverter.GetBytes(_laserController.TargetScanAmpSpanPercent), _laserController.TargetScanAmpSpanPercent);
            configuration.SetInstrumentSetting(_TargetGratingLocationKey, BitConverter.GetBytes(_laserController.TargetGratingLocationPercent), _laserController.TargetGratingLocationPercent);
            configuration.SetInstrumentSetting(_GratingAmplitudeThresholdKey, BitConverter.GetBytes(_laserController.GratingAmplitudeThreshold), _laserController.GratingAmplitudeThreshold);
            // The readable form puts each entry on its own line after a leading line break; for
            // entries {10: 500, 20: 600} it is "\r\n(10, 500)\r\n(20, 600)".
            configuration.SetInstrumentSetting(_GratingAmplitudeThresholdDictionaryKey, ConvertGratingAmplitudeThresholdToConfiguration(),
                string.Concat("\r\n", string.Join("\r\n", _laserController.GratingAmplitudeThresholdDictionary.Select(kvp => string.Concat("(", kvp.Key, ", ", kvp.Value, ")")))));

            configuration.SetInstrumentSetting(_BiasGainKey, BitConverter.GetBytes(_laserController.BiasGain), _laserController.BiasGain);
            configuration.SetInstrumentSetting(_ScanGainKey, BitConverter.GetBytes(_laserController.ScanGain), _laserController.ScanGain);
            configuration.SetInstrumentSetting(_ScanAmpFixedChangeKey, BitConverter.GetBytes(_laserController.ScanAmpFixedChange), _laserController.ScanAmpFixedChange);
            configuration.SetInstrumentSetting(_ReadyCountMinKey, BitConverter.GetBytes(_laserController.ReadyCountMin), _laserController.ReadyCountMin);
            configuration.SetInstrumentSetting(_ReadyCountMaxKey, BitConverter.GetBytes(_laserController.ReadyCountMax), _laserController.ReadyCountMax);
            configuration.SetInstrumentSetting(_BiasIsReadyTargetWidthKey, BitConverter.GetBytes(_laserController.BiasIsReadyTargetWidth), _laserController.BiasIsReadyTargetWidth);
            // The readable form is a comma-separated list, for example "1, 2, 4".
            configuration.SetInstrumentSetting(_AvailableLaserScanSpeeds, _laserController.AvailableLaserScanSpeeds.AsConfigurationBytes(), string.Join(", ", _laserController.AvailableLaserScanSpeeds));

        }

        public void SetConfiguration(InstrumentConfiguration configuration, bool includeUnitSpecificSettings)
        {
            // Each typed call passes three numbers after the setter, and in every call the first
            // lies between the other two (here 0x9999 within 0x0000 to 0xFFFF).
            configuration.UpdateFromConfiguration<ushort>(_SoaAmplitudeKey, (value) => _laserController.SoaAmplitude = value, 0x9999, 0x0000, 0xFFFF);
            configuration.UpdateFromConfiguration(_SoaShutdownOnDownScan, (shutdownSoaOnDownScan) => _laserController.ShutdownSoaOnDownScan=shutdownSoaOnDownScan, true);
            configuration.UpdateFromConfiguration<ushort>(_VoaAmplitudeKey, (value) => _laserController.VoaAmplitude = value, 18000, 0x0000, 0xFFFF);
            configuration.UpdateFromConfiguration<ushort>(_PeaksLeftKey, (value) => _laserController.PeaksLeft = value, 99, 0, 1000);
            configuration.UpdateFromConfiguration<ushort>(_PeaksRightKey, (value) => _laserController.PeaksRight = value, 55, 0, 1000);
            configuration.UpdateFromConfiguration<ushort>(_TargetScanAmpSpanKey, (value) => _laserController.TargetScanAmpSpanPercent = value, 80, 10, 90);
            configuration.UpdateFromConfiguration<ushort>(_TargetGratingLocationKey, (value) => _laserController.TargetGratingLocationPercent = value, 60, 20, 80);
            configuration.UpdateFromConfiguration<ushort>(_GratingAmplitudeThresholdKey, (value) => _laserController.GratingAmplitudeThreshold = value, UInt16.MaxValue, 0, UInt16.MaxValue);
            // The null default is cast to byte[] so the call is typed for a byte buffer; if the
            // callback receives null, the dictionary is left untouched.
            configuration.UpdateFromConfiguration(_GratingAmplitudeThresholdDictionaryKey, (b) => PopulateGratingAmplitudeThresholdFromConfiguration(b), (byte[])null);
            configuration.UpdateFromConfiguration<ushort>(_BiasGainKey, (value) => _laserController.BiasGain = value, 0x80, 4, 256);
            configuration.UpdateFromConfiguration<ushort>(_ScanGainKey, (value) => _laserController.ScanGain = value, 0x20, 4, 256);
            configuration.UpdateFromConfiguration<ushort>(_ScanAmpFixedChangeKey, (value) => _laserController.ScanAmpFixedChange = value, 1000, 0, UInt16.MaxValue);
            // ReadyCountMin and ReadyCountMax are read as uint, unlike the ushort settings around
            // them.
            configuration.UpdateFromConfiguration<uint>(_ReadyCountMinKey, (value) => _laserController.ReadyCountMin = value, 25, 0, 100);
            configuration.UpdateFromConfiguration<uint>(_ReadyCountMaxKey, (value) => _laserController.ReadyCountMax = value, 50, 0, 10000);
            configuration.UpdateFromConfiguration<ushort>(_BiasIsReadyTargetWidthKey, (value) => _laserController.BiasIsReadyTargetWidth = value, 1000, 0, 10000);
            // The default is encoded from AvailableLaserScanSpeedsDefault with the same helper
            // GetConfiguration uses, and the stored bytes are decoded back into an int array.
            configuration.UpdateFromConfiguration(_AvailableLaserScanSpeeds, (value) => _laserController.AvailableLaserScanSpeeds = value.AsConfigurationArray<int>(), _laserController.AvailableLaserScanSpeedsDefault.AsConfigurationBytes());
        }

        /// <summary>
        /// Concatenates each entry's key bytes followed by its value bytes, in the dictionary's
        /// enumeration order, with no count or separator; the reader relies on this fixed pairing.
        /// </summary>
        byte[] ConvertGratingAmplitudeThresholdToConfiguration()
        {
            return _laserController.GratingAmplitudeThresholdDictionary
                .SelectMany(kvp => BitConverter.GetBytes(kvp.Key).Concat(BitConverter.GetBytes(kvp.Value)))
                .ToArray();
        }

        /// <summary>
        /// Merges entries into the existing dictionary rather than replacing it: keys absent from
        /// the buffer keep their current values, and a key repeated in the buffer ends with its
        /// last value.
        /// </summary>
        void PopulateGratingAmplitudeThresholdFromConfiguration(byte[] buffer)
        {
            if (buffer == null)
                return;

            // Each entry takes six bytes, a 4-byte Int32 key followed by a 2-byte UInt16 value;
            // leftover bytes are ignored, so a 14-byte buffer yields two entries and drops the
            // final two bytes.
            int count = buffer.Length / 6;
            int index = 0;

            // The index moves forward six bytes per entry, so entry i is read from bytes 6i to
            // 6i+5.
            for (int i = 0; i < count; i++)
            {
                int key = BitConverter.ToInt32(buffer, index);
                index +=4;
                ushort value = BitConverter.ToUInt16(buffer, index);
                index += 2;

                // Entries whose key is not in ValidLaserScanSpeeds are skipped, so stored
                // thresholds for keys that are no longer valid are dropped without an error.
                if(_laserController.ValidLaserScanSpeeds.Contains(key))
                    _laserController.GratingAmplitudeThresholdDictionary[key] = value;
            }
        }
    }
}
