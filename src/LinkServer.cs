using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace MiviVel;

/// <summary>
/// Serves the phone API over HTTPS with the pinned certificate, and answers discovery on a local
/// network. One listener at a time.
/// </summary>
internal sealed class LinkServer(HostState state, DesktopCommands desktop, AgentService agents) : IAsyncDisposable
{
    public const string Version = "1.0.0";
    public const int Port = 48172;
    private readonly SemaphoreSlim gate = new(1, 1);
    private WebApplication? app;
    private LocalDiscovery? discovery;

    public LinkNetwork? Network { get; private set; }

    public async Task StartAsync(LinkNetwork network)
    {
        await gate.WaitAsync();
        try
        {
            await StopAsync();
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.Limits.MaxRequestBodySize = 64 * 1024;
                kestrel.Listen(network.Address, Port, listen => listen.UseHttps(state.Certificate));
            });
            var web = builder.Build();
            Map(web, network);
            // A failed bind throws here, before Network is set, and MainWindow falls back to loopback.
            try
            {
                await web.StartAsync();
            }
            catch
            {
                await web.DisposeAsync();
                throw;
            }
            app = web;
            if (network.Id != LinkNetwork.Loopback.Id && !network.Tailnet)
            {
                // Discovery is a convenience: a busy UDP port leaves the HTTPS listener running,
                // and Diagnostics reports discovery as off.
                try { discovery = new LocalDiscovery(network, state.Pin); }
                catch (SocketException) { }
            }
            Network = network;
        }
        finally
        {
            gate.Release();
        }
    }

    public ConnectionDiagnostics Diagnostics()
    {
        var saved = state.Snapshot;
        var network = Network;
        using var process = Process.GetCurrentProcess();
        return new ConnectionDiagnostics(Environment.MachineName, Version, DateTimeOffset.Now,
            (long)(DateTime.Now - process.StartTime).TotalSeconds, Environment.TickCount64 / 1000,
            saved.Paused, saved.Phones.Length,
            network is null ? null : new NetworkDiagnostics(LinkNetwork.UsesAutomatic(saved) ? "automatic" : "chosen",
                network.Label, network.Address.ToString(), Port, network.Cidr, discovery is not null),
            saved.Access, agents.ProfileInfo());
    }

    public async ValueTask DisposeAsync()
    {
        await gate.WaitAsync();
        try
        {
            await StopAsync();
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task StopAsync()
    {
        Network = null;
        if (discovery is not null) await discovery.DisposeAsync();
        discovery = null;
        if (app is null) return;
        // Requests still waiting on a dialog or a model get a short grace period, not the host's
        // default shutdown wait.
        using (var grace = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
            await app.StopAsync(grace.Token);
        await app.DisposeAsync();
        app = null;
    }

    private void Map(WebApplication web, LinkNetwork network)
    {
        web.Use(async (context, next) =>
        {
            try
            {
                if (!network.Allows(context.Connection.RemoteIpAddress))
                    throw new LinkError("Bu ağdan bağlanmaya izin verilmiyor.", 403);
                // Every route but pairing belongs to a paired phone.
                if (context.Request.Path != "/pair")
                    context.Items[nameof(Phone)] = state.Authenticate(context.Request.Headers.Authorization.ToString())
                        ?? throw new LinkError("Telefon eşleşmesi geçersiz. PC'yi yeniden ekleyin.", 401);
                await next(context);
            }
            catch (LinkError error)
            {
                await Fail(context, error.Status, error.Message);
            }
            catch (JsonException)
            {
                await Fail(context, 400, "İstek gövdesi okunamadı.");
            }
            catch (BadHttpRequestException error)
            {
                await Fail(context, error.StatusCode, "İstek gövdesi okunamadı.");
            }
        });

        web.MapPost("/pair", async context =>
        {
            var body = await Read<PairBody>(context);
            await Write(context, state.Pair(body.Secret, body.Name, body.RequestId));
        });
        web.MapGet("/diagnostics", context =>
        {
            state.Require(Caller(context), Scope.Basics);
            return Write(context, Diagnostics());
        });
        web.MapGet("/commands", context =>
        {
            state.Require(Caller(context), Scope.Basics);
            var access = state.Snapshot.Access;
            return Write(context, DesktopCommands.Catalog.Where(command => access.Allows(command.Scope))
                .Select(command => new { command.Id, command.Title, command.Group, command.Description, command.Confirm }));
        });
        web.MapPost("/commands/{id}", async context =>
            await Write(context, await desktop.RunAsync(Caller(context), Route(context), Confirmed(context), context.RequestAborted)));
        web.MapGet("/events", context => Write(context, state.GetEvents(Caller(context),
            Number(context, "after") ?? 0, Query(context, "paged") == "true", Number(context, "before"))));
        web.MapPost("/input", async context =>
        {
            desktop.Input(Caller(context), await Read<InputRequest>(context));
            context.Response.StatusCode = StatusCodes.Status204NoContent;
        });
        web.MapGet("/screen", async context => await Image(context, await desktop.ScreenAsync(Caller(context))));
        web.MapPost("/camera", async context =>
            await Image(context, await desktop.CameraAsync(Caller(context), context.RequestAborted)));
        web.MapPost("/clipboard", async context =>
        {
            await desktop.SetClipboardAsync(Caller(context), (await Read<TextBody>(context)).Text);
            context.Response.StatusCode = StatusCodes.Status204NoContent;
        });
        web.MapGet("/agent", async context =>
            await Write(context, await agents.InfoAsync(Caller(context), context.RequestAborted)));
        web.MapPost("/agent/setup", async context =>
            await Write(context, agents.RequestSetup(Caller(context), await Read<AgentSetupRequest>(context))));
        web.MapPost("/agent/run", async context =>
            await Write(context, agents.Run(Caller(context), (await Read<TextBody>(context)).Text)));
        web.MapGet("/agent/jobs/latest", context => Write(context, agents.GetLatestJob(Caller(context))));
        web.MapGet("/agent/jobs/{id}", context => Write(context, agents.GetJob(Caller(context), Route(context))));
        web.MapPost("/agent/jobs/{id}/cancel", context =>
        {
            agents.Cancel(Caller(context), Route(context));
            context.Response.StatusCode = StatusCodes.Status204NoContent;
            return Task.CompletedTask;
        });
        web.MapPost("/agent/jobs/{id}/apply", async context =>
            await Write(context, await agents.ApplyAsync(Caller(context), Route(context), Confirmed(context), context.RequestAborted)));
    }

    private static Phone Caller(HttpContext context) => (Phone)context.Items[nameof(Phone)]!;

    private static string Route(HttpContext context) => (string)context.Request.RouteValues["id"]!;

    private static string Query(HttpContext context, string name) => context.Request.Query[name].ToString();

    private static bool Confirmed(HttpContext context) => Query(context, "confirmed") == "true";

    private static long? Number(HttpContext context, string name)
    {
        var value = Query(context, name);
        if (value.Length == 0) return null;
        return long.TryParse(value, out var number) ? number : throw new LinkError($"{name} değeri geçersiz.");
    }

    private static async Task<T> Read<T>(HttpContext context) where T : class =>
        await JsonSerializer.DeserializeAsync<T>(context.Request.Body, HostState.Json, context.RequestAborted)
            ?? throw new LinkError("İstek gövdesi boş.");

    private static Task Write(HttpContext context, object value) =>
        context.Response.WriteAsJsonAsync(value, HostState.Json, context.RequestAborted);

    private static Task Image(HttpContext context, byte[] jpeg)
    {
        context.Response.ContentType = "image/jpeg";
        return context.Response.Body.WriteAsync(jpeg, context.RequestAborted).AsTask();
    }

    private static Task Fail(HttpContext context, int status, string message)
    {
        context.Response.StatusCode = status;
        return Write(context, new { error = message });
    }

    private sealed record PairBody(string? Secret, string? Name, string? RequestId);

    private sealed record TextBody(string? Text);
}
