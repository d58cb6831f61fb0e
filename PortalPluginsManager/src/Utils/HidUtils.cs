using System;
using System.Text.RegularExpressions;

namespace PortalPluginsManager.Utils
{
    public static class HidUtils
    {
        public static bool Compare(byte[] a, int aOffset, byte[] b, int bOffset, int length)
        {
            for (int i = 0; i < length; i++)
            {
                if (a[aOffset + i] != b[bOffset + i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Rounds value up to the next multiple of n.
        /// </summary>
        public static int RoundUpN(int n, int value)
        {
            return (value + n - 1) / n * n;
        }

        public static string BytesToHexStringBuffer(byte[] buffer, int length, string prefix)
        {
            return prefix + HexEncoding.BytesToHexString(buffer, 0, length);
        }

        public static void DebugPrintBuffer(byte[] buffer, int length, string prefix)
        {
            Console.WriteLine(BytesToHexStringBuffer(buffer, length, prefix));
        }

        public static void DebugPrintString(string text, string prefix)
        {
            Console.WriteLine(prefix + text);
        }

        /// <summary>
        /// True when the hex response starts with the template, where XX stands for any byte.
        /// </summary>
        public static bool responseCheckHex(string response, string template)
        {
            if (response.Length < template.Length)
                return false;
            for (int i = 0; i < template.Length; i += 2)
            {
                if (template.Substring(i, 2) != "XX" && string.Compare(template, i, response, i, 2, StringComparison.OrdinalIgnoreCase) != 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Fills in the length placeholders of a command template. Each LL (and LLLL after 82, the
        /// two-byte form) becomes the byte length of everything after it. Each TT becomes the byte
        /// length of the value that follows it, up to the tag byte before the next TT, or to the
        /// end. Example: "A0LL80TTC081TT0102" gives "A0078001C081020102".
        /// </summary>
        public static void ProcessStringLengths(ref string command)
        {
            string[] parts = Regex.Split(command, "((?<=82)LLLL|LL|TT)");
            int after = 0;
            int beforeNextTT = 0;
            bool nextTT = false;
            for (int i = parts.Length - 1; i >= 0; i--)
            {
                if (parts[i] == "TT")
                {
                    parts[i] = ((beforeNextTT - (nextTT ? 2 : 0)) / 2).ToString("X2");
                    beforeNextTT = 0;
                    nextTT = true;
                }
                else
                {
                    if (parts[i] == "LL")
                        parts[i] = (after / 2).ToString("X2");
                    else if (parts[i] == "LLLL")
                        parts[i] = (after / 2).ToString("X4");
                    beforeNextTT += parts[i].Length;
                }
                after += parts[i].Length;
            }
            command = string.Concat(parts);
        }
    }
}
