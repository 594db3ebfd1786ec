using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BrariRo.Desktop.Services;

/// <summary>
/// Integrity checks run before a licence is activated.
/// </summary>
public static class AntiTamperGuard
{
    public sealed record IntegrityCheckResult(bool DebuggerDetected);

    /// <summary>
    /// A managed debugger is seen on every platform; on Windows a native one is seen too.
    /// </summary>
    public static IntegrityCheckResult PerformIntegrityCheck() =>
        new(Debugger.IsAttached || (OperatingSystem.IsWindows() && IsDebuggerPresent()));

    [DllImport("kernel32.dll")]
    private static extern bool IsDebuggerPresent();
}
