using System;
using System.IO;
using System.Net.Sockets;
using Crestron.SimplSharp;

namespace Zenvatix.SimplSharp.Sky
{
    /// <summary>
    /// The remote control connection to the Sky Q box: its handshake, then 8-byte key events.
    /// </summary>
    internal class SkyConnection
    {
        private const int VersionLength = 12;       // "SKY 000.001\n", sent back as it came
        private const int HandshakeEndLength = 24;  // a message this long or longer ends the handshake
        private string _ipAddress;
        private TcpClient _client;
        private NetworkStream _stream;

        public int Port { get; set; }

        public bool Connected { get; private set; }

        public void Start(string ipAddress, int port)
        {
            _ipAddress = ipAddress;
            Port = port;
        }

        /// <summary>
        /// Opens the connection to the box and completes its handshake, closing any earlier connection.
        /// </summary>
        /// <returns>Whether the handshake completed.</returns>
        public bool Start()
        {
            Disconnect();
            try
            {
                _client = new TcpClient { ReceiveTimeout = 5000 };
                _client.Connect(_ipAddress, Port);
                var stream = _client.GetStream();
                var buffer = new byte[64];
                var length = 0;
                while (length < VersionLength)
                {
                    length += Receive(stream, buffer, length, VersionLength - length);
                }
                stream.Write(buffer, 0, VersionLength);
                while (Receive(stream, buffer, 0, buffer.Length) < HandshakeEndLength)
                {
                    stream.Write(buffer, 0, 1);
                }
                _stream = stream;
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Error("Zenvatix.Simpl.SkyQ Client: Unable to open the remote connection to {0}:{1}: {2}", _ipAddress, Port, ex.Message);
                Disconnect();
                return false;
            }
        }

        private static int Receive(NetworkStream stream, byte[] buffer, int offset, int count)
        {
            var length = stream.Read(buffer, offset, count);
            if (length == 0)
                throw new IOException("the box closed the connection during the handshake");
            return length;
        }

        public void Connect(bool connected)
        {
            Connected = connected;
        }

        public void Disconnect()
        {
            if (_client != null)
            {
                _client.Dispose();
                _client = null;
                _stream = null;
            }
        }

        /// <summary>
        /// Sends one key event to the box.
        /// </summary>
        public void SendKey(SkyRemoteKey key, bool down)
        {
            var stream = _stream;
            if (stream == null)
                throw new InvalidOperationException("no remote connection to the box is open");
            var code = (int)key;
            stream.Write(new byte[] { 4, (byte)(down ? 1 : 0), 0, 0, 0, 0, (byte)(224 + code / 16), (byte)(code % 16) }, 0, 8);
        }
    }
}
