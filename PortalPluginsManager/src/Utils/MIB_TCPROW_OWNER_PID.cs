namespace PortalPluginsManager.Utils
{
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential)]
    public struct MIB_TCPROW_OWNER_PID
    {
        public uint dwState;
        public uint dwLocalAddr;
        public uint dwLocalPort;
        public uint dwRemoteAddr;
        public uint dwRemotePort;
        public uint dwOwningPid;

        /// <summary>
        /// The table holds the port in network byte order in the low 16 bits.
        /// </summary>
        public int LocalPort
        {
            get { return (int)(((dwLocalPort & 0xFF) << 8) | ((dwLocalPort >> 8) & 0xFF)); }
        }

        public uint ProcessId
        {
            get { return dwOwningPid; }
        }
    }
}
