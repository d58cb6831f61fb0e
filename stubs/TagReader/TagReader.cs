// Stand-in for the MDE tag reader, written from the protocol of SerialCommDll.ConfigForm. It talks on
// its standard input and output, which socat joins to a pseudo-terminal linked as COM<n>:
//   socat PTY,link=COM3,raw,echo=0 EXEC:"mono TagReader.exe <125 kHz code> <13.56 MHz code>"
// It answers a synchronise ('S') with its ID and a read ('R') with the two tag codes given on its
// command line. Frames with a bad CRC get no answer.
using System;
using System.IO;
using System.Text;

namespace TagReader
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            ulong lowTag = ulong.Parse(args[0]);
            ulong highTag = ulong.Parse(args[1]);
            Stream input = Console.OpenStandardInput();
            Stream output = Console.OpenStandardOutput();
            StringBuilder frame = new StringBuilder();
            int ch;
            while ((ch = input.ReadByte()) >= 0)
            {
                if (ch != '\r')
                {
                    frame.Append((char)ch);
                    continue;
                }
                string request = frame.ToString();
                frame.Clear();
                if (request.Length != 9 || Crc(request.Substring(0, 5)) != request.Substring(5))
                    continue;

                string reply = request.Substring(0, 5) + (request[0] == 'R' ? lowTag.ToString("X16") + highTag.ToString("X16") : "");
                byte[] bytes = Encoding.ASCII.GetBytes(reply + Crc(reply) + "\r");
                output.Write(bytes, 0, bytes.Length);
                output.Flush();
            }
        }

        /// <summary>
        /// CRC-16 with polynomial 0x8005, initial value 0, most significant bit first, as 4 hex digits.
        /// </summary>
        private static string Crc(string text)
        {
            ushort crc = 0;
            foreach (char c in text)
            {
                crc ^= (ushort)(c << 8);
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x8005) : (ushort)(crc << 1);
            }
            return crc.ToString("X4");
        }
    }
}
