/*
 * Keeps one per-user link state in state.json. An exclusive lock file lets only one instance of
 * the class own the directory. A self-signed certificate has its SHA-256 published as Pin. Phones
 * pair by redeeming a short-lived invite secret, then authenticate with a bearer token whose hash
 * is stored. Every mutation builds a new SavedState with `with` and passes it to Save under
 * `gate`. Changed is raised after the lock is released. An event log capped at EventCapacity is
 * read incrementally per phone through GetEvents.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiviVel;

internal sealed class HostState : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads; MaxDepth 16 bounds nesting
    /// when state.json is deserialized.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 16 };
    public static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calvozo", "Link");
    /// <summary>
    /// AppendEvent keeps at most this many events, and Validate rejects a file holding more.
    /// </summary>
    private const int EventCapacity = 200;
    /// <summary>
    /// Queries take one extra item beyond this size, so a 61st result only signals hasMore or
    /// hasOlder.
    /// </summary>
    private const int EventPageSize = 60;
    private readonly string path;
    /// <summary>
    /// Opened with FileShare.None and held until Dispose, so a second HostState on the same
    /// directory fails in the constructor.
    /// </summary>
    private readonly FileStream writerLock;
    /// <summary>
    /// Guards state, invite, completedPair and disposed; every read or write of them goes through
    /// this lock.
    /// </summary>
    private readonly object gate = new();
    private SavedState state;
    private bool disposed;
    /// <summary>
    /// Holds only the SHA-256 of the invite secret. A new CreateInvite replaces it, and a
    /// successful Pair, a pause change or InvalidateInvite clears it.
    /// </summary>
    private Invite? invite;
    /// <summary>
    /// Lets a retried Pair with the same request id, name and secret get the same phone and token
    /// back within 20 seconds.
    /// </summary>
    private CompletedPair? completedPair;

    public X509Certificate2 Certificate { get; }
    public string Pin { get; }

    public event Action? Changed;

    public HostState(string? storageDirectory = null)
    {
        string directory = storageDirectory ?? DirectoryPath;
        Directory.CreateDirectory(directory);
        path = Path.Combine(directory, "state.json");
        try
        {
            // Low word 32 or 33 of HResult is the Windows sharing or lock violation, raised when
            // another process already holds state.lock.
            writerLock = new FileStream(Path.Combine(directory, "state.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException exception) when ((exception.HResult & 0xFFFF) is 32 or 33)
        {
            throw new IOException("MiviVel bu Windows kullanıcısının başka bir oturumunda açık.", exception);
        }
        try
        {
            // A missing file starts from SavedState.Empty, which still passes through Validate; a
            // JSON null becomes an IOException.
            state = File.Exists(path)
                ? JsonSerializer.Deserialize<SavedState>(File.ReadAllText(path), Json)
                    ?? throw new IOException("Ayarlar okunamadı.")
                : SavedState.Empty;
            Validate(state);
            Certificate = LoadCertificate(directory);
            // Lowercase hex of the DER certificate hash, always 64 characters; it is embedded in
            // every invite payload.
            Pin = Convert.ToHexStringLower(SHA256.HashData(Certificate.RawData));
        }
        catch
        {
            // Releases the lock file when loading fails, so a later attempt is not blocked by this
            // half-built instance.
            writerLock.Dispose();
            throw;
        }
    }

    public SavedState Snapshot { get { lock (gate) return state; } }
    /// <summary>
    /// Reading this also drops an expired completedPair as a side effect.
    /// </summary>
    public bool InviteActive { get { lock (gate) { var now = DateTimeOffset.UtcNow; if (completedPair?.Expires <= now) completedPair = null; return invite?.Expires > now; } } }

    public void SetNetwork(LinkNetwork network)
    {
        // The automatic network stores no address. The invite is cleared because its payload
        // carries the host address.
        Update(current => current with { Network = network.Id, NetworkAddress = network.Id == LinkNetwork.Automatic.Id ? null : network.Address.ToString() });
        InvalidateInvite();
    }
    public void SetAccess(Access access) => Update(current => current with { Access = access });
    public void SetAgent(AgentProfile? agent) => Update(current => current with { Agent = agent });
    public void SetRuntime(LocalRuntime? runtime) => Update(current => current with { Runtime = runtime });
    /// <summary>
    /// Unlike the single-argument overload, this checks that the phone is still paired, access is
    /// not paused and the Agent scope is allowed before saving.
    /// </summary>
    public void SetAgent(Phone phone, AgentProfile agent)
    {
        lock (gate) { RequireCurrent(phone, Scope.Agent); Save(state with { Agent = agent }); }
        Changed?.Invoke();
    }
    public void RequireAgentProfile(Phone phone, string profileId)
    {
        // Status 409 tells the phone the active profile id no longer matches the one it used.
        lock (gate) { RequireCurrent(phone, Scope.Agent); if (state.Agent?.Id != profileId) throw new LinkError("Etkin agent profili değişti.", 409); }
    }
    public void SetPaused(bool paused)
    {
        lock (gate)
        {
            // An unchanged value returns early, so no event is logged and Changed is not raised.
            if (state.Paused == paused) return;
            Save(AppendEvent(state with { Paused = paused }, "system", paused
                ? "PC erişimi duraklatıldı" : "PC erişimi yeniden açıldı", "Erişim durumu Windows uygulamasından güncellendi.", null));
            invite = null;
            completedPair = null;
        }
        Changed?.Invoke();
    }
    public bool Revoke(string id)
    {
        bool changed;
        lock (gate)
        {
            // Events addressed to the revoked phone are removed with it; events with a null
            // PhoneId stay.
            var remaining = state.Phones.Where(phone => phone.Id != id).ToArray();
            changed = remaining.Length != state.Phones.Length;
            if (changed)
            {
                Save(state with { Phones = remaining, Events = state.Events.Where(item => item.PhoneId != id).ToArray() });
                if (completedPair?.Phone.Id == id) completedPair = null;
            }
        }
        if (changed) Changed?.Invoke();
        return changed;
    }
    public void Require(Phone phone, Scope scope) { lock (gate) RequireCurrent(phone, scope); }

    /// <summary>
    /// Checks run in order: still paired (401), then not paused (423), then scope allowed (403).
    /// </summary>
    private void RequireCurrent(Phone phone, Scope scope)
    {
        if (!state.Phones.Any(item => item.Id == phone.Id)) throw new LinkError("Eşleşme iptal edildi.", 401);
        RequireNotPaused();
        if (!state.Access.Allows(scope)) throw new LinkError("Bu özellik için Windows uygulamasındaki izni açın.", 403);
    }
    private void RequireNotPaused()
    {
        if (state.Paused) throw new LinkError("PC erişimi Windows'tan duraklatıldı.", 423);
    }

    public Phone? Authenticate(string header)
    {
        // 50 characters is "Bearer " plus 43: RandomToken(32) gives 44 base64 characters with one
        // '=' that Encode trims.
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || header.Length != 50) return null;
        byte[] requested = SHA256.HashData(Encoding.UTF8.GetBytes(header[7..]));
        lock (gate)
            return state.Phones.FirstOrDefault(phone =>
                CryptographicOperations.FixedTimeEquals(requested, Convert.FromHexString(phone.TokenHash)));
    }

    /// <summary>
    /// Each call mints a fresh 24-byte secret, so the previous code stops working.
    /// </summary>
    public (string Code, DateTimeOffset Expires) CreateInvite(IPAddress address)
    {
        // 24 bytes encode to exactly 32 unpadded characters, matching the length Pair requires.
        string secret = RandomToken(24);
        DateTimeOffset expires = DateTimeOffset.UtcNow.AddMinutes(2);
        lock (gate)
        {
            RequireNotPaused();
            invite = new Invite(SHA256.HashData(Encoding.UTF8.GetBytes(secret)), expires);
        }
        var payload = new { v = 1, host = address.ToString(), port = LinkServer.Port, pin = Pin, secret, name = Environment.MachineName };
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        // The code is "KL1:" followed by base64url JSON carrying host, port, pin, the plain secret
        // and the machine name.
        return ("KL1:" + Encode(bytes), expires);
    }

    public void InvalidateInvite() { lock (gate) invite = null; }

    public object Pair(string? secret, string? name, string? requestId)
    {
        // The length checks reject malformed input before any hashing or locking.
        if (secret?.Length != 32) throw new LinkError("Eşleştirme kodu geçersiz.", 401);
        if (requestId is not null && (requestId.Length != 32 || !requestId.All(Uri.IsHexDigit)))
            throw new LinkError("Eşleştirme istek kimliği geçersiz.", 400);
        name = Clean(name, 48);
        if (name.Length == 0) throw new LinkError("Telefona bir ad verin.", 400);
        byte[] requested = SHA256.HashData(Encoding.UTF8.GetBytes(secret));
        string? token;
        Phone phone;
        DateTimeOffset now;
        CompletedPair? replay;
        lock (gate)
        {
            RequireNotPaused();
            now = DateTimeOffset.UtcNow;
            replay = completedPair;
            // The replay is checked before the invite, because a successful pairing has already
            // cleared the invite; a match returns the stored token without adding a phone.
            if (replay is not null && replay.Expires > now && requestId == replay.RequestId
                && name == replay.Phone.Name
                && CryptographicOperations.FixedTimeEquals(requested, replay.Hash))
                return PairResult(replay.Phone, replay.Token);
            if (invite is null || invite.Expires <= now ||
                !CryptographicOperations.FixedTimeEquals(requested, invite.Hash))
                throw new LinkError("Kod geçersiz, kullanılmış veya süresi dolmuş. PC'de yeni kod oluşturun.", 401);
            // The limit of eight phones matches the maximum Validate accepts on load.
            if (state.Phones.Length >= 8) throw new LinkError("Sekiz telefon sınırına ulaşıldı.", 409);
            token = RandomToken(32);
            // After is the cursor before the pairing event. With Cursor 41, After is 41 and the
            // new event 42 is still visible to the phone.
            phone = new Phone(Guid.NewGuid().ToString("N"), name,
                Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token))), now, state.Cursor);
            Save(AppendEvent(state with { Phones = [.. state.Phones, phone] }, "pair",
                "Telefon eşleşti", $"{name} artık bu PC'ye bağlanabilir.", null));
            // Without a request id, no retry window is kept.
            completedPair = requestId is null ? null
                : new CompletedPair(requested, requestId, phone, token, now.AddSeconds(20));
            // Clearing the invite makes each invite single-use.
            invite = null;
        }
        // Raised after the lock is released, so handlers run outside `gate`.
        Changed?.Invoke();
        return PairResult(phone, token);
    }

    private static object PairResult(Phone phone, string token) =>
        new { phone.Id, token, cursor = phone.After, pc = Environment.MachineName };

    public object GetEvents(Phone phone, long after, bool paged, long? before)
    {
        lock (gate)
        {
            RequireCurrent(phone, Scope.Basics);
            // Taking the larger value means a phone never receives events from before its pairing,
            // whatever `after` it sends.
            long start = Math.Max(after, phone.After);
            var pending = state.Events.Where(item => item.Id > start && (before is null || item.Id < before.Value)
                && (item.PhoneId is null || item.PhoneId == phone.Id));
            // Paged reads go oldest-first from start, and unpaged reads take the newest items.
            // With 100 matches, paged returns the first 60 with hasMore; unpaged returns the last
            // 60 with hasOlder.
            var values = (paged ? pending.Take(EventPageSize + 1) : pending.TakeLast(EventPageSize + 1)).ToArray();
            bool hasMore = paged && values.Length > EventPageSize;
            bool hasOlder = !paged && values.Length > EventPageSize;
            if (hasMore) values = values[..EventPageSize];
            if (hasOlder) values = values[^EventPageSize..];
            // A full log whose oldest id is past start+1 has dropped events. With ids 301..500 and
            // start 250, historyGap is true.
            bool historyGap = paged && state.Events.Length == EventCapacity
                && start < state.Events[0].Id - 1;
            // With more pages, the cursor is the last returned id so the next page resumes there;
            // otherwise it is the global cursor.
            return new { cursor = hasMore ? values[^1].Id : state.Cursor, hasMore, hasOlder, historyGap,
                events = values.Select(item => new { item.Id, item.Kind, item.Title, item.Text, item.At }).ToArray() };
        }
    }

    public void AddEvent(string kind, string title, string text, string? phoneId = null) =>
        Update(current => AppendEvent(current, kind, title, text, phoneId));

    private static SavedState AppendEvent(SavedState current, string kind, string title, string text, string? phoneId)
    {
        // An event for an unknown phone returns the same reference, so Save skips the write.
        if (phoneId is not null && !current.Phones.Any(phone => phone.Id == phoneId)) return current;
        long id = current.Cursor + 1;
        var item = new LinkEvent(id, kind, Clean(title, 100), Clean(text, 320), DateTimeOffset.UtcNow, phoneId);
        // Keeping 199 and appending gives at most 200. Cursor only grows, so ids stay unique after
        // trimming or ClearEvents.
        return current with { Cursor = id, Events = current.Events.TakeLast(EventCapacity - 1).Append(item).ToArray() };
    }

    public void ClearEvents() => Update(current => current with { Events = [] });

    /// <summary>
    /// Control characters are removed before truncation and trimming happens last, so the result
    /// can be shorter than the limit.
    /// </summary>
    public static string Clean(string? value, int limit) => string.Concat((value ?? "").Where(c => !char.IsControl(c)).Take(limit)).Trim();

    /// <summary>
    /// DPAPI with CurrentUser scope, so only the same Windows user can run Unprotect on the value.
    /// </summary>
    public static string Protect(string secret) => Convert.ToBase64String(
        ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), null, DataProtectionScope.CurrentUser));
    public static string Unprotect(string secret) => Encoding.UTF8.GetString(
        ProtectedData.Unprotect(Convert.FromBase64String(secret), null, DataProtectionScope.CurrentUser));

    private void Update(Func<SavedState, SavedState> change)
    {
        // The change runs under the lock. Changed fires even when the change returned the same
        // state.
        lock (gate) Save(change(state));
        Changed?.Invoke();
    }
    private void Save(SavedState next)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // A reference-equal state means nothing changed, so the file is not rewritten.
        if (ReferenceEquals(state, next)) return;
        // The file is written to a temporary path, flushed to disk and then moved over state.json,
        // so the file holds either the old or the new content. The in-memory state changes only
        // after the move succeeds.
        string temporary = path + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, next, Json);
            stream.Flush(true);
        }
        File.Move(temporary, path, true);
        state = next;
    }

    private static void Validate(SavedState saved)
    {
        // Besides the null and range checks, the last clause requires event ids to be strictly
        // increasing, since they must equal their distinct sorted sequence.
        if (saved.Access is null || string.IsNullOrWhiteSpace(saved.Network) || saved.Cursor < 0 ||
            saved.Phones is null || saved.Phones.Length > 8 ||
            saved.Events is null || saved.Events.Length > EventCapacity ||
            saved.Phones.Any(phone => phone is null || !IsHex(phone.Id, 32) || !IsHex(phone.TokenHash, 64) ||
                phone.Name is null || phone.Name.Length > 48 || phone.After < 0 || phone.After > saved.Cursor) ||
            saved.Phones.Select(phone => phone.Id).Distinct().Count() != saved.Phones.Length ||
            saved.Events.Any(item => item is null || item.Id <= 0 || item.Id > saved.Cursor ||
                item.Kind is null || item.Title is null || item.Text is null) ||
            !saved.Events.Select(item => item.Id).SequenceEqual(
                saved.Events.Select(item => item.Id).Distinct().OrderBy(id => id)))
            throw new IOException("Kayıtlı ayarlar geçersiz. state.json dosyasını yedekten geri yükleyin; mevcut eşleşmeler korunuyor.");
    }

    /// <summary>
    /// Requires the exact length; upper- or lowercase ASCII hex digits are both accepted.
    /// </summary>
    internal static bool IsHex(string? value, int length) =>
        value?.Length == length && value.All(char.IsAsciiHexDigit);

    private static X509Certificate2 LoadCertificate(string directory)
    {
        string identity = Path.Combine(directory, "identity.bin");
        if (File.Exists(identity))
        {
            byte[] stored = ProtectedData.Unprotect(File.ReadAllBytes(identity), null, DataProtectionScope.CurrentUser);
            var loaded = X509CertificateLoader.LoadPkcs12(stored, null,
                X509KeyStorageFlags.UserKeySet);
            // A stored certificate is reused only while more than five days remain before it
            // expires; otherwise a new one is made, and Pin changes.
            if (loaded.NotAfter > DateTime.Now.AddDays(5)) return loaded;
            loaded.Dispose();
        }
        using var rsa = RSA.Create(3072);
        var request = new CertificateRequest("CN=MiviVel", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new("1.3.6.1.5.5.7.3.1")], false));
        // The start time is ten minutes in the past so a clock running slightly behind still sees
        // the certificate as valid; it lasts five years.
        using var generated = request.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddMinutes(-10), DateTimeOffset.UtcNow.AddYears(5));
        byte[] pfx = generated.Export(X509ContentType.Pfx);
        // The PFX is stored DPAPI-protected and written through a temporary file, so a crash does
        // not leave a partial identity.bin.
        File.WriteAllBytes(identity + ".tmp", ProtectedData.Protect(pfx, null, DataProtectionScope.CurrentUser));
        File.Move(identity + ".tmp", identity, true);
        // Reloading from the exported bytes gives a certificate with its private key that outlives
        // the disposed `generated`.
        return X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.UserKeySet);
    }

    public static string RandomToken(int length) => Encode(RandomNumberGenerator.GetBytes(length));
    /// <summary>
    /// Base64url without padding, so tokens fit in headers and URLs.
    /// </summary>
    private static string Encode(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private sealed record Invite(byte[] Hash, DateTimeOffset Expires);
    private sealed record CompletedPair(byte[] Hash, string RequestId, Phone Phone, string Token, DateTimeOffset Expires);

    public void Dispose()
    {
        lock (gate)
        {
            // Repeated calls return early. Later writes through Save throw
            // ObjectDisposedException.
            if (disposed) return;
            disposed = true;
            invite = null;
            completedPair = null;
            Certificate.Dispose();
            writerLock.Dispose();
        }
    }
}
