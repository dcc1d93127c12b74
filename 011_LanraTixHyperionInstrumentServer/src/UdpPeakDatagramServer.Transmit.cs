/*
 * Streams peak frames over UDP. The loop connects a datagram socket to the endpoint taken at the
 * start, registers this server with the raw peak data controller as a data receiver, and then
 * follows the controller's ring of cached buffers one index behind its incoming index. Each frame
 * that is newer than the last one sent is converted to a user peak datagram and sent. The loop
 * runs until Enabled goes false or _ipEndPoint changes, and the finally block deactivates the
 * receiver and clears IsTransmitting however it ends.
 */
using System;
using System.Net.Sockets;
using LanraTix.Hyperion.Instrument.Device;

namespace LanraTix.Hyperion.Instrument.Server
{
    public partial class UdpPeakDatagramServer
    {
        /// <summary>
        /// Sends every new, ready raw peak frame as one user peak datagram to the endpoint, until
        /// the server stops or the endpoint is cleared.
        /// </summary>
        private unsafe void TransmitPeakDatagrams()
        {
            IsTransmitting = true;
            try
            {
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // The loop keeps comparing _ipEndPoint with this copy, so setting a new
                    // endpoint or clearing it ends the loop.
                    var endPoint = _ipEndPoint;
                    socket.Connect(endPoint);
                    ulong lastSerialNumber = 0;
                    int maximumCacheIndex = _rawPeakDataController.NumberOfCachedDataBuffers - 1;
                    // Starting at the incoming index means only frames that arrive from now on are
                    // sent.
                    _cacheIndex = _rawPeakDataController.IncomingCacheIndex;
                    _rawPeakDataController.ActivateDataReceiver(this);
                    while (Enabled && _ipEndPoint == endPoint)
                    {
                        // The wait is bounded so that a cleared endpoint is noticed.
                        if (_cacheIndex == _rawPeakDataController.IncomingCacheIndex)
                        {
                            _autoResetEvent.WaitOne(100);
                            continue;
                        }
                        var rawPeakDataPointer = _rawPeakDataController.GetDataPointer((uint)_cacheIndex);
                        // The mask wraps the index only when the buffer count is a power of two;
                        // with 512 buffers the mask is 511, and index 511 + 1 gives 0.
                        _cacheIndex = (_cacheIndex + 1) & maximumCacheIndex;
                        var serialNumber = *(ulong*)(rawPeakDataPointer + DataControllerBase.SerialNumberOffsetInBytes);
                        // A serial number not above the last one sent is skipped, so no frame goes
                        // out twice. Frames that arrive while the controller is not ready are also
                        // skipped.
                        if (serialNumber > lastSerialNumber && _rawPeakDataController.IsReady)
                        {
                            int length = _userPeakDataConverter.CreateUserPeakDataResponse(rawPeakDataPointer, _userPeakDataBuffer);
                            fixed (byte* buffer = _userPeakDataBuffer)
                            {
                                send(socket.Handle, buffer, length, SocketFlags.None);
                            }
                            lastSerialNumber = serialNumber;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("{0} EXCEPTION (UDP Peak Datagrams) - {1}", _name, e.GetAllMessages()));
            }
            finally
            {
                _rawPeakDataController.DeactivateDataReceiver(this);
                IsTransmitting = false;
            }
        }
    }
}
