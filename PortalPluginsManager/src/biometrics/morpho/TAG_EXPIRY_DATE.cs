/*
 * Builds the tag "0A" expiry field from a string of six 4-digit hex numbers: year, month, day,
 * hour, minute and second. The string itself is emitted only when ParseDate confirms it forms a
 * valid moment later than the current UTC time. In every other case, GetNoTAG_EXPIRY_DATE supplies
 * a field of 12 zero bytes.
 */
using PortalPluginsManager.Utils;
using System;
using System.Globalization;
using System.Linq;

namespace PortalPluginsManager.biometrics.morpho
{
    public class TAG_EXPIRY_DATE
    {
        private static string TAG_EXPIRY_DATE_TLV = "0A";
        private static int maxLength = 24;

        public static string GetTAG_EXPIRY_DATE(string EXPIRY_DATE)
        {
            string tagExpiryDate = "";

            // ParseDate reads six 4-character fields, up to index 24, so at least 24 characters
            // are needed. A string of 24 zeros skips parsing and gets the empty form.
            if (EXPIRY_DATE.Length > 23 && EXPIRY_DATE != "000000000000000000000000")
            {
                bool parseOK = ParseDate(EXPIRY_DATE);
                if (parseOK)
                {
                    // On success, the hex text itself is encoded character by character and capped
                    // at 24 bytes. A 24-character date therefore yields a 24-byte value, unlike
                    // the 12-byte empty form.
                    string tagExpiryDate_HEX = HexEncoding.AsciiStringToHexString(EXPIRY_DATE);

                    byte[] tagExpiryDate_bytes = HexEncoding.stringToBytes(tagExpiryDate_HEX);

                    if (tagExpiryDate_bytes.Length > maxLength)
                    {
                        tagExpiryDate_bytes = tagExpiryDate_bytes.Take(maxLength).ToArray();
                    }

                    string tagExpiryDate_bytesHex = "";
                    for (int i = 0; i < tagExpiryDate_bytes.Length; i++)
                    {
                        Int32 code = Convert.ToInt32(tagExpiryDate_bytes[i]);
                        tagExpiryDate_bytesHex += code.ToString("X2");
                    }

                    tagExpiryDate = TAG_EXPIRY_DATE_TLV + TLV.formatLengthLittleEndian(tagExpiryDate_bytes.Length) + tagExpiryDate_bytesHex;
                }
                else
                {
                    tagExpiryDate = GetNoTAG_EXPIRY_DATE();
                }
            }
            else
            {
                tagExpiryDate = GetNoTAG_EXPIRY_DATE();
            }

            return tagExpiryDate;
        }

        public static string GetNoTAG_EXPIRY_DATE()
        {
            string tagExpiryDate_none = TAG_EXPIRY_DATE_TLV + TLV.formatLengthLittleEndian(12) + "000000000000000000000000";

            return tagExpiryDate_none;
        }

        public static bool ParseDate(String dateValue)
        {
            bool res = false;
            // This time is taken before parsing, and the input must be strictly later than it.
            DateTime vCurDateTime = DateTime.UtcNow;

            // Each field is read as hex, so "0010" gives 16. A character that is not a hex digit
            // makes int.Parse throw instead of returning false.
            int vYear = int.Parse(dateValue.Substring(0, 4), NumberStyles.HexNumber);
            int vMonth = int.Parse(dateValue.Substring(4, 4), NumberStyles.HexNumber);
            int vDate = int.Parse(dateValue.Substring(8, 4), NumberStyles.HexNumber);
            int vHour = int.Parse(dateValue.Substring(12, 4), NumberStyles.HexNumber);
            int vMinute = int.Parse(dateValue.Substring(16, 4), NumberStyles.HexNumber);
            int vSec = int.Parse(dateValue.Substring(20, 4), NumberStyles.HexNumber);

            // Produces text of the form Y-M-DTHH:mm:ss for DateTime.TryParse, which uses the
            // current culture. An impossible value, such as month 13, fails to parse and leaves
            // res false.
            string vInputDateString = vYear.ToString() + "-" + vMonth.ToString() + "-" + vDate.ToString() + "T" + vHour.ToString("00") + ":" + vMinute.ToString("00") + ":" + vSec.ToString("00");

            DateTime vInputDateTime;
            if (DateTime.TryParse(vInputDateString, out vInputDateTime))
            {
                if (vInputDateTime > vCurDateTime)
                {
                    res = true;
                }
            }

            return res;
        }
    }
}
