/*
 * Drives the instrument's data path from a known RAM test pattern. The pattern yields raw peaks,
 * wavelength-converted peaks and spectra, which are polled by command and streamed over TCP, over
 * UDP and to storage. `WritePattern` loads the pattern, `UserPeaks` splits a user peak frame into
 * per-channel wavelengths, and `Frames` reads length-prefixed replies from a streaming port.
 * Because xUnit builds a new instance for each test, every test starts with the pattern rewritten.
 * Several tests change streaming or channel settings and restore them before they end, because the
 * instrument is shared across the collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using LanraTix.Hyperion.Communication;
using LanraTix.Hyperion.Instrument.Commanding;
using Xunit;
using static LanraTix.Hyperion.Tests.Program;

namespace LanraTix.Hyperion.Tests
{
    /// <summary>
    /// The test-pattern RAM stands in for the light: RAM channel 1 holds two peaks, at samples 8000.5
    /// and 12000, which the reference comb of the device stand-in puts at 1515.446 nm and 1545.322 nm.
    /// </summary>
    [Collection("Instrument")]
    public class DataPathTests
    {
        /// <summary>
        /// These are rounded to four decimals, the same rounding `UserPeaks` applies, so exact
        /// equality holds.
        /// </summary>
        private static readonly double[] Wavelengths = { 1515.4464, 1545.3219 };

        public DataPathTests()
        {
            WritePattern(1, 8000.5, 12000);
        }

        public static void WritePattern(byte channel, params double[] centres)
        {
            // The buffer is one channel byte followed by 20000 16-bit samples: 1 + 2 × 20000 =
            // 40001.
            var content = new byte[40001];
            content[0] = channel;
            for (int i = 0; i < 20000; i++)
            {
                // Each centre adds a Gaussian of height 30000 and width 8 samples to a 1000
                // baseline. At sample 12000 the far centre contributes almost nothing, so the
                // value is 1000 + 30000 = 31000, which the raw spectrum check reads back.
                var value = (ushort)(1000 + centres.Sum(c => 30000 * Math.Exp(-Math.Pow((i - c) / 8.0, 2) / 2)));
                BitConverter.GetBytes(value).CopyTo(content, 1 + 2 * i);
            }
            Assert.Equal(CommandStatus.Success, Send(Development, "#WriteRam", content).Status);
            Thread.Sleep(100);
        }

        /// <summary>
        /// The wavelengths of a user peak response, channel by channel.
        /// </summary>
        public static double[][] UserPeaks(byte[] response, int channels = 16)
        {
            // Per-channel 16-bit peak counts start at byte 24, and the doubles start at 24 + 2 ×
            // 16 = 56. For example, counts {2, 0, …} put channel 0 at bytes 56 and 64, and the
            // next channel's peaks would start at 72.
            int offset = 56;
            // The lambda advances the captured `offset`, which relies on `ToArray` visiting the
            // channels in order.
            return Enumerable.Range(0, channels).Select(channel =>
            {
                var count = BitConverter.ToUInt16(response, 24 + 2 * channel);
                var wavelengths = Enumerable.Range(0, count).Select(i => Math.Round(BitConverter.ToDouble(response, offset + 8 * i), 4)).ToArray();
                offset += 8 * count;
                return wavelengths;
            }).ToArray();
        }

        /// <summary>
        /// Each frame is an 8-byte header, a message of the 16-bit length at header byte 2 (skipped
        /// here), and content of the 32-bit length at byte 4. The 20 s receive timeout makes a
        /// stalled stream fail the test rather than hang it.
        /// </summary>
        public static byte[][] Frames(int port, int count)
        {
            using (var client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 20000 })
            {
                var reader = new BinaryReader(client.GetStream());
                return Enumerable.Range(0, count).Select(i =>
                {
                    var header = reader.ReadBytes(8);
                    reader.ReadBytes(BitConverter.ToUInt16(header, 2));
                    return reader.ReadBytes((int)BitConverter.ToUInt32(header, 4));
                }).ToArray();
            }
        }

        [Fact]
        public void RawSnapshotsCarryTheFramesOfTheCard()
        {
            // The raw peak frame has a 128-byte header and 20 channels. Its counts start at byte
            // 64, and each peak takes 8 bytes. Channel 4 holds the pattern's two peaks.
            var peaks = Send(Development, "#GetRawPeaks").Content;
            Assert.Equal(128, BitConverter.ToUInt16(peaks, 0));
            Assert.Equal(20, peaks[20]);
            // The compacted frame: the header, then each channel's counts, then their frequencies.
            var total = Enumerable.Range(0, 20).Sum(channel => BitConverter.ToUInt16(peaks, 64 + 2 * channel));
            Assert.Equal(128 + 8 * total, peaks.Length);
            Assert.Equal(2, BitConverter.ToUInt16(peaks, 64 + 2 * 4));
            var spectrum = Send(Development, "#GetRawSpectra").Content;
            // 16 channels × 20000 samples × 2 bytes follow the 128-byte header. The value read at
            // byte 128 + 96000 is the pattern's 31000 peak.
            Assert.Equal(128 + 16 * 20000 * 2, spectrum.Length);
            Assert.Equal(31000, BitConverter.ToUInt16(spectrum, 128 + (12000 * 4) * 2));
            var data = Send(Development, "#GetRawData");
            // Raw data is a peak frame followed by a spectrum frame. The 64-bit value at byte 4 of
            // each must match, so both parts come from the same acquisition.
            Assert.Equal(BitConverter.ToUInt64(data.Content, 4), BitConverter.ToUInt64(data.Content, data.Content.Length - spectrum.Length + 4));
            // Clients served at the same time each get the frames that their reply names.
            Task.WaitAll(Enumerable.Range(0, 4).Select(client => Task.Run(() =>
            {
                for (int i = 0; i < 10; i++)
                {
                    var response = Send(Development, "#GetRawData");
                    var serialNumbers = BitConverter.ToUInt64(response.Content, 4) + " / " + BitConverter.ToUInt64(response.Content, response.Content.Length - spectrum.Length + 4);
                    Assert.Contains("SN " + serialNumbers + " acquired", response.Message);
                }
            })).ToArray());
        }

        [Fact]
        public void PolledPeaksAndSpectraAreInWavelength()
        {
            var peaks = UserPeaks(Send(Development, "#GetPeaks").Content);
            Assert.Equal(Wavelengths, peaks[0]);
            Assert.Equal(Wavelengths, peaks[4]);
            Assert.Empty(peaks[3]);

            // Only channels 1 and 2 are active for full spectra while the spectrum checks run.
            // Channel 3 is therefore refused, and a request without a channel returns both active
            // channels.
            Ok(Development, "#SetActiveFullSpectrumDutChannelNumbers", "1 2");
            Assert.Contains("1 2.", Ok(Development, "#GetActiveFullSpectrumDutChannelNumbers"));
            var spectrum = Send(Development, "#GetSpectrum", "1").Content;
            var points = BitConverter.ToInt32(spectrum, 40);
            var amplitudes = Enumerable.Range(0, points).Select(i => BitConverter.ToUInt16(spectrum, 48 + 2 * i)).ToArray();
            // Local maxima above 20000 are mapped to wavelengths as 1510 + 0.005 × index and
            // compared at two decimals. For example, 1545.3219 nm corresponds to index ≈ 7064.
            var maxima = Enumerable.Range(1, points - 2).Where(i => amplitudes[i] > 20000 && amplitudes[i] >= amplitudes[i - 1] && amplitudes[i] > amplitudes[i + 1]);
            Assert.Equal(Wavelengths.Select(w => Math.Round(w, 2)), maxima.Select(i => Math.Round(1510 + 0.005 * i, 2)));
            Assert.Equal(48 + 2 * 2 * points, Send(Development, "#GetSpectrum").Content.Length);
            Refused(Development, "#GetSpectrum", "3");
            // All 16 channels are reactivated so later tests do not inherit the two-channel
            // setting.
            Ok(Development, "#SetActiveFullSpectrumDutChannelNumbers", "1 2 3 4 5 6 7 8 9 10 11 12 13 14 15 16");

            // The first content byte selects the entry (3), and the rest is its data. Entry 9 is
            // refused.
            Assert.Equal(CommandStatus.Success, Send(Development, "#SetUserData", new byte[] { 3, 1, 2, 3 }).Status);
            Assert.Equal(new byte[] { 1, 2, 3 }, Send(Development, "#GetUserData", "3").Content);
            Refused(Development, "#GetUserData", "9");
        }

        [Fact]
        public void WavelengthsAndCountsConvertThroughTheReferenceComb()
        {
            Assert.Equal(1545.3219, BitConverter.ToDouble(Send(User, "#ConvertCountToWavelength", "12000").Content, 0), 3);
            var count = BitConverter.ToDouble(Send(User, "#ConvertWavelengthToCount", "1545.3219 0").Content, 0);
            Assert.InRange(count, 11999.5, 12000.5);
            // 1000 ns of a 500 us sweep of 20000 samples is 40 counts.
            Assert.Equal(count + 40, BitConverter.ToDouble(Send(User, "#ConvertWavelengthToCount", "1545.3219 1000").Content, 0), 1);
            // A negative offset lowers the wavelength, but a negative delay in a count conversion
            // is refused.
            Assert.True(BitConverter.ToDouble(Send(User, "#ShiftWavelengthByOffset", "1545.3219 -1000").Content, 0) < 1545.3219);
            Refused(User, "#ConvertWavelengthToCount", "1545.3219 -1");
        }

        [Fact]
        public void PeaksStreamOverTcp()
        {
            Assert.Contains("enabled", Ok(User, "#GetPeakDataStreamingStatus"));
            // Port 51972 streams user peak frames and port 1854 streams raw peak frames. The
            // 64-bit value at byte 8 must grow from the first to the fifth user frame.
            var user = Frames(51972, 5);
            Assert.All(user, frame => Assert.Equal(Wavelengths, UserPeaks(frame)[0]));
            Assert.True(BitConverter.ToUInt64(user[4], 8) > BitConverter.ToUInt64(user[0], 8));
            var raw = Frames(1854, 5);
            Assert.All(raw, frame => Assert.Equal(2, BitConverter.ToUInt16(frame, 64 + 2 * 4)));
            // A divider of 0 is refused. The divider is set back to 1, and compression turned back
            // off, so other tests see the same stream.
            Ok(User, "#SetPeakDataStreamingDivider", "2");
            Assert.Contains("2", Ok(User, "#GetPeakDataStreamingDivider"));
            Assert.StartsWith("Please specify", Refused(User, "#SetPeakDataStreamingDivider", "0"));
            Ok(User, "#SetPeakDataStreamingDivider", "1");
            Ok(Development, "#EnablePeakDataStreamingCompression");
            Assert.Contains("enabled", Ok(Development, "#GetPeakDataStreamingCompressionStatus"));
            Ok(Development, "#DisablePeakDataStreamingCompression");
            Ok(Development, "#ResetPeakDataStreaming");
            Assert.Contains("%", Ok(User, "#GetPeakDataStreamingAvailableBuffer"));
        }

        [Fact]
        public void FullSpectraStreamOverTcp()
        {
            var frame = Frames(51973, 1)[0];
            Assert.Equal(48, BitConverter.ToUInt16(frame, 0));
            // Full-spectrum frames have a 48-byte header and 16000 points per channel (the 32-bit
            // value at byte 40), giving 48 + 16 × 16000 × 2 bytes.
            Assert.Equal(16000, BitConverter.ToInt32(frame, 40));
            Assert.Equal(48 + 16 * 16000 * 2, frame.Length);
            Assert.Contains("enabled", Ok(User, "#GetFullSpectrumDataStreamingStatus"));
            Assert.StartsWith("Please specify", Refused(User, "#SetFullSpectrumDataStreamingDivider", "0"));
        }

        [Fact]
        public void UdpDatagramsCarryPeaksWhileTheTcpStreamsRest()
        {
            // Binding port 0 on loopback takes a free port. The 10 s timeout makes a missing
            // datagram fail the test.
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                listener.Client.ReceiveTimeout = 10000;
                var port = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
                Ok(User, "#EnableUdpPeakDatagrams", "127.0.0.1 " + port);
                try
                {
                    IPEndPoint from = null;
                    Assert.Equal(Wavelengths, UserPeaks(listener.Receive(ref from))[0]);
                    // While UDP datagrams are enabled, a second enable is refused and the TCP peak
                    // port refuses connections.
                    Refused(User, "#EnableUdpPeakDatagrams", "127.0.0.1 " + port);
                    Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 51972));
                }
                finally
                {
                    // Disabling in `finally` ensures later tests get the TCP stream back. After
                    // the pause, one frame read from it shows streaming has resumed.
                    Ok(User, "#DisableUdpPeakDatagrams");
                }
                Thread.Sleep(500);
                Assert.Single(Frames(51972, 1));
            }
            // An address without a port is refused.
            Refused(User, "#EnableUdpPeakDatagrams", "127.0.0.1");
        }

        [Fact]
        public void FullSpectraAreRecordedToStorageAndReadBack()
        {
            Ok(User, "#SetFullSpectrumStreamToStorageAverage", "2");
            Ok(User, "#StreamFullSpectrumToStorage", "1");
            // A second start is refused while recording runs. The loop polls the progress until it
            // reports 100%, failing after 30 s.
            Refused(User, "#StreamFullSpectrumToStorage", "1");
            for (var deadline = DateTime.Now.AddSeconds(30); !Ok(User, "#GetFullSpectrumStreamToStoragePercentComplete").Contains(" 100%"); Thread.Sleep(200))
                Assert.True(DateTime.Now < deadline);
            Refused(User, "#StreamFullSpectrumToStorage", "0");
            using (var client = new TcpClient("127.0.0.1", User))
            {
                var stream = client.GetStream();
                var name = System.Text.Encoding.ASCII.GetBytes("#StreamFullSpectrumFromStorage");
                // The request header is written by hand: 16-bit options (0), 16-bit name length,
                // 32-bit content length (0), then the ASCII name.
                stream.Write(BitConverter.GetBytes((ushort)0), 0, 2);
                stream.Write(BitConverter.GetBytes((short)name.Length), 0, 2);
                stream.Write(BitConverter.GetBytes(0), 0, 4);
                stream.Write(name, 0, name.Length);
                var reader = new BinaryReader(stream);
                int spectra = 0;
                while (true)
                {
                    var header = reader.ReadBytes(8);
                    var message = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(BitConverter.ToUInt16(header, 2)));
                    var content = reader.ReadBytes((int)BitConverter.ToUInt32(header, 4));
                    // Spectra arrive one per frame until a frame with empty content, whose message
                    // gives the count returned.
                    if (content.Length == 0)
                    {
                        Assert.Equal(spectra + " Full Spectra returned", message);
                        break;
                    }
                    Assert.Equal(16000, BitConverter.ToInt32(content, 40));
                    spectra++;
                }
                Assert.True(spectra > 0);
            }
            Assert.True(File.Exists(Host.Path("disks/sda1/data/ffs/fs.bin")));
        }
    }
}
