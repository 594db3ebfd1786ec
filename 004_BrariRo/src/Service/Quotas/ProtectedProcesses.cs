using System;
using System.IO;

namespace BrariRo.Service.Quotas;

public static class ProtectedProcesses
{
    private static readonly System.Collections.Generic.HashSet<string> ProtectedNames = new(System.StringComparer.OrdinalIgnoreCase)
    {
        // System & Kernel components
        "System", "System Idle Process", "Registry", "smss.exe", "csrss.exe", 
        "wininit.exe", "services.exe", "lsass.exe", "svchost.exe", "fontdrvhost.exe",
        "dwm.exe",
        
        // BrariRo internal subsystems
        "BrariRo.Service.exe", "BrariRo.Service", "BrariRo.exe", "BrariRo", "LucidDoc.exe", "LucidDoc"
    };

    private static readonly string WindowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    /// <summary>
    /// Checks if the specified process/executable is protected from network blocking.
    /// </summary>
    public static bool IsProtected(string? processName, string? binaryPath, out string reason)
    {
        // Path.GetFileName strips any directory, so a full path passed as the process name still
        // matches by file name alone.
        string name = !string.IsNullOrWhiteSpace(processName) ? Path.GetFileName(processName) : "";
        
        // The binary path gives the name only when the process name yields nothing usable.
        if (string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(binaryPath))
        {
            name = Path.GetFileName(binaryPath);
        }

        // Unidentifiable input is reported as not protected, yet carries a non-empty reason,
        // unlike the ordinary unprotected result.
        if (string.IsNullOrWhiteSpace(name))
        {
            reason = "Invalid process identifier.";
            return false;
        }

        // Matching also with ".exe" appended lets a bare name such as "lsass" hit the "lsass.exe"
        // entry; lookup ignores case.
        if (ProtectedNames.Contains(name) || ProtectedNames.Contains(name + ".exe"))
        {
            bool isInternal = name.StartsWith("BrariRo", StringComparison.OrdinalIgnoreCase) ||
                              name.StartsWith("LucidDoc", StringComparison.OrdinalIgnoreCase);
            // A known path must lie in the folder the named program runs from (BrariRo's own
            // folder, or the Windows folder); elsewhere the program is only named like it.
            if (!string.IsNullOrWhiteSpace(binaryPath) && !IsUnder(binaryPath, isInternal ? AppContext.BaseDirectory : WindowsDir))
            {
                reason = string.Empty;
                return false;
            }

            // Detailed architectural or security rationale
            if (isInternal)
            {
                reason = "BrariRo internal runtime process: blocking would sever local gRPC control plane and diagnostic monitoring.";
                return true;
            }

            // Both spellings are checked because a bare "svchost" also matches through the ".exe"
            // fallback.
            if (name.Equals("svchost.exe", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("svchost", StringComparison.OrdinalIgnoreCase))
            {
                reason = "Windows Shared Service Host (svchost): hosts critical system networking services including DNS Client and DHCP.";
                return true;
            }

            reason = $"Core Windows operating system component ({name}): blocking kernel or security authority processes causes critical operating system failure.";
            return true;
        }

        reason = string.Empty;
        return false;
    }

    private static bool IsUnder(string path, string folder) =>
        !string.IsNullOrEmpty(folder) &&
        Path.GetFullPath(path).StartsWith(Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
