/*
 * Wraps a PC/SC connection to a USB smart-card reader through winscard.dll. ConnectShare opens a
 * shared T1 connection using the hContext and readerName fields and records it in readerConnected.
 * SendData then either transmits an APDU with SCardTransmit or, with escape set, sends a control
 * command to the reader with SCardControl. DisconnectCard unpowers the card and clears the flag,
 * and ResetSAM chains a disconnect, a fresh connect and a two-second pause.
 */
using System;
using System.Threading;
using Fleck;
using PortalPluginsManager.Utils;


namespace PortalPluginsManager.HID
{
    class UsbReader
    {
        #region SCard Reader Constants
        public struct SCARD_IO_REQUEST
        {
            public int dwProtocol, cbPciLength;
        }

        /// <summary>
        /// Buffers are passed as ref to their first byte so the native code sees the start of the
        /// array, which means the arrays need at least one element.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("WinScard.dll")]
        public static extern int SCardTransmit(IntPtr hCard, ref WinSCard.SCARD_IO_REQUEST pioSendRequest, ref byte SendBuff, int SendBuffLen, ref WinSCard.SCARD_IO_REQUEST pioRecvRequest, ref byte RecvBuff, ref int RecvBuffLen);
        
        [System.Runtime.InteropServices.DllImport("winscard.dll")]
        public static extern int SCardControl(IntPtr hCard, int dwControlCode, [System.Runtime.InteropServices.In] ref byte SendBuff, int SendBuffLen, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] ref byte RecvBuff, int RecvBuffSize, out int bytesReturned);
        #endregion

        IntPtr hContext;
        uint dwscope;
        uint pcchReaders;
        string readerName;
        int nullindex;
        char nullchar;

        IntPtr hCard;
        uint protocol;
        uint retval;

        const int BUFFER_SIZE = 300;

        WinSCard.SCARD_IO_REQUEST sioreq = new WinSCard.SCARD_IO_REQUEST();
        WinSCard.SCARD_IO_REQUEST rioreq = new WinSCard.SCARD_IO_REQUEST();

        byte[] sendBuffer;
        byte[] receiveBuffer;
        int sendBufferLen;
        int receiveBufferLen;

        bool readerConnected;

        public UsbReader()
        {
            dwscope = 2;
            pcchReaders = 0;
            nullindex = -1;
            nullchar = (char)0;
            hCard = IntPtr.Zero;
            protocol = 0;

            // Protocol T1 with an 8-byte PCI header is what SCardTransmit is given for both
            // directions. cbPciLength is the size of the two int fields.
            sioreq.dwProtocol = (int)SCardProtocolIdentifiers.T1;
            sioreq.cbPciLength = 8;
            rioreq.cbPciLength = 8;
            rioreq.dwProtocol = (int)SCardProtocolIdentifiers.T1;

            sendBuffer = new byte[BUFFER_SIZE];
            receiveBuffer = new byte[BUFFER_SIZE];

            sendBufferLen = sendBuffer.Length;
            receiveBufferLen = receiveBuffer.Length;

            readerConnected = false;
        }

        public bool ConnectShare(bool reconnect)
        {
            // Without reconnect, an existing connection is kept and nothing is sent to the reader.
            if (reconnect == false && readerConnected == true) { return true; }
            // A reconnect releases the card that is connected first.
            if (readerConnected == true) { DisconnectCard(); }

            retval = WinSCard.SCardConnect(hContext, readerName, 
                                                                (uint)SCardAccessMode.Shared, 
                                                                (uint)SCardProtocolIdentifiers.T1, 
                                                                out hCard, out protocol);

            if (retval != (uint)SCStatusCodes.SCARD_S_SUCCESS)
            {
                Console.WriteLine("ERROR: ConnectShare(): No reader/card found... {0:X8}", retval);
                return false;
            }

            uint cardState = 0;
            byte[] atrBuffer = new byte[64];
            Array.Clear(atrBuffer, 0, atrBuffer.Length);
            int atrBufferLen = atrBuffer.Length;
            // The ATR, up to 64 bytes, is read only for the debug print; the connection counts as
            // made once SCardConnect has succeeded.
            retval = WinSCard.SCardState (hCard, out cardState, out protocol, atrBuffer, ref atrBufferLen);

            Console.WriteLine("ConnectShare(): reader connected OK");
            HidUtils.DebugPrintBuffer(atrBuffer, atrBufferLen, "ATR:");
            readerConnected = true;
            return true;
        }

        public bool SendToReader(byte[] sendBuffer, int sendBufferLen, byte[] receiveBuffer, ref int receiveBufferLen, bool dataForSam)
        {
            // SCardTransmit reads this as the buffer's capacity and writes back the actual
            // response length, so it is reset to the full size on each call.
            receiveBufferLen = receiveBuffer.Length;

            int rval = SCardTransmit(hCard, ref sioreq, ref sendBuffer[0], sendBufferLen, 
                                                        ref rioreq, ref receiveBuffer[0], ref receiveBufferLen);

            if (rval != 0)
            {
                Console.WriteLine("ERROR: SCardTransmit() RV=0x{0:X4}", rval);
                // On failure the length is zeroed so that no stale bytes count as a response.
                receiveBufferLen = 0;
                return false;
            }

            return true;
        }

        public bool SendData(byte[] sendBuffer, int sendBufferLen, byte[] receiveBuffer, ref int receiveBufferLen, bool dataForSam, bool escape=false)
        {
            // Without escape the data goes to the card; with escape it goes to the reader itself
            // through SCardControl.
            if (escape==false) {
            return SendToReader(sendBuffer, sendBufferLen, receiveBuffer, ref receiveBufferLen, dataForSam); }
            receiveBufferLen = receiveBuffer.Length;

            int responselen;
            // CTL_CODE(3500) gives 0x3136B0. receiveBufferLen is passed as the capacity, and the
            // real length comes back through responselen.
            int rval = SCardControl(hCard, CTL_CODE(3500),  ref sendBuffer[0], sendBufferLen, ref receiveBuffer[0], receiveBufferLen, out responselen);

            if (rval == 0)
            {
                receiveBufferLen = responselen;
                return true;
            }

            receiveBufferLen = 0;
            Console.WriteLine("ERROR: SCardControl() RV=0x{0:X8}", rval);

            return false;
        }

        public bool DisconnectCard()
        {
            Console.WriteLine("Disconnecting card..");
            // UnpowerCard cuts power to the card, and readerConnected is cleared whatever
            // SCardDisconnect returns.
            retval = WinSCard.SCardDisconnect(hCard, (uint)SCardDisposition.UnpowerCard);
            Console.WriteLine("Card disconnected: {0}", retval);
            readerConnected = false;
            return true;
        }

        public bool ResetSAM()
        {
            Console.WriteLine("Reset Sam ...");
            // Disconnecting first leaves readerConnected false, so ConnectShare(false) below makes
            // a fresh connection instead of returning early.
            DisconnectCard();

            if (!ConnectShare(false))
            {
                Console.WriteLine("ERROR: SAM not connected");
                return false;
            }
            else
            {
                Console.WriteLine("SAM reset OK");
            }
            // The two-second pause runs only after a successful reconnect.
            System.Threading.Thread.Sleep(2000);
            return true;
        }

        /// <summary>
        /// Builds a Windows smart-card control code with 0x31 in the high word and the function
        /// number shifted left two bits. For 3500, 3500 &lt;&lt; 2 = 0x36B0, and OR with 0x310000
        /// gives 0x3136B0.
        /// </summary>
        public static int CTL_CODE(int code)
        {
            return (0x31 << 16 | (code << 2));
        }
    }
}
