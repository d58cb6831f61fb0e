/*
 * Builds the tag "20" name field. The name is converted to bytes and capped at 20, then written as
 * the tag, a length field and uppercase hex pairs. This is the same layout TAG_ID uses, with a
 * smaller limit.
 */
using PortalPluginsManager.Utils;
using System;
using System.Linq;

namespace PortalPluginsManager.biometrics.morpho
{
    public class TAG_NAME
    {
        private static string TAG_NAME_TLV = "20";
        private static int maxLength = 20;

        public static string GetTAG_NAME(string NAME)
        {
            string tagName = "";

            byte[] nameBytes = HexEncoding.stringToBytes(HexEncoding.AsciiStringToHexString(NAME));

            // A 25-byte name keeps its first 20 bytes, so the length field says 20 and 40 hex
            // characters follow.
            if (nameBytes.Length > maxLength)
            {
                nameBytes = nameBytes.Take(maxLength).ToArray();
            }

            string name_Hex = "";

            for (int i = 0; i < nameBytes.Length; i++)
            {
                Int32 code = Convert.ToInt32(nameBytes[i]);
                name_Hex += code.ToString("X2");
            }

            tagName = TAG_NAME_TLV + TLV.formatLengthLittleEndian(nameBytes.Length) + name_Hex;

            return tagName;
        }
    }
}
