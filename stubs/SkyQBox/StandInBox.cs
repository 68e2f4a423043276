// Stand-in for a Sky Q set-top box (a device, not rebuilt), on 127.0.0.1 only: its REST answer
// on 9006 and the box's half of its remote protocol on 49160 and 5900. It prints and keeps each
// key event it gets; the release of Power toggles its standby.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace SkyQBox
{
    public record KeyEvent(int Port, int Code, bool Down);

    public class StandInBox
    {
        private static readonly byte[] Version = Encoding.ASCII.GetBytes("SKY 000.001\n");
        private readonly string _modelNumber;
        private readonly string _serialNumber;
        private readonly HttpListener _http = new HttpListener();
        private readonly List<TcpListener> _remoteListeners = new List<TcpListener>();
        private readonly List<TcpClient> _remoteClients = new List<TcpClient>();
        private readonly List<KeyEvent> _keyEvents = new List<KeyEvent>();

        public StandInBox(string modelNumber, string serialNumber)
        {
            _modelNumber = modelNumber;
            _serialNumber = serialNumber;
        }

        public bool ActiveStandby { get; private set; }

        public KeyEvent[] KeyEvents
        {
            get
            {
                lock (_keyEvents)
                {
                    return _keyEvents.ToArray();
                }
            }
        }

        public void Start()
        {
            _http.Prefixes.Add("http://127.0.0.1:9006/");
            _http.Start();
            new Thread(ServeHttp) { IsBackground = true }.Start();
            foreach (var port in new[] { 49160, 5900 })
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                _remoteListeners.Add(listener);
                new Thread(() => AcceptRemote(listener, port)) { IsBackground = true }.Start();
            }
        }

        public void Stop()
        {
            _http.Close();
            _remoteListeners.ForEach(listener => listener.Stop());
            lock (_remoteClients)
            {
                _remoteClients.ForEach(client => client.Dispose());
            }
        }

        private void ServeHttp()
        {
            while (_http.IsListening)
            {
                try
                {
                    var context = _http.GetContext();
                    var found = context.Request.Url.AbsolutePath == "/as/system/information";
                    var body = found
                        ? JsonSerializer.SerializeToUtf8Bytes(new { modelNumber = _modelNumber, serialNumber = _serialNumber, activeStandby = ActiveStandby })
                        : Array.Empty<byte>();
                    context.Response.StatusCode = found ? 200 : 404;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // stopped, or the asker went away
                }
            }
        }

        private void AcceptRemote(TcpListener listener, int port)
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    lock (_remoteClients)
                    {
                        _remoteClients.Add(client);
                    }
                    new Thread(() => ServeRemote(client, port)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // stopped
            }
        }

        private void ServeRemote(TcpClient client, int port)
        {
            try
            {
                var stream = client.GetStream();
                var answer = new byte[Version.Length];
                stream.Write(Version);
                stream.ReadExactly(answer);
                if (!answer.SequenceEqual(Version))
                    throw new InvalidOperationException("the version was not sent back");
                foreach (var message in new[] { new byte[] { 1, 2 }, new byte[] { 3, 4, 5, 6 } })
                {
                    stream.Write(message);
                    stream.ReadExactly(answer, 0, 1);
                    if (answer[0] != message[0])
                        throw new InvalidOperationException("a handshake message was not answered with its first byte");
                }
                stream.Write(new byte[24]);
                var keyEvent = new byte[8];
                while (true)
                {
                    stream.ReadExactly(keyEvent);
                    var code = (keyEvent[6] - 224) * 16 + keyEvent[7];
                    var down = keyEvent[1] == 1;
                    Console.WriteLine("port {0}: key {1} {2}", port, code, down ? "down" : "up");
                    lock (_keyEvents)
                    {
                        _keyEvents.Add(new KeyEvent(port, code, down));
                    }
                    if (code == 0 && !down)
                        ActiveStandby = !ActiveStandby;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("port {0}: connection closed: {1}", port, ex.Message);
            }
            finally
            {
                client.Dispose();
            }
        }
    }
}
