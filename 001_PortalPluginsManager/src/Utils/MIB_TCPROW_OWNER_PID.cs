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

        public int LocalPort
        {
            get { return Winsock.ToHostPort(dwLocalPort); }
        }

        public uint ProcessId
        {
            get { return dwOwningPid; }
        }
    }
}
