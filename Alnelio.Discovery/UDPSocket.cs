/*
 * Sends debug text as UDP datagrams to a loopback port, but only when DebugUdpPort is positive.
 * Each SendData builds a new socket, connects it, sends asynchronously and closes it in the send
 * callback.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Alnelio.Discovery
{
    public class UDPSocket
    {
        private const int _bufSize = 20 * 1024;
        private Socket _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

        private UDPSocket(int port)
        {
            try
            {
                _socket.Connect(IPAddress.Parse("127.0.0.1"), port);
                _socket.SendBufferSize = _bufSize;
            }
            catch
            { }
        }

        private void Send(string text)
        {
            try
            {
                var data = Encoding.ASCII.GetBytes(text);
                // Text is ASCII encoded and cut to the send buffer size; for example, 30000 bytes
                // become the first 20480.
                if (data.Length > _socket.SendBufferSize)
                    data = data.Take(_socket.SendBufferSize).ToArray();
                _socket.BeginSend(data, 0, data.Length, SocketFlags.None, ar =>
                {
                    try
                    {
                        _socket.EndSend(ar);
                    }
                    catch { }
                    // Each instance sends one message, so the socket is closed after its single
                    // send.
                    _socket.Close();
                }, null);
            }
            catch { }
        }

        /// <summary>
        /// A blank message is skipped; otherwise it is formatted through Utility.SafeFormat before
        /// sending.
        /// </summary>
        public static void SendData(string message, params object[] args)
        {
            try
            {
                if (ConfigurationFactory.DebugUdpPort > 0 && !string.IsNullOrWhiteSpace(message))
                {
                    var udp = new UDPSocket(ConfigurationFactory.DebugUdpPort);
                    udp.Send(Utility.SafeFormat(message, args));
                }
            }
            catch { }
        }
    }
}
