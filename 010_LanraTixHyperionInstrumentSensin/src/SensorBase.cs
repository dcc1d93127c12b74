namespace LanraTix.Hyperion.Instrument.Sensing
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// A sensor on one DUT channel that turns that channel's peaks into a value. Its configuration
    /// is a common part (id, model, channel, distance) followed by the part of its model, in bytes
    /// for storage and in text for people.
    /// </summary>
    public abstract class SensorBase
    {
        private const ushort _SensorBaseConfigurationVersion = 1;

        protected SensorBase(Guid id, string name, string model, int dutChannelIndex, double distance)
        {
            Id = id;
            Name = name;
            Model = model;
            DutChannelIndex = dutChannelIndex;
            Distance = distance;
            IsAvailable = true;
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public string Model { get; private set; }

        /// <summary>
        /// Zero-based.
        /// </summary>
        public int DutChannelIndex { get; private set; }

        /// <summary>
        /// The distance to the sensor, in meters.
        /// </summary>
        public double Distance { get; private set; }

        /// <summary>
        /// False when the sensor's channel is not among the instrument's DUT channels.
        /// </summary>
        internal bool IsAvailable { get; set; }

        /// <summary>
        /// True once the sensor takes part in the updates from the peak data.
        /// </summary>
        internal bool IsActive { get; set; }

        internal abstract double CurrentValue { get; }

        /// <summary>
        /// Takes the sensor's peaks from the channel's peaks (frequencies in descending order) and
        /// returns how many of them it used or skipped.
        /// </summary>
        internal abstract unsafe int Update(uint* fixedPointFrequencyPointer, int peakCount);

        internal byte[] ExportToBytes()
        {
            return GetConfigurationBytes().ToArray();
        }

        internal string ExportToString()
        {
            return string.Concat(GetConfigurationString().Select(line => "\r\n    " + line));
        }

        /// <summary>
        /// The common part: a UInt16 version, the id (16 bytes), the model (a length byte and ASCII),
        /// the channel index (Int32) and the distance (Double).
        /// </summary>
        protected virtual IEnumerable<byte> GetConfigurationBytes()
        {
            var model = Encoding.ASCII.GetBytes(Model);
            return BitConverter.GetBytes(_SensorBaseConfigurationVersion)
                .Concat(Id.ToByteArray())
                .Concat(new[] { (byte)model.Length })
                .Concat(model)
                .Concat(BitConverter.GetBytes(DutChannelIndex))
                .Concat(BitConverter.GetBytes(Distance));
        }

        protected virtual IEnumerable<string> GetConfigurationString()
        {
            return new[]
            {
                "ID: {" + Id + "}",
                "Model: " + Model,
                "Channel: " + (DutChannelIndex + 1),
                "Distance (m): " + Distance,
            };
        }

        /// <summary>
        /// A new sensor from the fields of a command: the model, the 1-based channel number, the
        /// distance and the fields of the model.
        /// </summary>
        internal static SensorBase Create(string name, string[] fields)
        {
            if (fields.Length < 3)
                throw new ArgumentException("A sensor needs a model, a channel number and a distance.");
            return Create(Guid.NewGuid(), name, fields[0], int.Parse(fields[1]) - 1, double.Parse(fields[2]), fields.Skip(3).ToArray(), null);
        }

        /// <summary>
        /// A sensor from its stored configuration.
        /// </summary>
        internal static SensorBase Create(string name, byte[] bytes)
        {
            int index = 0;
            var version = BitConverter.ToUInt16(bytes, index); index += sizeof(ushort);
            if (version != _SensorBaseConfigurationVersion)
                throw new Exception(string.Format("Configuration for Sensor '{0}' contains an unrecoginized version - {1}", name, version));
            var id = new Guid(bytes.Skip(index).Take(16).ToArray()); index += 16;
            int modelLength = bytes[index++];
            var model = Encoding.ASCII.GetString(bytes, index, modelLength); index += modelLength;
            var dutChannelIndex = BitConverter.ToInt32(bytes, index); index += sizeof(int);
            var distance = BitConverter.ToDouble(bytes, index); index += sizeof(double);
            return Create(id, name, model, dutChannelIndex, distance, null, bytes.Skip(index).ToArray());
        }

        private static SensorBase Create(Guid id, string name, string model, int dutChannelIndex, double distance, string[] fields, byte[] bytes)
        {
            if (!string.Equals(model, SensorModel.os7510, StringComparison.OrdinalIgnoreCase) && !string.Equals(model, SensorModel.os7520, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(string.Format("The sensor model '{0}' is unknown. Known models are {1} and {2}.", model, SensorModel.os7510, SensorModel.os7520));
            return fields != null
                ? FabryPerotAccelerometer.Create(id, name, model, dutChannelIndex, distance, fields)
                : FabryPerotAccelerometer.Create(id, name, model, dutChannelIndex, distance, bytes);
        }
    }
}
