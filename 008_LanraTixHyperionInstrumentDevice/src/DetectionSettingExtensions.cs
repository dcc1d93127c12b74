/*
 * Converts a detection setting to and from two forms: a compact binary record and a readable text
 * block. ToConfigurationBytes and ToDetectionSettings use the same field order and sizes. Several
 * records written back to back can therefore be read by calling ToDetectionSettings repeatedly
 * with one shared offset. ToConfigurationString gives the readable form that is stored or returned
 * alongside the bytes.
 */
using System;
using System.Linq;
using System.Text;

namespace LanraTix.Hyperion.Instrument.Device
{
    internal static class DetectionSettingExtensions
    {
        /// <summary>
        /// The layout is: ID byte, name length byte, ASCII name, description length byte, ASCII
        /// description, four UInt16 values, Int32 threshold and mode byte, with numbers in
        /// BitConverter's machine byte order. For example, name "Fast" with an empty description
        /// gives 1+1+4+1+0+8+4+1 = 20 bytes. Lengths are cast to byte, so only their low eight bits
        /// are kept. ASCII encoding turns non-ASCII characters into '?'.
        /// </summary>
        internal static byte[] ToConfigurationBytes(this ChannelDetectionSettings channelDetectionSettings)
        {
            return new byte[0]
                .Concat(new byte[] { channelDetectionSettings.Id })
                .Concat(new byte[] { (byte)channelDetectionSettings.Name.Length })
                .Concat(Encoding.ASCII.GetBytes(channelDetectionSettings.Name))
                .Concat(new byte[] { (byte)channelDetectionSettings.Description.Length })
                .Concat(Encoding.ASCII.GetBytes(channelDetectionSettings.Description))
                .Concat(BitConverter.GetBytes(channelDetectionSettings.BoxcarFilterLengthInPicometers))
                .Concat(BitConverter.GetBytes(channelDetectionSettings.DifferenceFilterLengthInPicometers))
                .Concat(BitConverter.GetBytes(channelDetectionSettings.LockoutPeriodInPicometers))
                .Concat(BitConverter.GetBytes(channelDetectionSettings.NtvPeriodInPicometers))
                .Concat(BitConverter.GetBytes(channelDetectionSettings.ThresholdLevelPercent))
                .Concat(new byte[] { (byte)channelDetectionSettings.Mode })
                .ToArray();
        }

        /// <summary>
        /// Pads the labels to a common width so the colons line up. The lines are joined with CRLF
        /// and have no trailing line break, and Mode is printed by its enum name.
        /// </summary>
        internal static string ToConfigurationString(this ChannelDetectionSettings channelDetectionSettings)
        {
            return String.Join("\r\n",
                $"          ID: {channelDetectionSettings.Id}",
                $"        Name: {channelDetectionSettings.Name}",
                $" Description: {channelDetectionSettings.Description}",
                $" Boxcar (pm): {channelDetectionSettings.BoxcarFilterLengthInPicometers}",
                $"   Diff (pm): {channelDetectionSettings.DifferenceFilterLengthInPicometers}",
                $"Lockout (pm): {channelDetectionSettings.LockoutPeriodInPicometers}",
                $"    NTV (pm): {channelDetectionSettings.NtvPeriodInPicometers}",
                $"   Threshold: {channelDetectionSettings.ThresholdLevelPercent}",
                $"        Mode: {channelDetectionSettings.Mode}");
        }

        /// <summary>
        /// Reads one record starting at offset and leaves offset just past it. For the 20-byte
        /// example above, offset moves from 0 to 20, ready for the next record. A buffer that ends
        /// inside a record makes the indexer, Encoding or BitConverter call throw.
        /// </summary>
        internal static ChannelDetectionSettings ToDetectionSettings(this byte[] buffer, ref int offset)
        {
            var id = buffer[offset++];
            String name, description;

            int length = buffer[offset++];
            name = Encoding.ASCII.GetString(buffer, offset, length);
            offset+=length;

            length = buffer[offset++];
            description = Encoding.ASCII.GetString(buffer, offset, length);
            offset += length;

            var boxcarFilterLengthInPicometers = BitConverter.ToUInt16(buffer, offset);
            // sizeof(UInt16) / sizeof(byte) is 2, so each filter or period value advances the
            // offset by two bytes. The Int32 threshold below advances it by four.
            offset += sizeof(UInt16) / sizeof(byte);

            var differenceFilterLengthInPicometers = BitConverter.ToUInt16(buffer, offset);
            offset += sizeof(UInt16) / sizeof(byte);

            var lockoutPeriodInPicometers = BitConverter.ToUInt16(buffer, offset);
            offset += sizeof(UInt16) / sizeof(byte);

            var ntvPeriodInPicometers = BitConverter.ToUInt16(buffer, offset);
            offset += sizeof(UInt16) / sizeof(byte);

            var thresholdLevelPercent = BitConverter.ToInt32(buffer, offset);
            offset += sizeof(Int32) / sizeof(byte);

            var detectionMode = (DetectionMode)buffer[offset++];

            return new ChannelDetectionSettings(id, name, description, boxcarFilterLengthInPicometers, differenceFilterLengthInPicometers, lockoutPeriodInPicometers, ntvPeriodInPicometers, thresholdLevelPercent, detectionMode);
        }
    }
}
