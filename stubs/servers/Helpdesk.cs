// Stand-in for the help desk (a FreeScout-style API) that the desktop's TicketSubmissionService
// posts support tickets to: POST /api/conversations stores the conversation it is sent and
// answers its id and number; GET /conversation/{number} is the page the desktop then opens.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;

namespace BrariRo.StandIns;

public static class Helpdesk
{
    private sealed record Conversation(int Number, string Subject, string CustomerName, string CustomerEmail, string[] Texts, DateTime CreatedAt);

    public static void MapHelpdesk(this WebApplication app)
    {
        var conversations = new ConcurrentDictionary<int, Conversation>();
        int lastNumber = 0;

        app.MapPost("/api/conversations", async (HttpRequest request) =>
        {
            // Any non-empty key is accepted here, unlike FreeScout, which compares it with the key
            // set in its API module.
            if (string.IsNullOrWhiteSpace(request.Headers["X-FreeScout-API-Key"]))
                return Results.Json(new { message = "The API key is missing." }, statusCode: StatusCodes.Status401Unauthorized);

            JsonElement body;
            try { body = (await JsonDocument.ParseAsync(request.Body)).RootElement; }
            catch (JsonException) { return Results.Json(new { message = "The request body is not JSON." }, statusCode: StatusCodes.Status400BadRequest); }

            string? Text(JsonElement e, string name) =>
                e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var customer = body.TryGetProperty("customer", out var c) ? c : default;
            var texts = body.TryGetProperty("threads", out var t) && t.ValueKind == JsonValueKind.Array
                ? t.EnumerateArray().Select(th => Text(th, "text")).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray()
                : [];
            var subject = Text(body, "subject");
            var email = Text(customer, "email");
            if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(email) || texts.Length == 0)
                return Results.Json(new { message = "A conversation needs a subject, a customer email and a thread with text." }, statusCode: StatusCodes.Status400BadRequest);

            int number = Interlocked.Increment(ref lastNumber);
            var conversation = new Conversation(number, subject!, Text(customer, "firstName") ?? "", email!, texts!, DateTime.UtcNow);
            conversations[number] = conversation;
            return Results.Json(new { id = number, number, subject, createdAt = conversation.CreatedAt },
                statusCode: StatusCodes.Status201Created);
        });

        app.MapGet("/conversation/{number:int}", (int number) =>
            conversations.TryGetValue(number, out var conv)
                ? StandInServer.Page($"#{conv.Number} {conv.Subject}",
                    $"<p>From {WebUtility.HtmlEncode(conv.CustomerName)} &lt;{WebUtility.HtmlEncode(conv.CustomerEmail)}&gt;, {conv.CreatedAt:u}</p>" +
                    string.Concat(conv.Texts.Select(text => $"<hr>{text}")))
                : Results.NotFound());
    }
}
