using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrariRo.Desktop.Services;

/// <summary>The signed-in forum account: the API token forum posts are made with.</summary>
public sealed class ForumAccount
{
    public string BearerToken { get; set; } = "";
    public int ForumUserId { get; set; }
    public string Username { get; set; } = "";
    public string? AvatarUrl { get; set; }
}

/// <summary>
/// Forum sign-in: ConnectAccount opens the forum's sign-in page in the browser, which hands the
/// account back as a brariro://auth link (see ProtocolHandlerService) to ProcessAuthCallback. The
/// account is kept in account.dat beside the settings, DPAPI-protected on Windows.
/// </summary>
public sealed class AccountService
{
    /// <summary>Built-in sign-in address; settings.json key "forum_signin_url" replaces it.</summary>
    public const string DefaultSignInUrl = "https://forum.example/login/app-connect";

    /// <summary>
    /// The saved account is read once, when this instance is made; later changes to the file are
    /// not picked up.
    /// </summary>
    public static AccountService Instance { get; } = new();

    public ForumAccount? Account { get; private set; }
    public bool IsAuthenticated => Account != null;
    public string? Username => Account?.Username;
    public string? AvatarUrl => Account?.AvatarUrl;

    public event EventHandler? AccountChanged;

    private static string AccountPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrariRo", "account.dat");

    private AccountService() => Account = Load();

    public static string SignInUrl =>
        DesktopSettings.GetString("forum_signin_url", DefaultSignInUrl) +
        "?redirect_uri=" + Uri.EscapeDataString(ProtocolHandlerService.Scheme + "://auth");

    public void ConnectAccount()
    {
        try
        {
            // UseShellExecute lets the system open the address in the default browser; without it
            // .NET would try to run the address as a program.
            Process.Start(new ProcessStartInfo { FileName = SignInUrl, UseShellExecute = true });
        }
        catch (Exception) { /* no browser: nothing to sign in with */ }
    }

    public void ProcessAuthCallback(string token, string username, int userId, string? avatarUrl)
    {
        // A callback with no token or with a user id of zero or less leaves the current account
        // unchanged and raises no event.
        if (string.IsNullOrWhiteSpace(token) || userId <= 0) return;
        Account = new ForumAccount { BearerToken = token, ForumUserId = userId, Username = username, AvatarUrl = avatarUrl };
        // Save swallows its own errors, so the account still holds for this session and the event
        // still fires when the file cannot be written.
        Save(Account);
        AccountChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SignOut()
    {
        Account = null;
        // Account is cleared first, so sign-out takes effect even when the file cannot be deleted.
        try { File.Delete(AccountPath); } catch (Exception) { }
        AccountChanged?.Invoke(this, EventArgs.Empty);
    }

    private static void Save(ForumAccount account)
    {
        try
        {
            var data = JsonSerializer.SerializeToUtf8Bytes(account);
            // Encrypted for the current Windows user; Load decrypts under the same condition, so
            // the two checks must stay in step.
            if (OperatingSystem.IsWindows())
                data = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(AccountPath)!);
            File.WriteAllBytes(AccountPath, data);
            // Off Windows the JSON is written unencrypted and the file's mode is narrowed to owner
            // read and write.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(AccountPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception) { /* kept for this session only */ }
    }

    private static ForumAccount? Load()
    {
        // A missing, unreadable, undecryptable or malformed file gives null, so the program starts
        // signed out.
        try
        {
            if (!File.Exists(AccountPath)) return null;
            var data = File.ReadAllBytes(AccountPath);
            if (OperatingSystem.IsWindows())
                data = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<ForumAccount>(Encoding.UTF8.GetString(data));
        }
        catch (Exception) { return null; }
    }
}
