/*
 * Lays the bytes of a peak data header over a struct at fixed offsets so a raw buffer can be read
 * as fields directly. Fields fill bytes 0–63 and the 20 peak counts follow, so the header ends at
 * byte 104.
 */
using System;
using System.Runtime.InteropServices;

namespace LanraTix.Hyperion.Instrument.Device
{
    /// <summary>
    /// Represents the little-endian raw native structure of V1 MO peak data header
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct RawPeakDataHeader
    {
        [FieldOffset(0)]
        public ushort HeaderLength;
        [FieldOffset(2)]
        public byte AvailableBuffer;
        [FieldOffset(3)]
        public byte Version;
        [FieldOffset(4)]
        public ulong SerialNumber;
        [FieldOffset(12)]
        public ulong Timestamp;
        [FieldOffset(20)]
        public byte ChannelCount;
        /// <summary>
        /// Status sits at odd offset 21 and spans bytes 21–22; only the explicit offset keeps it
        /// there, since default layout would align it.
        /// </summary>
        [FieldOffset(21)]
        public ushort Status;
        [FieldOffset(23)]
        public byte Unused2;
        /// <summary>
        /// Unused3 to Unused7 fill bytes 24–63 so that PeakCounts starts at 64.
        /// </summary>
        [FieldOffset(24)]
        public ulong Unused3;
        [FieldOffset(32)]
        public ulong Unused4;
        [FieldOffset(40)]
        public ulong Unused5;
        [FieldOffset(48)]
        public ulong Unused6;
        [FieldOffset(56)]
        public ulong Unused7;

        /// <summary>
        /// ushort is 2-byte, hence 20*2 = 40 = sizeof(PeakCounts)
        /// </summary>
        [FieldOffset(64)]
        public unsafe fixed ushort PeakCounts[20];
    }
}
