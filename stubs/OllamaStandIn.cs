// Stand-in for the Ollama server, used by the tests: real Ollama cannot be had on the build
// machine. It listens where Ollama does (http://127.0.0.1:11434) and answers the four calls
// MiviVel makes (/api/version, /api/tags, /api/pull, /api/chat), every answer computed from
// the request: pulled models are remembered, and a chat picks the action the user names.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace MiviVel.Tests;

internal sealed partial class OllamaStandIn(WebApplication app) : IAsyncDisposable
{
    private readonly WebApplication app = app;
    // Model name (always with a tag) → its size in bytes.
    private readonly ConcurrentDictionary<string, long> models = new();

    [GeneratedRegex(@"^([a-z0-9][a-z0-9._-]*/)?[a-z0-9][a-z0-9._-]*(:[A-Za-z0-9][A-Za-z0-9._-]*)?\z")]
    private static partial Regex NamePattern();

    [GeneratedRegex(@":(\d+(?:\.\d+)?)b\z")]
    private static partial Regex BillionsPattern();

    public static async Task<OllamaStandIn> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, 11434));
        var standIn = new OllamaStandIn(builder.Build());
        standIn.Map();
        await standIn.app.StartAsync();
        return standIn;
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }

    private void Map()
    {
        app.MapGet("/api/version", () => Json(new { version = typeof(OllamaStandIn).Assembly.GetName().Version?.ToString() ?? "0" }));
        app.MapGet("/api/tags", () => Json(new
        {
            models = models.OrderBy(pair => pair.Key).Select(pair => new { name = pair.Key, model = pair.Key, size = pair.Value }).ToArray()
        }));
        app.MapPost("/api/pull", PullAsync);
        app.MapPost("/api/chat", ChatAsync);
    }

    private async Task PullAsync(HttpContext context)
    {
        using var body = await JsonDocument.ParseAsync(context.Request.Body);
        var name = Text(body.RootElement, "model");
        context.Response.ContentType = "application/x-ndjson";
        async Task Line(object value)
        {
            await context.Response.WriteAsync(JsonSerializer.Serialize(value) + "\n");
            await context.Response.Body.FlushAsync();
        }

        if (!NamePattern().IsMatch(name))
        {
            await Line(new { error = $"invalid model name: \"{name}\"" });
            return;
        }
        var tagged = Tagged(name);
        // A size that follows the parameter count in the tag, as real models roughly do.
        var billions = BillionsPattern().Match(tagged);
        var total = (long)((billions.Success ? double.Parse(billions.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 1) * 650_000_000);
        var digest = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(tagged)))[..12];
        await Line(new { status = "pulling manifest" });
        for (var step = 0; step <= 4; step++)
            await Line(new { status = "pulling " + digest, digest, total, completed = total * step / 4 });
        await Line(new { status = "verifying sha256 digest" });
        models[tagged] = total;
        await Line(new { status = "success" });
    }

    private async Task<IResult> ChatAsync(HttpRequest request)
    {
        using var body = await JsonDocument.ParseAsync(request.Body);
        var model = Tagged(Text(body.RootElement, "model"));
        if (!models.ContainsKey(model))
            return Json(new { error = $"model \"{model}\" not found, try pulling it first" }, 404);

        var messages = body.RootElement.TryGetProperty("messages", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(item => (Role: Text(item, "role"), Content: Text(item, "content"))).ToArray()
            : [];
        var system = messages.FirstOrDefault(item => item.Role == "system").Content ?? "";
        var user = messages.LastOrDefault(item => item.Role == "user").Content ?? "";
        // The "id = Title" lines right after "Available actions:".
        var actions = system.Split('\n')
            .SkipWhile(line => line.Trim() != "Available actions:").Skip(1)
            .Select(line => line.Split(" = ", 2))
            .TakeWhile(parts => parts.Length == 2)
            .Select(parts => (Id: parts[0].Trim(), Title: parts[1].Trim()))
            .ToArray();
        var chosen = actions.FirstOrDefault(action =>
            Regex.IsMatch(user, $@"\b{Regex.Escape(action.Id)}\b", RegexOptions.IgnoreCase) ||
            user.Contains(action.Title, StringComparison.OrdinalIgnoreCase));
        var content = JsonSerializer.Serialize(chosen.Id is null
            ? new { reply = $"\"{user}\" için listedeki {actions.Length} işlemden hiçbiri uymuyor.", command = "" }
            : new { reply = $"{chosen.Title} işlemini öneriyorum.", command = chosen.Id });
        return Json(new { model, created_at = DateTimeOffset.UtcNow, message = new { role = "assistant", content }, done = true });
    }

    private static IResult Json(object value, int status = 200) =>
        Results.Text(JsonSerializer.Serialize(value), "application/json", Encoding.UTF8, status);

    private static string Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : "";

    // Ollama names a model without a tag as its ":latest".
    private static string Tagged(string name) => name.Contains(':') ? name : name + ":latest";
}
