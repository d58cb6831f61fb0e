/*
 * IPv6 TCP table header; SizeConst=1 makes the marshaler copy only the first row alongside
 * dwNumEntries.
 */
namespace PortalPluginsManager.Utils
{
    using System.Runtime.InteropServices;

    public struct MIB_TCP6TABLE_OWNER_PID
    {
        public uint dwNumEntries;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=1, ArraySubType=UnmanagedType.Struct)]
        public MIB_TCP6ROW_OWNER_PID[] table;
    }
}
