/*
 * Mirrors the native MIB_TCP6ROW_OWNER_PID row of an IPv6 TCP table field for field, so
 * Marshal.PtrToStructure can read one row. A row holds 16-byte addresses, scope ids, ports, the
 * connection state and the owning process id.
 */
namespace PortalPluginsManager.Utils
{
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential)]
    public struct MIB_TCP6ROW_OWNER_PID
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] ucLocalAddr;
        public uint dwLocalScopeId;
        public uint dwLocalPort;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] ucRemoteAddr;
        public uint dwRemoteScopeId;
        public uint dwRemotePort;
        public uint dwState;
        public uint dwOwningPid;
    }
}
