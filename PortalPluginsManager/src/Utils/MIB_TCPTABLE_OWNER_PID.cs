/*
 * IPv4 TCP table header; SizeConst=1 makes the marshaler copy only the first row alongside
 * dwNumEntries.
 */
namespace PortalPluginsManager.Utils
{
    using System.Runtime.InteropServices;

    public struct MIB_TCPTABLE_OWNER_PID
    {
        public uint dwNumEntries;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=1, ArraySubType=UnmanagedType.Struct)]
        public MIB_TCPROW_OWNER_PID[] table;
    }
}
