using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SerialCommDll
{
    /// <summary>
    /// The tag reader's serial protocol. A message is ASCII text: a command letter, the message ID
    /// as 4 hex digits, the data as hex digits, then the CRC of everything before it as 4 hex
    /// digits, ended by a carriage return. The reader answers with the same letter and ID:
    /// 'S' (synchronise) with no data, 'R' (read tag) with the 125 kHz and the 13.56 MHz tag code
    /// as 16 hex digits each, 0 when no tag is in the field.
    /// </summary>
    public partial class ConfigForm
    {
        private const int replyTimeout = 500;
        private const int highestPort = 32;

        /// <summary>
        /// Bits kept of a tag code for each truncation format; 0 keeps the whole code.
        /// </summary>
        private static readonly int[] truncationBits = { 0, 16, 24, 32, 40, 52 };

        private static readonly IntPtr tagData = Marshal.AllocHGlobal(128);

        /// <summary>
        /// Opens "COM" + port and checks that a reader answers there; if so it becomes the last good
        /// port.
        /// </summary>
        private bool cmdSynchronise(int port)
        {
            byte[] reply = new byte[64];
            try
            {
                if (serialPort.IsOpen)
                    serialPort.Close();
                serialPort.PortName = "COM" + port;
                serialPort.Open();
                if (exchange('S', reply) == 0)
                {
                    m_lastGoodPort = port;
                    return true;
                }
            }
            catch (Exception)
            {
                // No such port, or it is in use.
            }
            if (serialPort.IsOpen)
                serialPort.Close();
            return false;
        }

        /// <summary>
        /// Reads the tags in the reader's field, trying the last good port first and then every
        /// port, and returns "L:&lt;125 kHz code&gt;;H:&lt;13.56 MHz code&gt;" as a C string. A
        /// frequency that is not to be read gives an empty code; truncation keeps the low bits of
        /// each code.
        /// </summary>
        public unsafe sbyte* cmdReadTag()
        {
            string tags = "L:No reader found;H:No reader found";
            bool found = cmdSynchronise(m_lastGoodPort);
            for (int port = 1; port <= highestPort && !found; port++)
                found = cmdSynchronise(port);

            if (found)
            {
                byte[] reply = new byte[64];
                ulong lowTag, highTag;
                fixed (byte* data = &reply[5])
                {
                    if (exchange('R', reply) == 32 && hexNToValue(data, 16, out lowTag) && hexNToValue(data + 16, 16, out highTag))
                        tags = "L:" + (readLowTag ? truncate(lowTag).ToString() : "") + ";H:" + (readHighTag ? truncate(highTag).ToString() : "");
                    else
                        tags = "L:Read failed;H:Read failed";
                }
                serialPort.Close();
            }

            byte[] text = Encoding.ASCII.GetBytes(tags + "\0");
            Marshal.Copy(text, 0, tagData, text.Length);
            return (sbyte*)tagData;
        }

        private ulong truncate(ulong tagCode)
        {
            int bits = truncationBits[this.selectedTruncationFormatIndex];
            return bits == 0 ? tagCode : tagCode & ((1UL << bits) - 1);
        }

        /// <summary>
        /// Sends one command and waits for its reply in reply. Returns the number of data digits,
        /// which start at reply[5], or -1 when no valid reply with the same command and ID came in
        /// time.
        /// </summary>
        private unsafe int exchange(char command, byte[] reply)
        {
            ushort id = messageIDCounter++;
            byte[] request = new byte[10];
            fixed (byte* message = request)
            {
                message[0] = (byte)command;
                wordToHexN(message + 1, id, 4);
                wordToHexN(message + 5, messageCRC((sbyte*)message, 5), 4);
            }
            request[9] = 13;
            serialPort.DiscardInBuffer();
            serialPort.Write(request, 0, request.Length);

            int length = 0;
            int start = getMilliSecs();
            while (true)
            {
                int remaining = replyTimeout - (getMilliSecs() - start);
                if (remaining <= 0 || length == reply.Length)
                    return -1;
                serialPort.ReadTimeout = remaining;
                int ch;
                try
                {
                    ch = serialPort.ReadByte();
                }
                catch (TimeoutException)
                {
                    return -1;
                }
                if (ch == 13)
                    break;
                reply[length++] = (byte)ch;
            }

            ulong replyId, crc;
            fixed (byte* message = reply)
            {
                if (length < 9 || message[0] != command || !hexNToValue(message + 1, 4, out replyId) || replyId != id
                    || !hexNToValue(message + length - 4, 4, out crc) || crc != messageCRC((sbyte*)message, length - 4))
                    return -1;
            }
            return length - 9;
        }

        /// <summary>
        /// Reads n hex digits, most significant first, the reverse of wordToHexN.
        /// </summary>
        private unsafe bool hexNToValue(byte* str, int n, out ulong value)
        {
            value = 0;
            int nibble;
            for (int i = 0; i < n; i++)
            {
                if (hexChToNibble(&nibble, (sbyte)str[i]) == 0)
                    return false;
                value = (value << 4) | (uint)nibble;
            }
            return true;
        }
    }
}
