// Stand-in for the update server that the desktop's UpdateService reads: the manifest at
// GET /updates/manifest.json describes the newest file in the folder given as --Updates=<folder>
// (its version from the file name, e.g. BrariRo-2.1.0.sh, its size and SHA-256 from its bytes,
// its date from the file, its notes from a <file>.notes beside it), computed on each request;
// GET /updates/files/{name} downloads it.
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace BrariRo.StandIns;

public static partial class Updates
{
    [GeneratedRegex(@"(\d+\.\d+(?:\.\d+){0,2})")]
    private static partial Regex VersionInName();

    public static void MapUpdates(this WebApplication app, string? folder)
    {
        app.MapGet("/updates/manifest.json", async () =>
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return Results.NotFound("No update folder was given (--Updates=<folder>).");

            var newest = Directory.EnumerateFiles(folder)
                .Where(f => !f.EndsWith(".notes", StringComparison.OrdinalIgnoreCase))
                .Select(f => (Path: f, Version: Version.TryParse(VersionInName().Match(Path.GetFileName(f)).Value, out var v) ? v : null))
                .Where(f => f.Version != null)
                .OrderByDescending(f => f.Version).FirstOrDefault();
            if (newest.Path == null)
                return Results.NotFound("The update folder holds no file with a version in its name.");

            var file = new FileInfo(newest.Path);
            string sha256;
            await using (var stream = file.OpenRead())
                sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream));
            var notes = file.FullName + ".notes";
            return Results.Json(new
            {
                newVersion = newest.Version!.ToString(),
                releaseNotes = File.Exists(notes) ? await File.ReadAllTextAsync(notes) : "",
                downloadUrl = "files/" + Uri.EscapeDataString(file.Name),
                sha256,
                fileSizeBytes = file.Length,
                publishedAt = file.LastWriteTimeUtc,
                isDifferentialPatch = false
            });
        });

        app.MapGet("/updates/files/{name}", (string name) =>
        {
            var path = string.IsNullOrEmpty(folder) || name != Path.GetFileName(name) ? null : Path.Combine(folder, name);
            return path != null && File.Exists(path)
                ? Results.File(Path.GetFullPath(path), "application/octet-stream", name)
                : Results.NotFound();
        });
    }
}
