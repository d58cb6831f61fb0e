/*
 * Builds hex command strings for loading reader keys and for card-key operations, and sends each
 * one through General.SecureTransceive, which opens the secure session when needed. All methods
 * share one static reply buffer and length, so a reply must be read before the next call and calls
 * must not overlap. Except in SelectPage, success needs a true transceive result plus a decoded
 * reply ending in 90 00. RollCardKey and UpdateCardKey first call SelectPage, and UpdateCardKey
 * also calls Authenticate, before sending their own command.
 */
using System;
using PortalPluginsManager.Utils;

namespace PortalPluginsManager.HID
{
    class Keys
    {
        /// <summary>
        /// Reply capacity. SecureTransceive also uses this array as the output of the command
        /// encoder.
        /// </summary>
        const int BUFFER_SIZE = 300;
        private static byte[] receiveBuffer = new byte[BUFFER_SIZE];
        /// <summary>
        /// Holds the decoded length of the latest reply and is updated by ref on every call.
        /// </summary>
        private static int receiveBufferLen = receiveBuffer.Length;
        /// <summary>
        /// keyOid and keyValue are spliced into the template as hex text. The whole string, LL and
        /// TT markers included, is passed by ref to HidUtils.ProcessStringLengths before it is
        /// sent.
        /// </summary>
        public static bool LoadNewReaderKey_API(SecureChannel hsc, SmartCardManager rdr, string keyValue, string keyOid)
        {
            Console.WriteLine("Loading new reader key (API): {0}", keyOid);

            //                80 LL TT 0181 TT OIDVAL 82 TT <KEY>

            string commandKeyStr = "A0LLA5LLA5LL80TT0181TT" + keyOid + "82TT" + keyValue;
            HidUtils.ProcessStringLengths(ref commandKeyStr);

            bool transceiveStatus = General.SecureTransceive(hsc, rdr, commandKeyStr, receiveBuffer, ref receiveBufferLen, false);

            // The reader's reply must end with the status word 9000.
            return transceiveStatus == true && receiveBufferLen >= 2 && receiveBuffer[receiveBufferLen - 2] == 0x90 && receiveBuffer[receiveBufferLen - 1] == 0x00;
        }
        /// <summary>
        /// Returns true only when the transceive succeeds and both the last status word and the one
        /// before it are 9000. A reply therefore needs at least four bytes ending 90 00 90 00; with
        /// fewer than four bytes sw2 becomes 0 and the load fails.
        /// </summary>
        public static bool LoadNewReaderKey_PCSC(SecureChannel hsc, SmartCardManager rdr, string keyValue, string keyLoc)
        {
            Console.WriteLine("Loading new reader key (PCSC): {0}", keyLoc);

            // This string is not passed to ProcessStringLengths, so the fixed prefix is sent as
            // written, followed by keyLoc, then "08", then keyValue.
            string commandKeyStr2 = "A011A50F830DFF8220" + //PCSC load 
                keyLoc + "08" + keyValue;
            bool transceiveStatus = General.SecureTransceive(hsc, rdr, commandKeyStr2, receiveBuffer, ref receiveBufferLen, false);
            // Each status word joins two bytes high byte first, so the bytes 90 00 give 0x9000.
            int sw1 = receiveBuffer[receiveBufferLen - 2] * 256 + receiveBuffer[receiveBufferLen - 1];
            int sw2 = receiveBufferLen < 4 ? 0 : receiveBuffer[receiveBufferLen - 4] * 256 + receiveBuffer[receiveBufferLen - 3];

            if (sw1 == 0x9000 && sw2 == 0x9000 && transceiveStatus == true)
            {
                Console.WriteLine("Load new reader key (PCSC): {0} OK", keyLoc);
                return true;
            }
            else
            {
                Console.WriteLine("ERROR: Load new reader key (PCSC) fail: sw1={0:X4} sw2={1:X4}", sw1, sw2);
                return false;
            }

        }


        /// <summary>
        /// Selects the book and page, then sends the roll command with the current and previous key
        /// positions appended as hex text. Success needs status 9000 and a true transceive result.
        /// </summary>
        public static bool RollCardKey(SecureChannel hsc, SmartCardManager rdr, string book, string page, string currentKeyPos, string previousKeyPos)
        {
            Console.WriteLine("Rolling card key: current: {0} previous:{1} ...", currentKeyPos, previousKeyPos);

            if (SelectPage(hsc, rdr, book, page) == false)
            {
                Console.WriteLine("ERROR: RollCardKey: page select fail");
                return false;
            }

            string rollCardKeyCommandStr = "A013A511A00FA40D800101";
            string rollCardKeyCommandStr2 = "8103" + currentKeyPos;
            string rollCardKeyCommandStr3 = "8203" + previousKeyPos;

            string dataStr = rollCardKeyCommandStr + rollCardKeyCommandStr2 + rollCardKeyCommandStr3;

            bool result = General.SecureTransceive(hsc, rdr, dataStr, receiveBuffer, ref receiveBufferLen, false);

            int sw1 = receiveBuffer[receiveBufferLen - 2] * 256 + receiveBuffer[receiveBufferLen - 1];

            if (sw1 == 0x9000 && result == true)
            {
                Console.WriteLine("Roll keys successful. Current key active.");
                return true;
            }
            else
            {
                Console.WriteLine("ERROR: Mutualauthenticate fail: sw = {0:X4}", sw1);
                return false;
            }

        }

        /// <summary>
        /// The steps run in order: page selection, authentication with the old key, then the change
        /// command. A failed authentication returns false before the change command is sent.
        /// </summary>
        public static bool UpdateCardKey(SecureChannel hsc, SmartCardManager rdr, string book, string page, string oldKeyPos, string newKeyPos)
        {
            Console.WriteLine("Updating card key ...");

            //--------------------------------------------------------------------
            // Select product-related application specified by book and page
            if (SelectPage(hsc, rdr, book, page) == false)
            {
                Console.WriteLine("ERROR: UpdateCardKey: page select fail");
                return false;
            }

            //--------------------------------------------------------------------
            // Authenticate with old key

            if (Authenticate(hsc, rdr, oldKeyPos) == false)
            {
                Console.WriteLine("ERROR: UpdateCardKey: authenticate fail");
                return false;
            }
            Console.WriteLine("UpdateCardKey: old key authentication OK");
            //--------------------------------------------------------------------
            // Change Key

            Console.WriteLine("UpdateCardKey: sending change key command ...");

            string changeKeysCommandStr = "A013A511A00FA60D800101";
            string changeKeysCommandStr2 = "8103" + oldKeyPos;
            string changeKeysCommandStr3 = "8203" + newKeyPos;

            string dataStr = changeKeysCommandStr + changeKeysCommandStr2 + changeKeysCommandStr3;

            bool result = General.SecureTransceive(hsc, rdr, dataStr, receiveBuffer, ref receiveBufferLen, false);
            int sw1 = receiveBuffer[receiveBufferLen - 2] * 256 + receiveBuffer[receiveBufferLen - 1];

            if (sw1 == 0x9000 && result == true)
            {
                Console.WriteLine("Update card key successful");
                return true;
            }
            else
            {
                Console.WriteLine("ERROR: update card key fail: sw = {0:X4}", sw1);
                return false;
            }
        }

        /// <summary>
        /// bk and pg are appended as given, as hex text. The reply is left in the shared buffer
        /// unchecked, and the method returns true whatever it holds.
        /// </summary>
        public static bool SelectPage(SecureChannel hsc, SmartCardManager rdr, string bk, string pg)
        {
            Console.WriteLine("SelectPage: {0} Book: {1}", pg, bk);

            string selectPageCommandStr = "A00CA50AA008A006";
            string selectPageCommandStr2 = "8001" + bk;
            string selectPageCommandStr3 = "8101" + pg;

            string dataStr = selectPageCommandStr + selectPageCommandStr2 + selectPageCommandStr3;

            // no point in checking the response as this is dependent on the page selected

            bool result = General.SecureTransceive(hsc, rdr, dataStr, receiveBuffer, ref receiveBufferLen, false);

            return true;

        }
        /// <summary>
        /// Sends one authentication command with keyPos appended. Returns true only when the
        /// decoded reply ends in 9000 and the transceive succeeded.
        /// </summary>
        public static bool Authenticate(SecureChannel hsc, SmartCardManager rdr, string keyPos)
        {
            Console.WriteLine("Authenticate with key: {0}", keyPos);

            string authenticate1StrCommand = "A00EA50CA00AA408800101";
            string authenticate1StrCommand2 = "8103" + keyPos;
            string dataStr = authenticate1StrCommand + authenticate1StrCommand2;
            bool result = General.SecureTransceive(hsc, rdr, dataStr, receiveBuffer, ref receiveBufferLen, false);
            int sw1 = receiveBuffer[receiveBufferLen - 2] * 256 + receiveBuffer[receiveBufferLen - 1];

            if (sw1 == 0x9000 && result == true)
            {
                return true;
            }
            else
            {
                Console.WriteLine("ERROR: Authenticate fail: sw = {0:X4}", sw1);
                return false;
            }

        }



    }
}
