/*
 * Drives a Seos card application through a secure channel. Each method builds a hex command, sends
 * it with General.SecureTransceive and treats a final 90 00, the ISO 7816 success status word, as
 * success. Several commands hold LL and TT markers and pass through HidUtils.ProcessStringLengths
 * before sending. The static OID, key and reference strings are shared state that must be set
 * before AuthenticateCustomADF or CreateSeosCustomADF splice them in. CreateSeosCustomADF runs
 * GetAlgoInfo and AuthenticateGDF first, and WriteCustomADF spreads data over blocks C0 to C7.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.ServiceProcess;
using System.Linq;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Morpho.MorphoAcquisition;
using PortalPluginsManager.Utils;


namespace PortalPluginsManager.HID
{
    class Seos
    {
        /// <summary>
        /// The response stays in receiveBuffer and receiveBufferLen as SecureTransceive left them;
        /// only the status word is checked.
        /// </summary>
        public static bool SelectSeos(SecureChannel hsc, SmartCardManager rdr, ref byte[] receiveBuffer, ref int receiveBufferLen)
        {
            Console.WriteLine("Selecting Seos application ...");
            string sCommand = "A006A504A6028000";

            General.SecureTransceive(hsc, rdr, sCommand, receiveBuffer, ref receiveBufferLen, false);

            // The status word is the last two bytes of the response, so the check indexes back
            // from receiveBufferLen.
            if (receiveBuffer[receiveBufferLen - 2] != 0x90 || receiveBuffer[receiveBufferLen - 1] != 0x00)
            {
                Console.WriteLine("ERROR: Select Seos application fail");
                return false;
            }
            Console.WriteLine("Select Seos OK");

            return true;
        }

        public static bool GetAlgoInfo(SecureChannel hsc, SmartCardManager rdr, ref byte[] receiveBuffer, ref int receiveBufferLen, ref string cipherAlgo, ref string hashAlgo)
        {
            Console.WriteLine("Get Seos algo info ...");
            string sCommand = "A006A504A6028900";

            General.SecureTransceive(hsc, rdr, sCommand, receiveBuffer, ref receiveBufferLen, false);

            if (receiveBuffer[receiveBufferLen - 2] != 0x90 || receiveBuffer[receiveBufferLen - 1] != 0x00)
            {
                Console.WriteLine("ERROR: Seos get algorithm info fail");
                return false;
            }

            // The two status bytes are left off, so sResponse holds only the data part.
            string sResponse = HexEncoding.BytesToHexString(receiveBuffer, 0, receiveBufferLen - 2);

            // XX marks the two bytes read out below: laid out as bytes, 30 06 80 01 XX 81 01 XX
            // puts them at offsets 4 and 7.
            string checkData = "30068001XX8101XX";
            if (!HidUtils.responseCheckHex(sResponse, checkData))
            {
                Console.WriteLine("Algo Info error ...");
                return false;
            }

            // Each one-byte value becomes a hex string, which CreateSeosCustomADF later splices in
            // as the values of tags 80 and 81.
            cipherAlgo = HexEncoding.BytesToHexString(receiveBuffer[4]);
            hashAlgo = HexEncoding.BytesToHexString(receiveBuffer[7]);

            Console.WriteLine("CipherAlgo:{0}  HashAlgo:{1}", cipherAlgo, hashAlgo);

            return true;
        }

        public static bool GetDiversifier(SecureChannel hsc, SmartCardManager rdr, ref byte[] receiveBuffer, ref int receiveBufferLen)
        {
            Console.WriteLine("Get Seos diversifier ...");

            string sCommand = "A006A504A6028500";

            General.SecureTransceive(hsc, rdr, sCommand, receiveBuffer, ref receiveBufferLen, false);

            if (receiveBuffer[receiveBufferLen - 2] != 0x90 || receiveBuffer[receiveBufferLen - 1] != 0x00)
            {
                Console.WriteLine("ERROR: Seos get diversifier fail");
                return false;
            }

            // The diversifier is only printed; the caller can still read it from receiveBuffer.
            string sResponse = HexEncoding.BytesToHexString(receiveBuffer, 0, receiveBufferLen - 2);
            Console.WriteLine("Diversifier: {0}", sResponse);

            return true;
        }

        public static bool AuthenticateCustomADF(SecureChannel hsc, SmartCardManager rdr, ref byte[] receiveBuffer, ref int receiveBufferLen)
        {
            Console.WriteLine("Authenticate SEOS application ...");

            string scp = "01";

            // Unlike the create command, this one uses the ref strings rather than the key
            // strings, together with the ADF OID and scp 01.
            string sCommand = "A0LLA5LLA6LLA1LL30LL80TT" + oidadf + "81TT" + refenc + "82TT" + refmac + "83TT" + refauth + "84TT" + scp;

            // Only the string as it stands after this call is sent, so any new field must be added
            // to sCommand before it.
            HidUtils.ProcessStringLengths(ref sCommand);

            General.SecureTransceive(hsc, rdr, sCommand, receiveBuffer, ref receiveBufferLen, false);

            if (receiveBuffer[receiveBufferLen - 2] != 0x90 || receiveBuffer[receiveBufferLen - 1] != 0x00)
            {
                Console.WriteLine("ERROR: Seos authenticate fail");
                return false;
            }

            Console.WriteLine("Seos authenticate OK");

            return true;
        }

        /// <summary>
        /// These are shared by every caller in the process: AuthenticateCustomADF reads oidadf and
        /// the three ref strings, and CreateSeosCustomADF reads oidadf and the three key strings.
        /// </summary>
        public static string oidadf = "";
        public static string encKey = "";
        public static string macKey = "";
        public static string authKey = "";
        public static string refenc = "";
        public static string refmac = "";
        public static string refauth = "";


        public static bool ReadCustomADF(SecureChannel hsc, SmartCardManager rdr, string dataObject, ref byte[] receiveBuffer, ref int receiveBufferLen)
        {
            Console.WriteLine("Reading Custom Seos Application ...");

            // dataObject is appended after a fixed prefix; the data read back stays in
            // receiveBuffer for the caller.
            string sCommand = "A00AA508A606A204800200" + dataObject;

            General.SecureTransceive(hsc, rdr, sCommand, receiveBuffer, ref receiveBufferLen, false);

            if (receiveBuffer[receiveBufferLen - 2] != 0x90 || receiveBuffer[receiveBufferLen - 1] != 0x00)
            {
                Console.WriteLine("ERROR: Seos read data fail");
                return false;
            }

            Console.WriteLine("Seos read data OK");

            return true;
        }

        public static bool WriteCustomADF(SecureChannel hsc, SmartCardManager rdr, ref byte[] receiveBuffer, ref int receiveBufferLen, string writeData, bool clearDataFirst)
        {
            byte[] dataBytes = new byte[] { };
            // The size checks below count these converted bytes, not characters of writeData.
            dataBytes = HexEncoding.stringToBytes(writeData);
            
            // Eight 100-byte slices tagged 0 to 7 cover at most 800 bytes, and slices past the end
            // of the data are empty. For 250 bytes, slices 0 and 1 are full, slice 2 holds 50
            // bytes and slices 3 to 7 are empty.
            List<Tuple<int, string>> dataList = new List<Tuple<int, string>>();
            dataList.Add(Tuple.Create(0, HexEncoding.BytesToHexString(dataBytes.Take(100).ToArray())));
            dataList.Add(Tuple.Create(1, HexEncoding.BytesToHexString(dataBytes.Skip(100).Take(100).ToArray())));
            dataList.Add(Tuple.Create(2, HexEncoding.BytesToHexString(dataBytes.Skip(200).Take(100).ToArray())));
            dataList.Add(Tuple.Create(3, HexEncoding.BytesToHexString(dataBytes.Skip(300).Take(100).ToArray())));
            dataList.Add(Tuple.Create(4, HexEncoding.BytesToHexString(dataBytes.Skip(400).Take(100).ToArray())));
            dataList.Add(Tuple.Create(5, HexEncoding.BytesToHexString(dataBytes.Skip(500).Take(100).ToArray())));
            dataList.Add(Tuple.Create(6, HexEncoding.BytesToHexString(dataBytes.Skip(600).Take(100).ToArray())));
            dataList.Add(Tuple.Create(7, HexEncoding.BytesToHexString(dataBytes.Skip(700).Take(100).ToArray())));

            // Clearing writes 00 to C0 through C7 in order. With writeData 00 alone the method
            // returns after C7; with clearDataFirst it breaks at C7 and goes on to write the real
            // data.
            if (writeData == "00" || clearDataFirst == true)
            {
                for (int x=0; x<dataList.Count; x++)
                {
                    // Item1 runs 0 to 7, giving tags C0 to C7.
                    string sBlock0x = "C" + dataList[x].Item1.ToString().ToUpperInvariant();

                    General.SecureTransceive(hsc, rdr, samCommandCardApiSeosPutData("00", sBlock0x), receiveBuffer, ref receiveBufferLen, false);
                    
                    if (receiveBuffer[receiveBufferLen - 2] != 0x90 || receiveBuffer[receiveBufferLen - 1] != 0x00)
                    {
                        Console.WriteLine("ERROR: Write SEOS data fail");
                        return false;
                    }

                    if (sBlock0x == "C7")
                    {
                        Console.WriteLine("Write SEOS data OK");
                        if (clearDataFirst == true) { break; }
                        return true;
                    }
                }
            }


            // More than 100 bytes needs all eight blocks; they are written in order, and success
            // is reported only once C7 has gone through.
            if (dataBytes.Length > 100)
            {
                for (int x=0; x<dataList.Count; x++)
                {
                    string sBlock0x = "C" + dataList[x].Item1.ToString().ToUpperInvariant();
                    string byteData = dataList[x].Item2.ToString().ToUpperInvariant();

                    string data2Send;
                    // Slices shorter than 200 characters are padded on the right with '0' to 200,
                    // while empty slices are sent as they are.
                    if (byteData.Length < 200 && byteData.Length > 0)
                    {
                        data2Send = samCommandCardApiSeosPutData(byteData.PadRight(200,'0'), sBlock0x);
                    }
                    else
                    {
                        data2Send = samCommandCardApiSeosPutData(byteData, sBlock0x);
                    }

                    General.SecureTransceive(hsc, rdr, data2Send, receiveBuffer, ref receiveBufferLen, false);

                    if (receiveBuffer[receiveBufferLen - 2] != 0x90 || receiveBuffer[receiveBufferLen - 1] != 0x00)
                    {
                        PluginHelpers.LogException(System.DateTime.Now.ToString(), "ERROR: Write SEOS data fail" + System.Environment.NewLine + "key: " + sBlock0x + System.Environment.NewLine + byteData + System.Environment.NewLine + "length: " + byteData.Length.ToString(), System.Diagnostics.EventLogEntryType.Information);
                        Console.WriteLine("ERROR: Write SEOS data fail");
                        return false;
                    }
                    if (sBlock0x == "C7")
                    {
                        Console.WriteLine("Write SEOS data OK");
                        return true;
                    }
                }
                return false;
            }

            // Up to 100 bytes go in a single write to C0, with writeData unpadded and the last
            // SecureTransceive argument set to true, unlike the other calls here.
            General.SecureTransceive(hsc, rdr, samCommandCardApiSeosPutData(writeData, "C0"), receiveBuffer, ref receiveBufferLen, true);

            if (receiveBuffer[receiveBufferLen - 2] != 0x90 || receiveBuffer[receiveBufferLen - 1] != 0x00)
            {
                Console.WriteLine("ERROR: Write SEOS data fail");
                return false;
            }

            Console.WriteLine("Write SEOS data OK");

            return true;
        }

        /// <summary>
        /// The block tag goes under 80 and the data under 81, inside the A0/A5/A6/A3 nesting, with
        /// lengths marked for ProcessStringLengths.
        /// </summary>
        private static string samCommandCardApiSeosPutData(string data, string blockObject)
        {
            string sCommand = "A0LLA5LLA6LLA3LL80TT" + blockObject + "81TT" + data;
            HidUtils.ProcessStringLengths(ref sCommand);
            return sCommand;
        }

        /// <summary>
        /// The algorithm bytes from GetAlgoInfo become tags 80 and 81 of the create command, and
        /// the command is sent only if AuthenticateGDF succeeds.
        /// </summary>
        public static bool CreateSeosCustomADF(SecureChannel hsc, SmartCardManager rdr, ref byte[] receiveBuffer, ref int receiveBufferLen)
        {
            string cipherAlgo = "";
            string hashAlgo = "";
            // The length starts from the full buffer size rather than whatever length a previous
            // exchange left.
            receiveBufferLen = receiveBuffer.Length;

            if (!GetAlgoInfo(hsc, rdr, ref receiveBuffer, ref receiveBufferLen, ref cipherAlgo, ref hashAlgo))
            {
                Console.WriteLine("Algo Info error ...");
                return false;
            }

            if (!AuthenticateGDF(hsc, rdr, ref receiveBuffer, ref receiveBufferLen))
            {
                Console.WriteLine("Authenticate GDF error ...");
                return false;
            }

            Console.WriteLine("Creating ADF ...");

            // This fixed diversifier goes under tag 83.
            string div = "0102030405060708";

            string adfOid = oidadf;
            string keyEnc = encKey;
            string keyMac = macKey;
            string keyAuth = authKey;

            // The auth credential set carries authKey, and the in-credential set below carries
            // encKey and macKey. Each set goes through ProcessStringLengths on its own before
            // being nested, so the outer command only holds their processed form.
            var authCreds = "30LL" + "80TT" + "0181TT" + "008682TT" + keyAuth;
            HidUtils.ProcessStringLengths(ref authCreds);

            string adfSCC = authCreds;

            var inCred = "30LL" + "80TT" + "0081TT" + "008782TT" + keyEnc + "83TT" + keyMac;
            HidUtils.ProcessStringLengths(ref inCred);

            string y = "C00101";
            string x = "C00101";
            HidUtils.ProcessStringLengths(ref y);
            HidUtils.ProcessStringLengths(ref x);

            // The four outer containers use 82 followed by LLLL, the BER-TLV form with a two-byte
            // length, instead of the single LL used elsewhere.
            var sCommand = "A082LLLLA582LLLLA682LLLLA482LLLL" + "80TT" + cipherAlgo + "81TT" + hashAlgo + "82TT" + adfOid + "83TT" + div + "84TT" + y + "85TT" + x + "A6TT" + inCred + "A7TT" + adfSCC;
            HidUtils.ProcessStringLengths(ref sCommand);



            General.SecureTransceive(hsc, rdr, sCommand, receiveBuffer, ref receiveBufferLen, false);

            if (receiveBuffer[receiveBufferLen - 2] != 0x90 || receiveBuffer[receiveBufferLen - 1] != 0x00)
            {
                Console.WriteLine("ERROR: SEOS create ADF fail");
                return false;
            }

            Console.WriteLine("*** ADF Created OK ***");

            return true;
        }

        public static bool AuthenticateGDF(SecureChannel hsc, SmartCardManager rdr, ref byte[] receiveBuffer, ref int receiveBufferLen)
        {
            Console.WriteLine("Authenticate SEOS GDF ...");  //Keys are set to 0000 if utilizing GDF from SEOS

            string g_KeyEnc = "000000000000000000000000000000000000";
            string g_KeyMac = "000000000000000000000000000000000000";
            string g_KeyAuth = "000000000000000000000000000000000000";

            string check = "000000";
            // Tag 80 is given an explicit zero length here instead of an ADF OID, and tag 84
            // carries the check value in place of scp.
            string sCommand = "A0LLA5LLA6LLA1LL30LL8000" + "81TT" + g_KeyEnc + "82TT" + g_KeyMac + "83TT" + g_KeyAuth + "84TT" + check;

            HidUtils.ProcessStringLengths(ref sCommand);

            General.SecureTransceive(hsc, rdr, sCommand, receiveBuffer, ref receiveBufferLen, false);

            if (receiveBuffer[receiveBufferLen - 2] != 0x90 || receiveBuffer[receiveBufferLen - 1] != 0x00)
            {
                Console.WriteLine("ERROR: Seos authenticate GDF fail");
                return false;
            }
            Console.WriteLine("Seos authenticate GDF OK");

            return true;
        }
    }
}
