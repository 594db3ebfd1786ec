/*
 * Keeps each app's license state as one indented JSON file in a directory, which defaults to
 * .failsafe/licenses under the user profile and is created in the constructor.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Failsafe.Licensing.Verify
{
  public class FileLicenseStorage : ILicenseStorage
  {
    private readonly string _directory;

    public FileLicenseStorage(string? directory = null)
    {
      _directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".failsafe", "licenses");
      Directory.CreateDirectory(_directory);
    }

    /// <summary>
    /// Keeps only letters, digits, '-' and '_', so "my.app/1" maps to "myapp1.license.json". App
    /// ids that differ only in the dropped characters share one file.
    /// </summary>
    private string GetPath(string appId)
    {
      var safeAppId = new StringBuilder();
      foreach (var c in appId)
      {
        if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
        {
          safeAppId.Append(c);
        }
      }
      return Path.Combine(_directory, $"{safeAppId}.license.json");
    }

    /// <summary>
    /// A missing file, a read error or bad JSON all give null, which Verify treats as having no
    /// cached state.
    /// </summary>
    public StoredLicenseState? LoadState(string appId)
    {
      var filePath = GetPath(appId);
      if (!File.Exists(filePath))
      {
        return null;
      }

      try
      {
        var json = File.ReadAllText(filePath, Encoding.UTF8);
        return JsonSerializer.Deserialize<StoredLicenseState>(json);
      }
      catch
      {
        return null;
      }
    }

    public void SaveState(string appId, StoredLicenseState state)
    {
      var filePath = GetPath(appId);
      var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
      // Overwrites the whole file on each save.
      File.WriteAllText(filePath, json, Encoding.UTF8);
    }

    public void ClearState(string appId)
    {
      var filePath = GetPath(appId);
      if (File.Exists(filePath))
      {
        File.Delete(filePath);
      }
    }
  }
}
