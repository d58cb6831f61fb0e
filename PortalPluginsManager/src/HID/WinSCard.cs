/*
 * Declares the PC/SC smart card calls of winscard.dll, along with the constants and structures
 * they exchange, so the reader code can call them from managed code. The calls that take text bind
 * to the wide-character W entry points and marshal strings as UTF-16, in line with
 * CharSet.Unicode. Every call returns the PC/SC result code as a uint, where 0 means success. A
 * failed card operation therefore comes back as a nonzero value, which callers must test, rather
 * than as an exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PortalPluginsManager.HID
{
    /// <summary>
    /// The winscard.dll (PC/SC) calls this program makes, declared as Windows declares them.
    /// </summary>
    public static class WinSCard
    {
        /// <summary>
        /// This share mode gives SCardConnect direct access to the reader even when no card is
        /// present, and it is normally paired with SCARD_PROTOCOL_UNDEFINED.
        /// </summary>
        public const uint SCARD_SHARE_DIRECT = 3;
        public const uint SCARD_PROTOCOL_UNDEFINED = 0;
        /// <summary>
        /// This disposition makes SCardDisconnect reset the card as it disconnects.
        /// </summary>
        public const uint SCARD_RESET_CARD = 1;

        /// <summary>
        /// This is the protocol control header that SCardTransmit takes. cbPciLength is the size of
        /// the whole header in bytes, which is 8 for these two ints.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SCARD_IO_REQUEST
        {
            public int dwProtocol;
            public int cbPciLength;
        }

        /// <summary>
        /// This matches SCARD_READERSTATEW. rgbAtr must be exactly 36 bytes so that each element of
        /// the array SCardGetStatusChange fills lines up with the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SCARD_READERSTATE
        {
            public string szReader;
            public IntPtr pvUserData;
            /// <summary>
            /// This is what the caller last knew of the reader. SCardGetStatusChange returns as
            /// soon as the reader's state differs from it, reporting that state in dwEventState, or
            /// when dwTimeout runs out.
            /// </summary>
            public uint dwCurrentState;
            public uint dwEventState;
            /// <summary>
            /// This is the number of valid bytes in rgbAtr.
            /// </summary>
            public uint cbAtr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
            public byte[] rgbAtr;
        }

        [DllImport("winscard.dll")]
        public static extern uint SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport("winscard.dll")]
        public static extern uint SCardReleaseContext(IntPtr hContext);

        [DllImport("winscard.dll")]
        public static extern uint SCardIsValidContext(IntPtr hContext);

        [DllImport("winscard.dll")]
        public static extern uint SCardCancel(IntPtr hContext);

        /// <summary>
        /// rgReaderStates is marshalled both in and out, so the event states the call writes reach
        /// the managed array.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardGetStatusChangeW", CharSet = CharSet.Unicode)]
        public static extern uint SCardGetStatusChange(IntPtr hContext, uint dwTimeout, [In, Out] SCARD_READERSTATE[] rgReaderStates, uint cReaders);

        [DllImport("winscard.dll", EntryPoint = "SCardListReaderGroupsW", CharSet = CharSet.Unicode)]
        public static extern uint SCardListReaderGroups(IntPtr hContext, ref IntPtr mszGroups, ref uint pcchGroups);

        /// <summary>
        /// When the length passed is SCARD_AUTOALLOCATE, winscard allocates the null-separated list
        /// of names itself and returns its address in mszReaders. That memory must then be released
        /// with SCardFreeMemory.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardListReadersW", CharSet = CharSet.Unicode)]
        public static extern uint SCardListReaders(IntPtr hContext, string mszGroups, ref IntPtr mszReaders, ref uint pcchReaders);

        [DllImport("winscard.dll")]
        public static extern uint SCardFreeMemory(IntPtr hContext, IntPtr pvMem);

        [DllImport("winscard.dll", EntryPoint = "SCardConnectW", CharSet = CharSet.Unicode)]
        public static extern uint SCardConnect(IntPtr hContext, string szReader, uint dwShareMode, uint dwPreferredProtocols, out IntPtr phCard, out uint pdwActiveProtocol);

        [DllImport("winscard.dll")]
        public static extern uint SCardDisconnect(IntPtr hCard, uint dwDisposition);

        /// <summary>
        /// pcchReaderLen and pcbAtrLen go in as the capacities of the buffers and come back as the
        /// lengths actually written.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardStatusW", CharSet = CharSet.Unicode)]
        public static extern uint SCardStatus(IntPtr hCard, StringBuilder szReaderName, ref uint pcchReaderLen, out uint pdwState, out uint pdwProtocol, byte[] pbAtr, ref uint pcbAtrLen);

        [DllImport("winscard.dll")]
        public static extern uint SCardState(IntPtr hCard, out uint pdwState, out uint pdwProtocol, byte[] pbAtr, ref int pcbAtrLen);

        /// <summary>
        /// This sends a reader-specific control code, and it is the call a connection opened with
        /// SCARD_SHARE_DIRECT uses to talk to the reader.
        /// </summary>
        [DllImport("winscard.dll")]
        public static extern uint SCardControl(IntPtr hCard, uint dwControlCode, byte[] lpInBuffer, uint cbInBufferSize, byte[] lpOutBuffer, uint cbOutBufferSize, out uint lpBytesReturned);

        /// <summary>
        /// The native function takes both headers as pointers, so they are passed by reference.
        /// pcbRecvLength goes in as the capacity of pbRecvBuffer and comes back as the number of
        /// bytes received.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardTransmit")]
        private static extern uint SCardTransmitNative(IntPtr hCard, ref SCARD_IO_REQUEST pioSendPci, byte[] pbSendBuffer, int cbSendLength, ref SCARD_IO_REQUEST pioRecvPci, byte[] pbRecvBuffer, ref int pcbRecvLength);

        /// <summary>
        /// Callers pass the protocol headers by value; the native call takes them by reference.
        /// </summary>
        public static uint SCardTransmit(IntPtr hCard, SCARD_IO_REQUEST pioSendPci, byte[] pbSendBuffer, int cbSendLength, SCARD_IO_REQUEST pioRecvPci, byte[] pbRecvBuffer, ref int pcbRecvLength)
        {
            // The native call sees the by-value copies, so any change it makes to pioRecvPci never
            // reaches the caller's struct.
            return SCardTransmitNative(hCard, ref pioSendPci, pbSendBuffer, cbSendLength, ref pioRecvPci, pbRecvBuffer, ref pcbRecvLength);
        }
    }
}
