/*
 * Starts the built program and a serial tag reader once for a test class, and lets tests talk to
 * the program over its WebSocket ports. The constructor reads both ports from the program's own
 * configuration and refuses to run if either is already taken. It then creates a private user
 * profile folder and links a pseudo-terminal named COM3 to the TagReader program with LowTag and
 * HighTag. Finally it starts the program and polls until both ports accept connections. Every
 * process is launched through Start, so all share the program folder as working directory and the
 * same environment. Dispose kills both processes and removes the COM3 link and the profile folder.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Xunit;

namespace PortalPluginsManager.Tests
{
    /// <summary>
    /// Runs the built program as start.sh does, with the tag reader stand-in on COM3, and talks to
    /// it as a web page does. Needs DISPLAY (the tests run under xvfb-run).
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        /// <summary>
        /// Five levels up from the test output folder lies the repository root, which holds both
        /// the program and the TagReader build.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
        public static readonly string ProgramFolder = Path.Combine(Root, "PortalPluginsManager", "bin", "Debug", "net48");
        public const string LowTag = "1234567";
        public const string HighTag = "987654321";

        private readonly Process program;
        private readonly Process tagReader;
        public readonly int WsPort;
        public readonly int WssPort;

        public ProgramFixture()
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(Path.Combine(ProgramFolder, "PortalPluginsManager.exe"));
            // The ports come from the program's own exe configuration, so the tests follow
            // whatever the build sets.
            WsPort = int.Parse(config.AppSettings.Settings["PluginManagerWSPort"].Value);
            WssPort = int.Parse(config.AppSettings.Settings["PluginManagerWSSPort"].Value);
            // An instance already listening would answer in place of the one started here, and the
            // new one could not bind its ports.
            if (Listening(WsPort) || Listening(WssPort))
                throw new InvalidOperationException("The program's ports are taken: stop the running Portal Plugins Manager first.");

            // Named after the test process ID so that separate runs do not share settings. It must
            // be set before Start, which copies it into USERPROFILE.
            UserProfile = Path.Combine(Path.GetTempPath(), "ppm-tests-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(UserProfile);
            // socat creates COM3 as a link in the program folder, because Start makes that folder
            // the working directory.
            tagReader = Start("socat", "PTY,link=COM3,raw,echo=0 EXEC:\"mono " + Path.Combine(Root, "stubs", "TagReader", "bin", "Debug", "net48", "TagReader.exe") + " " + LowTag + " " + HighTag + "\"");
            program = Start("mono", "PortalPluginsManager.exe");
            // Polls up to 120 times, every 250 ms, for about 30 seconds in all. If the ports never
            // open it does not throw, and the first Send fails to connect instead.
            for (int i = 0; i < 120 && !(Listening(WsPort) && Listening(WssPort)); i++)
                Thread.Sleep(250);
        }

        public string UserProfile { get; private set; }

        public int ProcessId
        {
            get { return program.Id; }
        }

        /// <summary>
        /// UseShellExecute must be false for the environment variables and the output redirection
        /// to take effect.
        /// </summary>
        public Process Start(string fileName, string arguments, bool redirectOutput = false)
        {
            ProcessStartInfo start = new ProcessStartInfo(fileName, arguments);
            start.RedirectStandardOutput = redirectOutput;
            start.WorkingDirectory = ProgramFolder;
            start.UseShellExecute = false;
            start.EnvironmentVariables["MONO_CONFIG"] = Path.Combine(ProgramFolder, "mono.config");
            start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(ProgramFolder, "libttyshim.so");
            start.EnvironmentVariables["USERPROFILE"] = UserProfile;
            return Process.Start(start);
        }

        /// <summary>
        /// A TCP connect that completes counts as a listener on the port, and a refused one as
        /// none.
        /// </summary>
        private static bool Listening(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends one message on ws:// (or wss://, trusting the program's own certificate) and
        /// returns the program's answer.
        /// </summary>
        public string Send(string message, bool secure = false)
        {
            // The secure flag picks the wss port and wraps the stream in TLS before the upgrade
            // request is sent.
            using (TcpClient client = new TcpClient("127.0.0.1", secure ? WssPort : WsPort))
            {
                Stream stream = client.GetStream();
                if (secure)
                {
                    // The validation callback returns true for any certificate, so the program's
                    // own certificate is accepted.
                    SslStream ssl = new SslStream(stream, false, (sender, certificate, chain, errors) => true);
                    ssl.AuthenticateAsClient("127.0.0.1");
                    stream = ssl;
                }
                byte[] upgrade = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: 127.0.0.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                    "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");
                stream.Write(upgrade, 0, upgrade.Length);
                string reply = "";
                // Reads one byte at a time up to the blank line, so no byte of the first WebSocket
                // frame is pulled into the HTTP reply.
                while (!reply.EndsWith("\r\n\r\n"))
                    reply += (char)stream.ReadByte();
                Assert.StartsWith("HTTP/1.1 101", reply);
                // The accept value is the one the WebSocket handshake derives from the fixed
                // Sec-WebSocket-Key sent above, so changing the key means changing both lines.
                Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=", reply);

                // false makes this the client side, so outgoing frames are masked as a server
                // expects.
                WebSocket socket = WebSocketProtocol.CreateFromStream(stream, false, null, TimeSpan.FromSeconds(30));
                socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                byte[] buffer = new byte[16384];
                int length = 0;
                WebSocketReceiveResult result;
                do
                {
                    // Each fragment is appended after the previous one until the last frame
                    // arrives, and the whole answer must fit the 16384-byte buffer.
                    result = socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), CancellationToken.None).Result;
                    length += result.Count;
                } while (!result.EndOfMessage);
                // Performs a normal WebSocket close before the TCP connection is dropped.
                socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
                return Encoding.UTF8.GetString(buffer, 0, length);
            }
        }

        public void Dispose()
        {
            // Both processes are killed before either wait begins, so neither wait depends on the
            // other process ending.
            program.Kill();
            tagReader.Kill();
            program.WaitForExit();
            tagReader.WaitForExit();
            // Removes the COM3 link that socat left in the program folder.
            File.Delete(Path.Combine(ProgramFolder, "COM3"));
            Directory.Delete(UserProfile, true);
        }
    }
}
