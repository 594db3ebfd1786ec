// Stand-ins for the outside servers that BrariRo calls and this machine lacks, on one loopback
// port (http://127.0.0.1:9402 unless --urls says otherwise):
//   Helpdesk.cs       the help desk's ticket API and conversation pages (desktop TicketSubmissionService)
//   Forum.cs          the forum's sign-in page, thread API and thread pages (AccountService, ForumPostService)
//   Updates.cs        the update manifest and downloads, from the files in --Updates=<folder> (UpdateService)
//   LicenseServer.cs  the licence server's revocation list, which always refuses (LicenseService)
//   IpGeolocation.cs  IP geolocation from the ranges in ip-ranges.csv (the service's IpLookupService)
// They keep what they are given in memory for as long as they run.
namespace BrariRo.StandIns;

public static class StandInServer
{
    public const string DefaultUrl = "http://127.0.0.1:9402";

    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);
        var app = builder.Build();
        app.MapHelpdesk();
        app.MapForum();
        app.MapUpdates(app.Configuration["Updates"]);
        app.MapLicenseServer();
        app.MapIpGeolocation(app.Configuration["IpRanges"] ?? Path.Combine(AppContext.BaseDirectory, "ip-ranges.csv"));
        return app;
    }

    /// <summary>This server's own address as the caller reached it, for links in its answers.</summary>
    public static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    public static IResult Page(string title, string body, int status = StatusCodes.Status200OK) => Results.Content(
        $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{System.Net.WebUtility.HtmlEncode(title)}</title></head>" +
        $"<body><h1>{System.Net.WebUtility.HtmlEncode(title)}</h1>{body}</body></html>", "text/html; charset=utf-8", statusCode: status);
}
