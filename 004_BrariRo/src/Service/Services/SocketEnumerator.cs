/*
 * Polls the Windows TCP and UDP tables every 1.5 seconds and turns each IPv4 and IPv6 row into a
 * ConnectionSnapshot. The complete list then replaces the connection list in the shared
 * StateCache. For each TCP row it resolves the owning process, reports SYN and ESTABLISHED states
 * to the optional handshake tracker, and labels the direction using the set of listening local
 * ports. Only IPv4 ESTABLISHED rows get byte counts, read through per-connection extended
 * statistics after collection has been switched on for that row. The IDs switched on are kept in a
 * set that each poll trims to the current ESTABLISHED IDs, and the statistics buffer size is
 * chosen once by probing a loopback connection.
 */
using BrariRo.Service.Interop;
using BrariRo.Service.State;
using BrariRo.Service.Telemetry;
using BrariRo.Shared.Models;
using System.Runtime.InteropServices;

namespace BrariRo.Service.Services;

/// <summary>
/// Background service whose instance methods shown here are all reached from the single
/// ExecuteAsync loop, so the fields below are used by one poll at a time.
/// </summary>
public sealed class SocketEnumerator : BackgroundService
{
    private readonly StateCache _cache;
    private readonly ProcessResolver _processResolver;
    private readonly HandshakeRttTracker? _handshakeTracker;
    private readonly ILogger<SocketEnumerator> _logger;
    /// <summary>
    /// Per-poll diagnostic counters, reset at the start of every poll and written to the diag log
    /// every tenth poll: successful and failed statistics reads, reads with any nonzero byte count,
    /// and failed attempts to switch collection on.
    /// </summary>
    private int _diagGetSuccesses;
    private int _diagGetFails;
    private int _diagNonZero;
    private int _diagSetFails;
    private readonly TimeSpan _pollInterval = TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// IDs of IPv4 connections whose statistics collection was switched on successfully. They use
    /// the same format as the snapshot Id, so ExecuteAsync can drop IDs that are no longer
    /// ESTABLISHED, and a later connection with the same ID is switched on again.
    /// </summary>
    private readonly HashSet<string> _enabledConnections = new();

    /// <summary>
    /// Per-poll diagnostics go here; the directory is created on each write, so a missing folder
    /// does not stop logging.
    /// </summary>
    private static readonly string _diagLogPath = Path.Combine(
        ServicePaths.CommonDataRoot,
        "BrariRo", "estats-diag.log");

    // ROD row sizes to probe at startup (use first that succeeds from kernel side)
    private static readonly int[] RodCandidates = [0x50, 0x58, 0x60, 0x68, 0x70, 0x80];

    // Probed at first use — self-calibrates to whatever Windows build is running
    private static readonly int ROD_BUFFER_SIZE = ProbeRodBufferSize();

    /// <summary>
    /// Static initializers run in textual order, so RodCandidates is already set when the
    /// ROD_BUFFER_SIZE initializer calls this. Moved below it, the array would be null, the foreach
    /// would throw, and the catch would return 96. The method returns the first candidate the
    /// kernel accepts for a live ESTABLISHED row, or 96 on any failure; every path returns and all
    /// exceptions are caught.
    /// </summary>
    private static int ProbeRodBufferSize()
    {
        // Logging for the probe only; write errors are swallowed, so logging can never change
        // which size the probe returns.
        void Log(string msg)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName("C:\\ProgramData\\BrariRo\\estats-diag.log")!);
                File.AppendAllText("C:\\ProgramData\\BrariRo\\estats-diag.log", $"[{DateTime.Now:HH:mm:ss.fff}] [RodProbe] {msg}\n");
            }
            catch { }
        }

        // Spin up a loopback TCP pair to get a live ESTABLISHED connection
        System.Net.Sockets.TcpListener? listener = null;
        // Both ends are held open so the loopback connection stays ESTABLISHED while the table is
        // read; the outer finally closes them and stops the listener on every path, including
        // early returns.
        System.Net.Sockets.TcpClient? acceptClient = null;
        System.Net.Sockets.TcpClient? connectClient = null;

        try
        {
            // Port 0 lets the OS pick a free port, which is then read back from LocalEndpoint for
            // the client to connect to.
            listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;

            connectClient = new System.Net.Sockets.TcpClient();
            // Connect completes against the listener's backlog, so calling AcceptTcpClient
            // afterwards on the same thread finds the connection waiting.
            connectClient.Connect(System.Net.IPAddress.Loopback, port);
            acceptClient = listener.AcceptTcpClient();

            // Get a live row from the system
            int sz = 0;
            // Sizing call: with a null buffer and size 0 its result is not checked; only the
            // required size written into sz is used.
            IpHlpApi.GetExtendedTcpTable(IntPtr.Zero, ref sz, true, IpHlpApi.AF_INET,
                TcpTableClass.TCP_TABLE_OWNER_PID_ALL, 0);

            IntPtr buf = Marshal.AllocHGlobal(sz);
            try
            {
                int result = IpHlpApi.GetExtendedTcpTable(buf, ref sz, true, IpHlpApi.AF_INET,
                    TcpTableClass.TCP_TABLE_OWNER_PID_ALL, 0);
                // If the table grows between the sizing call and this one, the buffer is too
                // small, the call fails, and the fallback is returned.
                if (result != IpHlpApi.NO_ERROR) { Log($"GetExtendedTcpTable failed — using fallback {96}"); return 96; }

                // The table starts with a 4-byte entry count followed by packed rows, so row i
                // starts at 4 + i * rowSize.
                int count = Marshal.ReadInt32(buf);
                int rowSize = Marshal.SizeOf<MIB_TCPROW_OWNER_PID>();

                // Find our ESTABLISHED loopback row by local port
                int localPort = ((System.Net.IPEndPoint)connectClient.Client.LocalEndPoint!).Port;
                // The comparison expects the row's port in network byte order, so the local port
                // is byte-swapped first; for example 50000 (0xC350) becomes 0x50C3, which is
                // 20675.
                ushort localPortNbo = (ushort)System.Net.IPAddress.HostToNetworkOrder((short)localPort);

                // Nullable, so "no matching row" can be told apart from a row that was found.
                MIB_TCPROW_OWNER_PID? row = null;
                for (int i = 0; i < count; i++)
                {
                    IntPtr rowPtr = IntPtr.Add(buf, 4 + i * rowSize);
                    var r = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(rowPtr);
                    // Matching the client's own ephemeral port picks the connecting side's row;
                    // the accepted side's row has the listener port as its local port and is
                    // skipped.
                    if (r.LocalPort == localPortNbo && (TcpState)r.State == TcpState.ESTABLISHED)
                    {
                        row = r;
                        break;
                    }
                }

                // Without a live ESTABLISHED row there is nothing to test the candidate sizes
                // against.
                if (row == null) { Log($"No ESTABLISHED loopback row found — using fallback {96}"); return 96; }

                // Enable estats on this row (needed before GetPerTcpConnectionEStats works)
                var rawRow = new MIB_TCPROW
                {
                    State = row.Value.State,
                    LocalAddr = row.Value.LocalAddr,
                    LocalPort = row.Value.LocalPort,
                    RemoteAddr = row.Value.RemoteAddr,
                    RemotePort = row.Value.RemotePort
                };

                // The statistics calls take a plain MIB_TCPROW without the PID, so the fields were
                // copied above. Collection is switched on first; the return value of the Set call
                // is ignored, so the candidate loop alone decides the outcome.
                var rw = new TCP_ESTATS_DATA_RW_v0 { EnableCollection = 1 };
                IntPtr rwPtr = Marshal.AllocHGlobal(Marshal.SizeOf<TCP_ESTATS_DATA_RW_v0>());
                try
                {
                    // fDeleteOld is false because the memory was just allocated and holds no
                    // earlier structure to release.
                    Marshal.StructureToPtr(rw, rwPtr, false);
                    IpHlpApi.SetPerTcpConnectionEStats(ref rawRow, TCP_ESTATS_TYPE.TcpConnectionEstatsData,
                        rwPtr, 0, (uint)Marshal.SizeOf<TCP_ESTATS_DATA_RW_v0>(), 0);
                }
                finally { Marshal.FreeHGlobal(rwPtr); }

                // Probe candidate buffer sizes: the first size the kernel accepts is used
                foreach (int candidate in RodCandidates)
                {
                    // A fresh buffer of exactly the candidate size is allocated and freed for each
                    // attempt, so the size passed to the kernel matches the real allocation.
                    IntPtr rodBuf = Marshal.AllocHGlobal(candidate);
                    try
                    {
                        // Zeroing means any bytes the kernel leaves unwritten read as 0 rather
                        // than leftover heap contents.
                        for (int b = 0; b < candidate; b++) Marshal.WriteByte(rodBuf, b, 0);
                        // Only the read-only dynamic buffer is requested; the Rw and Ros pointers
                        // are null with size 0.
                        uint err = IpHlpApi.GetPerTcpConnectionEStats(ref rawRow,
                            TCP_ESTATS_TYPE.TcpConnectionEstatsData,
                            IntPtr.Zero, 0, 0, IntPtr.Zero, 0, 0, rodBuf, 0, (uint)candidate);
                        if (err == IpHlpApi.ERROR_SUCCESS)
                        {
                            Log($"ROD buffer probe: size {candidate} succeeded (tested {string.Join(", ", RodCandidates)})");
                            // Candidates are tried in ascending order, so the smallest accepted
                            // size wins; if 0x50, 0x58 and 0x60 are refused and 0x68 succeeds,
                            // 0x68 (104) is returned.
                            return candidate;
                        }
                    }
                    finally { Marshal.FreeHGlobal(rodBuf); }
                }

                Log($"ROD buffer probe: all candidates failed — using fallback {96}");
                // Reached when every candidate returned an error.
                return 96;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch (Exception ex)
        {
            Log($"ROD buffer probe exception: {ex.Message} — using fallback {96}");
            return 96;
        }
        finally
        {
            // Both client sockets are closed before the listener stops; null checks cover failures
            // before each object was created.
            connectClient?.Close();
            acceptClient?.Close();
            listener?.Stop();
        }
    }

    /// <summary>
    /// The handshake tracker is optional; when it is null, every tracker call below is skipped
    /// through the null-conditional operator.
    /// </summary>
    public SocketEnumerator(StateCache cache, ProcessResolver processResolver,
        ILogger<SocketEnumerator> logger, HandshakeRttTracker? handshakeTracker = null)
    {
        _cache = cache;
        _processResolver = processResolver;
        _logger = logger;
        _handshakeTracker = handshakeTracker;
    }

    /// <summary>
    /// Each pass builds a full snapshot, hands it to the cache, trims the enabled-ID set, then
    /// waits the poll interval.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Socket Enumerator started, polling every {Interval}ms",
            _pollInterval.TotalMilliseconds);

        int pollCount = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Counters are zeroed per poll so the tenth-poll log line reports that poll alone,
                // not a running total.
                _diagGetSuccesses = 0;
                _diagGetFails = 0;
                _diagNonZero = 0;
                _diagSetFails = 0;
                var connections = new List<ConnectionSnapshot>();

                // TCP and UDP rows are gathered into one list first, so the cache receives one
                // complete list per poll rather than a partial one per protocol.
                connections.AddRange(GetTcpConnections());
                connections.AddRange(GetUdpEndpoints());

                _cache.ReplaceConnections(connections);

                // UDP rows always carry the state "LISTENING", so this set holds only TCP IDs
                // (IPv4 and IPv6).
                var activeTcpIds = new HashSet<string>(
                    connections.Where(c => c.State == "ESTABLISHED").Select(c => c.Id));
                // Removes enabled IDs whose connection is no longer ESTABLISHED, so the set cannot
                // grow with closed connections.
                _enabledConnections.IntersectWith(activeTcpIds);

                pollCount++;
                // At a 1500 ms interval, every tenth poll is roughly every 15 seconds.
                if (pollCount % 10 == 0)
                {
                    int established = activeTcpIds.Count;
                    DiagLog($"Poll #{pollCount}: {established} ESTABLISHED, Enabled: {_enabledConnections.Count}, Get: {_diagGetSuccesses} ok / {_diagGetFails} fail, NonZero: {_diagNonZero}, SetFail: {_diagSetFails}");
                }
            }
            catch (Exception ex)
            {
                // A failed poll is logged and the loop continues after the delay; the cache keeps
                // whatever list it last received.
                _logger.LogError(ex, "Error enumerating sockets");
            }

            // The delay sits outside the try, so cancellation during shutdown ends ExecuteAsync
            // instead of being logged as an enumeration error.
            await Task.Delay(_pollInterval, stoppingToken);
        }
    }

    /// <summary>
    /// Reads the IPv4 and then the IPv6 owner-PID TCP tables with the two-call sizing pattern; a
    /// family whose calls fail adds no rows for that poll.
    /// </summary>
    private List<ConnectionSnapshot> GetTcpConnections()
    {
        var results = new List<ConnectionSnapshot>();

        // IPv4
        int bufferSize = 0;
        int result = IpHlpApi.GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, true,
            IpHlpApi.AF_INET, TcpTableClass.TCP_TABLE_OWNER_PID_ALL, 0);

        // The sizing call with a null buffer is expected to report an insufficient buffer and
        // write the needed size; with any other result, the IPv4 part contributes nothing.
        if (result == IpHlpApi.ERROR_INSUFFICIENT_BUFFER)
        {
            IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
            try
            {
                result = IpHlpApi.GetExtendedTcpTable(buffer, ref bufferSize, true,
                    IpHlpApi.AF_INET, TcpTableClass.TCP_TABLE_OWNER_PID_ALL, 0);

                // If the table grew between the two calls, this fails and no IPv4 rows are added
                // this poll.
                if (result == IpHlpApi.NO_ERROR)
                {
                    int numEntries = Marshal.ReadInt32(buffer);
                    int rowSize = Marshal.SizeOf<MIB_TCPROW_OWNER_PID>();

                    // Local ports with a listener; a non-listening row on one of them was accepted.
                    var listeningPorts = new HashSet<ushort>();
                    // This first pass runs before the main loop, so the direction of every row is
                    // known no matter where its listener sits in the table.
                    for (int i = 0; i < numEntries; i++)
                    {
                        var r = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(IntPtr.Add(buffer, 4 + i * rowSize));
                        if ((TcpState)r.State == TcpState.LISTENING)
                            listeningPorts.Add(NativeHelpers.ConvertPort(r.LocalPort));
                    }

                    for (int i = 0; i < numEntries; i++)
                    {
                        IntPtr rowPtr = IntPtr.Add(buffer, 4 + i * rowSize);
                        var row = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(rowPtr);

                        string localAddr = NativeHelpers.ConvertIpAddress(row.LocalAddr);
                        ushort localPort = NativeHelpers.ConvertPort(row.LocalPort);
                        string remoteAddr = NativeHelpers.ConvertIpAddress(row.RemoteAddr);
                        ushort remotePort = NativeHelpers.ConvertPort(row.RemotePort);
                        // The state text is the enum member name, so the "LISTENING" check below
                        // depends on that name.
                        string state = ((TcpState)row.State).ToString();

                        // Called for every row, so the resolver runs once per connection per poll.
                        var (processName, processPath) = _processResolver.Resolve(row.OwningPid);

                        // Track handshake timing via TCP state transitions
                        if ((TcpState)row.State is TcpState.SYN_SENT or TcpState.SYN_RECEIVED)
                        {
                            // SYN states are recorded as a connect attempt and ESTABLISHED as
                            // first data; an ESTABLISHED row is reported again on every poll while
                            // it stays open.
                            _handshakeTracker?.RecordTcpConnect(row.OwningPid, remoteAddr, remotePort);
                        }
                        else if ((TcpState)row.State == TcpState.ESTABLISHED)
                        {
                            _handshakeTracker?.RecordFirstData(row.OwningPid, remoteAddr, remotePort);
                        }

                        // EStats are only read for ESTABLISHED connections
                        long bytesSent = 0;
                        long bytesReceived = 0;
                        // Non-ESTABLISHED rows keep 0 bytes, and the return value of TryGetEStats
                        // is ignored, so a failed read also leaves 0.
                        if ((TcpState)row.State == TcpState.ESTABLISHED)
                        {
                            TryGetEStats(row, out bytesSent, out bytesReceived);
                        }

                        // For example, local port 50000 to remote port 443 owned by PID 1234 gives
                        // "TCP:<local>:50000-<remote>:443-1234". If some row is LISTENING on local
                        // port 443, a row with local port 443 is labeled Inbound, while a row on
                        // local port 50000 with no listener is labeled Outbound.
                        results.Add(new ConnectionSnapshot
                        {
                            Id = $"TCP:{localAddr}:{localPort}-{remoteAddr}:{remotePort}-{row.OwningPid}",
                            Protocol = "TCP",
                            LocalAddress = localAddr,
                            LocalPort = localPort,
                            RemoteAddress = remoteAddr,
                            RemotePort = remotePort,
                            State = state,
                            Pid = row.OwningPid,
                            ProcessName = processName,
                            ProcessPath = processPath,
                            BytesSent = bytesSent,
                            BytesReceived = bytesReceived,
                            Direction = state == "LISTENING" ? "Listening"
                                : listeningPorts.Contains(localPort) ? "Inbound" : "Outbound"
                        });
                    }
                }
            }
            finally
            {
                // Freed in finally so the unmanaged table buffer is released even if marshaling or
                // process resolution throws.
                Marshal.FreeHGlobal(buffer);
            }
        }

        // IPv6
        bufferSize = 0;
        // The IPv6 table follows the same two-call pattern; these rows never get statistics, so
        // their byte counts stay 0.
        result = IpHlpApi.GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, true,
            IpHlpApi.AF_INET6, TcpTableClass.TCP_TABLE_OWNER_PID_ALL, 0);

        if (result == IpHlpApi.ERROR_INSUFFICIENT_BUFFER)
        {
            IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
            try
            {
                result = IpHlpApi.GetExtendedTcpTable(buffer, ref bufferSize, true,
                    IpHlpApi.AF_INET6, TcpTableClass.TCP_TABLE_OWNER_PID_ALL, 0);

                if (result == IpHlpApi.NO_ERROR)
                {
                    int numEntries = Marshal.ReadInt32(buffer);
                    int rowSize = Marshal.SizeOf<MIB_TCP6ROW_OWNER_PID>();

                    // Local ports with a listener; a non-listening row on one of them was accepted.
                    var listeningPorts = new HashSet<ushort>();
                    for (int i = 0; i < numEntries; i++)
                    {
                        // IPv6 keeps its own listening-port set, so a listener in one family does
                        // not mark rows in the other as Inbound.
                        var r = Marshal.PtrToStructure<MIB_TCP6ROW_OWNER_PID>(IntPtr.Add(buffer, 4 + i * rowSize));
                        if ((TcpState)r.State == TcpState.LISTENING)
                            listeningPorts.Add(NativeHelpers.ConvertPort(r.LocalPort));
                    }

                    for (int i = 0; i < numEntries; i++)
                    {
                        IntPtr rowPtr = IntPtr.Add(buffer, 4 + i * rowSize);
                        var row = Marshal.PtrToStructure<MIB_TCP6ROW_OWNER_PID>(rowPtr);

                        // IPv6 addresses are converted with the IPv6 helper, since the row holds
                        // them in a different form from the IPv4 table.
                        string localAddr = NativeHelpers.ConvertIpv6Address(row.LocalAddr);
                        ushort localPort = NativeHelpers.ConvertPort(row.LocalPort);
                        string remoteAddr = NativeHelpers.ConvertIpv6Address(row.RemoteAddr);
                        ushort remotePort = NativeHelpers.ConvertPort(row.RemotePort);
                        string state = ((TcpState)row.State).ToString();

                        var (processName, processPath) = _processResolver.Resolve(row.OwningPid);

                        if ((TcpState)row.State is TcpState.SYN_SENT or TcpState.SYN_RECEIVED)
                        {
                            _handshakeTracker?.RecordTcpConnect(row.OwningPid, remoteAddr, remotePort);
                        }
                        else if ((TcpState)row.State == TcpState.ESTABLISHED)
                        {
                            _handshakeTracker?.RecordFirstData(row.OwningPid, remoteAddr, remotePort);
                        }

                        // Addresses are bracketed because IPv6 text contains colons that would
                        // otherwise run into the port separators.
                        results.Add(new ConnectionSnapshot
                        {
                            Id = $"TCP:[{localAddr}]:{localPort}-[{remoteAddr}]:{remotePort}-{row.OwningPid}",
                            Protocol = "TCP",
                            LocalAddress = localAddr,
                            LocalPort = localPort,
                            RemoteAddress = remoteAddr,
                            RemotePort = remotePort,
                            State = state,
                            Pid = row.OwningPid,
                            ProcessName = processName,
                            ProcessPath = processPath,
                            BytesSent = 0,
                            BytesReceived = 0,
                            Direction = state == "LISTENING" ? "Listening"
                                : listeningPorts.Contains(localPort) ? "Inbound" : "Outbound"
                        });
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        return results;
    }

    /// <summary>
    /// Errors while writing the diagnostic file are swallowed, so logging can never fail a poll.
    /// </summary>
    private void DiagLog(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_diagLogPath)!);
            File.AppendAllText(_diagLogPath, $"[{DateTime.Now:HH:mm:ss.fff}] {message}\n");
        }
        catch { }
    }

    /// <summary>
    /// Switches collection on once per connection ID, then reads the read-only dynamic block and
    /// takes the sent and received counts from it. It returns false and leaves both counts at 0
    /// when either step fails.
    /// </summary>
    private bool TryGetEStats(MIB_TCPROW_OWNER_PID pidRow, out long bytesSent, out long bytesReceived)
    {
        bytesSent = 0;
        bytesReceived = 0;

        // The statistics API takes the plain row without the PID, so the PID-carrying row is
        // copied into a MIB_TCPROW.
        var row = new MIB_TCPROW
        {
            State = pidRow.State,
            LocalAddr = pidRow.LocalAddr,
            LocalPort = pidRow.LocalPort,
            RemoteAddr = pidRow.RemoteAddr,
            RemotePort = pidRow.RemotePort
        };

        string localAddr = NativeHelpers.ConvertIpAddress(pidRow.LocalAddr);
        ushort localPort = NativeHelpers.ConvertPort(pidRow.LocalPort);
        string remoteAddr = NativeHelpers.ConvertIpAddress(pidRow.RemoteAddr);
        ushort remotePort = NativeHelpers.ConvertPort(pidRow.RemotePort);
        // This must produce exactly the snapshot Id of GetTcpConnections. Otherwise the trim in
        // ExecuteAsync would drop the ID every poll, and collection would be switched on again
        // each time.
        string connId = $"TCP:{localAddr}:{localPort}-{remoteAddr}:{remotePort}-{pidRow.OwningPid}";

        // Enable estats collection on this row once (sets DataRw.EnableCollection = 1).
        // Tracked per connection ID so we never accumulate stale IDs from closed connections.
        if (!_enabledConnections.Contains(connId))
        {
            // Collection is switched on only when this ID is not yet in the enabled set.
            var rw = new TCP_ESTATS_DATA_RW_v0 { EnableCollection = 1 };
            IntPtr rwPtr = Marshal.AllocHGlobal(Marshal.SizeOf<TCP_ESTATS_DATA_RW_v0>());
            try
            {
                Marshal.StructureToPtr(rw, rwPtr, false);
                uint err = IpHlpApi.SetPerTcpConnectionEStats(
                    ref row,
                    TCP_ESTATS_TYPE.TcpConnectionEstatsData,
                    rwPtr,
                    0,
                    (uint)Marshal.SizeOf<TCP_ESTATS_DATA_RW_v0>(),
                    0);
                // On failure the ID is not recorded, so the next poll tries to switch collection
                // on again.
                if (err != IpHlpApi.ERROR_SUCCESS)
                {
                    Interlocked.Increment(ref _diagSetFails);
                    return false;
                }
                _enabledConnections.Add(connId);
            }
            finally { Marshal.FreeHGlobal(rwPtr); }
        }

        // Dump ROD (Read/Only Dynamic) data — size calibrated at startup via ProbeRodBufferSize()
        IntPtr rodBuffer = Marshal.AllocHGlobal(ROD_BUFFER_SIZE);
        // The buffer is sized by the startup probe; the same size is reused for every connection.
        try
        {
            // Zero the buffer — kernel may not fill all bytes on older Windows builds
            for (int i = 0; i < ROD_BUFFER_SIZE; i++) Marshal.WriteByte(rodBuffer, i, 0);
            // Only the read-only dynamic block is requested; the Rw and Ros buffers are passed as
            // null with size 0.
            uint error = IpHlpApi.GetPerTcpConnectionEStats(
                ref row,
                TCP_ESTATS_TYPE.TcpConnectionEstatsData,
                IntPtr.Zero, 0, 0,
                IntPtr.Zero, 0, 0,
                rodBuffer, 0, (uint)ROD_BUFFER_SIZE);

            // A failed read is counted for the diagnostic line and reported as false; the out
            // values stay 0.
            if (error != IpHlpApi.ERROR_SUCCESS)
            {
                Interlocked.Increment(ref _diagGetFails);
                return false;
            }

            // ROD data offsets:
            // 0x00 (0): DataBytesOut  (Int64)
            // 0x10 (16): DataBytesIn   (Int64)
            bytesSent     = Marshal.ReadInt64(rodBuffer, OFFSET_DATA_BYTES_OUT);
            // Both counts are read from the fixed offsets defined below.
            bytesReceived = Marshal.ReadInt64(rodBuffer, OFFSET_DATA_BYTES_IN);
            Interlocked.Increment(ref _diagGetSuccesses);
            // Counts reads that returned any traffic, so the diagnostic line separates working
            // reads from all-zero ones.
            if (bytesSent > 0 || bytesReceived > 0)
                Interlocked.Increment(ref _diagNonZero);
            return true;
        }
        finally
        {
            Marshal.FreeHGlobal(rodBuffer);
        }
    }

    // ROD layout: Int64 DataBytesIn at offset 0x10.
    // Buffer size calibrated at startup by probing — see ProbeRodBufferSize().
    private const int OFFSET_DATA_BYTES_OUT = 0;
    /// <summary>
    /// Offsets in bytes from the start of the read-only dynamic buffer; both 8-byte reads fit
    /// within the smallest probe candidate, 0x50.
    /// </summary>
    private const int OFFSET_DATA_BYTES_IN  = 0x10;

    /// <summary>
    /// UDP endpoints have no remote side or connection state, so each row is reported with remote
    /// "*", port 0 and the fixed state "LISTENING". No direction is set, and the byte counts keep
    /// their default values.
    /// </summary>
    private List<ConnectionSnapshot> GetUdpEndpoints()
    {
        var results = new List<ConnectionSnapshot>();

        // IPv4
        int bufferSize = 0;
        int result = IpHlpApi.GetExtendedUdpTable(IntPtr.Zero, ref bufferSize, true,
            IpHlpApi.AF_INET, UdpTableClass.UDP_TABLE_OWNER_PID, 0);

        // As with TCP, anything other than an insufficient-buffer result from the sizing call
        // skips the IPv4 UDP table.
        if (result == IpHlpApi.ERROR_INSUFFICIENT_BUFFER)
        {
            IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
            try
            {
                result = IpHlpApi.GetExtendedUdpTable(buffer, ref bufferSize, true,
                    IpHlpApi.AF_INET, UdpTableClass.UDP_TABLE_OWNER_PID, 0);

                if (result == IpHlpApi.NO_ERROR)
                {
                    // Same layout as the TCP tables: a 4-byte count, then packed rows.
                    int numEntries = Marshal.ReadInt32(buffer);
                    int rowSize = Marshal.SizeOf<MIB_UDPROW_OWNER_PID>();

                    for (int i = 0; i < numEntries; i++)
                    {
                        IntPtr rowPtr = IntPtr.Add(buffer, 4 + i * rowSize);
                        var row = Marshal.PtrToStructure<MIB_UDPROW_OWNER_PID>(rowPtr);

                        string localAddr = NativeHelpers.ConvertIpAddress(row.LocalAddr);
                        ushort localPort = NativeHelpers.ConvertPort(row.LocalPort);
                        var (processName, processPath) = _processResolver.Resolve(row.OwningPid);

                        // For example, local port 53 owned by PID 1234 gives
                        // "UDP:<local>:53-1234"; with no remote part, the ID is keyed by local
                        // endpoint and PID.
                        results.Add(new ConnectionSnapshot
                        {
                            Id = $"UDP:{localAddr}:{localPort}-{row.OwningPid}",
                            Protocol = "UDP",
                            LocalAddress = localAddr,
                            LocalPort = localPort,
                            RemoteAddress = "*",
                            RemotePort = 0,
                            State = "LISTENING",
                            Pid = row.OwningPid,
                            ProcessName = processName,
                            ProcessPath = processPath
                        });
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        // IPv6
        bufferSize = 0;
        // The IPv6 UDP table uses the same two-call sizing pattern.
        result = IpHlpApi.GetExtendedUdpTable(IntPtr.Zero, ref bufferSize, true,
            IpHlpApi.AF_INET6, UdpTableClass.UDP_TABLE_OWNER_PID, 0);

        if (result == IpHlpApi.ERROR_INSUFFICIENT_BUFFER)
        {
            IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
            try
            {
                result = IpHlpApi.GetExtendedUdpTable(buffer, ref bufferSize, true,
                    IpHlpApi.AF_INET6, UdpTableClass.UDP_TABLE_OWNER_PID, 0);

                if (result == IpHlpApi.NO_ERROR)
                {
                    int numEntries = Marshal.ReadInt32(buffer);
                    int rowSize = Marshal.SizeOf<MIB_UDP6ROW_OWNER_PID>();

                    for (int i = 0; i < numEntries; i++)
                    {
                        IntPtr rowPtr = IntPtr.Add(buffer, 4 + i * rowSize);
                        var row = Marshal.PtrToStructure<MIB_UDP6ROW_OWNER_PID>(rowPtr);

                        string localAddr = NativeHelpers.ConvertIpv6Address(row.LocalAddr);
                        ushort localPort = NativeHelpers.ConvertPort(row.LocalPort);
                        var (processName, processPath) = _processResolver.Resolve(row.OwningPid);

                        // IPv6 addresses are bracketed in the ID, as in the TCP IDs, to keep the
                        // colons apart from the port.
                        results.Add(new ConnectionSnapshot
                        {
                            Id = $"UDP:[{localAddr}]:{localPort}-{row.OwningPid}",
                            Protocol = "UDP",
                            LocalAddress = localAddr,
                            LocalPort = localPort,
                            RemoteAddress = "*",
                            RemotePort = 0,
                            State = "LISTENING",
                            Pid = row.OwningPid,
                            ProcessName = processName,
                            ProcessPath = processPath
                        });
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        // IPv4 endpoints come first in the list, followed by IPv6 endpoints.
        return results;
    }
}
