using System;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;

namespace PortalPluginsManager.Printing
{
    /// <summary>
    /// Blocking send and receive loops that retry on transient socket errors until the size is
    /// reached or the time limit has passed.
    /// </summary>
    public class SocketHelper
    {
        /// <summary>
        /// The timeout is in seconds and is measured from entry. A value of 0 or less means no
        /// limit. The limit is only checked between attempts, so a blocking Send can outlast it.
        /// </summary>
        public static void Send(Socket socket, byte[] buffer, int offset, int size, int timeout)
        {
            DateTime due = DateTime.UtcNow;
            int startTickCount = 0;
            do
            {
                if (timeout > 0 && DateTime.UtcNow > due.AddSeconds(timeout)) throw new Exception("Timeout.");

                try
                {
                    // The counter holds the bytes sent so far, not ticks. Partial sends advance
                    // the offset until all size bytes are out.
                    startTickCount += socket.Send(buffer, offset + startTickCount, size - startTickCount, SocketFlags.None);
                }
                catch (SocketException socketError)
                {
                    if (socketError.SocketErrorCode == SocketError.WouldBlock || socketError.SocketErrorCode == SocketError.IOPending || socketError.SocketErrorCode == SocketError.NoBufferSpaceAvailable)
                    {
                        // socket buffer is probably full, wait and try again
                        Thread.Sleep(30);
                    }
                    else
                    {
                        // log exception in trace
                        PluginHelpers.LogException("Portal Plugins", "Printing Send Socket Trace: " + socketError.StackTrace.ToString() +
                            Environment.NewLine + "Socket Code: " + socketError.SocketErrorCode.ToString() + Environment.NewLine +
                            "Socket Message: " + socketError.Message, EventLogEntryType.Information);
                        // Rethrowing the caught variable resets the stack trace, which is why the
                        // trace is logged first.
                        throw socketError;  // any serious error occurr
                    }
                }
            } while (startTickCount < size);
        } // end public static void send

        public static void Receive(Socket socket, byte[] buffer, int offset, int size, int timeout)
        {
            DateTime due = DateTime.UtcNow;
            int startTickCount = 0;
            // The socket's own receive timeout is set in milliseconds. A timeout of 0 leaves
            // Receive blocking without limit.
            socket.ReceiveTimeout = timeout * 1000;
            do
            {
                // The same seconds-based limit as Send, checked only before each attempt.
                if (timeout > 0 && DateTime.UtcNow > due.AddSeconds(timeout)) throw new Exception("Timeout.");
                try
                {
                    startTickCount += socket.Receive(buffer, offset + startTickCount, size - startTickCount, SocketFlags.None);
                    // Any nonzero read ends the loop. The message is taken as complete after the
                    // first chunk, even if fewer than size bytes arrived. A read of 0 bytes means
                    // the peer closed.
                    if (startTickCount > 0)
                    {
                        startTickCount = size;
                    }
                    else
                    {
                        throw new Exception("Connection closed.");
                    }
                }
                catch (SocketException socketError)
                {
                    if (socketError.SocketErrorCode == SocketError.WouldBlock || socketError.SocketErrorCode == SocketError.IOPending || socketError.SocketErrorCode == SocketError.NoBufferSpaceAvailable)
                    {
                        // socket buffer is probably empty, wait and try again
                        Thread.Sleep(30);
                    }
                    else
                    {
                        // log exception inTRACE LOG
                        PluginHelpers.LogException("Portal Plugins", "Printing Receive Socket Trace: " + socketError.StackTrace.ToString() +
                        Environment.NewLine + "Socket Code: " + socketError.SocketErrorCode.ToString() + Environment.NewLine +
                        "Socket Message: " + socketError.Message, EventLogEntryType.Information);
                        throw socketError;  // any serious error occurr
                    }
                }

            } while (startTickCount < size);
        }// end public static void recieve
    }// end public class
}// end namepsace
