/*
 * Splits a raw Wiegand card read into a facility-code field and a card number, both kept as
 * strings of '0' and '1'. GetWiegandCardBits expands the bytes to binary digits, trims the
 * trailing unused bits, casts the given bit length to CardBitLengthCheckEnum and cuts
 * fixed-position substrings for that format. Lengths it does not recognise return the whole digit
 * string as the number, with type UNKNOWN. ReverseString is a separate character-reversal helper.
 */
using PortalPluginsManager.HID;
using System;
using System.Linq;
using PortalPluginsManager;

namespace PortalPluginsManager.HID
{
    public class WiegandBitData{
        public string CID_FC { get; set; }
        public string Card_Number { get; set; }
        public CardBitLengthCheckEnum DetectedCardType { get; set; }
    }

    public static class WiegandBits
    {
        public static WiegandBitData GetWiegandCardBits(byte[] cardBytes, int cardBitLen, int unusedBits)
        {
            WiegandBitData returnResult;
                returnResult = new WiegandBitData();
                returnResult.CID_FC = "";
                returnResult.Card_Number = "";
                returnResult.DetectedCardType = CardBitLengthCheckEnum.UNKNOWN;
            
            // Each byte gives eight digits, most significant first, with leading zeros kept: bytes
            // 0x05 0xA0 give 0000010110100000.
            string sBinaryCardNumber = string.Join("", cardBytes.Select(x => Convert.ToString(x, 2).PadLeft(8, '0')));

            // Four bytes with unusedBits 6 leave 32 - 6 = 26 digits; a count above the digit total
            // makes Remove throw.
            sBinaryCardNumber = sBinaryCardNumber.Remove(sBinaryCardNumber.Length - unusedBits, unusedBits);
            PluginHelpers.LogException(System.DateTime.Now.ToString(), "GetWiegandCardBits (Omnikey), removed unused bits:" + sBinaryCardNumber.ToString(), System.Diagnostics.EventLogEntryType.Information);

            // The branch taken depends on which enum member has this numeric value; a value that
            // matches no member reaches the final else.
            CardBitLengthCheckEnum cardBitType = (CardBitLengthCheckEnum)cardBitLen;
            PluginHelpers.LogException(System.DateTime.Now.ToString(), "GetWiegandCardBits (Omnikey), card bit type:" + cardBitType.ToString(), System.Diagnostics.EventLogEntryType.Information);
            //Check type of card and handle accordingly
            if (cardBitType == CardBitLengthCheckEnum.UNKNOWN)
            {
                returnResult.CID_FC = "";
                returnResult.Card_Number = sBinaryCardNumber;
                returnResult.DetectedCardType = CardBitLengthCheckEnum.UNKNOWN;
            }
            else if (cardBitType == CardBitLengthCheckEnum.H10301_26BIT)
            {
                // Digit 0 is skipped, digits 1-8 form the facility code and digits 9-24 the
                // number; digit 25 is not used.
                returnResult.CID_FC = sBinaryCardNumber.Substring(1, 8);
                returnResult.Card_Number = sBinaryCardNumber.Substring(9, 16);
                returnResult.DetectedCardType = CardBitLengthCheckEnum.H10301_26BIT;
            }
            else if (cardBitType == CardBitLengthCheckEnum.H10302_37BIT || cardBitType == CardBitLengthCheckEnum.H10302_H10304_37BIT)
            {
                // With fewer than 36 digits, Substring throws, and the catch then returns all but
                // the first and last digit as the number.
                try
                {
                    returnResult.CID_FC = sBinaryCardNumber.Substring(1, 16);
                    returnResult.Card_Number = sBinaryCardNumber.Substring(17, 19);
                    returnResult.DetectedCardType = CardBitLengthCheckEnum.H10302_37BIT;
                }
                catch
                {
                    returnResult.CID_FC = "";
                    returnResult.Card_Number = sBinaryCardNumber.Substring(1, sBinaryCardNumber.Length-2);
                    returnResult.DetectedCardType = CardBitLengthCheckEnum.H10302_37BIT;
                   
                }
            }
            else if (cardBitType == CardBitLengthCheckEnum.C1K_35BIT)
            {
                // Digits 2-13 and 14-33 are taken; the first two digits and digit 34 are not used.
                returnResult.CID_FC = sBinaryCardNumber.Substring(2, 12);
                returnResult.Card_Number = sBinaryCardNumber.Substring(14, 20);
                returnResult.DetectedCardType = CardBitLengthCheckEnum.C1K_35BIT;
            }
            else if (cardBitType == CardBitLengthCheckEnum.C1K_48BIT)
            {
                // Digits 2-23 and 24-46 are taken; digit 47 is not used.
                returnResult.CID_FC = sBinaryCardNumber.Substring(2, 22);
                returnResult.Card_Number = sBinaryCardNumber.Substring(24, 23);
                returnResult.DetectedCardType = CardBitLengthCheckEnum.C1K_48BIT;
            }
            else
            {
                returnResult.CID_FC = "";
                returnResult.Card_Number = sBinaryCardNumber;
                returnResult.DetectedCardType = CardBitLengthCheckEnum.UNKNOWN;
            }
            return returnResult;
        }

        public static string ReverseString(string s)
        {
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }
    }
}
