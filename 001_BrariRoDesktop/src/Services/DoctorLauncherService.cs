/*
 * Finds and starts the LucidDoc diagnostic executable, either as a visible standalone run or as a
 * hidden child whose JSON output is parsed into a DiagnosticReport. Both methods check fixed
 * candidate paths under the app base directory and Program Files and take the first that exists,
 * but each keeps its own list. Launch also falls back to dotnet run on a project file and then to
 * a bare file name, while LaunchAndCaptureAsync relies on ResolveExePath and gives up with null.
 * Failures come back as false or null rather than as exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

using BrariRo.Shared.Diagnostics;

namespace BrariRo.Desktop.Services
{
    /// <summary>
    /// Launches and runs LucidDoc.exe (the BrariRo diagnostic CLI tool).
    /// </summary>
    public static class DoctorLauncherService
    {
        /// <summary>
        /// Launches LucidDoc.exe with the given arguments.
        /// </summary>
        public static bool Launch(string arguments = "")
        {
            try
            {
                string baseDir = AppContext.BaseDirectory;
                // List order sets priority: next to the app, then a sibling doctor folder, then
                // Debug and Release build outputs, then installed copies under Program Files.
                var candidates = new[]
                {
                    Path.Combine(baseDir, "LucidDoc.exe"),
                    Path.Combine(baseDir, "..", "doctor", "LucidDoc.exe"),
                    Path.Combine(baseDir, "..", "LucidDoc", "bin", "Debug", "net9.0-windows", "LucidDoc.exe"),
                    Path.Combine(baseDir, "..", "LucidDoc", "bin", "Release", "net9.0-windows", "LucidDoc.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BrariRo", "doctor", "LucidDoc.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BrariRo", "desktop", "LucidDoc.exe"),
                };

                string? exePath = null;
                foreach (var c in candidates)
                {
                    // GetFullPath collapses the ".." segments, so the chosen path and the working
                    // directory derived from it are absolute.
                    string full = Path.GetFullPath(c);
                    if (File.Exists(full))
                    {
                        exePath = full;
                        break;
                    }
                }

                if (exePath == null)
                {
                    // Launch via dotnet run for raw debugging
                    string projPath = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "LucidDoc", "LucidDoc.csproj"));
                    // The caller's arguments are not passed on in this branch, and true only means
                    // that the dotnet process started.
                    if (File.Exists(projPath))
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "dotnet",
                            Arguments = $"run --project \"{projPath}\"",
                            UseShellExecute = true
                        });
                        return true;
                    }
                    // When no file was found, the bare name is left to the shell's search rules;
                    // if it cannot be started, Process.Start throws and the method returns false.
                    exePath = "LucidDoc.exe";
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = arguments,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(exePath) ?? baseDir
                };

                // True only reports that the process started; the method neither waits for it nor
                // checks its exit code.
                Process.Start(startInfo);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs LucidDoc.exe with --json and returns the parsed DiagnosticReport.
        /// </summary>
        public static async Task<DiagnosticReport?> LaunchAndCaptureAsync(System.Threading.CancellationToken ct = default)
        {
            try
            {
                string? exePath = ResolveExePath();
                if (exePath == null) return null;

                // Redirecting output requires UseShellExecute to be false, and CreateNoWindow
                // keeps the console hidden.
                var startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = "--json",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    WorkingDirectory = Path.GetDirectoryName(exePath) ?? AppContext.BaseDirectory
                };

                using var proc = new Process { StartInfo = startInfo };
                proc.Start();

                // Both streams are read concurrently before waiting for exit, so a child that
                // fills either pipe buffer cannot stall while this side waits.
                var stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
                var stderrTask = proc.StandardError.ReadToEndAsync(ct);
                await proc.WaitForExitAsync(ct);

                string raw = await stdoutTask;
                // Stderr is awaited only so that it is fully drained; its text is discarded.
                await stderrTask;

                if (string.IsNullOrWhiteSpace(raw)) return null;

                // Extract JSON block
                int start = raw.IndexOf('{');
                int end = raw.LastIndexOf('}');
                // Text printed before the first brace or after the last one is cut away. Without
                // such a pair, the whole trimmed output is parsed, and a parse error ends in null
                // through the catch.
                string json = (start >= 0 && end > start) ? raw.Substring(start, end - start + 1) : raw.Trim();

                // Case-insensitive matching lets JSON property names bind to the report's
                // properties regardless of letter case.
                return JsonSerializer.Deserialize<DiagnosticReport>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch (Exception)
            {
                // Cancellation, a failed start and invalid JSON all end here as null.
                return null;
            }
        }

        /// <summary>
        /// Returns the first existing candidate, or null. This list differs from Launch's: it adds
        /// publish and win-x64 outputs and a Program Files (x86) copy, and it checks Release before
        /// Debug.
        /// </summary>
        private static string? ResolveExePath()
        {
            string baseDir = AppContext.BaseDirectory;
            var candidates = new[]
            {
                Path.Combine(baseDir, "LucidDoc.exe"),
                Path.Combine(baseDir, "..", "doctor", "LucidDoc.exe"),
                Path.Combine(baseDir, "..", "..", "..", "..", "publish", "doctor", "LucidDoc.exe"),
                Path.Combine(baseDir, "..", "LucidDoc", "bin", "Release", "net9.0-windows", "win-x64", "LucidDoc.exe"),
                Path.Combine(baseDir, "..", "LucidDoc", "bin", "Debug", "net9.0-windows", "win-x64", "LucidDoc.exe"),
                Path.Combine(baseDir, "..", "LucidDoc", "bin", "Release", "net9.0-windows", "LucidDoc.exe"),
                Path.Combine(baseDir, "..", "LucidDoc", "bin", "Debug", "net9.0-windows", "LucidDoc.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BrariRo", "doctor", "LucidDoc.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BrariRo", "desktop", "LucidDoc.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "BrariRo", "doctor", "LucidDoc.exe"),
            };
            
            foreach (var c in candidates)
            {
                try
                {
                    // Each candidate has its own try, so a path that GetFullPath rejects skips to
                    // the next candidate instead of ending the search.
                    string full = Path.GetFullPath(c);
                    if (File.Exists(full)) return full;
                }
                catch { }
            }
            
            return null;
        }
    }
}
