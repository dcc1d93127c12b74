using System;
using System.Net.Sockets;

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

                    if (tcpClient.Client.Receive(buff, SocketFlags.Peek) == 0)
                    {
                        disconnected = true;
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                disconnected = true;
            }

            return disconnected;         
        }
    }
}
