using System.Net;
using System.Text.Json;

namespace MiviVel.Tests;

/// <summary>
/// A HostState in a folder of its own, deleted afterwards, and the phone's side of pairing.
/// </summary>
internal sealed class TestState : IDisposable
{
    private readonly DirectoryInfo folder = Directory.CreateTempSubdirectory("mivivel-");

    public TestState() => State = new HostState(folder.FullName);

    public HostState State { get; }

    public string Folder => folder.FullName;

    /// <summary>The invite code's JSON, read as the phone reads it.</summary>
    public static JsonElement ReadInvite(string code)
    {
        Assert.StartsWith("KL1:", code);
        string text = code[4..].Replace('-', '+').Replace('_', '/');
        return JsonDocument.Parse(Convert.FromBase64String(text.PadRight((text.Length + 3) / 4 * 4, '='))).RootElement;
    }

    public static JsonElement ToJson(object value) => JsonSerializer.SerializeToElement(value, HostState.Json);

    /// <summary>Pairs a phone with a fresh invite and returns it with its token.</summary>
    public (Phone Phone, string Token) Pair(string name)
    {
        var secret = ReadInvite(State.CreateInvite(IPAddress.Loopback).Code).GetProperty("secret").GetString();
        var token = ToJson(State.Pair(secret, name, null)).GetProperty("token").GetString()!;
        return (State.Authenticate("Bearer " + token)!, token);
    }

    public void Dispose()
    {
        State.Dispose();
        folder.Delete(true);
    }
}
