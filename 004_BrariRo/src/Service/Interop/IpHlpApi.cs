/*
 * Declares P/Invoke entry points in iphlpapi.dll and managed copies of the native rows they
 * return: the interface table, TCP and UDP tables with owning process IDs, and per-connection TCP
 * extended statistics. The structs use default sequential layout, so field order and types must
 * match the native definitions for rows read from returned buffers to line up.
 */
using System;
using System.Runtime.InteropServices;

namespace BrariRo.Service.Interop
{
    internal static class IpHlpApi
    {
        /// <summary>
        /// Address family values passed as ulAf to choose IPv4 or IPv6 rows.
        /// </summary>
        internal const int AF_INET = 2;
        internal const int AF_INET6 = 23;
        /// <summary>
        /// Returned by the table calls when pdwSize is too small, with pdwSize updated to the size
        /// needed, so callers retry with a larger buffer.
        /// </summary>
        internal const int ERROR_INSUFFICIENT_BUFFER = 122;
        internal const int NO_ERROR = 0;
        /// <summary>
        /// The extended-statistics calls return uint, so their status codes are declared unsigned.
        /// </summary>
        internal const uint ERROR_NOT_SUPPORTED = 50u;
        internal const uint ERROR_SUCCESS = 0u;

        /// <summary>
        /// The table is allocated natively and the pointer must be released with FreeMibTable.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        internal static extern int GetIfTable2(out nint pIfTable);

        [DllImport("iphlpapi.dll", SetLastError = true)]
        internal static extern void FreeMibTable(nint plpNetTable);

        [DllImport("iphlpapi.dll", SetLastError = true)]
        internal static extern int GetExtendedTcpTable(
            nint pTcpTable,
            ref int pdwSize,
            [MarshalAs(UnmanagedType.Bool)] bool bOrder,
            int ulAf,
            TcpTableClass tableClass,
            int reserved = 0
        );

        [DllImport("iphlpapi.dll", SetLastError = true)]
        internal static extern int GetExtendedUdpTable(
            nint pUdpTable,
            ref int pdwSize,
            [MarshalAs(UnmanagedType.Bool)] bool bOrder,
            int ulAf,
            UdpTableClass tableClass,
            int reserved = 0
        );

        [DllImport("iphlpapi.dll", SetLastError = true)]
        internal static extern uint SetPerTcpConnectionEStats(
            ref MIB_TCPROW row,
            TCP_ESTATS_TYPE estatsType,
            nint rw,
            uint rwVersion,
            uint rwSize,
            uint offset
        );

        [DllImport("iphlpapi.dll", SetLastError = true)]
        internal static extern uint GetPerTcpConnectionEStats(
            ref MIB_TCPROW row,
            TCP_ESTATS_TYPE estatsType,
            nint rw,
            uint rwVersion,
            uint rwSize,
            nint ros,
            uint rosVersion,
            uint rosSize,
            nint rod,
            uint rodVersion,
            uint rodSize
        );
    }

    /// <summary>
    /// Mirrors only the leading entry count of the native table; reading it from the GetIfTable2
    /// pointer gives the number of interfaces.
    /// </summary>
    internal struct MIB_IFTABLE2
    {
        public uint NumEntries;
    }

    /// <summary>
    /// Values must equal the native numbering, so undeclared kinds leave gaps such as 4 to 6
    /// instead of shifting later members.
    /// </summary>
    internal enum TCP_ESTATS_TYPE
    {
        TcpConnectionEstatsSynOpts = 0,
        TcpConnectionEstatsData = 1,
        TcpConnectionEstatsSndCong = 2,
        TcpConnectionEstatsPath = 3,
        TcpConnectionEstatsBandwidth = 7,
        TcpConnectionEstatsFineRtt = 8,
        TcpConnectionEstatsMaximum = 9,
    }

    /// <summary>
    /// One byte: nonzero turns data collection on for the row passed to SetPerTcpConnectionEStats,
    /// zero turns it off.
    /// </summary>
    internal struct TCP_ESTATS_DATA_RW_v0
    {
        public byte EnableCollection;
    }

    /// <summary>
    /// Keys one IPv4 connection for the extended-statistics calls; ports sit in network byte order
    /// in the low 16 bits.
    /// </summary>
    internal struct MIB_TCPROW
    {
        public uint State;
        public uint LocalAddr;
        public uint LocalPort;
        public uint RemoteAddr;
        public uint RemotePort;
    }

    /// <summary>
    /// Members take 0 to 8 in declaration order, matching the native table classes, so reordering
    /// them would request a different table.
    /// </summary>
    internal enum TcpTableClass
    {
        TCP_TABLE_BASIC_LISTENER,
        TCP_TABLE_BASIC_CONNECTIONS,
        TCP_TABLE_BASIC_ALL,
        TCP_TABLE_OWNER_PID_LISTENER,
        TCP_TABLE_OWNER_PID_CONNECTIONS,
        TCP_TABLE_OWNER_PID_ALL,
        TCP_TABLE_OWNER_MODULE_LISTENER,
        TCP_TABLE_OWNER_MODULE_CONNECTIONS,
        TCP_TABLE_OWNER_MODULE_ALL,
    }

    /// <summary>
    /// MIB_TCP_STATE by its native numbers; the names are the strings the connection table shows.
    /// </summary>
    internal enum TcpState : uint
    {
        CLOSED = 1,
        LISTENING = 2,
        SYN_SENT = 3,
        SYN_RECEIVED = 4,
        ESTABLISHED = 5,
        FIN_WAIT1 = 6,
        FIN_WAIT2 = 7,
        CLOSE_WAIT = 8,
        CLOSING = 9,
        LAST_ACK = 10,
        TIME_WAIT = 11,
        DELETE_TCB = 12,
    }

    /// <summary>
    /// SizeConst 16 holds an IPv6 address; the arrays must have 16 bytes when a row is marshalled
    /// back to native memory.
    /// </summary>
    internal struct MIB_TCP6ROW_OWNER_PID
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] LocalAddr;
        public uint LocalScopeId;
        public uint LocalPort;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] RemoteAddr;
        public uint RemoteScopeId;
        public uint RemotePort;
        public uint State;
        public uint OwningPid;
    }

    internal enum UdpTableClass
    {
        UDP_TABLE_BASIC,
        UDP_TABLE_OWNER_PID,
        UDP_TABLE_OWNER_MODULE,
    }

    internal struct MIB_TCPROW_OWNER_PID
    {
        public uint State;
        public uint LocalAddr;
        public uint LocalPort;
        public uint RemoteAddr;
        public uint RemotePort;
        public uint OwningPid;
    }

    internal struct MIB_UDPROW_OWNER_PID
    {
        public uint LocalAddr;
        public uint LocalPort;
        public uint OwningPid;
    }

    internal struct MIB_UDP6ROW_OWNER_PID
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] LocalAddr;
        public uint LocalScopeId;
        public uint LocalPort;
        public uint OwningPid;
    }
}
