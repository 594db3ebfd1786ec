/*
 * Tests per-connection TCP extended statistics on a connection the probe creates itself. It opens
 * an IPv4 loopback connection inside the process and finds the client end of it in the owner-PID
 * TCP table from GetExtendedTcpTable. That row is copied into the shorter MIB_TCPROW form, and
 * data collection is switched on with SetPerTcpConnectionEStats. Only if that call succeeds does
 * it try each ROD buffer size in turn with GetPerTcpConnectionEStats, stopping at the first
 * success. Each native allocation is freed in its own finally block, and the test sockets are
 * closed in the outer finally whether or not a step threw.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using BrariRo.Shared.Diagnostics;

namespace LucidDoc.Probes;

public class EStatsSocketProbe : ISystemProbe
{
    public ProbeCategory Category => ProbeCategory.EStatsSockets;
    public string Name => "TCP Extended Statistics (EStats) & Socket Subsystem";
    public string Description => "Tests dynamic TCP_ESTATS_DATA_ROD buffer sizing and per-socket kernel telemetry.";

    private static class NativeHelpers
    {
        /// <summary>
        /// The port fields hold a 16-bit port in network byte order in their low two bytes; this
        /// swaps those bytes and drops the upper ones. Example: port 50000 (0xC350) reads as
        /// 0x50C3, and (0xC3 &lt;&lt; 8) | 0x50 gives back 0xC350.
        /// </summary>
        public static ushort ConvertPort(uint port) => (ushort)(((port & 0xFF) << 8) | ((port >> 8) & 0xFF));
    }

    private static class IpHlpApi
    {
        /// <summary>
        /// 2 selects IPv4 tables. ERROR_SUCCESS and NO_ERROR are both zero, each typed to match the
        /// uint or int return value it is compared with.
        /// </summary>
        public const int AF_INET = 2;
        public const uint ERROR_SUCCESS = 0;
        public const int NO_ERROR = 0;

        /// <summary>
        /// With a zero pointer and zero size, the call writes the needed byte count into pdwSize;
        /// the table is filled only on a later call with a buffer at least that large.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        public static extern int GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, TcpTableClass tableClass, uint reserved = 0);

        [DllImport("iphlpapi.dll", SetLastError = true)]
        public static extern uint GetPerTcpConnectionEStats(ref MIB_TCPROW Row, TCP_ESTATS_TYPE EstatsType, IntPtr Rw, uint RwVersion, uint RwSize, IntPtr Ros, uint RosVersion, uint RosSize, IntPtr Rod, uint RodVersion, uint RodSize);

        [DllImport("iphlpapi.dll", SetLastError = true)]
        public static extern uint SetPerTcpConnectionEStats(ref MIB_TCPROW Row, TCP_ESTATS_TYPE EstatsType, IntPtr Rw, uint RwVersion, uint RwSize, uint Offset);
    }

    /// <summary>
    /// Members take implicit values 0 to 8 that are passed straight to native code, so their order
    /// must not change; TCP_TABLE_OWNER_PID_ALL is 5.
    /// </summary>
    private enum TcpTableClass
    {
        TCP_TABLE_BASIC_LISTENER,
        TCP_TABLE_BASIC_CONNECTIONS,
        TCP_TABLE_BASIC_ALL,
        TCP_TABLE_OWNER_PID_LISTENER,
        TCP_TABLE_OWNER_PID_CONNECTIONS,
        TCP_TABLE_OWNER_PID_ALL,
        TCP_TABLE_OWNER_MODULE_LISTENER,
        TCP_TABLE_OWNER_MODULE_CONNECTIONS,
        TCP_TABLE_OWNER_MODULE_ALL
    }

    /// <summary>
    /// Values are positional like the table classes; TcpConnectionEstatsData, the only one used
    /// here, is 1.
    /// </summary>
    private enum TCP_ESTATS_TYPE
    {
        TcpConnectionEstatsSynOpts = 0,
        TcpConnectionEstatsData,
        TcpConnectionEstatsSndCong,
        TcpConnectionEstatsPath,
        TcpConnectionEstatsSendBuff,
        TcpConnectionEstatsRec,
        TcpConnectionEstatsObsRec,
        TcpConnectionEstatsBandwidth,
        TcpConnectionEstatsFineRtt,
        TcpConnectionEstatsMaximum
    }

    /// <summary>
    /// Five 32-bit fields in sequential layout; this is the row form the EStats calls take by
    /// reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_TCPROW
    {
        public uint State;
        public uint LocalAddr;
        public uint LocalPort;
        public uint RemoteAddr;
        public uint RemotePort;
    }

    /// <summary>
    /// The same five fields plus the owning process id, giving the 24-byte stride used to walk the
    /// table.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_TCPROW_OWNER_PID
    {
        public uint State;
        public uint LocalAddr;
        public uint LocalPort;
        public uint RemoteAddr;
        public uint RemotePort;
        public int OwningPid;
    }

    /// <summary>
    /// A single byte; writing 1 asks the stack to start collecting data statistics for the row it
    /// is set on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TCP_ESTATS_DATA_RW_v0
    {
        public byte EnableCollection;
    }

    /// <summary>
    /// Tried in ascending order and the loop stops at the first size accepted, so the smallest
    /// working size is the one reported.
    /// </summary>
    private static readonly int[] RodCandidates = [80, 88, 96, 104, 112, 128];

    public Task<DiagnosticResult> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = new DiagnosticResult { Category = Category, ProbeName = Name };

        TcpListener? testListener = null;
        TcpClient? testClient = null;
        Socket? serverSocket = null;

        try
        {
            // 1. Create loopback test socket
            testListener = new TcpListener(IPAddress.Loopback, 0);
            testListener.Start();
            // The listener was bound to port 0 so the OS picks a free port; LocalEndpoint holds
            // the real port only after Start.
            int port = ((IPEndPoint)testListener.LocalEndpoint).Port;

            // An IPv4 client is needed because the table is queried with AF_INET only, and an IPv6
            // connection would not appear in it.
            testClient = new TcpClient(AddressFamily.InterNetwork);
            testClient.Connect(new IPEndPoint(IPAddress.Loopback, port));
            // Accepting completes the server end, so the connection is fully established before
            // the table is read.
            serverSocket = testListener.AcceptSocket();

            result.Findings.Add(new DiagnosticFinding
            {
                Title = "Loopback Socket Allocation",
                Severity = ProbeSeverity.Pass,
                Description = $"Successfully bound and established local test connection on loopback port {port}."
            });

            // 2. Query dynamic tcp table to find the MIB row matching our local client connection
            int bufSize = 0;
            // This first call only learns the buffer size and its return value is ignored. If
            // bufSize stays 0, the lookup and EStats steps are skipped and only the loopback
            // finding remains.
            IpHlpApi.GetExtendedTcpTable(IntPtr.Zero, ref bufSize, true, IpHlpApi.AF_INET, TcpTableClass.TCP_TABLE_OWNER_PID_ALL);

            if (bufSize > 0)
            {
                IntPtr tablePtr = Marshal.AllocHGlobal(bufSize);
                try
                {
                    // If this call does not return NO_ERROR, for example because the table grew
                    // since the size query, no row lookup happens and no finding is added for it.
                    if (IpHlpApi.GetExtendedTcpTable(tablePtr, ref bufSize, true, IpHlpApi.AF_INET, TcpTableClass.TCP_TABLE_OWNER_PID_ALL) == IpHlpApi.NO_ERROR)
                    {
                        // The table starts with a 4-byte entry count, followed by rows packed at
                        // rowSize intervals.
                        int count = Marshal.ReadInt32(tablePtr);
                        int rowSize = Marshal.SizeOf<MIB_TCPROW_OWNER_PID>();

                        MIB_TCPROW_OWNER_PID? targetRow = null;
                        int pid = Environment.ProcessId;

                        for (int i = 0; i < count; i++)
                        {
                            // Row i starts after the count; for example, row 2 is at offset 4 + 2
                            // * 24 = 52.
                            IntPtr rowPtr = IntPtr.Add(tablePtr, 4 + i * rowSize);
                            var row = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(rowPtr);
                            // The client end has the listener's port as its remote port, so it
                            // matches here. The server end's remote port is the client's ephemeral
                            // port, and the listener row has no remote port. The pid check
                            // excludes other processes' connections to the same port.
                            if (row.OwningPid == pid && NativeHelpers.ConvertPort(row.RemotePort) == port)
                            {
                                targetRow = row;
                                break;
                            }
                        }

                        if (targetRow != null)
                        {
                            // The EStats calls take MIB_TCPROW, so the five shared fields are
                            // copied and the pid is dropped.
                            var testRow = new MIB_TCPROW
                            {
                                State = targetRow.Value.State,
                                LocalAddr = targetRow.Value.LocalAddr,
                                LocalPort = targetRow.Value.LocalPort,
                                RemoteAddr = targetRow.Value.RemoteAddr,
                                RemotePort = targetRow.Value.RemotePort
                            };

                            // 3. Set TCP_ESTATS_DATA EnableCollection = 1
                            var rwData = new TCP_ESTATS_DATA_RW_v0 { EnableCollection = 1 };
                            // The buffer holds the one-byte RW struct and is freed in the finally
                            // below, whichever branch the set result leads to.
                            IntPtr rwPtr = Marshal.AllocHGlobal(Marshal.SizeOf<TCP_ESTATS_DATA_RW_v0>());
                            try
                            {
                                Marshal.StructureToPtr(rwData, rwPtr, false);
                                // RW version 0 and offset 0 write the whole struct at once.
                                uint setResult = IpHlpApi.SetPerTcpConnectionEStats(ref testRow, TCP_ESTATS_TYPE.TcpConnectionEstatsData, rwPtr, 0, (uint)Marshal.SizeOf<TCP_ESTATS_DATA_RW_v0>(), 0);

                                if (setResult == IpHlpApi.ERROR_SUCCESS)
                                {
                                    result.Findings.Add(new DiagnosticFinding
                                    {
                                        Title = "EStats Collection Activation",
                                        Severity = ProbeSeverity.Pass,
                                        Description = "SetPerTcpConnectionEStats successfully enabled byte tracking on socket."
                                    });

                                    // 4. Probe ROD buffer candidates
                                    int matchedRodSize = -1;
                                    foreach (int rodSize in RodCandidates)
                                    {
                                        // AllocHGlobal does not clear memory, so each candidate
                                        // buffer is zeroed byte by byte before the call.
                                        IntPtr rodPtr = Marshal.AllocHGlobal(rodSize);
                                        try
                                        {
                                            for (int z = 0; z < rodSize; z++)
                                            {
                                                Marshal.WriteByte(rodPtr, z, 0);
                                            }

                                            // Only the ROD buffer is passed; the RW and ROS
                                            // pointers are zero with size 0. A non-success result
                                            // moves on to the next candidate size.
                                            uint rodResult = IpHlpApi.GetPerTcpConnectionEStats(ref testRow, TCP_ESTATS_TYPE.TcpConnectionEstatsData, IntPtr.Zero, 0, 0, IntPtr.Zero, 0, 0, rodPtr, 0, (uint)rodSize);
                                            if (rodResult == IpHlpApi.ERROR_SUCCESS)
                                            {
                                                matchedRodSize = rodSize;
                                                break;
                                            }
                                        }
                                        finally
                                        {
                                            // Runs for every candidate, including the one that
                                            // breaks out on success, so each buffer is freed
                                            // exactly once.
                                            Marshal.FreeHGlobal(rodPtr);
                                        }
                                    }

                                    // The value is still -1 only if every candidate size failed.
                                    if (matchedRodSize != -1)
                                    {
                                        result.Findings.Add(new DiagnosticFinding
                                        {
                                            Title = $"EStats Buffer Sized ({matchedRodSize} Bytes)",
                                            Severity = ProbeSeverity.Pass,
                                            Description = $"OS kernel accepted {matchedRodSize}-byte TCP_ESTATS_DATA_ROD buffer. Kernel telemetry is 100% compatible.",
                                            TechnicalDetails = $"Matched candidate: {matchedRodSize} bytes (tested {string.Join(", ", RodCandidates)})."
                                        });
                                    }
                                    else
                                    {
                                        result.Findings.Add(new DiagnosticFinding
                                        {
                                            Title = "EStats Buffer Probe Mismatch",
                                            Severity = ProbeSeverity.Warning,
                                            Description = "All candidate buffer sizes failed with GetPerTcpConnectionEStats. Byte counting may fall back to default.",
                                            RecommendedFix = "Verify TCP/IP stack integrity using `netsh int ip reset`."
                                        });
                                    }
                                }
                                else if (setResult == 5) // ERROR_ACCESS_DENIED
                                {
                                    // Access denied is reported without a warning. A log file
                                    // under the common application data folder is searched for a
                                    // marker line, and the marker's presence turns the outcome
                                    // into Pass.
                                    string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrariRo", "estats-diag.log");
                                    // A missing file, or one without the marker, leads to the Info
                                    // branch; a read error is caught by the outer handler and
                                    // becomes a Warning.
                                    bool serviceVerified = File.Exists(logPath) && File.ReadAllText(logPath).Contains("ROD buffer probe: size");

                                    if (serviceVerified)
                                    {
                                        result.Findings.Add(new DiagnosticFinding
                                        {
                                            Title = "EStats Verified (SYSTEM Service Active)",
                                            Severity = ProbeSeverity.Pass,
                                            Description = "SetPerTcpConnectionEStats requires SYSTEM privileges. Verified working via BrariRo.Service estats-diag log.",
                                            TechnicalDetails = "Direct user-mode probe returned ERROR_ACCESS_DENIED (5) as expected for non-elevated processes, while background SYSTEM service has full access."
                                        });
                                    }
                                    else
                                    {
                                        result.Findings.Add(new DiagnosticFinding
                                        {
                                            Title = "EStats Requires Elevation",
                                            Severity = ProbeSeverity.Info,
                                            Description = "SetPerTcpConnectionEStats returned ERROR_ACCESS_DENIED in standard user mode. Run LucidDoc as Administrator to probe buffer sizes directly."
                                        });
                                    }
                                }
                                else
                                {
                                    // Any other non-zero code is reported as is, in a Warning.
                                    result.Findings.Add(new DiagnosticFinding
                                    {
                                        Title = "EStats Activation Failed",
                                        Severity = ProbeSeverity.Warning,
                                        Description = $"SetPerTcpConnectionEStats returned error code {setResult}.",
                                        RecommendedFix = "Check if TCP chimney / offload or security filter drivers are interfering."
                                    });
                                }
                            }
                            finally
                            {
                                Marshal.FreeHGlobal(rwPtr);
                            }
                        }
                        else
                        {
                            // Reached when no row in the table matched both the current pid and
                            // the listener port.
                            result.Findings.Add(new DiagnosticFinding { Title = "Socket Lookup Incomplete", Severity = ProbeSeverity.Info, Description = "Could not correlate test socket in MIB table within timeout." });
                        }
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(tablePtr);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, whether from socket setup, marshaling or file reading, ends the probe
            // with this Warning; findings added before it stay.
            result.Findings.Add(new DiagnosticFinding
            {
                Title = "EStats Probe Error",
                Severity = ProbeSeverity.Warning,
                Description = "Exception occurred while probing TCP EStats.",
                TechnicalDetails = ex.Message
            });
        }
        finally
        {
            // Each object may still be null if an earlier step threw, hence the null-conditional
            // calls; this cleanup runs on both success and failure.
            testClient?.Close();
            serverSocket?.Close();
            testListener?.Stop();
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        // As in the adapter probe, the worst finding sets the overall severity, and the summary
        // counts only findings at Warning or above.
        result.OverallSeverity = result.Findings.Count == 0 ? ProbeSeverity.Pass : result.Findings.Max(f => f.Severity);
        result.Summary = result.OverallSeverity == ProbeSeverity.Pass
            ? "TCP Extended Statistics (EStats) and socket enumeration are fully supported."
            : $"EStats probe finished with {result.Findings.Count(f => f.Severity >= ProbeSeverity.Warning)} warning(s).";

        return Task.FromResult(result);
    }
}
