/*
 * Builds the tag "34" bio PIN field as hex text. The PIN is converted to bytes and capped at 15.
 * The output is the tag, then a length field from TLV.formatLengthLittleEndian, then two uppercase
 * hex digits per byte.
 */
using PortalPluginsManager.Utils;
using System;
using System.Linq;

namespace PortalPluginsManager.biometrics.morpho
{
    public class TAG_BIOPIN
    {
        private static string TAG_BIOPIN_TLV = "34";
        private static int maxLength = 15;

        public static string GetTAG_BIOPIN(string BioPIN)
        {
            string tagBIOPIN = "";

            string tagBIOPIN_HEX = HexEncoding.AsciiStringToHexString(BioPIN);

            byte[] tagBIOPIN_bytes = HexEncoding.stringToBytes(tagBIOPIN_HEX);

            // A PIN that yields 20 bytes keeps its first 15. The length field then says 15, and 30
            // hex characters follow it.
            if (tagBIOPIN_bytes.Length > maxLength)
            {
                tagBIOPIN_bytes = tagBIOPIN_bytes.Take(maxLength).ToArray();
            }

            string tagBIOPIN_bytesHex = "";

            for (int i = 0; i < tagBIOPIN_bytes.Length; i++)
            {
                Int32 code = Convert.ToInt32(tagBIOPIN_bytes[i]);
                tagBIOPIN_bytesHex += code.ToString("X2");
            }

            tagBIOPIN = TAG_BIOPIN.TAG_BIOPIN_TLV + TLV.formatLengthLittleEndian(tagBIOPIN_bytes.Length) + tagBIOPIN_bytesHex;

            return tagBIOPIN;
        }
    }
}
