using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace MiviVel.Tests;

/// <summary>
/// The phone API on the loopback listener, reached as a phone does: the certificate is accepted
/// only when it matches the pin in the invite.
/// </summary>
public class LinkServerTests
{
    private static HttpClient PhoneClient(string pin) => new(new SocketsHttpHandler
    {
        SslOptions = { RemoteCertificateValidationCallback = (_, certificate, _, _) =>
            certificate is not null && Convert.ToHexStringLower(SHA256.HashData(certificate.GetRawCertData())) == pin }
    }) { BaseAddress = new Uri("https://127.0.0.1:48172") };

    [Fact]
    public async Task PhonePairsWithTheInviteAndReadsItsInbox()
    {
        using var test = new TestState();
        await using var server = new LinkServer(test.State, null!, null!);
        await server.StartAsync(LinkNetwork.Loopback);
        var invite = TestState.ReadInvite(test.State.CreateInvite(IPAddress.Loopback).Code);
        using var client = PhoneClient(invite.GetProperty("pin").GetString()!);

        var paired = await client.PostAsJsonAsync("/pair", new { secret = invite.GetProperty("secret").GetString(), name = "Pixel", requestId = new string('f', 32) });
        Assert.Equal(HttpStatusCode.OK, paired.StatusCode);
        var token = (await paired.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();

        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var inbox = await client.GetFromJsonAsync<JsonElement>("/events?after=0&paged=true");
        Assert.Contains(inbox.GetProperty("events").EnumerateArray(), item => item.GetProperty("kind").GetString() == "pair");
    }

    [Fact]
    public async Task RequestsNeedAValidTokenAnOpenPcAndTheAccessSwitch()
    {
        using var test = new TestState();
        await using var server = new LinkServer(test.State, null!, null!);
        await server.StartAsync(LinkNetwork.Loopback);
        var (_, token) = test.Pair("Pixel");
        using var client = PhoneClient(test.State.Pin);

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/events")).StatusCode);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", HostState.RandomToken(32));
        var refused = await client.GetAsync("/events");
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.False(string.IsNullOrEmpty((await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString()));

        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/events?after=x")).StatusCode);
        async Task<string[]> Commands() => (await client.GetFromJsonAsync<JsonElement>("/commands"))
            .EnumerateArray().Select(item => item.GetProperty("id").GetString()!).ToArray();
        Assert.Equal(["ping", "lock", "power_cancel"], await Commands());
        test.State.SetAccess(new Access(Power: true));
        Assert.Equal(["ping", "lock", "power_cancel", "sleep", "restart", "shutdown"], await Commands());

        test.State.SetPaused(true);
        Assert.Equal((HttpStatusCode)423, (await client.GetAsync("/events")).StatusCode);
    }

    [Fact]
    public async Task ABusyPortThrowsAndLeavesTheServerStopped()
    {
        using var test = new TestState();
        await using var first = new LinkServer(test.State, null!, null!);
        await first.StartAsync(LinkNetwork.Loopback);
        await using var second = new LinkServer(test.State, null!, null!);
        await Assert.ThrowsAsync<IOException>(() => second.StartAsync(LinkNetwork.Loopback));
        Assert.Null(second.Network);
        Assert.Equal(LinkNetwork.Loopback, first.Network);
    }
}
