using System;
using System.Linq;
using System.Numerics;
using System.Text;
using PortalPluginsManager.biometrics.morpho;

namespace PortalPluginsManager.Utils
{
    /// <summary>
    /// Conversions between bytes and their text forms. Hex text is upper case with no separators.
    /// </summary>
    public static class HexEncoding
    {
        public static string BytesToHexString(byte value)
        {
            return value.ToString("X2");
        }

        public static string BytesToHexString(byte[] bytes)
        {
            return BytesToHexString(bytes, 0, bytes.Length);
        }

        public static string BytesToHexString(byte[] bytes, int offset, int length)
        {
            return BitConverter.ToString(bytes, offset, length).Replace("-", "");
        }

        public static string ByteArrayToString(byte[] bytes)
        {
            return BytesToHexString(bytes);
        }

        public static byte[] stringToBytes(string hex)
        {
            return TLV.stringToBytes(hex);
        }

        /// <summary>
        /// Fills outBuffer and sets outBufferLen to the byte count; false when the bytes do not fit.
        /// </summary>
        public static bool stringToBytes(string hex, byte[] outBuffer, ref int outBufferLen)
        {
            byte[] bytes = stringToBytes(hex);
            if (bytes.Length > outBuffer.Length)
                return false;
            Array.Copy(bytes, outBuffer, bytes.Length);
            outBufferLen = bytes.Length;
            return true;
        }

        public static byte stringToByte(string hex)
        {
            return Convert.ToByte(hex, 16);
        }

        /// <summary>
        /// Takes hex text whose bytes may be separated by spaces, such as "04 A2 ".
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            return stringToBytes(hex.Replace(" ", ""));
        }

        public static string AsciiStringToHexString(string text)
        {
            return BytesToHexString(Encoding.ASCII.GetBytes(text));
        }

        public static string HexStringToAscii(string hex)
        {
            return Encoding.ASCII.GetString(stringToBytes(hex));
        }

        /// <summary>
        /// Reads a string of 0 and 1 characters as an unsigned binary number, "1010" gives "10".
        /// </summary>
        public static string BinaryToDecimal(string binary)
        {
            BigInteger value = 0;
            foreach (char bit in binary)
                value = value * 2 + (bit - '0');
            return value.ToString();
        }

        /// <summary>
        /// Shifts the whole array, read as one big-endian number, right by the given number of
        /// bits. The length stays the same and the top bits become zero.
        /// </summary>
        public static byte[] ShiftByteArrayRight(byte[] bytes, int bits)
        {
            byte[] shifted = new byte[bytes.Length];
            int byteShift = bits / 8;
            int bitShift = bits % 8;
            for (int i = bytes.Length - 1; i >= byteShift; i--)
            {
                int source = i - byteShift;
                int value = bytes[source] >> bitShift;
                if (source > 0 && bitShift > 0)
                    value |= (bytes[source - 1] << (8 - bitShift)) & 0xFF;
                shifted[i] = (byte)value;
            }
            return shifted;
        }

        /// <summary>
        /// Drops the zero bytes at the end of a fixed-size buffer.
        /// </summary>
        public static byte[] TrimBytesEnd(byte[] bytes)
        {
            int length = bytes.Length;
            while (length > 0 && bytes[length - 1] == 0)
                length--;
            return bytes.Take(length).ToArray();
        }
    }
}
