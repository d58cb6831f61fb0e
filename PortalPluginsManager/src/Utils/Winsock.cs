/*
 * Reads the machine's IPv4 TCP table through GetExtendedTcpTable, each row with the id of the
 * process that owns it, and copies the rows into a managed list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PortalPluginsManager.Utils
{
    public static class Winsock
    {
        private const int AF_INET = 2;
        private const int TCP_TABLE_OWNER_PID_ALL = 5;

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, uint reserved);

        /// <summary>
        /// Every IPv4 TCP connection and listener on this machine with the process that owns it.
        /// </summary>
        public static List<MIB_TCPROW_OWNER_PID> GetAllTCPConnections()
        {
            List<MIB_TCPROW_OWNER_PID> rows = new List<MIB_TCPROW_OWNER_PID>();
            int size = 0;
            // With a null buffer, this call only reports the size needed: it fails and writes the
            // required byte count into size.
            GetExtendedTcpTable(IntPtr.Zero, ref size, true, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
            IntPtr table = Marshal.AllocHGlobal(size);
            try
            {
                // If the table grew between the two calls, this call does not return 0 and the
                // list comes back empty.
                if (GetExtendedTcpTable(table, ref size, true, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0) == 0)
                {
                    MIB_TCPTABLE_OWNER_PID header = (MIB_TCPTABLE_OWNER_PID)Marshal.PtrToStructure(table, typeof(MIB_TCPTABLE_OWNER_PID));
                    // The rows start at the offset of the table field inside the header struct and
                    // follow one another at the size of the row struct.
                    IntPtr row = table + (int)Marshal.OffsetOf(typeof(MIB_TCPTABLE_OWNER_PID), "table");
                    for (int i = 0; i < header.dwNumEntries; i++)
                    {
                        rows.Add((MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(row, typeof(MIB_TCPROW_OWNER_PID)));
                        row += Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(table);
            }
            return rows;
        }
    }
}
