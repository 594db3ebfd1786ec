using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Win32;

namespace BrariRo.Desktop.Services;

/// <summary>
/// The program's own link scheme, brariro://. A link is handed to the program on its command line
/// (the system starts it so for a clicked link):
///   brariro://activate?token=…                                   licence activation token
///   brariro://auth?token=…&amp;username=…&amp;user_id=…&amp;avatar_url=…  forum sign-in callback
///   brariro://troubleshoot?slug=…                                troubleshoot topic from the FAQ
/// A launch carrying a link while a copy already runs passes the link to that copy over a local
/// pipe and ends.
/// </summary>
public static class ProtocolHandlerService
{
    public const string Scheme = "brariro";
    private static readonly string PipeName = $"brariro-links-{Environment.UserName}";

    private static Window? _mainWindow;
    private static string? _pendingLink;

    public static event Action<string>? ActivationReceived;
    public static event Action<string, string, int, string?>? AuthReceived;
    public static event Action<string>? TroubleshootReceived;

    /// <summary>
    /// Returns true when the launch's link was handed to a running copy. Otherwise this copy
    /// registers the scheme (Windows), listens for links from later launches, and keeps its own
    /// link until the main window is set, when the view models listen for it.
    /// </summary>
    public static bool InitializeAndHandleStartupArgs(string[] args)
    {
        var link = args.Skip(1).FirstOrDefault(IsLink);
        if (link != null && TrySendToRunningCopy(link))
            return true;

        RegisterScheme();
        _pendingLink = link;
        _ = Task.Run(ListenAsync);
        return false;
    }

    public static void SetMainWindow(Window window)
    {
        _mainWindow = window;
        if (_pendingLink != null)
        {
            var link = _pendingLink;
            _pendingLink = null;
            Dispatcher.UIThread.Post(() => HandleLink(link));
        }
    }

    public static bool IsLink(string? arg) =>
        arg != null && arg.StartsWith(Scheme + "://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Raises the event the link names; a link with a missing value or of an unknown kind is
    /// ignored.
    /// </summary>
    public static void HandleLink(string link)
    {
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri)) return;
        var query = HttpUtility.ParseQueryString(uri.Query);
        switch (uri.Host.ToLowerInvariant())
        {
            case "activate" when !string.IsNullOrWhiteSpace(query["token"]):
                ActivationReceived?.Invoke(query["token"]!);
                break;
            case "auth" when !string.IsNullOrWhiteSpace(query["token"]) && int.TryParse(query["user_id"], out var userId):
                AuthReceived?.Invoke(query["token"]!, query["username"] ?? "", userId, query["avatar_url"]);
                break;
            case "troubleshoot":
                TroubleshootReceived?.Invoke(query["slug"] ?? uri.AbsolutePath.Trim('/'));
                break;
        }
    }

    private static bool TrySendToRunningCopy(string link)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            client.Connect(500);
            using var writer = new StreamWriter(client);
            writer.WriteLine(link);
            return true;
        }
        catch (Exception)
        {
            // No copy is listening: this launch goes on and handles the link itself.
            return false;
        }
    }

    private static async Task ListenAsync()
    {
        try
        {
            while (true)
            {
                await using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync();
                using var reader = new StreamReader(server);
                var link = await reader.ReadLineAsync();
                if (!IsLink(link)) continue;
                Dispatcher.UIThread.Post(() =>
                {
                    if (_mainWindow != null)
                    {
                        _mainWindow.Show();
                        _mainWindow.WindowState = WindowState.Normal;
                        _mainWindow.Activate();
                    }
                    HandleLink(link!);
                });
            }
        }
        catch (Exception)
        {
            // Another copy already owns the pipe; links then reach that copy.
        }
    }

    /// <summary>
    /// Windows opens brariro:// links with the program named under the current user's classes.
    /// </summary>
    private static void RegisterScheme()
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } exe) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Scheme}");
            key.SetValue("", "URL:BrariRo Protocol");
            key.SetValue("URL Protocol", "");
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch (Exception) { }
    }
}
