// Stand-in for the Fleck WebSocket server, which no package registry here serves. It holds only the
// members the Portal Plugins Manager calls. The opening handshake (RFC 6455) and TLS are done here;
// the framing is handed to System.Net.WebSockets.WebSocketProtocol.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Fleck
{
    public class WebSocketServer
    {
        private readonly Uri location;

        public WebSocketServer(string location)
        {
            this.location = new Uri(location);
            ListenerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        }

        public Socket ListenerSocket { get; private set; }

        public X509Certificate2 Certificate { get; set; }

        /// <summary>
        /// Binds at once, so a port that is taken throws SocketException here. Each connection is
        /// served on its own thread.
        /// </summary>
        public void Start(Action<IWebSocketConnection> config)
        {
            ListenerSocket.Bind(new IPEndPoint(IPAddress.Parse(location.Host), location.Port));
            ListenerSocket.Listen(100);
            StartThread(() =>
            {
                while (true)
                {
                    Socket client = ListenerSocket.Accept();
                    StartThread(() => Serve(client, config));
                }
            });
        }

        private static void StartThread(ThreadStart start)
        {
            new Thread(start) { IsBackground = true }.Start();
        }

        private void Serve(Socket client, Action<IWebSocketConnection> config)
        {
            try
            {
                Stream stream = new NetworkStream(client, true);
                if (location.Scheme == "wss")
                {
                    SslStream ssl = new SslStream(stream, false);
                    ssl.AuthenticateAsServer(Certificate, false, SslProtocols.Tls12, false);
                    stream = ssl;
                }

                string key = ReadKey(stream);
                string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(
                    Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\n" +
                    "Connection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                stream.Write(reply, 0, reply.Length);

                WebSocketConnection connection = new WebSocketConnection(
                    WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30)));
                config(connection);
                connection.Run();
            }
            catch (Exception)
            {
                client.Close();
            }
        }

        /// <summary>
        /// Reads the HTTP upgrade request up to its blank line, one byte at a time so that no frame
        /// is read with it, and returns its Sec-WebSocket-Key.
        /// </summary>
        private static string ReadKey(Stream stream)
        {
            StringBuilder request = new StringBuilder();
            while (!request.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new IOException("Connection closed during the handshake.");
                request.Append((char)b);
            }

            foreach (string line in request.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                    return line.Substring(line.IndexOf(':') + 1).Trim();
            }
            throw new IOException("Not a WebSocket upgrade request.");
        }
    }
}
