using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace MiviVel;

/// <summary>
/// The agent's model back ends: the local Ollama server and OpenAI-style HTTPS chat APIs.
/// </summary>
internal static partial class AgentProviders
{
    private static readonly Uri Ollama = new("http://127.0.0.1:11434/");
    // Time limits come from the callers' tokens, so the client's own timeout is off.
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Small models that run on an ordinary PC; sizes as Ollama's library lists them.
    /// </summary>
    public static readonly ModelOption[] Catalog =
    [
        new("llama3.2:3b", "Llama 3.2 3B", "2,0 GB", false, true),
        new("qwen2.5:3b", "Qwen 2.5 3B", "1,9 GB", false, true),
        new("gemma3:4b", "Gemma 3 4B", "3,3 GB", false, true),
        new("phi4-mini:3.8b", "Phi-4 Mini 3.8B", "2,5 GB", false, true)
    ];

    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._:/@-]{0,127}\z")]
    private static partial Regex ModelPattern();

    [GeneratedRegex(@"^([a-z0-9][a-z0-9._-]*/)?[a-z0-9][a-z0-9._-]*(:[a-z0-9][a-z0-9._-]*)?\z")]
    private static partial Regex LocalModelPattern();

    public static bool ValidModel(string model) => ModelPattern().IsMatch(model);

    public static bool ValidLocalModel(string model) => ValidModel(model) && LocalModelPattern().IsMatch(model);

    public static string NameFor(string model) => Catalog.FirstOrDefault(option => option.Id == model)?.Name ?? model;

    public static async Task<(bool Available, ModelOption[] Models)> ModelsAsync(CancellationToken cancellation)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The phone's agent page waits for this, so a silent Ollama gets three seconds.
        limit.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            using var response = await Http.GetAsync(new Uri(Ollama, "api/tags"), limit.Token);
            if (!response.IsSuccessStatusCode) return (false, Catalog);
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(limit.Token));
            var installed = new Dictionary<string, long>();
            if (Child(json.RootElement, "models") is { ValueKind: JsonValueKind.Array } models)
                foreach (var model in models.EnumerateArray())
                    if (GetString(model, "name") is { Length: > 0 } name)
                        installed[name] = Child(model, "size") is { ValueKind: JsonValueKind.Number } size && size.TryGetInt64(out var bytes) ? bytes : -1;
            var extra = installed
                .Where(pair => Catalog.All(option => option.Id != pair.Key))
                .Select(pair => new ModelOption(pair.Key, pair.Key, pair.Value >= 0 ? NativeDesktop.Bytes(pair.Value) : "", true, false));
            return (true, [.. Catalog.Select(option => option with { Installed = installed.ContainsKey(option.Id) }), .. extra]);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or JsonException ||
            exception is OperationCanceledException && !cancellation.IsCancellationRequested)
        {
            return (false, Catalog);
        }
    }

    public static Uri NormalizeEndpoint(string? endpoint)
    {
        var text = endpoint?.Trim() ?? "";
        // A '?' or '#' anywhere starts a query or fragment, even an empty one that Uri drops.
        if (text.IndexOfAny(['?', '#']) >= 0 ||
            !Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
            uri.UserInfo.Length > 0 || uri.Host.Length == 0)
            throw new LinkError("Sağlayıcı adresi https:// ile başlamalı; kullanıcı bilgisi veya sorgu içermemeli.");
        return new Uri(uri.GetLeftPart(UriPartial.Path).TrimEnd('/'));
    }

    public static async Task ValidateEndpointAsync(Uri endpoint, CancellationToken cancellation)
    {
        try
        {
            // Any status, even 404 or 401, proves that the host answers over valid HTTPS.
            using var response = await Http.GetAsync(endpoint, HttpCompletionOption.ResponseHeadersRead, cancellation);
        }
        catch (HttpRequestException)
        {
            throw new LinkError("Sağlayıcıya HTTPS ile bağlanılamadı. Adresi ve sertifikasını kontrol edin.", 502);
        }
    }

    public static async Task WaitForLocalAsync(LocalRuntime? runtime, bool waitForInstall, Action<string> show, CancellationToken cancellation)
    {
        if (await AnswersAsync(cancellation)) return;
        string? executable;
        while ((executable = FindOllama(runtime)) is null)
        {
            if (!waitForInstall)
                throw new LinkError("Ollama bu PC'de bulunamadı. Windows uygulamasındaki Ollama ayarlarını kontrol edin.", 503);
            show(runtime is null
                ? "Ollama bulunamadı. Ollama kurulumunu açıp Windows'ta kurun; kurulum bekleniyor…"
                : "Seçilen Ollama programı bulunamadı: " + runtime.Executable);
            await Task.Delay(TimeSpan.FromSeconds(4), cancellation);
            // The installer starts Ollama itself once it is done.
            if (await AnswersAsync(cancellation)) return;
        }

        show("Ollama başlatılıyor…");
        var start = new ProcessStartInfo(executable, "serve") { CreateNoWindow = true, UseShellExecute = false };
        if (!string.IsNullOrEmpty(runtime?.ModelsDirectory)) start.Environment["OLLAMA_MODELS"] = runtime.ModelsDirectory;
        Process? process;
        try
        {
            process = Process.Start(start);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            throw new LinkError("Ollama başlatılamadı: " + executable, 503);
        }
        using (process)
        {
            while (!await AnswersAsync(cancellation))
            {
                // A server that quit (for example another one took the port) would otherwise be
                // polled until the job's own deadline.
                if (process is null || process.HasExited)
                    throw new LinkError("Ollama başlatıldı ama yanıt vermedi.", 503);
                await Task.Delay(TimeSpan.FromMilliseconds(700), cancellation);
            }
        }
        show("Ollama hazır.");
    }

    public static async Task InstallModelAsync(string model, Action<string> show, CancellationToken cancellation)
    {
        show(model + " indiriliyor…");
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(Ollama, "api/pull"))
            {
                Content = Body(new { model, stream = true })
            };
            // The status is not checked: Ollama reports a failure as an "error" line either way.
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
            using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellation));
            var shown = -1L;
            while (await reader.ReadLineAsync(cancellation) is { } line)
            {
                if (line.Length == 0) continue;
                using var json = JsonDocument.Parse(line);
                var root = json.RootElement;
                if (GetString(root, "error") is { Length: > 0 } error)
                    throw new LinkError($"{model} indirilemedi: {HostState.Clean(error, 200)}", 502);
                if (GetString(root, "status") == "success") return;
                // Each layer reports its own total, and the percent is only shown when it moves.
                if (Child(root, "total") is { ValueKind: JsonValueKind.Number } total && total.TryGetInt64(out var all) && all > 0 &&
                    Child(root, "completed") is { ValueKind: JsonValueKind.Number } done && done.TryGetInt64(out var part))
                {
                    var percent = Math.Clamp(part * 100 / all, 0, 100);
                    if (percent == shown) continue;
                    shown = percent;
                    show($"{model} indiriliyor · %{percent}");
                }
            }
            throw new LinkError(model + " indirilemedi: Ollama indirmeyi tamamlamadı.", 502);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or JsonException)
        {
            throw new LinkError(model + " indirilemedi. Ollama'nın çalıştığını kontrol edin.", 502);
        }
    }

    public static async Task<string> ChatAsync(AgentProfile profile, AgentMessage[] messages, string[] commandIds, CancellationToken cancellation)
    {
        var local = profile.Kind == "local";
        HttpRequestMessage request;
        if (local)
        {
            // Ollama's structured output holds the model to the reply shape and to the offered
            // IDs; "" means no action.
            var format = new
            {
                type = "object",
                properties = new
                {
                    reply = new { type = "string" },
                    command = new { type = "string", @enum = commandIds.Prepend("").ToArray() }
                },
                required = new[] { "reply", "command" }
            };
            request = new HttpRequestMessage(HttpMethod.Post, new Uri(Ollama, "api/chat"))
            {
                Content = Body(new { model = profile.Model, messages, stream = false, format })
            };
        }
        else
        {
            if (profile.Endpoint is null || profile.ProtectedKey is null)
                throw new LinkError("API profili eksik. Agent'ı yeniden kurun.", 409);
            string key;
            try
            {
                key = HostState.Unprotect(profile.ProtectedKey);
            }
            catch (Exception exception) when (exception is CryptographicException or FormatException)
            {
                throw new LinkError("API anahtarı bu Windows kullanıcısında açılamadı. Agent'ı yeniden kurun.", 409);
            }
            request = new HttpRequestMessage(HttpMethod.Post, new Uri(profile.Endpoint.TrimEnd('/') + "/chat/completions"))
            {
                Content = Body(new { model = profile.Model, messages }),
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", key) }
            };
        }

        using (request)
        {
            try
            {
                using var response = await Http.SendAsync(request, cancellation);
                if (!response.IsSuccessStatusCode)
                    throw new LinkError(response.StatusCode switch
                    {
                        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "Sağlayıcı API anahtarını reddetti.",
                        HttpStatusCode.NotFound when local => profile.Model + " Ollama'da yüklü değil. Agent'ı yeniden kurun.",
                        HttpStatusCode.TooManyRequests => "Sağlayıcı istek sınırına ulaşıldı. Biraz sonra deneyin.",
                        var status => $"Model isteği reddedildi (HTTP {(int)status})."
                    }, 502);
                using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation));
                var message = local
                    ? Child(json.RootElement, "message")
                    : Child(json.RootElement, "choices") is { ValueKind: JsonValueKind.Array } choices && choices.GetArrayLength() > 0
                        ? Child(choices[0], "message")
                        : default;
                return GetString(message, "content");
            }
            catch (Exception exception) when (exception is HttpRequestException or IOException or JsonException)
            {
                throw new LinkError(local ? "Ollama'ya ulaşılamadı." : "Sağlayıcıya ulaşılamadı veya yanıtı okunamadı.", 502);
            }
        }
    }

    public static string GetString(JsonElement element, string name) =>
        Child(element, name) is { ValueKind: JsonValueKind.String } value ? value.GetString()! : "";

    public static LocalRuntime ValidateRuntime(string executable, string modelsDirectory)
    {
        if (!Path.IsPathFullyQualified(executable) || !Path.GetFileName(executable).Equals("ollama.exe", StringComparison.OrdinalIgnoreCase))
            throw new LinkError("Ollama programı olarak tam yoluyla ollama.exe dosyasını seçin.");
        if (!File.Exists(executable))
            throw new LinkError("Seçilen ollama.exe bulunamadı.");
        if (modelsDirectory.Length > 0 && (!Path.IsPathFullyQualified(modelsDirectory) || !Directory.Exists(modelsDirectory)))
            throw new LinkError("Seçilen model klasörü bulunamadı.");
        return new LocalRuntime(Path.GetFullPath(executable), modelsDirectory.Length > 0 ? Path.GetFullPath(modelsDirectory) : null);
    }

    /// <summary>
    /// A missing or non-object element gives default, whose ValueKind is Undefined.
    /// </summary>
    private static JsonElement Child(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : default;

    private static StringContent Body(object value) =>
        new(JsonSerializer.Serialize(value, HostState.Json), Encoding.UTF8, "application/json");

    private static async Task<bool> AnswersAsync(CancellationToken cancellation)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        limit.CancelAfter(TimeSpan.FromSeconds(2));
        try
        {
            using var response = await Http.GetAsync(new Uri(Ollama, "api/version"), limit.Token);
            return response.IsSuccessStatusCode;
        }
        catch (Exception exception) when (exception is HttpRequestException ||
            exception is OperationCanceledException && !cancellation.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// The chosen program, else the places the window's Ollama text names: the standard per-user
    /// install, then the folders of the user's PATH as the registry holds it.
    /// </summary>
    private static string? FindOllama(LocalRuntime? runtime)
    {
        if (runtime is not null) return File.Exists(runtime.Executable) ? runtime.Executable : null;
        var standard = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Ollama", "ollama.exe");
        if (File.Exists(standard)) return standard;
        if (!OperatingSystem.IsWindows()) return null;
        // Read from the registry rather than this process's PATH, which predates an install made
        // while MiviVel runs.
        using var key = Registry.CurrentUser.OpenSubKey("Environment");
        var path = key?.GetValue("Path") as string ?? "";
        return path.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(folder => Environment.ExpandEnvironmentVariables(folder.Trim('"')))
            .Where(Path.IsPathFullyQualified)
            .Select(folder => Path.Combine(folder, "ollama.exe"))
            .FirstOrDefault(File.Exists);
    }
}
