/*
 * Wraps the Windows smart-card API for a single reader connection. A context is established,
 * readers are listed and a card is connected; commands then go to the card as APDUs through
 * SCardTransmit, or to the reader itself through SCardControl. Callers must keep that order,
 * because most methods throw InvalidOperationException when the context or card handle they need
 * is zero. The identifier readers send one command and turn the reply bytes into a decimal string.
 * getPACS and the custom-data methods run their exchanges through a secure channel kept in a
 * static field. That field, the static transmit buffers and the four key-reference strings are
 * shared by every instance, so constructing or disposing any instance changes them for all.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections;
using System.Configuration;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

using System.Numerics;

using PortalPluginsManager.Utils;
using PortalPluginsManager.Models;
using System.Net.Configuration;
using System.Security.Cryptography.X509Certificates;

namespace PortalPluginsManager.HID
{
    public class SmartCardManager : IDisposable
    {
        #region Internal Structures
        /// <summary>
        /// Mirrors the native protocol header as two 4-byte ints laid out in order, which is why
        /// every request below sets cbPciLength to 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SCARD_IO_REQUEST
        {
            public int dwProtocol; 
            public int cbPciLength;
        };
        #endregion

        #region Private Data Members
        /// <summary>
        /// Private variable to disposed flag.
        /// </summary>
        private bool m_fDisposed;
        /// <summary>
        /// Private variable to hold current context.
        /// </summary>
        private IntPtr m_hContext;
        /// <summary>
        /// Private variable to connection state.
        /// </summary>
        private bool m_fIsConnected;
        /// <summary>
        /// Private variable to hold card handle.
        /// </summary>
        private IntPtr m_hCard;
        /// <summary>
        /// Private variable to hold active protocol of a connection with card.
        /// </summary>
        private uint m_dwActiveProtocol;

        /// <summary>
        /// Size of the static buffers and of the local buffers that getPACS allocates.
        /// </summary>
        private const int BUFFER_SIZE = 600;
        /// <summary>
        /// Static, so all instances and calls share these buffers. The custom-data methods pass
        /// them by ref to the selection, authentication, read and write helpers, which leave each
        /// response and its length here.
        /// </summary>
        private static byte[] sendBuffer = new byte[BUFFER_SIZE];
        private static byte[] receiveBuffer = new byte[BUFFER_SIZE];
        /// <summary>
        /// Relies on static initializers running in text order: sendBuffer already exists when its
        /// length is read here, so both lengths start at 600.
        /// </summary>
        private static int sendBufferLen = sendBuffer.Length;
        private static int receiveBufferLen = receiveBuffer.Length;

        /// <summary>
        /// Filled from app settings by each constructor and copied by updateKeys into the static
        /// fields the custom-data helpers read.
        /// </summary>
        private static string oidadf = "";
        private static string refenc = "";
        private static string refmac = "";
        private static string refauth = "";

        /// <summary>
        /// Secure channel shared by all instances. The constructor creates it, _Dispose sets it to
        /// null, and getPACS recreates it on demand and starts its session when none is active.
        /// </summary>
        private static SecureChannel hsc;
        #endregion

        [DllImport("Kernel32", SetLastError = false)]
        static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Local binding used by SendToReader. Each buffer is passed as a ref to its first byte, so
        /// the native call receives a pointer into the array.
        /// </summary>
        [DllImport("WinScard.dll")]
        public static extern int SCardTransmit(IntPtr hCard, ref SCARD_IO_REQUEST pioSendRequest,
         ref byte SendBuff, int SendBuffLen, ref SCARD_IO_REQUEST pioRecvRequest, ref byte RecvBuff, ref int RecvBuffLen);

        /// <summary>
        /// Binding for the escape path in SendData. It also takes each buffer's first byte by ref
        /// and reports the count of bytes written through bytesReturned.
        /// </summary>
        [DllImport("winscard.dll")]
        public static extern int SCardControl(
             IntPtr hCard,
             int dwControlCode,
             [In] ref byte SendBuff,
             int SendBuffLen,
             [In, Out] ref byte RecvBuff,
             int RecvBuffSize,
             out int bytesReturned
         );

        #region Construction & Destruction
        /// <summary>
        /// Reads the four key-reference settings, hands them on through updateKeys and replaces the
        /// shared secure channel. A setting absent from the config leaves its field null.
        /// </summary>
        public SmartCardManager()
        {
            m_fDisposed = false;
            m_hContext = IntPtr.Zero;

            oidadf = ConfigurationManager.AppSettings["OMNIKEY_OID_ADF"];
            refenc = ConfigurationManager.AppSettings["OMNIKEY_ENC_REF_PROD"];
            refmac = ConfigurationManager.AppSettings["OMNIKEY_MAC_REF_PROD"];
            refauth = ConfigurationManager.AppSettings["OMNIKEY_AUTH_REF_PROD"];

            updateKeys();

            hsc = new SecureChannel();
        }

        /// <summary>
        /// Once m_fDisposed is set, later calls do nothing. Clearing the static hsc affects every
        /// instance, not just this one.
        /// </summary>
        private void _Dispose(bool fDisposing)
        {
            if (!m_fDisposed)
            {
                // Release the context
                if (m_hContext != IntPtr.Zero)
                {
                    // Cancel comes before release, so a call still waiting on this context is
                    // ended first.
                    WinSCard.SCardCancel(m_hContext);
                    WinSCard.SCardReleaseContext(m_hContext);
                    m_hContext = IntPtr.Zero;
                }

                // Update state
                m_fDisposed = true;

                
                hsc = null;
            }
        }

        /// <summary>
        /// Splits a double-null-terminated multi-string into aList and returns how many items it
        /// added. The outer loop stops at the empty item that marks the end, and the inner loop
        /// finds each item's terminator. Setting i = j lets the loop increment step past that
        /// terminator. Example: "A\0BC\0\0" adds "A" and "BC" and returns 2, while "\0" adds
        /// nothing and returns 0.
        /// </summary>
        private int _SplitMultiString(string msz, IList aList)
        {
            int i, n;

            // Split the multi-sz into an array of strings
            n = 0;
            for (i = 0; msz[i] != 0; i = i + 1)
            {
                int j;
                // Find the end of the current substring
                j = i;
                while (msz[j] != 0)
                {
                    j = j + 1;
                }

                // Copy the substring, and add it to the list
                aList.Add(msz.Substring(i, j - i));

                // Set the end of the copied substring
                i = j;
                n = n + 1;
            }

            // Done
            return n;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Finalizer path: releases the context when Dispose was never called.
        /// </summary>
        ~SmartCardManager()
        {
            _Dispose(false);
        }

        public void Dispose()
        {
            // Release the context
            _Dispose(true);

            // Prevent GC interaction
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Opens the context every other call depends on and stores it in m_hContext. It throws if
        /// a context already exists, so ReleaseContext must run before opening a new one. It
        /// returns false when the service is absent and for any other failure code; only success
        /// gives true.
        /// </summary>
        public bool EstablishContext(SCardContextScope nScope)
        {

            // Sanity check(s)
            if (m_fDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
            if (m_hContext != IntPtr.Zero)
            {
                throw new InvalidOperationException();
            }
            const uint SCARD_E_NO_SERVICE = 0x8010001D;
            // Establish a context
            uint n = WinSCard.SCardEstablishContext((uint)nScope, IntPtr.Zero, IntPtr.Zero, out m_hContext);


            // Analyze the results
            if (n == (SCARD_E_NO_SERVICE))
            {
                // The service isn't running, likely because there are no
                // smart card readers!
                return false;
            }

            // Return the results
            return n == (uint)SCStatusCodes.SCARD_S_SUCCESS;
        }

        /// <summary>
        /// Releases the context and zeroes the handle whatever the native call returns. Calling it
        /// with no context open throws.
        /// </summary>
        public void ReleaseContext()
        {
            // Sanity check(s)
            if (m_fDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
            if (m_hContext == IntPtr.Zero)
            {
                throw new InvalidOperationException();
            }

            // Do the release
            uint n = WinSCard.SCardReleaseContext(m_hContext);
            m_hContext = IntPtr.Zero;
        }

        /// <summary>
        /// Asks the service whether the stored handle is still valid. When no handle is held it
        /// throws rather than returning false.
        /// </summary>
        public bool IsValidContext()
        {
            // Sanity check(s)
            if (m_fDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
            if (m_hContext == IntPtr.Zero)
            {
                throw new InvalidOperationException();
            }

            // Check
            uint n = WinSCard.SCardIsValidContext(m_hContext);

            // Analyze the results
            if (n == (uint)SCStatusCodes.SCARD_S_SUCCESS)
            {
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Interrupts a pending call, such as a status-change wait, on this context. The native
        /// result is ignored.
        /// </summary>
        public void Cancel()
        {
            // Sanity check(s)
            if (m_hContext == IntPtr.Zero)
            {
                throw new InvalidOperationException();
            }

            // Cancel the context
            uint n = WinSCard.SCardCancel(m_hContext);
        }

        /// <summary>
        /// Copies each caller state into a native reader-state array and waits up to nTimeout
        /// milliseconds for a reader to differ from its current state. It then writes each event
        /// state and ATR back into the same caller elements. A timeout or cancel returns false, and
        /// any other error throws InvalidProgramException.
        /// </summary>
        public bool GetStatusChange(int nTimeout, SCStateInfo[] vaSCStates)
        {
            WinSCard.SCARD_READERSTATE[] rgReaderState;
            int n;
            uint err;

            // Prepare the readers states
            n = vaSCStates.Length;
            rgReaderState = new WinSCard.SCARD_READERSTATE[n];
            for (int i = 0; i < n; i = i + 1)
            {
                rgReaderState[i].szReader = vaSCStates[i].sReaderName;
                rgReaderState[i].pvUserData = IntPtr.Zero;
                rgReaderState[i].dwCurrentState = (uint)vaSCStates[i].nCurrentState;
                // Event state and ATR are outputs of the native call, so they start cleared.
                rgReaderState[i].dwEventState = 0;
                rgReaderState[i].cbAtr = 0;
                rgReaderState[i].rgbAtr = null;
            }

            // Get the readers states
            err = WinSCard.SCardGetStatusChange(m_hContext, (uint)nTimeout, rgReaderState, (uint)rgReaderState.Length);

            // Analyze the results
            if (err == (uint)SCStatusCodes.SCARD_S_SUCCESS)
            {
                for (int i = 0; i < n; i = i + 1)
                {
                    vaSCStates[i].nEventState = (SCStates)rgReaderState[i].dwEventState;
                    // Copies exactly cbAtr bytes. When no ATR is reported, vbATR is null and
                    // ATRLength is 0.
                    if (rgReaderState[i].cbAtr > 0 && rgReaderState[i].rgbAtr != null)
                    {
                        vaSCStates[i].ATRLength = rgReaderState[i].cbAtr;
                        vaSCStates[i].vbATR = new byte[rgReaderState[i].cbAtr];
                        Buffer.BlockCopy(rgReaderState[i].rgbAtr, 0, vaSCStates[i].vbATR, 0, (int)rgReaderState[i].cbAtr);
                    }
                    else
                    {
                        vaSCStates[i].ATRLength = 0;
                        vaSCStates[i].vbATR = null;
                    }
                }
                return true;
            }
            else if (err == (uint)SCStatusCodes.SCARD_E_TIMEOUT || err == (uint)SCStatusCodes.SCARD_E_CANCELLED)
            {
                return false;
            }
            else
            {
                throw new InvalidProgramException();
            }
        }

        /// <summary>
        /// SCStateInfo is a struct, so the one-element array holds a copy, and the assignment after
        /// the call copies the updated element back to the caller. Any exception, including the one
        /// for unexpected error codes, is turned into false.
        /// </summary>
        public bool GetStatusChange(int nTimeout, ref SCStateInfo aSCInfo)
        {
            SCStateInfo[] vaSCStates = new SCStateInfo[1] { aSCInfo };
            bool bSuccess = false;
            try
            {
                bSuccess = GetStatusChange(nTimeout, vaSCStates);
            }
            catch
            {
                bSuccess = false;
            }
            aSCInfo = vaSCStates[0];
            return bSuccess;
        }

        /// <summary>
        /// One-reader form: builds the state with an Unaware event state and no ATR, and passes
        /// back only the resulting event state.
        /// </summary>
        public bool GetStatusChange(
         int nTimeout,
         string sReaderName,
         SCStates nCurrentState,
         out SCStates nEventState
        )
        {
            SCStateInfo aSCInfo;
            aSCInfo.sReaderName = sReaderName;
            aSCInfo.nCurrentState = nCurrentState;
            aSCInfo.nEventState = SCStates.Unaware;
            aSCInfo.ATRLength = 0;
            aSCInfo.vbATR = null;
            bool bSuccess = GetStatusChange(nTimeout, ref aSCInfo);
            nEventState = aSCInfo.nEventState;
            return bSuccess;
        }

        /// <summary>
        /// Queries the connected card through SCardStatus and reports its state, protocol and ATR.
        /// The state is both returned and given through eState. The reader name is read into a
        /// 256-character builder but not passed back. A failing call throws, with the error code in
        /// the message.
        /// </summary>
        public SCardReaderState Status(
         out byte[] byteATR,
         out SCardReaderState eState,
         out SCardProtocolIdentifiers eProtocol
        )
        {
            // Sanity check(s)
            if (m_fDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
            if (m_hCard == IntPtr.Zero)
            {
                throw new InvalidOperationException();
            }

            // Hold on to your seat - here we go!
            StringBuilder aReaderName = new StringBuilder(256);
            uint cByte = (uint)aReaderName.Capacity;
            byte[] aByteAttr = new byte[32];
            uint i, n;
            uint cBytetr = (uint)aByteAttr.Length;
            uint err = WinSCard.SCardStatus(m_hCard, aReaderName, ref cByte, out i, out n, aByteAttr, ref cBytetr);
            if (err != (uint)SCStatusCodes.SCARD_S_SUCCESS)
            {
                throw new InvalidOperationException("Card status failed: 0x" + err.ToString("X8"));
            }

            // Set the reader state, and convert the return byte array to a .NET byte[] 
            eState = (SCardReaderState)i;
            eProtocol = (SCardProtocolIdentifiers)n;
            // When no ATR bytes come back, a one-byte array holding 0 is returned, so byteATR
            // always has at least one element.
            if (cBytetr != 0)
            {
                byteATR = new byte[cBytetr];
                for (int k = 0; k < cBytetr; k++)
                    byteATR[k] = aByteAttr[k];
            }
            else
            {
                byteATR = new byte[1];
                byteATR[0] = 0;
            }
  
             return (SCardReaderState)i;     

        }
        /// <summary>
        /// Formats the ATR as decimal byte values separated by spaces. Index 0 always exists
        /// because Status never returns an empty array. Example: an ATR of 0x3B 0x8F gives "59
        /// 143".
        /// </summary>
        public string GetATR()
        {          
            string cardData = string.Empty;

            SCardReaderState eState;
            SCardProtocolIdentifiers eProtocol;
            byte[] ATRArray;
            eState = this.Status(out ATRArray, out eState, out eProtocol);
            cardData += ATRArray[0].ToString();
            for (int i = 1; i < ATRArray.Length; i += 1)
                cardData += " " + ATRArray[i].ToString();

            return cardData;
        }

        /// <summary>
        /// Converts the UID bytes of the reply into a decimal string. The result is empty when the
        /// transmit fails or the status word check fails.
        /// </summary>
        public string GetFelicaMifareUID1K4K()
        {
            string SERNUM = "";
            string SERNUM_CONVERTED = "";
            string SERNUM_CONVERTED_PROOF = "";
            byte[] SendBuff = new byte[255];
            byte[] RecvBuff = new byte[255];

            SendBuff[0] = 0xFF;
            SendBuff[1] = 0xCA;
            SendBuff[2] = 0x00;
            SendBuff[3] = 0x00;
            SendBuff[4] = 0x00;
            int SendBuffLen = 5;
            int RecvBuffLen = 255;

            WinSCard.SCARD_IO_REQUEST pioSendRequest = new WinSCard.SCARD_IO_REQUEST();
            pioSendRequest.dwProtocol = (int)SCardProtocolIdentifiers.T1;
            pioSendRequest.cbPciLength = 8;

            WinSCard.SCARD_IO_REQUEST recvOut = new WinSCard.SCARD_IO_REQUEST();
            recvOut.cbPciLength = 8;
            recvOut.dwProtocol = (int)SCardProtocolIdentifiers.T1;

            // GET DATA (FF CA 00 00 00) returns the card's UID followed by a two-byte status word.
            // The request uses protocol T1 with an 8-byte PCI header.
            uint rv = WinSCard.SCardTransmit(m_hCard, pioSendRequest, SendBuff, SendBuffLen, recvOut, RecvBuff, ref RecvBuffLen);

            if (rv == (uint)SCStatusCodes.SCARD_S_SUCCESS)
            {
                // Both status bytes must read 90 00.
                if (RecvBuff[RecvBuffLen - 2] == 0x90 && RecvBuff[RecvBuffLen - 1] == 0x00)
                {
                    SERNUM = HexEncoding.ByteArrayToString(RecvBuff);

                    if (SERNUM.Length > 0)
                    {
                        // Takes RecvBuffLen - 2 two-character pairs from the front of SERNUM, one
                        // per reply byte before the status word, each followed by a space.
                        // Example: with RecvBuffLen 6, i runs 0, 2, 4, 6, so four pairs are kept.
                        for (int i = 0; i <= (RecvBuffLen - 2) * 2 - 1; i = i + 2)
                        {
                            SERNUM_CONVERTED = SERNUM_CONVERTED + SERNUM.Substring(i, 2) + " ";
                        }
                        byte[] SERNUM_CONVERTED_ARRAY = HexEncoding.StringToByteArray(SERNUM_CONVERTED);

                        // BigInteger reads bytes as little-endian two's complement, so the first
                        // UID byte is the least significant. The appended zero keeps the value
                        // non-negative when the top byte has its high bit set. Example: bytes 04
                        // A1 give 0xA104 = 41220.
                        BigInteger lngNumber = new BigInteger(SERNUM_CONVERTED_ARRAY.Concat(new byte[] { 0 }).ToArray());

                        SERNUM_CONVERTED_PROOF = lngNumber.ToString();
                    }
                }
            }

            return SERNUM_CONVERTED_PROOF;
        }
        /// <summary>
        /// Uses the same command, status check and little-endian conversion as the method above, so
        /// it returns the same string for the same reply.
        /// </summary>
        public string GetICodeUID()
        {
            string SERNUM = "";
            string SERNUM_CONVERTED = "";
            string SERNUM_CONVERTED_PROOF = "";
            byte[] SendBuff = new byte[255];
            byte[] RecvBuff = new byte[255];

            SendBuff[0] = 0xFF;
            SendBuff[1] = 0xCA;
            SendBuff[2] = 0x00;
            SendBuff[3] = 0x00;
            SendBuff[4] = 0x00;
            int SendBuffLen = 5;
            int RecvBuffLen = 255;

            WinSCard.SCARD_IO_REQUEST pioSendRequest = new WinSCard.SCARD_IO_REQUEST();
            pioSendRequest.dwProtocol = (int)SCardProtocolIdentifiers.T1;
            pioSendRequest.cbPciLength = 8;

            WinSCard.SCARD_IO_REQUEST recvOut = new WinSCard.SCARD_IO_REQUEST();
            recvOut.cbPciLength = 8;
            recvOut.dwProtocol = (int)SCardProtocolIdentifiers.T1;

            uint rv = WinSCard.SCardTransmit(m_hCard, pioSendRequest, SendBuff, SendBuffLen, recvOut, RecvBuff, ref RecvBuffLen);

            if (rv == (uint)SCStatusCodes.SCARD_S_SUCCESS)
            {
                if (RecvBuff[RecvBuffLen - 2] == 0x90 && RecvBuff[RecvBuffLen - 1] == 0x00)
                {
                    SERNUM = HexEncoding.ByteArrayToString(RecvBuff);

                    if (SERNUM.Length > 0)
                    {
                        // Drops the two status-word bytes and joins the remaining pairs for
                        // parsing, as in the method above.
                        for (int i = 0; i <= (RecvBuffLen - 2) * 2 - 1; i = i + 2)
                        {
                            SERNUM_CONVERTED = SERNUM_CONVERTED + SERNUM.Substring(i, 2) + " ";
                        }
                        byte[] SERNUM_CONVERTED_ARRAY = HexEncoding.StringToByteArray(SERNUM_CONVERTED);

                        BigInteger lngNumber = new BigInteger(SERNUM_CONVERTED_ARRAY.Concat(new byte[] { 0 }).ToArray());

                        SERNUM_CONVERTED_PROOF = lngNumber.ToString();
                    }
                }
            }

            return SERNUM_CONVERTED_PROOF;
        }

        /// <summary>
        /// Differs from the two methods above only in reversing the bytes before the number is
        /// built.
        /// </summary>
        public string GetSlimTagCSN()
        {
            string SERNUM = "";
            string SERNUM_CONVERTED = "";
            string SERNUM_CONVERTED_PROOF = "";
            byte[] SendBuff = new byte[255];
            byte[] RecvBuff = new byte[255];

            SendBuff[0] = 0xFF;
            SendBuff[1] = 0xCA;
            SendBuff[2] = 0x00;
            SendBuff[3] = 0x00;
            SendBuff[4] = 0x00;
            int SendBuffLen = 5;
            int RecvBuffLen = 255;

            WinSCard.SCARD_IO_REQUEST pioSendRequest = new WinSCard.SCARD_IO_REQUEST();
            pioSendRequest.dwProtocol = (int)SCardProtocolIdentifiers.T1;
            pioSendRequest.cbPciLength = 8;

            WinSCard.SCARD_IO_REQUEST recvOut = new WinSCard.SCARD_IO_REQUEST();
            recvOut.cbPciLength = 8;
            recvOut.dwProtocol = (int)SCardProtocolIdentifiers.T1;

            uint rv = WinSCard.SCardTransmit(m_hCard, pioSendRequest, SendBuff, SendBuffLen, recvOut, RecvBuff, ref RecvBuffLen);

            if (rv == (uint)SCStatusCodes.SCARD_S_SUCCESS)
            {
                if (RecvBuff[RecvBuffLen - 2] == 0x90 && RecvBuff[RecvBuffLen - 1] == 0x00)
                {
                    SERNUM = HexEncoding.ByteArrayToString(RecvBuff);

                    if (SERNUM.Length > 0)
                    {
                        for (int i = 0; i <= (RecvBuffLen - 2) * 2 - 1; i = i + 2)
                        {
                            SERNUM_CONVERTED = SERNUM_CONVERTED + SERNUM.Substring(i, 2) + " ";
                        }
                        byte[] SERNUM_CONVERTED_ARRAY = HexEncoding.StringToByteArray(SERNUM_CONVERTED);

                        // Swap Byte Order (little Endian)
                        if (BitConverter.IsLittleEndian)
                            Array.Reverse(SERNUM_CONVERTED_ARRAY);

                        // After the reversal on a little-endian machine, the first UID byte is the
                        // most significant. Example: bytes 04 A1 give 0x04A1 = 1185 here, instead
                        // of 41220.
                        BigInteger lngNumber = new BigInteger(SERNUM_CONVERTED_ARRAY.Concat(new byte[] { 0 }).ToArray());
                        SERNUM_CONVERTED_PROOF = lngNumber.ToString();
                    }
                }
            }

            return SERNUM_CONVERTED_PROOF;
        }

        /// <summary>
        /// Lists reader groups into aReaderGroupsList and returns the count. Passing uint.MaxValue
        /// as the length asks the service to allocate the multi-string and return its pointer,
        /// which is why SCardFreeMemory follows. No readers and any other error both return 0
        /// without adding items.
        /// </summary>
        public int ListReaderGroups(IList aReaderGroupsList)
        {
            int nGroups;
            // Sanity check(s)
            if (m_fDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
            if (m_hContext == IntPtr.Zero)
            {
                throw new InvalidOperationException();
            }

            nGroups = 0;
            // Get a list of readers
            IntPtr pGroups = IntPtr.Zero;
            uint nLength = uint.MaxValue;
            uint err = WinSCard.SCardListReaderGroups(m_hContext, ref pGroups, ref nLength);
            if (err == (uint)SCStatusCodes.SCARD_S_SUCCESS)
            {
                // nLength counts characters including the terminators, so the whole multi-string,
                // embedded nulls included, reaches _SplitMultiString.
                string msz = Marshal.PtrToStringAuto(pGroups, (int)nLength);
                nGroups = _SplitMultiString(msz, aReaderGroupsList);

                // Release the memory
                err = WinSCard.SCardFreeMemory(m_hContext, pGroups);

                return nGroups;
            }
            else if (err == (uint)SCStatusCodes.SCARD_E_NO_READERS_AVAILABLE)
            {
                return 0;
            }

            return nGroups;
        }

        /// <summary>
        /// A null group list asks the service for readers in all groups.
        /// </summary>
        public int ListReaders(IList aReadersList)
        {
            return ListReaders((string[])null, aReadersList);
        }

        public int ListReaders(string sGroup, IList aReadersList)
        {
            // A null or empty name throws instead of falling back to all groups.
            if (sGroup == null || sGroup.Length == 0)
            {
                throw new ArgumentNullException();
            }

            string[] vsGroups = new string[1] { sGroup };
            return ListReaders(vsGroups, aReadersList);
        }

        public int ListReaders(string[] vsGroups, IList aReadersList)
        {
            // Sanity check(s)
            if (m_fDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
            if (m_hContext == IntPtr.Zero)
            {
                throw new InvalidOperationException();
            }

            // Check for the ability to parse the multi-sz readers list
            int nReaders = 0;
            string sGroups = null;
            // Builds the groups as a multi-string: each name followed by a null, plus one final
            // null. Example: {"A","B"} becomes "A\0B\0\0". A null or empty array leaves sGroups
            // null.
            if (vsGroups != null && vsGroups.Length > 0)
            {
                foreach (string sGroup in vsGroups)
                {
                    sGroups += sGroup;
                    sGroups += '\0';
                }
                sGroups += '\0';
            }

            // Get a list of readers
            IntPtr pReaders = IntPtr.Zero;
            // uint.MaxValue again requests a service-allocated buffer, which is freed after
            // splitting.
            uint nLength = uint.MaxValue;
            uint err = WinSCard.SCardListReaders(m_hContext, sGroups, ref pReaders, ref nLength);

            // Analyze the results
            if (err == (uint)SCStatusCodes.SCARD_S_SUCCESS)
            {
                string msz = Marshal.PtrToStringAuto(pReaders, (int)nLength);
                nReaders = _SplitMultiString(msz, aReadersList);

                // Release the memory
                err = WinSCard.SCardFreeMemory(m_hContext, pReaders);

                return nReaders;
            }
            else if (err == (uint)SCStatusCodes.SCARD_E_NO_READERS_AVAILABLE)
            {
                // No readers found!
                return 0;
            }

            return nReaders;
        }

        /// <summary>
        /// Connects to the named reader's card and stores the handle and negotiated protocol. It
        /// throws without a context or when already connected, so Disconnect must run before
        /// reconnecting. A removed card returns false, and any code other than success or removal
        /// throws.
        /// </summary>
        public bool Connect(
         string sReader,
         SCardAccessMode nAccessMode,
         SCardProtocolIdentifiers nPreferredProtocols
        )
        {
            uint err, nMode, nProtocol;

            // Sanity check(s)
            if (m_fDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
            if (m_hCard != IntPtr.Zero || m_hContext == IntPtr.Zero || m_fIsConnected)
            {
                throw new InvalidOperationException();
            }

            // Prepare the parameters and handle
            nMode = (uint)nAccessMode;
            nProtocol = (uint)nPreferredProtocols;

            // Connect to the card
            err = WinSCard.SCardConnect(Context, sReader, nMode, nProtocol, out m_hCard, out m_dwActiveProtocol);


            // The retry replaces err, so the switch below judges only the second attempt.
            if (err == (uint)SCStatusCodes.SCARD_E_SERVICE_STOPPED)
            {
                // The service was stopped, try again with direct
                // access and no protocol.
                nMode = WinSCard.SCARD_SHARE_DIRECT;
                nProtocol = WinSCard.SCARD_PROTOCOL_UNDEFINED;

                err = WinSCard.SCardConnect(Context, sReader, nMode, nProtocol, out m_hCard, out m_dwActiveProtocol);
            }

            // Analyze the results
            switch (err)
            {
                case (uint)SCStatusCodes.SCARD_S_SUCCESS:
                    {
                        // The connection attempt was a success, update the state
                        m_fIsConnected = true;
                        return true;
                    }
                case (uint)SCStatusCodes.SCARD_W_REMOVED_CARD:
                    {
                        // We failed because the smart card was removed
                        break;
                    }
                default:
                    {
                        // Unhandled error!
                        throw new InvalidProgramException();
                    }
            }

            // We failed because the smart card was removed
            return false;
        }

        /// <summary>
        /// Ends the card connection with the given disposition. The handle, protocol and connected
        /// flag are cleared whatever the native call returns.
        /// </summary>
        public void Disconnect(SCardDisposition nDisposition)
        {
            uint err;

            // Sanity check(s)
            if (m_fDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
            if (m_hCard == IntPtr.Zero || m_fIsConnected == false)
            {
                throw new InvalidOperationException();
            }

            // Disconnect
            err = WinSCard.SCardDisconnect(m_hCard, (uint)nDisposition);

            // Update state - we are no longer connected
            m_hCard = IntPtr.Zero;
            m_dwActiveProtocol = 0;
            m_fIsConnected = false;
        }

        /// <summary>
        /// Sends a reader control code with vbInBuffer and returns only the bytes the driver wrote,
        /// or null when it wrote none. Each call allocates a fresh fixed-size output buffer. A
        /// failing call throws InvalidProgramException.
        /// </summary>
        public void Control(int nControlCode, byte[] vbInBuffer, out byte[] vbOutBuffer)
        {
            int nOutLength;
            uint err;

            // Sanity check(s)
            if (m_fDisposed)
                throw new ObjectDisposedException(GetType().FullName);
            if (m_hCard == IntPtr.Zero || m_fIsConnected == false)
                throw new InvalidOperationException();

            nOutLength = 0x00010002;
            byte[] pvOutBuffer = new byte[nOutLength];
            uint dwOutActual = 0;
            err = WinSCard.SCardControl(m_hCard, (uint)nControlCode, vbInBuffer, (uint)vbInBuffer.Length,
                                     pvOutBuffer, (uint)nOutLength, out dwOutActual);

            if (err == (uint)SCStatusCodes.SCARD_S_SUCCESS)
            {
                if ((int)dwOutActual > 0)
                {
                    vbOutBuffer = new byte[dwOutActual];
                    Buffer.BlockCopy(pvOutBuffer, 0, vbOutBuffer, 0, (int)dwOutActual);
                }
                else
                    vbOutBuffer = null;
            }
            else
                throw new InvalidProgramException();
        }

        /// <summary>
        /// Builds a smart-card control code: device type 0x31 in the upper word and the function
        /// shifted left by 2. Example: 3500 gives 0x310000 | 0x36B0 = 0x3136B0, the same result as
        /// CTL_CODE below.
        /// </summary>
        public static int SCardCtlCode(int nFunctionCode)
        {
            const int FILE_DEVICE_SMARTCARD = 0x31;
            return (FILE_DEVICE_SMARTCARD << 16) | (nFunctionCode << 2);
        }
        #endregion

        #region Public Properties
        public IntPtr Context
        {
            get { return m_hContext; }
        }

        public bool IsConnected
        {
            get { return m_fIsConnected; }
        }

        public bool IsDisposed
        {
            get { return m_fDisposed; }
        }

        #endregion
        /// <summary>
        /// Reads the PACS data of the card through the Omnikey secure channel.
        /// The Wiegand decoding is used when the setting OmnikeyStandardWiegand is "true".
        /// </summary>
        /// <returns></returns>
        public PACSData getPACS(bool StandardWiegand)
        {
            // Setup default return value
            PACSData response = new PACSData();
            // The defaults describe a failure, so every early return yields an error message with
            // empty fields.
            response.CID_FC = "";
            response.CardNumber = "";
            response.PACS = "";
            response.PACSLength = 0;
            response.PACSUnusedBits = 0;
            response.PACSMessage = "Error";
            response.DetectedCardType = CardBitLengthCheckEnum.UNKNOWN;
            response.PACSFullParity = "";

            // Buffers
            byte[] apdu = new byte[BUFFER_SIZE];
            // This local hides the static receiveBuffer, so this method's exchanges leave the
            // shared buffers used by the custom-data methods untouched.
            byte[] receiveBuffer = new byte[BUFFER_SIZE];
            int apduLen = apdu.Length;
            int receiveBufferLen = receiveBuffer.Length;

            // Return Variables
            string pacsdata = "";


            // hsc is null after any instance was disposed. A new channel has no active session, so
            // it is initialised below.
            if (hsc == null)
            {
                hsc = new SecureChannel();
            }
            if (!hsc.secureSessionActive)
            {
                // start embedded implementation of secure channel api

                if (!General.InitSecureChannel(hsc, this))
                {
                    // After the first failed initialisation, the loop tries up to twice more.
                    // countdown falls from 2 to 1 after the second try and to 0 after the third,
                    // so at most three attempts run in total.
                    bool secureConnection = false;
                    int countdown = 2;


                    Console.WriteLine("start - secureConnection: " + secureConnection.ToString() + ", countdown: " + countdown.ToString());

                    do
                    {
                        secureConnection = General.InitSecureChannel(hsc, this);

                        countdown--;
                        Console.WriteLine(DateTime.Now.ToString() + " - secureConnection: " + secureConnection.ToString() + ", countdown: " + countdown.ToString());

                    } while ((countdown > 0) && (!secureConnection));

                    if (!secureConnection)
                    {
                        response.PACSMessage = "Error - Secure session failed.";
                        return response;
                    }

                }
            }

            // start at the Omnikey 5427 enquiry command in the Command Chain
            while (true)
            {
                // The loop body runs once, and each break is an early exit. An exit before the
                // final step leaves pacsdata empty, which the length check below reports as a
                // failure. The channel first writes the wrapped request into receiveBuffer, and it
                // is copied to apdu before receiveBuffer is reused for the reply.
                receiveBufferLen = receiveBuffer.Length;
                if (!hsc.GetPacsCommand(receiveBuffer, ref receiveBufferLen))
                    break;

                Array.Copy(receiveBuffer, apdu, receiveBufferLen);
                apduLen = receiveBufferLen;
                receiveBufferLen = receiveBuffer.Length;
                PortalPluginsManager.Utils.HidUtils.DebugPrintBuffer(apdu, apduLen, DateTime.Now.ToString() + " - [> PACS] ");
                bool success = this.SendToReader(apdu, apduLen, receiveBuffer, ref receiveBufferLen, false);
                PortalPluginsManager.Utils.HidUtils.DebugPrintBuffer(receiveBuffer, receiveBufferLen, DateTime.Now.ToString() + " - [< PACS] ");
                // Replies under 3 bytes are rejected, because an accepted reply must hold at least
                // one byte besides the two-byte status word.
                if (!success || receiveBufferLen < 3)
                    break;


                Array.Copy(receiveBuffer, apdu, receiveBufferLen);
                // Only the bytes before the two-byte status word go to GetPacsResponse for
                // unwrapping.
                apduLen = receiveBufferLen - 2;
                receiveBufferLen = receiveBuffer.Length;
                if (!hsc.GetPacsResponse(apdu, apduLen, receiveBuffer, ref receiveBufferLen))
                    break;
                PortalPluginsManager.Utils.HidUtils.DebugPrintBuffer(receiveBuffer, receiveBufferLen, DateTime.Now.ToString() + " - [PACS]   ");

                pacsdata = HexEncoding.BytesToHexString(receiveBuffer, 0, receiveBufferLen);
                break;
            }

            
            // pacsdata is hex text with two characters per byte, so fewer than five bytes means the
            // unwrapped response is too short for the header and status word read below.
            if (pacsdata.Length < (3 + 2) * 2)
            {
                //Error
                response.CID_FC = "";
                response.CardNumber = "";
                response.PACS = "";
                response.PACSLength = 0;
                response.PACSUnusedBits = 0;
                response.PACSMessage = "Error - Failed to get PACS data";
                response.DetectedCardType = CardBitLengthCheckEnum.UNKNOWN;
                response.PACSFullParity = "";

                PluginHelpers.LogException(DateTime.Now.ToString(), "getPACS() (Omnikey), get PACS failed: " + pacsdata.ToString(), EventLogEntryType.Information);
            }
            else
            {
                // remove the last four characters (2 bytes) from the received data - they are the response status, e. 9000
                string PACS_Bytes = pacsdata.Substring(0, pacsdata.Length - 4);

                // read the bit length and the unused bits, then drop the first 6 characters (3 Bytes)
                int PACS_Bit_Length = HexEncoding.stringToByte(PACS_Bytes.Substring(2, 2));
                int PACS_Padding = HexEncoding.stringToByte(PACS_Bytes.Substring(4, 2));
                // The start index 6 skips the 3-byte header, and the length comes from the trimmed
                // string, so the status word stays excluded. Example: 9 bytes of pacsdata (18
                // characters) trim to 14 characters, leaving 8 characters, or 4 data bytes.
                PACS_Bytes = pacsdata.Substring(6, PACS_Bytes.Length - 6);

                // Var 'PACS_Bytes' now contains just the Parity, FC, CN and PACS Data not the chuff on either side.
                byte[] PACS_BytesNoPadding = HexEncoding.stringToBytes(PACS_Bytes);

                // The following line of code will shift back the bits that we have removed in an effort to correct the padding.
                byte[] PACS_BytesPadded = HexEncoding.ShiftByteArrayRight(PACS_BytesNoPadding, PACS_Padding);

                // Reversing on a little-endian machine makes the first data byte the most
                // significant in the number built below. The appended zero keeps that number
                // non-negative.
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(PACS_BytesPadded);
                
                // Convert the data into a pretied string representation of the PACS, even if it does not obey PIV BACT
                BigInteger lngNumber = new BigInteger(PACS_BytesPadded.Concat(new byte[] { 0 }).ToArray());

                // The comparison is exact and case-sensitive, so only "true" selects decoding. A
                // missing setting gives null and takes the other branch.
                string standardWiegand = ConfigurationManager.AppSettings["OmnikeyStandardWiegand"];
                if (standardWiegand == "true")
                {
                    PluginHelpers.LogException(DateTime.Now.ToString(), "getPACS() (Omnikey), get wiegand format, unused bits: " + PACS_Padding.ToString() + Environment.NewLine + "PACS String after cleanup: " + PACS_Bytes.ToString(), EventLogEntryType.Information);

                    // Counts only the meaningful bits. Example: 4 data bytes with 6 unused bits
                    // give 32 - 6 = 26.
                    int BitLength = (PACS_BytesNoPadding.Length * 8) - PACS_Padding;
                    PluginHelpers.LogException(DateTime.Now.ToString(), "getPACS() (Omnikey), wiegand BitLength:" + BitLength.ToString() + Environment.NewLine + "PACS Bits: " + HexEncoding.BytesToHexString(PACS_BytesNoPadding, 0, PACS_BytesNoPadding.Length), EventLogEntryType.Information);

                    WiegandBitData wbd = WiegandBits.GetWiegandCardBits(PACS_BytesNoPadding, BitLength, PACS_Padding);
                    // Both parts are binary digit strings. Joined, they form the value converted
                    // to decimal for response.PACS.
                    string PACSBINARY = wbd.CID_FC + wbd.Card_Number;

                    response.CID_FC = HexEncoding.BinaryToDecimal(wbd.CID_FC);
                    response.CardNumber = HexEncoding.BinaryToDecimal(wbd.Card_Number);
                    response.PACS = HexEncoding.BinaryToDecimal(PACSBINARY);
                    response.PACSLength = PACS_Bit_Length;
                    response.PACSUnusedBits = PACS_Padding;
                    response.PACSMessage = "Success";
                    response.DetectedCardType = wbd.DetectedCardType;
                    // PACSFullParity holds the whole shifted value computed above, not just the
                    // decoded parts.
                    response.PACSFullParity = lngNumber.ToString();

                    PluginHelpers.LogException(DateTime.Now.ToString(), "getPACS() (Omnikey), FC BINARY=" + wbd.CID_FC.ToString() + Environment.NewLine + "CN BINARY=" + wbd.Card_Number.ToString() + Environment.NewLine + "PACS BINARY=" + PACSBINARY + Environment.NewLine + "PACS=" + response.PACS.ToString(), EventLogEntryType.Information);
                }
                else
                {
                    // Return full lngNumber, but allow setting of PACSLength
                    response.CID_FC = "";
                    response.CardNumber = "";
                    // Without decoding, PACS and PACSFullParity both carry the whole value, and
                    // the decoded fields stay empty.
                    response.PACS = lngNumber.ToString();
                    response.PACSLength = PACS_Bit_Length;
                    response.PACSUnusedBits = PACS_Padding;
                    response.PACSMessage = "Success";
                    response.DetectedCardType = CardBitLengthCheckEnum.UNKNOWN;
                    response.PACSFullParity = lngNumber.ToString();

                    PluginHelpers.LogException(DateTime.Now.ToString(), "getPACS() (Omnikey), returning full PACS:" + lngNumber.ToString(), EventLogEntryType.Information);
                }
            }
            return response;
        }
        /// <summary>
        /// Selects the application, authenticates, then reads data objects C0 to C7 in order
        /// through the static buffers. A failed read skips that object without a message, so the
        /// output lists only objects that were read. Each object is shown without its two
        /// status-word bytes. A failed selection or authentication returns a fixed message instead
        /// of data.
        /// </summary>
        public string ReadSeosCustomData() {
            string[] saDO = new string[] { "C0", "C1", "C2", "C3", "C4", "C5", "C6", "C7" };

            StringBuilder output = new StringBuilder("");

            if (Seos.SelectSeos(hsc, this, ref receiveBuffer, ref receiveBufferLen))
            {
                if (Seos.AuthenticateCustomADF(hsc, this, ref receiveBuffer, ref receiveBufferLen))
                {
                    foreach (string doID in saDO)
                    {
                        if (Seos.ReadCustomADF(hsc, this, doID, ref receiveBuffer, ref receiveBufferLen))
                        {
                            output.Append(PortalPluginsManager.Utils.HidUtils.BytesToHexStringBuffer(receiveBuffer, receiveBufferLen - 2, "Data Object (" + doID + ") (Hex): "));
                            output.AppendLine();
                        }
                    }

                    return output.ToString();
                }
                else
                {
                    return "Failed to Authenticate ADF!";
                }
            }
            else
            {
                return "Failed to Select Seos!";
            }
        }
        /// <summary>
        /// Runs selection, authentication and write in order, stopping at the first failing step
        /// and returning that step's message.
        /// </summary>
        public string WriteSeosCustomData(string data, bool clearDataFirst)
        {
            if (Seos.SelectSeos(hsc, this, ref receiveBuffer, ref receiveBufferLen)){
                if (Seos.AuthenticateCustomADF(hsc, this, ref receiveBuffer, ref receiveBufferLen)){
                    if (Seos.WriteCustomADF(hsc, this, ref receiveBuffer, ref receiveBufferLen, data, clearDataFirst))
                    {
                        return "Success - Seos data written OK";
                    }
                    else
                    {
                        return "Failed to Write Data to Seos!";
                    }
                }
                else
                {
                    return "Failed to Authenticate ADF!";
                }
            }
            else
            {
                return "Failed to Select Seos!";
            }
        }

        /// <summary>
        /// Selects first, then calls WriteSeosCustomData, which selects again, to write "00" with
        /// no clearing beforehand.
        /// </summary>
        public string ClearSeosCustomData()
        {
            if (Seos.SelectSeos(hsc, this, ref receiveBuffer, ref receiveBufferLen))
            {   
                string result = this.WriteSeosCustomData("00", false);
                // Depends on the exact success text returned by WriteSeosCustomData, so changing
                // either literal breaks this check.
                if(result == "Success - Seos data written OK")
                {
                    return "Success - Seos data cleared OK";
                }
                else
                {
                    return "Error clearing data on Seos!";
                }
            }
            else
            {
                return "Failed to Select Seos!";
            }
        }

        /// <summary>
        /// Transmits one APDU over the card handle with the T1 header and sets receiveBufferLen to
        /// the count of bytes received, or 0 on failure. receiveBufferLen is first reset to the
        /// full array size because the native call reads it as the capacity. Both arrays need at
        /// least one element, since their first bytes are passed by ref. The parameters hide the
        /// static buffers of the same names.
        /// </summary>
        public bool SendToReader(byte[] sendBuffer, int sendBufferLen, byte[] receiveBuffer, ref int receiveBufferLen, bool dataForSam)
        {

            SCARD_IO_REQUEST pioSendPci = new SCARD_IO_REQUEST();
            pioSendPci.dwProtocol = (int)SCardProtocolIdentifiers.T1;
            pioSendPci.cbPciLength = 8;


            // Retrieve the byte array of received data.
            SCARD_IO_REQUEST pioRecvPci = new SCARD_IO_REQUEST();
            pioRecvPci.cbPciLength = 8;
            pioRecvPci.dwProtocol = (int)SCardProtocolIdentifiers.T1;

            receiveBufferLen = receiveBuffer.Length;
            int rv = SCardTransmit(this.m_hCard, ref pioSendPci, ref sendBuffer[0], sendBufferLen, ref pioRecvPci, ref receiveBuffer[0], ref receiveBufferLen);
            if (rv != (uint)SCStatusCodes.SCARD_S_SUCCESS)
            {
                Console.WriteLine("ERROR: SCardTransmit() RV=0x{0:X4}", rv);
                receiveBufferLen = 0;
                return false;
            }
            else
            {
                Console.WriteLine("SCardTransmit() RV=0x{0:X4}", rv);
            }
            return true;
        }

        /// <summary>
        /// Plain APDUs go to SendToReader. Escape commands go to the reader through SCardControl
        /// with CTL_CODE(3500) = 0x3136B0. On both paths receiveBufferLen ends as the count of
        /// bytes returned, or 0 on error.
        /// </summary>
        public bool SendData(byte[] sendBuffer, int sendBufferLen, byte[] receiveBuffer, ref int receiveBufferLen, bool dataForSam, bool escape = false)
        {
            if (escape == false)
            {
                return SendToReader(sendBuffer, sendBufferLen, receiveBuffer, ref receiveBufferLen, dataForSam);
            }
            else
            {

                receiveBufferLen = receiveBuffer.Length;
                int dwBytesReturned;
                int err = SCardControl(m_hCard,
                    CTL_CODE(3500),
                    ref sendBuffer[0],
                    sendBufferLen,
                    ref receiveBuffer[0],
                    receiveBufferLen,
                    out dwBytesReturned);

                if (err == 0)
                {
                    receiveBufferLen = dwBytesReturned;
                    return true;
                }
                else
                {
                    receiveBufferLen = 0;
                    Console.WriteLine("ERROR: SCardControl() RV=0x{0:X8}", err);
                    return false;
                }
            }
        }

        /// <summary>
        /// A transmit failure or any other status word gives false; no exception is thrown.
        /// </summary>
        public bool ResetOmnikey()
        {
            bool success = false;



            byte[] SendBuff = new byte[255];
            byte[] RecvBuff = new byte[255];

            // This APDU is sent through SCardTransmit like a card command. Success is read from
            // the status word, with the same 90 00 check as the UID readers.
            SendBuff[0] = 0xFF;
            SendBuff[1] = 0x68;
            SendBuff[2] = 0x00;
            SendBuff[3] = 0x01;
            SendBuff[4] = 0x01;
            SendBuff[5] = 0x08;
            int SendBuffLen = 6;
            int RecvBuffLen = 255;

            WinSCard.SCARD_IO_REQUEST pioSendRequest = new WinSCard.SCARD_IO_REQUEST();
            pioSendRequest.dwProtocol = (int)SCardProtocolIdentifiers.T1;
            pioSendRequest.cbPciLength = 8;

            WinSCard.SCARD_IO_REQUEST recvOut = new WinSCard.SCARD_IO_REQUEST();
            recvOut.cbPciLength = 8;
            recvOut.dwProtocol = (int)SCardProtocolIdentifiers.T1;

            uint rv = WinSCard.SCardTransmit(m_hCard, pioSendRequest, SendBuff, SendBuffLen, recvOut, RecvBuff, ref RecvBuffLen);
            if (rv == (uint)SCStatusCodes.SCARD_S_SUCCESS)
            {
                if (RecvBuff[RecvBuffLen - 2] == 0x90 && RecvBuff[RecvBuffLen - 1] == 0x00)
                {
                    success = true;
                }
            }

            return success;
        }

        /// <summary>
        /// Copies the key-reference settings into the static fields the custom-data helpers use.
        /// The constructor calls it, so the last constructed instance's values apply to every later
        /// secure operation.
        /// </summary>
        private void updateKeys()
        {
            Seos.oidadf = oidadf;
            Seos.refenc = refenc;
            Seos.refmac = refmac;
            Seos.refauth = refauth;
        }

        /// <summary>
        /// Same arithmetic as SCardCtlCode, with explicit zero access and method fields.
        /// </summary>
        public static int CTL_CODE(int code)
        {
            int FILE_DEVICE_SMART_CARD = 0x31;
            int FILE_ANYACCESS = 0;
            int METHOD_BUFFERED = 0;

            return (FILE_DEVICE_SMART_CARD << 16) | (FILE_ANYACCESS << 14) | (code << 2) | METHOD_BUFFERED;
        }



        /// <summary>
        /// Disconnects with a reset disposition and logs the result. It then clears the handle,
        /// protocol and connected flag and returns true, whatever the native calls reported. Unlike
        /// Disconnect, it makes no state checks, so it also runs when no card is connected.
        /// </summary>
        public bool DisconnectCard()
        {
            // Try to Release the Reader:
            Console.WriteLine("Disconnecting card..");
            // The SCardState call below uses the released handle, and its result is only logged.
            uint result = WinSCard.SCardDisconnect(m_hCard, WinSCard.SCARD_RESET_CARD);
            Console.WriteLine("Card disconnected: {0}", result);

            // Try to find out if we still have a Card:
            uint dwAtrLen = 0;
            uint dwState = 0;
            byte[] pbAtr = new byte[64];
            System.Array.Clear(pbAtr, 0, pbAtr.Length);
            int pbLen = pbAtr.Length;
            uint scRet = WinSCard.SCardState(m_hCard, out dwState, out dwAtrLen, pbAtr, ref pbLen);

            PortalPluginsManager.Utils.HidUtils.DebugPrintBuffer(pbAtr, pbLen, "Card found: ATR:" + scRet);

            // Update state - we are no longer connected
            m_hCard = IntPtr.Zero;
            m_dwActiveProtocol = 0;
            m_fIsConnected = false;

            return true;
        }



        // Byte lookup table
        private static readonly int[] LookupTable = Enumerable.Range(0, 256).Select(CountBits).ToArray();

        // Count the number of 1 bits in the byte
        private static int CountBits(int value)
        {
            // Shift binds tighter than &, so each step adds bit i of value. Example: 0xB5
            // (10110101) gives 5.
            int bits = 0;
            for (int i = 0; i < 8; i++)
                bits += value >> i & 1;

            return bits;
        }

        /// <summary>
        /// Counts the set bits of the XOR of all bytes in the given buffer.
        /// </summary>
        public static int CountBitsAfterXor(byte[] array)
        {
            // XOR folds every byte into one, so the lookup counts the bit positions set an odd
            // number of times across the buffer. Example: {0x0F, 0x03} folds to 0x0C, giving 2. An
            // empty array gives LookupTable[0], which is 0.
            int result = 0;
            foreach (byte item in array)
                result ^= item;
            return LookupTable[result];
        }
    }
}
