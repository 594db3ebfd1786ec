// Stand-in for the support forum (a XenForo-style site) that the desktop signs in to and posts
// diagnostic reports on:
//   GET/POST /login/app-connect?redirect_uri=…  the sign-in page AccountService opens; signing in
//       with a name makes (or finds) that user, issues a new API key and hands the account back to
//       the redirect_uri (the program's brariro://auth link) as token, username and user_id;
//   POST /api/threads/  (ForumPostService) with XF-Api-Key and XF-Api-User: the key must be one
//       this forum issued to that user; stores the thread and answers it with its view_url;
//   GET /threads/{id}/  the thread's page.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;

namespace BrariRo.StandIns;

public static class Forum
{
    private sealed record User(int Id, string Name);
    private sealed record Thread(int Id, int NodeId, string Title, string Message, User Author, DateTime PostedAt);

    public static void MapForum(this WebApplication app)
    {
        var usersByName = new ConcurrentDictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        var usersByKey = new ConcurrentDictionary<string, User>();
        var threads = new ConcurrentDictionary<int, Thread>();
        int lastUserId = 0, lastThreadId = 0;

        app.MapGet("/login/app-connect", (string? redirect_uri) => StandInServer.Page("Sign in to the forum",
            "<form method=\"post\"><label>User name <input name=\"username\" autofocus></label>" +
            $"<input type=\"hidden\" name=\"redirect_uri\" value=\"{WebUtility.HtmlEncode(redirect_uri)}\">" +
            "<button type=\"submit\">Sign in and connect the app</button></form>"));

        app.MapPost("/login/app-connect", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var name = form["username"].ToString().Trim();
            var redirect = form["redirect_uri"].ToString();
            if (name.Length == 0 || !Uri.TryCreate(redirect, UriKind.Absolute, out _))
                return Results.BadRequest("A user name and the app's redirect_uri are needed.");

            var user = usersByName.GetOrAdd(name, n => new User(Interlocked.Increment(ref lastUserId), n));
            var key = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
            usersByKey[key] = user;
            var link = $"{redirect}{(redirect.Contains('?') ? '&' : '?')}token={key}" +
                       $"&username={Uri.EscapeDataString(user.Name)}&user_id={user.Id}";
            // Browsers follow the redirect to the app's link; the page shows it for those that don't.
            request.HttpContext.Response.Headers.Location = link;
            return StandInServer.Page("Connected",
                $"<p>Signed in as {WebUtility.HtmlEncode(user.Name)}. Open <a href=\"{WebUtility.HtmlEncode(link)}\">{WebUtility.HtmlEncode(link)}</a> to hand the account to the app.</p>",
                StatusCodes.Status302Found);
        });

        app.MapPost("/api/threads/", async (HttpRequest request) =>
        {
            var key = request.Headers["XF-Api-Key"].ToString();
            if (key.Length == 0)
                return Error(StatusCodes.Status400BadRequest, "no_api_key_in_request", "No API key was included in the request.");
            if (!usersByKey.TryGetValue(key, out var user))
                return Error(StatusCodes.Status401Unauthorized, "api_key_not_found", "The API key in the request was not found.");
            if (request.Headers["XF-Api-User"].ToString() is { Length: > 0 } asUser && asUser != user.Id.ToString())
                return Error(StatusCodes.Status403Forbidden, "do_not_have_permission", "This key may only post as its own user.");

            var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
            var title = form["title"].ToString();
            var message = form["message"].ToString();
            if (!int.TryParse(form["node_id"], out var nodeId) || string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(message))
                return Error(StatusCodes.Status400BadRequest, "required_input_missing", "node_id, title and message are required.");

            var thread = new Thread(Interlocked.Increment(ref lastThreadId), nodeId, title, message, user, DateTime.UtcNow);
            threads[thread.Id] = thread;
            return Results.Json(new
            {
                success = true,
                thread = new
                {
                    thread_id = thread.Id, node_id = nodeId, title, user_id = user.Id, username = user.Name,
                    post_date = new DateTimeOffset(thread.PostedAt).ToUnixTimeSeconds(),
                    view_url = $"{StandInServer.BaseUrl(request)}/threads/{thread.Id}/"
                }
            });
        });

        app.MapGet("/threads/{id:int}/", (int id) =>
            threads.TryGetValue(id, out var t)
                ? StandInServer.Page(t.Title,
                    $"<p>Posted by {WebUtility.HtmlEncode(t.Author.Name)} in forum {t.NodeId}, {t.PostedAt:u}</p><pre>{WebUtility.HtmlEncode(t.Message)}</pre>")
                : Results.NotFound());
    }

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { errors = new[] { new { code, message } } }, statusCode: status);
}
