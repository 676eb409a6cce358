using System.Net;
using System.Text.Json;

namespace MiviVel.Tests;

public class HostStateTests
{
    [Fact]
    public void InviteCodePairsOnceAndItsTokenAuthenticatesUntilRevoked()
    {
        using var test = new TestState();
        var state = test.State;
        var invite = TestState.ReadInvite(state.CreateInvite(IPAddress.Parse("192.168.1.20")).Code);
        Assert.Equal("192.168.1.20", invite.GetProperty("host").GetString());
        Assert.Equal(48172, invite.GetProperty("port").GetInt32());
        Assert.Equal(state.Pin, invite.GetProperty("pin").GetString());
        var secret = invite.GetProperty("secret").GetString();
        var requestId = new string('a', 32);

        var first = TestState.ToJson(state.Pair(secret, "Pixel", requestId));
        var token = first.GetProperty("token").GetString();
        Assert.Equal("Pixel", state.Authenticate("Bearer " + token)?.Name);

        // A retry of the same request gets the same phone back; any other use of the code fails.
        var retry = TestState.ToJson(state.Pair(secret, "Pixel", requestId));
        Assert.Equal(first.GetProperty("id").GetString(), retry.GetProperty("id").GetString());
        Assert.Equal(token, retry.GetProperty("token").GetString());
        Assert.Equal(401, Assert.Throws<LinkError>(() => state.Pair(secret, "Pixel", new string('b', 32))).Status);
        Assert.Single(state.Snapshot.Phones);

        Assert.True(state.Revoke(first.GetProperty("id").GetString()!));
        Assert.Null(state.Authenticate("Bearer " + token));
    }

    [Fact]
    public void PausedAccessRefusesPairingAndReads()
    {
        using var test = new TestState();
        var (phone, _) = test.Pair("Pixel");
        var secret = TestState.ReadInvite(test.State.CreateInvite(IPAddress.Loopback).Code).GetProperty("secret").GetString();
        test.State.SetPaused(true);
        Assert.Equal(423, Assert.Throws<LinkError>(() => test.State.Pair(secret, "Other", null)).Status);
        Assert.Equal(423, Assert.Throws<LinkError>(() => test.State.GetEvents(phone, 0, true, null)).Status);
        Assert.Equal(423, Assert.Throws<LinkError>(() => test.State.CreateInvite(IPAddress.Loopback)).Status);
    }

    [Fact]
    public void InboxPagesForwardAndShowsOnlyThePhonesOwnEvents()
    {
        using var test = new TestState();
        var state = test.State;
        state.AddEvent("message", "before", "paired later");
        var (phone, _) = test.Pair("Pixel");
        var (other, _) = test.Pair("Other");
        state.AddEvent("message", "private", "for the other phone", other.Id);
        for (int i = 0; i < 100; i++) state.AddEvent("message", "n" + i, "");

        var page = TestState.ToJson(state.GetEvents(phone, 0, true, null));
        var events = page.GetProperty("events").EnumerateArray().ToArray();
        Assert.Equal(60, events.Length);
        Assert.True(page.GetProperty("hasMore").GetBoolean());
        Assert.Equal(events[^1].GetProperty("id").GetInt64(), page.GetProperty("cursor").GetInt64());
        var titles = events.Select(item => item.GetProperty("title").GetString()).ToArray();
        Assert.DoesNotContain("before", titles);
        Assert.DoesNotContain("private", titles);
        Assert.Contains("Telefon eşleşti", titles);

        var next = TestState.ToJson(state.GetEvents(phone, page.GetProperty("cursor").GetInt64(), true, null));
        Assert.False(next.GetProperty("hasMore").GetBoolean());
        Assert.Equal(state.Snapshot.Cursor, next.GetProperty("cursor").GetInt64());

        var newest = TestState.ToJson(state.GetEvents(phone, 0, false, null));
        Assert.True(newest.GetProperty("hasOlder").GetBoolean());
        Assert.Equal("n99", newest.GetProperty("events").EnumerateArray().Last().GetProperty("title").GetString());
    }

    [Fact]
    public void HistoryGapWhenTheFullStoreDroppedUnreadEvents()
    {
        using var test = new TestState();
        var (phone, _) = test.Pair("Pixel");
        for (int i = 0; i < 230; i++) test.State.AddEvent("message", "n" + i, "");
        long first = test.State.Snapshot.Events[0].Id;
        Assert.True(TestState.ToJson(test.State.GetEvents(phone, first - 2, true, null)).GetProperty("historyGap").GetBoolean());
        Assert.False(TestState.ToJson(test.State.GetEvents(phone, first - 1, true, null)).GetProperty("historyGap").GetBoolean());
    }

    [Fact]
    public void SavedStateThatBreaksARuleIsRefusedOnLoad()
    {
        var phones = Enumerable.Range(0, 9).Select(i => new Phone(Guid.NewGuid().ToString("N"), "p" + i,
            new string('0', 64), DateTimeOffset.UtcNow, 0)).ToArray();
        var at = DateTimeOffset.UtcNow;
        LinkEvent[] unordered = [new(2, "system", "b", "", at, null!), new(1, "system", "a", "", at, null!)];
        foreach (var saved in new[]
                 {
                     SavedState.Empty with { Phones = phones },
                     SavedState.Empty with { Cursor = 2, Events = unordered }
                 })
        {
            var folder = Directory.CreateTempSubdirectory("mivivel-");
            File.WriteAllText(Path.Combine(folder.FullName, "state.json"), JsonSerializer.Serialize(saved, HostState.Json));
            Assert.Throws<IOException>(() => new HostState(folder.FullName));
            folder.Delete(true);
        }
    }
}
