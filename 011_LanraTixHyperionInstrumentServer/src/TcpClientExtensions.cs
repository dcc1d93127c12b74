using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace LanraTix.Hyperion.Instrument.Server
{
    public static class TcpClientExtensions
    {
        public static bool HasBeenDisconnected(this TcpClient tcpClient)
        {
            bool disconnected = false;

            // A client whose connection has already been closed has no socket left to poll.
            if (tcpClient.Client == null)
            {
                return true;
            }

            try
            {
                //Poll on socket.
                if (tcpClient.Client.Poll(0, SelectMode.SelectRead))
                {
                    //Only do a Peek operation if erroneous data is received.
                    byte[] buff = new byte[1];

                    // Peek leaves any pending byte in place for normal reads. A socket that polls
                    // readable but yields zero bytes has been closed by the peer.
                    if (tcpClient.Client.Receive(buff, SocketFlags.Peek) == 0)
                    {
                        disconnected = true;
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // A socket disposed during the check is treated as gone.
                disconnected = true;
            }

            return disconnected;         
        }

        /// <summary>
        /// Waits up to 100 ms for the signal of new data. A client that has left meanwhile makes it
        /// throw, which ends the client's stream and frees its slot even while no data arrives.
        /// </summary>
        public static void WaitForData(this TcpClient tcpClient, WaitHandle signal)
        {
            // The socket is probed only when the wait times out, so a signalled wait never touches
            // it.
            if (!signal.WaitOne(100) && tcpClient.HasBeenDisconnected())
                throw new IOException("The client has disconnected.");
        }
    }
}
