/*
 * Classifies an executable's Authenticode signature by calling WinVerifyTrust through P/Invoke. It
 * also flags a process whose name matches a built-in Windows executable but whose path lies
 * outside the Windows folder. Verify is the entry point and answers from a case-insensitive cache
 * keyed by path, or runs PerformVerification and stores the result. PerformVerification marshals
 * the WinTrust structures into unmanaged memory, maps the return code to a status and reads a
 * signer name from the embedded certificate. DetectMasquerading runs on every uncached call,
 * including empty paths and missing files, so each result carries the flag.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace BrariRo.Service.Security;

/// <summary>
/// Windows Authenticode digital signature verifier via direct P/Invoke,
/// with detection of impostors of built-in system binaries.
/// </summary>
public static class AuthenticodeVerifier
{
    // --- Win32 Trust API Imports ---

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = true)]
    private static extern int WinVerifyTrust(
        IntPtr hwnd,
        [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
        IntPtr pWVTData);

    /// <summary>
    /// The sequential Unicode layout makes the fields marshal in the native field order with a
    /// wide-string path. cbStruct receives the marshaled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    // GUID of WINTRUST_ACTION_GENERIC_VERIFY_V2: {00AAC56B-CD44-11d0-8CC2-00C04FC295EE}
    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
        new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

    /// <summary>
    /// Verification shows no UI, does no revocation checking, checks a file, and keeps no state
    /// handle that would later need a close call.
    /// </summary>
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0x00000000;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_IGNORE = 0x00000000;
    private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000; // Prevents slow OCSP/CRL network retrieval

    // Return code for unsigned/not-trusted PE: TRUST_E_NOSIGNATURE (0x800B0100)
    private const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);

    // Verification result cache keyed by binary path
    private static readonly ConcurrentDictionary<string, AuthenticodeResult> _cache = new(StringComparer.OrdinalIgnoreCase);

    // Known Windows built-in executables to check for masquerading / impostor detection
    private static readonly string[] KnownSystemBinaries = new[]
    {
        "svchost.exe", "lsass.exe", "csrss.exe", "smss.exe", "services.exe", "explorer.exe",
        "cmd.exe", "powershell.exe", "pwsh.exe", "conhost.exe", "winlogon.exe", "taskhostw.exe",
        "runtimebroker.exe", "spoolsv.exe", "dwm.exe", "sihost.exe", "fontdrvhost.exe"
    };

    /// <summary>
    /// These prefixes are what DetectMasquerading compares paths against.
    /// </summary>
    private static readonly string WinDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    private static readonly string System32Dir = Path.Combine(WinDir, "System32");
    private static readonly string SysWow64Dir = Path.Combine(WinDir, "SysWOW64");

    /// <summary>
    /// Validates PE authenticity and checks for path masquerading impostors.
    /// </summary>
    public static AuthenticodeResult Verify(string binaryPath, string processName)
    {
        // Empty paths are never cached, so each such call is recomputed.
        if (string.IsNullOrWhiteSpace(binaryPath))
        {
            // An empty path still yields a verdict: with no path to compare, a process claiming a
            // known system name is not reported as masquerading.
            bool masquerade = DetectMasquerading("", processName);
            return new AuthenticodeResult { Status = "Unknown", SignerName = "", IsSystem32Masquerading = masquerade };
        }

        // 1. Cache check
        if (_cache.TryGetValue(binaryPath, out var cachedResult))
        {
            // The cached verdict is returned whatever processName is passed now, so its
            // masquerading flag is the one computed for the first caller of this path.
            return cachedResult;
        }

        // 2. Perform verification
        var result = PerformVerification(binaryPath, processName);

        // 3. Cache result
        _cache[binaryPath] = result;
        return result;
    }

    private static AuthenticodeResult PerformVerification(string binaryPath, string processName)
    {
        bool isMasquerading = DetectMasquerading(binaryPath, processName);

        // The masquerading check runs first so that even a missing file reports the flag.
        if (!File.Exists(binaryPath))
        {
            return new AuthenticodeResult { Status = "NotFound", SignerName = "", IsSystem32Masquerading = isMasquerading };
        }

        string status = "Unknown";
        string signer = "";

        try
        {
            // Open unmanaged file info structure
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = binaryPath,
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero
            };

            // StructureToPtr copies the struct into native memory and marshals the path string as
            // a separate allocation.
            IntPtr pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>(fileInfo));
            Marshal.StructureToPtr(fileInfo, pFileInfo, false);

            // Open trust data structure
            var trustData = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                pPolicyCallbackData = IntPtr.Zero,
                pSIPClientData = IntPtr.Zero,
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = pFileInfo,
                dwStateAction = WTD_STATEACTION_IGNORE,
                hWVTStateData = IntPtr.Zero,
                pwszURLReference = IntPtr.Zero,
                dwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL,
                dwUIContext = 0,
                pSignatureSettings = IntPtr.Zero
            };

            IntPtr pTrustData = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>(trustData));
            Marshal.StructureToPtr(trustData, pTrustData, false);

            // Verify Trust Signature
            int hr = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pTrustData);

            // Free unmanaged memory
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFileInfo);
            // DestroyStructure releases the string marshaled for pcwszFilePath before the block
            // itself is freed. The trust data holds only pointers and numbers, so FreeHGlobal
            // alone releases it.
            Marshal.FreeHGlobal(pFileInfo);
            Marshal.FreeHGlobal(pTrustData);

            // Zero means the signature chain verified. The no-signature code means Unsigned, and
            // any other nonzero code, such as a bad or untrusted signature, means Invalid.
            if (hr == 0)
            {
                status = "Signed";
            }
            else if (hr == TRUST_E_NOSIGNATURE)
            {
                status = "Unsigned";
            }
            else
            {
                status = "Invalid";
            }

            // Extract signer distinguished name using managed X509 API
            try
            {
                // Reads the certificate embedded in the file and prefers its simple name, falling
                // back to the full subject.
                using var cert = new X509Certificate2(binaryPath);
                signer = cert.GetNameInfo(X509NameType.SimpleName, false) ?? cert.Subject;
            }
            catch
            {
                if (status == "Signed")
                {
                    // Reached when trust succeeded but the file has no embedded certificate to
                    // read; the signer is then given a fixed label.
                    signer = "Microsoft Windows (Catalog Signed)"; // Catalog signature fallback
                }
            }
        }
        catch (Exception)
        {
            // Any failure while marshaling or calling into WinTrust gives Unknown, keeping
            // whatever signer was set before the failure.
            status = "Unknown";
        }

        return new AuthenticodeResult
        {
            Status = status,
            SignerName = signer,
            IsSystem32Masquerading = isMasquerading
        };
    }

    private static bool DetectMasquerading(string binaryPath, string processName)
    {
        // The process name wins over the path's file name. A bare name gets ".exe" added, so
        // "svchost" is compared as "svchost.exe".
        string fileName = !string.IsNullOrWhiteSpace(processName) ? processName : Path.GetFileName(binaryPath);
        if (string.IsNullOrWhiteSpace(fileName)) return false;

        if (!fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            fileName += ".exe";
        }

        bool isKnown = false;
        foreach (var known in KnownSystemBinaries)
        {
            if (known.Equals(fileName, StringComparison.OrdinalIgnoreCase))
            {
                isKnown = true;
                break;
            }
        }

        // Names outside the list are never flagged, wherever they run from.
        if (!isKnown) return false;

        // If claim is a known Windows binary but path is location outside standard system folders -> Masquerading
        // A path that could not be read (a protected process such as lsass) proves nothing.
        if (string.IsNullOrWhiteSpace(binaryPath)) return false;

        // System32 and SysWOW64 both lie under the Windows folder, so any path beginning with that
        // folder passes. For example, lsass at "C:\Windows\System32\lsass.exe" is not flagged,
        // while "C:\Temp\lsass.exe" is.
        bool isInSystemDir = binaryPath.StartsWith(System32Dir, StringComparison.OrdinalIgnoreCase) ||
                             binaryPath.StartsWith(SysWow64Dir, StringComparison.OrdinalIgnoreCase) ||
                             binaryPath.StartsWith(WinDir, StringComparison.OrdinalIgnoreCase);

        return !isInSystemDir;
    }
}
