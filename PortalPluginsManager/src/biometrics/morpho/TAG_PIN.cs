/*
 * Builds the tag "33" PIN field with the same steps as TAG_BIOPIN. The PIN text is converted to
 * bytes and capped at 15. The output is the tag, then a length field from
 * TLV.formatLengthLittleEndian, then two uppercase hex digits per byte.
 */
using PortalPluginsManager.Utils;
using System;
using System.Linq;

namespace PortalPluginsManager.biometrics.morpho
{
    public class TAG_PIN
    {
        private static string TAG_PIN_TLV = "33";
        private static int maxLength = 15;

        public static string GetTAG_PIN(string PIN)
        {
            string tagPIN = "";

            string tagPIN_HEX = HexEncoding.AsciiStringToHexString(PIN);

            byte[] tagPIN_bytes = HexEncoding.stringToBytes(tagPIN_HEX);

            if (tagPIN_bytes.Length > maxLength)
            {
                tagPIN_bytes = tagPIN_bytes.Take(maxLength).ToArray();
            }

            string tagPIN_bytesHex = "";

            // The "X2" format turns byte 10 into "0A", so the hex string is always twice as long
            // as the byte count.
            for (int i = 0; i < tagPIN_bytes.Length; i++)
            {
                Int32 code = Convert.ToInt32(tagPIN_bytes[i]);
                tagPIN_bytesHex += code.ToString("X2");
            }
            tagPIN = TAG_PIN_TLV + TLV.formatLengthLittleEndian(tagPIN_bytes.Length) + tagPIN_bytesHex;

            return tagPIN;
        }
    }
}
