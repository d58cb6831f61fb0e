/*
 * Reader status record kept in declaration order for interop: reader name, current and event
 * states, and ATR data with its length.
 */
namespace PortalPluginsManager.HID
{
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential)]
    public struct SCStateInfo
    {
        public string sReaderName;
        public SCStates nCurrentState;
        public SCStates nEventState;
        public uint ATRLength;
        public byte[] vbATR;
    }
}
