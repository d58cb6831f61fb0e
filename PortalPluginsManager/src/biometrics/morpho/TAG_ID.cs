/*
 * Builds the tag "32" identifier field. The ID string is converted to bytes and capped at 24. The
 * output is the tag, then a length field from TLV.formatLengthLittleEndian, then the bytes as
 * uppercase hex pairs.
 */
using PortalPluginsManager.Utils;
using System;
using System.Linq;

namespace PortalPluginsManager.biometrics.morpho
{
    public class TAG_ID
    {
        private static string TAG_ID_TLV = "32";
        private static int maxLength = 24;

        public static string GetTAG_ID(string tagCodeID)
        {
            string tagID = "";

            string tagCodeID_HEX = HexEncoding.AsciiStringToHexString(tagCodeID);

            byte[] tagID_Bytes = HexEncoding.stringToBytes(tagCodeID_HEX);

            // A longer ID is cut, so 30 bytes become 24, and 48 hex characters follow the length
            // field.
            if (tagID_Bytes.Length > maxLength)
            {
                tagID_Bytes = tagID_Bytes.Take(maxLength).ToArray();
            }

            string tagIDBytesHex = "";

            for (int i = 0; i < tagID_Bytes.Length; i++)
            {
                Int32 code = Convert.ToInt32(tagID_Bytes[i]);
                tagIDBytesHex += code.ToString("X2");
            }

            tagID = TAG_ID.TAG_ID_TLV + TLV.formatLengthLittleEndian(tagID_Bytes.Length) + tagIDBytesHex;

            return tagID;
        }
    }
}
