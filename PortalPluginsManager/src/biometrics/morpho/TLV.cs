/*
 * Builds a hex-string TLV record from card-holder fields by joining the output of per-tag encoders
 * in a fixed order. It also converts lengths to little-endian hex, little-endian bytes to an
 * integer, and hex strings to bytes. Biometric data tags are encoded only for the two PK card
 * modes. If that encoding throws, the record is still built and StatusMessages records the
 * failure.
 */
using System;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Numerics;

namespace PortalPluginsManager.biometrics.morpho
{
    public class TLV
    {
        /// <summary>
        /// Set once by the constructor and not updated afterwards.
        /// </summary>
        public string entireTLV;
        /// <summary>
        /// Stays empty unless biometric encoding throws.
        /// </summary>
        public string StatusMessages = "";

        public TLV(string TAG_ID, string TAG_NAME, string TAG_BIO_DATA1, string TAG_BIO_DATA2, TLV_TAG_CARD_MODE TAG_CARD_MODE, string TAG_EXPIRY_DATE, string TAG_BIO_DURESS, string TAG_PIN, string TAG_BIOPIN)
        {
            string TAG_BIO_DATA1_ENTIRE = "";
            string TAG_BIO_DATA2_ENTIRE = "";

            // Only PKS and PIN_THEN_PK carry templates; in other modes both bio strings stay empty
            // and add nothing to the record.
            if (TAG_CARD_MODE == TLV_TAG_CARD_MODE.TAG_CARD_MODE_PKS || TAG_CARD_MODE == TLV_TAG_CARD_MODE.TAG_CARD_MODE_PIN_THEN_PK)
            {
                try
                {
                    TAG_BIO_DATA1_ENTIRE = TAG_BIO_DATA.GetTAG_BIO_DATA(TAG_BIO_DATA1);
                    TAG_BIO_DATA2_ENTIRE = TAG_BIO_DATA.GetTAG_BIO_DATA(TAG_BIO_DATA2);
                }
                catch (Exception)
                {
                    // If the first call succeeds and the second throws, DATA1 keeps its encoded
                    // value and only DATA2 is left empty.
                    StatusMessages = "Morpho Plugin not installed, Template write failed.";
                }
            }

            // The fully qualified type names are required because the constructor parameters
            // TAG_ID, TAG_NAME and so on would otherwise hide the classes of the same name.
            entireTLV = PortalPluginsManager.biometrics.morpho.TAG_ID.GetTAG_ID(TAG_ID)
                        + PortalPluginsManager.biometrics.morpho.TAG_NAME.GetTAG_NAME(TAG_NAME)
                        + PortalPluginsManager.biometrics.morpho.TAG_PIN.GetTAG_PIN(TAG_PIN) //Pin must follow TAG_NAME
                        + TAG_BIO_DATA1_ENTIRE
                        + TAG_BIO_DATA2_ENTIRE
                        + PortalPluginsManager.biometrics.morpho.TAG_EXPIRY_DATE.GetTAG_EXPIRY_DATE(TAG_EXPIRY_DATE)
                        + PortalPluginsManager.biometrics.morpho.TAG_CARD_MODE.GetTAG_CARD_MODE(TAG_CARD_MODE); //Card Mode must be last tag in sequence
        }

        /// <summary>
        /// Returns four hex digits with the low byte first; for example 300 becomes "12C", is
        /// padded to "012C", and is returned as "2C01". Above 0xFFFF only the first four digits are
        /// used, so 0x12345 gives "3412".
        /// </summary>
        public static string formatLengthLittleEndian(int Length)
        {
            string hexLength = Length.ToString("X2");
            while (hexLength.Length < 4)
            {
                hexLength = "0" + hexLength;
            }
            string retVal = hexLength.Substring(2, 2) + hexLength.Substring(0, 2);

            return retVal;
        }

        /// <summary>
        /// Adds the bytes with the first byte least significant; for example {0x2C, 0x01} gives
        /// 0x2C + 0x100 = 300, and an empty array gives 0. The uint mask on the top byte widens the
        /// sum to long, so a top byte of 0x80 or more still adds a positive value. Arrays longer
        /// than four bytes throw.
        /// </summary>
        public static BigInteger parseIntLittleEndian(byte[] data)
        {
            BigInteger result = 0;
            int size = data.Length;
            if (size > 0)
                result += data[0] & 0xff;
            if (size > 1)
                result += (data[1] << 8) & 0xffff;
            if (size > 2)
                result += (data[2] << 16) & 0xffffff;
            if (size > 3)
                result += (data[3] << 24) & 0xffffffff;
            if (size > 4)
                throw new Exception("Too big for int value");

            return result;
        }

        /// <summary>
        /// Reads the input two hex characters at a time, so "2C01" gives {0x2C, 0x01}. An
        /// odd-length string makes Substring throw, and non-hex characters make int.Parse throw.
        /// </summary>
        public static byte[] stringToBytes(string messageIn)
        {
            StringBuilder strBytes = new StringBuilder();
            //need to breakup the string hex dump into bytes
            for (int i = 0; i < messageIn.Length; i += 2)
            {
                strBytes.Append(messageIn.Substring(i, 2) + " ");
            }

            // TrimEnd drops the final space, so Split yields no empty entry.
            string trimmed = strBytes.ToString().TrimEnd();
            // Empty input arrives here as an empty string; returning early avoids Split producing
            // a single empty entry that int.Parse would reject.
            if (trimmed == null || trimmed.Length == 0)
            {
                return new byte[0];
            }
            string[] hexValuesSplit = trimmed.Split(' ');
            byte[] bytes = new byte[hexValuesSplit.Length];
            for (int x = 0; x < bytes.Length; x++)
            {
                bytes[x] = (byte)int.Parse(hexValuesSplit[x], System.Globalization.NumberStyles.HexNumber);
            }
            return bytes;
        }


    }
}
