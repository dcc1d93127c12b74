/*
 * Adds to DataControllerBase a maximum cached buffer size in bytes, fixed at construction, and an
 * abstract accessor that hands out a cached buffer and its length by index.
 */
namespace LanraTix.Hyperion.Instrument.Device
{
    public abstract class PeakDataControllerBase : DataControllerBase
    {
        public abstract int GetDataBuffer(int index, out byte[] buffer);

        public PeakDataControllerBase(string name, int numberOfCachedRawDataBuffers, int cachedDataBufferMaximumSizeInBytes)
            : base(name, numberOfCachedRawDataBuffers)
        {
            CachedDataBufferMaximumSizeInBytes = cachedDataBufferMaximumSizeInBytes;
        }

        public int CachedDataBufferMaximumSizeInBytes { get; private set; }
    }
}
