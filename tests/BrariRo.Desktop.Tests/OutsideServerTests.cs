using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrariRo.Desktop.Services;
using BrariRo.Shared.Diagnostics;

namespace BrariRo.Desktop.Tests;

/// <summary>
/// The outside servers' stand-in (stubs/servers, as built with the solution) on a free loopback
/// port of its own, and the desktop's settings pointed at it.
/// </summary>
public sealed class StandInServerFixture : IDisposable
{
    private readonly Process _process;
    public string BaseUrl { get; }
    public string UpdatesDir { get; } = Directory.CreateTempSubdirectory("brariro-updates").FullName;

    public StandInServerFixture()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "BrariRo.sln"))) root = Path.GetDirectoryName(root)!;
        // The configuration is the name of the folder above the target-framework folder, so
        // ".../bin/Debug/net10.0/" gives "Debug". The trailing separator is trimmed first, or
        // GetDirectoryName would return the net10.0 folder itself.
        var configuration = Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)))!;
        var dll = Path.Combine(root, "stubs", "servers", "bin", configuration, "net10.0", "BrariRo.StandIns.dll");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var arg in new[] { dll, "--urls", $"http://127.0.0.1:{TestApp.FreeLoopbackPort()}", $"--Updates={UpdatesDir}" })
            psi.ArgumentList.Add(arg);
        _process = Process.Start(psi)!;
        string? line;
        // Skips output lines until ASP.NET Core's "Now listening on: " line. A null line means the
        // output ended first, and the constructor below throws.
        while ((line = _process.StandardOutput.ReadLine()) != null && !line.Contains("Now listening on: ")) { }
        BaseUrl = line?.Split("Now listening on: ")[1].Trim() ?? throw new InvalidOperationException($"the stand-in did not start ({dll})");
        // Keeps draining the child's output so that it never blocks on a full pipe.
        _ = _process.StandardOutput.ReadToEndAsync();

        // Set before DesktopSettings.SettingsPath is read.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestApp.ConfigHome);
        var settingsPath = DesktopSettings.SettingsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        // Settings already in the file are kept; only the four URLs below are replaced.
        var settings = File.Exists(settingsPath) ? JsonNode.Parse(File.ReadAllText(settingsPath))!.AsObject() : new JsonObject();
        settings["helpdesk_url"] = BaseUrl;
        settings["forum_url"] = BaseUrl;
        settings["forum_signin_url"] = $"{BaseUrl}/login/app-connect";
        settings["update_manifest_url"] = $"{BaseUrl}/updates/manifest.json";
        File.WriteAllText(settingsPath, settings.ToJsonString());
    }

    public void Dispose()
    {
        // Kill is called only on a running process, and the wait for its exit is bounded to five
        // seconds.
        if (!_process.HasExited) _process.Kill();
        _process.WaitForExit(5000);
        _process.Dispose();
    }
}

/// <summary>Run alone, after the other tests, since they rewrite the shared settings.json.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class OutsideServersCollection : ICollectionFixture<StandInServerFixture>
{
    public const string Name = "outside servers";
}

[Collection(OutsideServersCollection.Name)]
public class OutsideServerTests(StandInServerFixture standIn)
{
    /// <summary>
    /// Redirects are not followed, so the sign-in POST's Location header, which holds the app's
    /// link, can be read.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false });

    private static DiagnosticReport Report() => new()
    {
        HealthScore = 72,
        ReportToken = "LD-" + Guid.NewGuid().ToString("N")[..8],
        SystemInfo = new SystemEnvironmentInfo { OsDescription = "Debian 12" }
    };

    [Fact]
    public async Task A_ticket_is_filed_and_its_conversation_page_opens()
    {
        var result = await TicketSubmissionService.SubmitAsync(Report(), "Dashboard stays empty", "No adapters\nsince the update.", "José Ruiz");

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Null(result.ErrorMessage);
        // The ticket id must be a positive number without a leading zero.
        Assert.Matches($"^{standIn.BaseUrl}/conversation/[1-9][0-9]*$", result.TicketUrl!);
        var page = await Http.GetStringAsync(result.TicketUrl);
        Assert.Contains("Dashboard stays empty", page);
        Assert.Contains("josruiz@community.helpdesk.example", page);
        // A newline in the description shows on the page as <br/>.
        Assert.Contains("No adapters<br/>since the update.", page);
    }

    [Fact]
    public async Task After_forum_sign_in_a_report_is_posted_and_without_a_known_key_it_is_refused()
    {
        // Without sign-in nothing is sent.
        AccountService.Instance.SignOut();
        // A null token and forum user id 0, as after sign-out.
        Assert.Null(await ForumPostService.PostThreadAsync(Report(), "before sign-in", AccountService.Instance.Account?.BearerToken, 0));

        // The sign-in page, as the browser opens it, hands the account back as the app's link,
        // which reaches AccountService as the main window's view model joins them.
        var signIn = new Uri(AccountService.SignInUrl);
        Assert.Contains("<form", await Http.GetStringAsync(signIn));
        // The redirect_uri is taken from the sign-in URL's query and posted back unchanged.
        var redirect = System.Web.HttpUtility.ParseQueryString(signIn.Query)["redirect_uri"]!;
        using var answer = await Http.PostAsync(signIn.GetLeftPart(UriPartial.Path), new FormUrlEncodedContent(
            new Dictionary<string, string> { ["username"] = "Ann", ["redirect_uri"] = redirect }));
        // OriginalString gives the link as sent, without Uri's normalisation.
        var link = answer.Headers.Location!.OriginalString;
        Assert.True(ProtocolHandlerService.IsLink(link), link);
        Action<string, string, int, string?> join = (token, name, id, avatar) => AccountService.Instance.ProcessAuthCallback(token, name, id, avatar);
        // The handler is attached only around HandleLink. The finally detaches it even when the
        // link fails, so the shared static event keeps no handler from this test.
        ProtocolHandlerService.AuthReceived += join;
        try { ProtocolHandlerService.HandleLink(link); }
        finally { ProtocolHandlerService.AuthReceived -= join; }
        var account = AccountService.Instance.Account!;
        Assert.Equal("Ann", AccountService.Instance.Username);

        var report = Report();
        var threadUrl = await ForumPostService.PostThreadAsync(report, "Dashboard stays empty", account.BearerToken, account.ForumUserId);
        Assert.StartsWith($"{standIn.BaseUrl}/threads/", threadUrl);
        var page = await Http.GetStringAsync(threadUrl);
        // The title is HTML-encoded because the page is HTML.
        Assert.Contains(WebUtility.HtmlEncode(BbCodeFormatter.BuildForumTitle(report)), page);
        Assert.Contains("Dashboard stays empty", page);

        // A key the forum never issued is refused.
        Assert.Null(await ForumPostService.PostThreadAsync(report, null, "0123456789abcdef", account.ForumUserId));
    }

    [Fact]
    public async Task An_update_is_found_a_tampered_download_is_rejected_and_the_published_one_is_installed()
    {
        // One major version above the current one, so the published version is always newer.
        var next = $"{new Version(AppVersionService.Current).Major + 1}.0.0";
        var marker = Path.Combine(standIn.UpdatesDir, "installed");
        var installer = Path.Combine(standIn.UpdatesDir, $"BrariRo-{next}.sh");
        // The installer writes the version into a marker file, which shows that it ran.
        File.WriteAllText(installer, $"#!/bin/sh\necho {next} > '{marker}'\n");
        var updates = UpdateService.Instance;

        var info = await updates.CheckForUpdatesAsync(true);
        Assert.NotNull(info);
        Assert.Equal(next, updates.LatestVersion);
        Assert.True(updates.IsUpdateAvailable);
        // The manifest's size is the file's size on disk before tampering.
        Assert.Equal(new FileInfo(installer).Length, info!.FileSizeBytes);

        // The file changes after the manifest was read: its SHA-256 no longer matches.
        File.AppendAllText(installer, "echo tampered\n");
        Assert.False(await updates.DownloadAndVerifyUpdateAsync((_, _) => { }));
        Assert.Contains("SHA-256 mismatch", updates.ErrorMessage);
        Assert.False(updates.IsInstallerReady);

        long lastReported = 0;
        // Reading the manifest again takes in the file as it now is, so this download matches.
        await updates.CheckForUpdatesAsync(true);
        Assert.True(await updates.DownloadAndVerifyUpdateAsync((done, _) => lastReported = done));
        Assert.True(updates.IsInstallerReady);
        // The last progress report covers the whole file.
        Assert.Equal(new FileInfo(installer).Length, lastReported);

        updates.ApplyUpdateAndRestart();
        // Waits up to 50 × 100 ms = 5 s for the installer to run.
        for (int i = 0; i < 50 && !File.Exists(marker); i++) await Task.Delay(100);
        Assert.Equal(next, File.ReadAllText(marker).Trim());
    }

    /// <summary>
    /// On Unix, Environment.SetEnvironmentVariable changes only .NET's own copy of the environment,
    /// so libc's setenv is called for native readers.
    /// </summary>
    [DllImport("libc.so.6", EntryPoint = "setenv")]
    private static extern int SetNativeEnvironment(string name, string value, int overwrite);

    [Fact]
    public void The_chosen_alert_tone_and_an_imported_sound_reach_the_sound_device()
    {
        // The PlaySound stand-in reads its output file from the process's native environment.
        var played = Path.Combine(standIn.UpdatesDir, "played.wav");
        // overwrite = 1 replaces any earlier value; setenv returns 0 on success.
        Assert.Equal(0, SetNativeEnvironment("WINMM_PLAYSOUND_FILE", played, 1));
        var sounds = FirewallAlertSoundService.Instance;

        sounds.ActiveSoundId = FirewallAlertSoundService.SoundHighChime;
        sounds.PlayAlertSound();
        Assert.Equal(FirewallAlertSoundService.GenerateHighChimeWav(), File.ReadAllBytes(played));

        // An imported file is played from the sounds folder by name.
        var custom = Path.Combine(standIn.UpdatesDir, $"knock-{Guid.NewGuid():N}.wav");
        File.WriteAllBytes(custom, FirewallAlertSoundService.GenerateDeepPulseWav());
        Assert.True(sounds.ImportCustomSound(custom, out var error), error);
        Assert.Equal(File.ReadAllBytes(custom), File.ReadAllBytes(played));
        // Removes the imported copy, which the shared sounds folder would otherwise keep.
        File.Delete(Path.Combine(FirewallAlertSoundService.SoundsDirectory, Path.GetFileName(custom)));
    }
}
