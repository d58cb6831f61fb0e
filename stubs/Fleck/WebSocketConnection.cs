// Part of the Fleck stand-in (see WebSocketServer.cs): one accepted connection.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck
{
    internal class WebSocketConnection : IWebSocketConnection
    {
        private readonly WebSocket socket;

        public WebSocketConnection(WebSocket socket)
        {
            this.socket = socket;
            OnOpen = () => { };
            OnClose = () => { };
            OnMessage = message => { };
        }

        public Action OnOpen { get; set; }
        public Action OnClose { get; set; }
        public Action<string> OnMessage { get; set; }

        public Task Send(string message)
        {
            return socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        /// <summary>
        /// Hands each whole text message to OnMessage until the client closes or the connection
        /// fails, then closes the connection and calls OnClose.
        /// </summary>
        internal void Run()
        {
            OnOpen();
            byte[] buffer = new byte[8192];
            MemoryStream message = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        // This stub drops a complete binary message, whereas Fleck hands it to
                        // OnBinary.
                        if (result.MessageType == WebSocketMessageType.Text)
                            OnMessage(Encoding.UTF8.GetString(message.ToArray()));
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception)
            {
            }
            // Here a receive error ends the connection silently, whereas Fleck reports it through
            // OnError.
            socket.Dispose();
            OnClose();
        }
    }
}
