using System.Net.Sockets;

namespace LanraTix.Hyperion.Instrument.Server
{
    public static class TcpClientExtensions
    {
        public static bool HasBeenDisconnected(this TcpClient tcpClient)
        {
            bool disconnected = false;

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

            return disconnected;         
        }
    }
}
