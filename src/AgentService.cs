/*
 * Runs agent work requested from a phone: setting up an agent profile after the owner confirms in
 * a Windows dialog, and sending a prompt to the configured model to get a reply and at most one
 * proposed desktop command. Each request becomes a Job in a dictionary, and its work runs on a
 * thread-pool task while the phone polls GetJob or GetLatestJob for a view of it. Job state is
 * changed under the gate lock, and CreateJob lets only one job run at a time across all phones. A
 * proposed command runs only through ApplyAsync, which rechecks the proposal both before and
 * inside the desktop run.
 */
using System.Linq;
using System.Text.Json;

namespace MiviVel;

internal sealed class AgentService(HostState state, DesktopCommands desktop, System.Windows.Threading.Dispatcher dispatcher)
{
    /// <summary>
    /// Lifetime of a command proposal in Environment.TickCount64 milliseconds (three minutes); View
    /// also clamps the remaining time shown to the phone to this range.
    /// </summary>
    const int ProposalLifetimeMillis = 180_000;

    private readonly HostState state = state;
    private readonly DesktopCommands desktop = desktop;
    private readonly System.Windows.Threading.Dispatcher dispatcher = dispatcher;
    /// <summary>
    /// Guards jobs, jobSequence and every Job's mutable fields; Finish, SetDetail and View take it
    /// again while callers already hold it, which works because Monitor locks are reentrant.
    /// </summary>
    private readonly object gate = new();
    private readonly System.Collections.Generic.Dictionary<string, Job> jobs = new();
    /// <summary>
    /// Incremented only in CreateJob; gives jobs a creation order used by GetLatestJob and by
    /// pruning of old jobs.
    /// </summary>
    private long jobSequence;

    /// <summary>
    /// One agent operation; Status starts as "running" and Finish moves it once to "done",
    /// "cancelled" or "error", while Proposal and ProposalDeadline are set only by RunAsync.
    /// </summary>
    private sealed class Job(long sequence, Phone phone, string mode, string profileId, string detail)
    {
        public string Id { get; } = System.Guid.NewGuid().ToString("N");
        public long Sequence { get; } = sequence;
        public Phone Phone { get; } = phone;
        public string Mode { get; } = mode;
        public string ProfileId { get; } = profileId;
        public System.Threading.CancellationTokenSource Cancellation { get; } = new();
        public string Status { get; set; } = "running";
        public string Detail { get; set; } = detail;
        public string? Reply { get; set; }
        public Command? Proposal { get; set; }
        public long ProposalDeadline { get; set; }
    }

    /// <summary>
    /// Shows the setup dialog: it receives the offer, a preparation routine taking a progress sink
    /// and token, and the job's token, and returns whether the user confirmed; if unset, SetupAsync
    /// ends the job with an error.
    /// </summary>
    public System.Func<
        SetupOffer,
        System.Func<System.Action<string>, System.Threading.CancellationToken, System.Threading.Tasks.Task>,
        System.Threading.CancellationToken,
        System.Threading.Tasks.Task<bool>>? PresentSetup { get; set; }

    /// <summary>
    /// Exposes only kind, name, model and endpoint, so the instructions and the protected key are
    /// not part of the result; null when no agent is configured.
    /// </summary>
    public object? ProfileInfo()
    {
        var profile = this.state.Snapshot.Agent;
        return profile is null
            ? null
            : new
            {
                profile.Kind,
                profile.Name,
                profile.Model,
                profile.Endpoint
            };
    }

    /// <summary>
    /// Queries models only when agent access is allowed, otherwise returns the catalog with ollama
    /// false. Access is checked again after the await because it can change during the query; if it
    /// was withdrawn meanwhile, the fetched result is discarded and the not-allowed shape returned.
    /// </summary>
    public async System.Threading.Tasks.Task<object> InfoAsync(
        Phone phone,
        System.Threading.CancellationToken cancellation)
    {
        this.state.Require(phone, Scope.Basics);
        var allowed = this.state.Snapshot.Access.Agent;
        var (available, models) = allowed
            ? await AgentProviders.ModelsAsync(cancellation)
            : (false, AgentProviders.Catalog);
        this.state.Require(phone, Scope.Basics);
        if (allowed && !this.state.Snapshot.Access.Agent)
            return new { allowed = false, profile = this.ProfileInfo(), ollama = false, models = AgentProviders.Catalog };
        return new { allowed, profile = this.ProfileInfo(), ollama = available, models };
    }

    /// <summary>
    /// Validates the request, builds the profile, creates a "setup" job and starts SetupAsync in
    /// the background, returning the job view at once; the profile is saved only after the owner
    /// confirms in the dialog.
    /// </summary>
    public object RequestSetup(Phone phone, AgentSetupRequest body)
    {
        this.state.Require(phone, Scope.Agent);
        if (body.Instructions?.Length > 1_400)
            throw new LinkError("Agent talimatı en fazla 1.400 karakter olabilir.");
        var model = body.Model?.Trim() ?? "";
        if (!AgentProviders.ValidModel(model))
            throw new LinkError("Geçerli bir model kimliği girin.");

        var id = System.Guid.NewGuid().ToString("N");
        var instructions = (body.Instructions ?? "").Trim();
        AgentProfile profile;
        switch (body.Kind)
        {
            case "local":
                if (!AgentProviders.ValidLocalModel(model))
                    throw new LinkError("Bilgisayarda çalışan bir Ollama modeli seçin.");
                // A local profile has no endpoint or key; its display name comes from the model.
                profile = new(id, "local", AgentProviders.NameFor(model), model, instructions, null, null);
                break;
            case "api":
                var name = HostState.Clean(body.Name, 48);
                if (name.Length == 0) throw new LinkError("API agent için bir görünen ad girin.");
                // The key must be 1–2048 characters of printable ASCII without spaces (0x21–0x7E);
                // it is stored only in the form returned by HostState.Protect.
                if (string.IsNullOrEmpty(body.ApiKey) || body.ApiKey.Length > 2_048 ||
                    body.ApiKey.Any(c => c <= 0x20 || c >= 0x7f))
                    throw new LinkError("Geçerli bir API anahtarı girin.");
                profile = new(
                    id,
                    "api",
                    name,
                    model,
                    instructions,
                    AgentProviders.NormalizeEndpoint(body.Endpoint).AbsoluteUri,
                    HostState.Protect(body.ApiKey));
                break;
            default:
                throw new LinkError("Agent türü geçersiz.");
        }

        var job = this.CreateJob(phone, "setup", profile.Id,
            "Windows'taki kurulum penceresinde onay bekleniyor.");
        // Not awaited; SetupAsync catches its own exceptions and records them on the job.
        _ = System.Threading.Tasks.Task.Run(() => this.SetupAsync(job, profile));
        return this.View(job);
    }

    private async System.Threading.Tasks.Task SetupAsync(Job job, AgentProfile profile)
    {
        try
        {
            var present = this.PresentSetup
                ?? throw new LinkError("Windows kurulum penceresi açılamadı.");
            var offer = new SetupOffer(
                job.Phone.Name,
                profile.Kind,
                profile.Name,
                profile.Model,
                profile.Endpoint,
                profile.Instructions.Length > 0);
            // The dialog must run on the UI thread, so it is invoked through the dispatcher;
            // InvokeAsync yields a task of a task, and Unwrap lets the await wait for the dialog's
            // real outcome.
            var confirmed = await this.dispatcher.InvokeAsync(
                () => present(offer, (show, token) => this.PrepareAsync(job, profile, show, token), job.Cancellation.Token)).Task.Unwrap();
            // On success PrepareAsync has already finished the job as "done"; a later Finish call
            // would be ignored because status is no longer "running".
            if (!confirmed)
                this.Finish(job, "cancelled", "Agent kurulumu iptal edildi.");
        }
        catch (System.OperationCanceledException)
        {
            this.Finish(job, "cancelled", "Agent kurulumu iptal edildi.");
        }
        catch (System.Exception)
        {
            this.Finish(job, "error", "Agent kurulumu başlatılamadı.");
        }
    }

    /// <summary>
    /// Called from the dialog; each progress message goes both to the job detail, which the phone
    /// polls, and to the dialog. Local profiles wait for the runtime and install the model; API
    /// profiles get an endpoint check capped at 12 seconds.
    /// </summary>
    private async System.Threading.Tasks.Task PrepareAsync(
        Job job,
        AgentProfile profile,
        System.Action<string> show,
        System.Threading.CancellationToken token)
    {
        void SetMessage(string message)
        {
            this.SetDetail(job, message);
            show(message);
        }

        this.state.Require(job.Phone, Scope.Agent);
        if (profile.Kind == "local")
        {
            await AgentProviders.WaitForLocalAsync(this.state.Snapshot.Runtime, true, SetMessage, token);
            await AgentProviders.InstallModelAsync(profile.Model, SetMessage, token);
        }
        else
        {
            SetMessage("HTTPS sağlayıcısının adresi doğrulanıyor…");
            using var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token);
            linked.CancelAfter(System.TimeSpan.FromSeconds(12));
            await AgentProviders.ValidateEndpointAsync(new System.Uri(profile.Endpoint), linked.Token);
        }

        // The cancellation check and the save share the gate with the cancelling methods, so
        // neither can slip between the two steps.
        lock (this.gate)
        {
            token.ThrowIfCancellationRequested();
            this.state.SetAgent(job.Phone, profile);
            this.Finish(job, "done", $"{profile.Name} hazır · {profile.Model}");
        }
        // Published outside the lock; only I/O and access errors are swallowed there.
        this.PublishEvent(job, "Agent hazır", $"{profile.Name} ({profile.Model}) kullanıma hazır.");
    }

    /// <summary>
    /// The trimmed prompt must be 1–1200 characters and a profile must exist (409 otherwise); the
    /// job stores the profile id so later checks notice if the profile was replaced.
    /// </summary>
    public object Run(Phone phone, string? text)
    {
        this.state.Require(phone, Scope.Agent);
        var prompt = text?.Trim();
        if (prompt is not { Length: > 0 and <= 1_200 })
            throw new LinkError("Agent için 1–1.200 karakter arasında bir istek yazın.");
        var profile = this.state.Snapshot.Agent ?? throw new LinkError("Önce bir agent kurun.", 409);
        var job = this.CreateJob(phone, "run", profile.Id, profile.Name + " isteği işliyor…");
        _ = System.Threading.Tasks.Task.Run(() => this.RunAsync(job, profile, prompt));
        return this.View(job);
    }

    private async System.Threading.Tasks.Task RunAsync(Job job, AgentProfile profile, string prompt)
    {
        try
        {
            // Caps the whole request at 160 seconds while still following the job's own
            // cancellation; the catch below tells the two apart.
            using var deadline = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(job.Cancellation.Token);
            deadline.CancelAfter(System.TimeSpan.FromSeconds(160));
            this.state.RequireAgentProfile(job.Phone, profile.Id);
            await this.dispatcher.InvokeAsync(
                () => this.desktop.Toast?.Invoke(profile.Name + " etkinleşti", job.Phone.Name + " telefondan bir agent isteği gönderdi."),
                System.Windows.Threading.DispatcherPriority.Normal,
                deadline.Token);
            var access = this.state.Snapshot.Access;
            // Only agent-enabled commands the current access allows appear in the menu, and this
            // same array is the whitelist the model's answer is matched against.
            var options = DesktopCommands.Catalog.Where(command => command.Agent && access.Allows(command.Scope)).ToArray();
            var menu = string.Join("\n", options.Select(command => command.Id + " = " + command.Title));
            var system =
                "You are the named MiviVel PC assistant. Reply in Turkish. Use short replies.\n" +
                "Reply with a JSON object with two string properties: \"reply\" and \"command\".\n" +
                "If the user wants a PC action, put exactly one matching command ID in \"command\".\n" +
                "Use an empty string for \"command\" when no listed action matches. Never invent an ID.\n" +
                "Your answer is a proposal. The phone user will review and authorize any command.\n" +
                "For example, for \"Bağlantıyı dene\" write {\"reply\":\"Bağlantıyı denemeyi öneriyorum.\",\"command\":\"ping\"}.\n" +
                "Write the action ID in \"command\", and put your explanation in \"reply\".\n" +
                "Available actions:\n" + menu;
            // Owner instructions come after the fixed rules and are framed as subordinate to them.
            if (profile.Instructions.Length > 0)
                system += "\nOwner preferences, subject to the JSON and action rules above:\n" + profile.Instructions;
            if (profile.Kind == "local")
                await AgentProviders.WaitForLocalAsync(this.state.Snapshot.Runtime, false,
                    message => this.SetDetail(job, message), deadline.Token);
            var (reply, command) = ParseReply(await AgentProviders.ChatAsync(profile, new[]
            {
                new AgentMessage("system", system),
                new AgentMessage("user", prompt)
            }, options.Select(command => command.Id).ToArray(), deadline.Token));
            // When the command field is empty, the reply itself is tried as an ID: for
            // {"reply":"ping","command":""} proposedId becomes "ping"; if that matches an option,
            // the bare ID reply is replaced by "<Title> komutunu öneriyorum.".
            var proposedId = command.Trim();
            if (proposedId.Length == 0) proposedId = reply;
            // Case-insensitive match against the allowed options only; an ID not in the menu gives
            // no proposal.
            var proposal = options.FirstOrDefault(command => command.Id.Equals(proposedId, System.StringComparison.OrdinalIgnoreCase));
            if (proposal is not null && proposal.Id.Equals(reply, System.StringComparison.OrdinalIgnoreCase))
                reply = proposal.Title + " komutunu öneriyorum.";
            // Before storing the result, cancellation and the profile id are checked again under
            // the gate; the proposal's three-minute window starts here.
            lock (this.gate)
            {
                deadline.Token.ThrowIfCancellationRequested();
                this.state.RequireAgentProfile(job.Phone, profile.Id);
                job.Reply = reply;
                job.Proposal = proposal;
                job.ProposalDeadline = System.Environment.TickCount64 + ProposalLifetimeMillis;
                this.Finish(job, "done", proposal is null ? "Agent yanıtladı." : "Komut önerisi onayınızı bekliyor.");
            }
            this.PublishEvent(job, "Agent sonucu hazır", profile.Name + " telefondaki isteği tamamladı.");
        }
        catch (System.OperationCanceledException)
        {
            // Only a cancelled job token counts as a user or host cancel; any other cancellation,
            // such as the 160-second timer, is reported as the model not answering in time.
            var cancelled = job.Cancellation.IsCancellationRequested;
            this.Finish(job, cancelled ? "cancelled" : "error",
                cancelled ? "Agent isteği iptal edildi." : "Model zamanında yanıt vermedi.");
        }
        catch (LinkError error)
        {
            this.Finish(job, "error", error.Message);
        }
        catch (System.Exception)
        {
            this.Finish(job, "error", "Modelden yanıt alınamadı. Sağlayıcıyı veya Ollama'yı kontrol edin.");
        }
    }

    /// <summary>
    /// Strips a surrounding code fence, dropping its first line, which may hold a language tag,
    /// then parses JSON with depth limit 6. For "```json\n{…}\n```" only the {…} part is parsed; if
    /// parsing fails, the whole raw text becomes the reply with no command.
    /// </summary>
    internal static (string Reply, string Command) ParseReply(string raw)
    {
        var text = raw.Trim();
        if (text.StartsWith("```", System.StringComparison.Ordinal) && text.EndsWith("```", System.StringComparison.Ordinal))
        {
            var firstLine = text.IndexOf('\n');
            // The bound keeps the slice start before the closing fence; a fence without any
            // newline is left as is.
            if (firstLine >= 0 && firstLine < text.Length - 3)
                text = text[(firstLine + 1)..^3].Trim();
        }
        try
        {
            using var json = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 6 });
            return (
                BoundedReply(AgentProviders.GetString(json.RootElement, "reply")),
                AgentProviders.GetString(json.RootElement, "command"));
        }
        catch (JsonException)
        {
            return (BoundedReply(raw), "");
        }
    }

    private static string BoundedReply(string value)
    {
        // Drops control characters except newline (so tabs and carriage returns go), keeps at most
        // 3500 characters and trims; an empty result falls back to a fixed message.
        var bounded = new string(value.Where(c => c == '\n' || !char.IsControl(c)).Take(3_500).ToArray()).Trim();
        return bounded.Length > 0 ? bounded : "Model bir açıklama döndürmedi.";
    }

    /// <summary>
    /// A phone sees only its own jobs; another phone's id yields 404 from FindJob.
    /// </summary>
    public object GetJob(Phone phone, string id)
    {
        lock (this.gate)
        {
            this.state.Require(phone, Scope.Agent);
            return this.View(this.FindJob(phone, id));
        }
    }

    public object GetLatestJob(Phone phone)
    {
        lock (this.gate)
        {
            this.state.Require(phone, Scope.Agent);
            var job = this.jobs.Values.Where(item => item.Phone.Id == phone.Id).MaxBy(item => item.Sequence)
                ?? throw new LinkError("Agent işlemi bulunamadı.", 404);
            return this.View(job);
        }
    }

    /// <summary>
    /// A running job is signalled so its task ends as "cancelled"; for a finished job only the
    /// proposal is dropped, so it can no longer be applied.
    /// </summary>
    public void Cancel(Phone phone, string id)
    {
        lock (this.gate)
        {
            this.state.Require(phone, Scope.Agent);
            var job = this.FindJob(phone, id);
            if (job.Status == "running")
                job.Cancellation.Cancel();
            else
                job.Proposal = null;
        }
    }

    /// <summary>
    /// Jobs whose phone no longer passes the Agent scope check are cancelled; the check is detected
    /// by Require throwing LinkError.
    /// </summary>
    public void CancelRevoked()
    {
        lock (this.gate)
        {
            foreach (var job in this.jobs.Values)
            {
                try
                {
                    this.state.Require(job.Phone, Scope.Agent);
                }
                catch (LinkError)
                {
                    CancelJob(job);
                }
            }
        }
    }

    public void Stop()
    {
        lock (this.gate)
            foreach (var job in this.jobs.Values)
                CancelJob(job);
    }

    /// <summary>
    /// Removing the profile also cancels running jobs and drops every proposal, since they belong
    /// to the old profile.
    /// </summary>
    public void ClearProfile()
    {
        lock (this.gate)
        {
            this.state.SetAgent(null);
            foreach (var job in this.jobs.Values)
                CancelJob(job);
        }
    }

    public void SetRuntime(LocalRuntime? runtime)
    {
        lock (this.gate)
        {
            this.state.SetRuntime(runtime);
            foreach (var job in this.jobs.Values)
                CancelJob(job);
        }
    }

    /// <summary>
    /// Callers hold the gate; drops the proposal always and cancels only running jobs.
    /// </summary>
    private static void CancelJob(Job job)
    {
        job.Proposal = null;
        if (job.Status == "running")
            job.Cancellation.Cancel();
    }

    /// <summary>
    /// Requires explicit confirmation, then validates the proposal under the gate before handing
    /// its command id to the desktop runner. The callback given to RunAsync repeats the check and
    /// clears the proposal under the gate, so a proposal can be used only once.
    /// </summary>
    public System.Threading.Tasks.Task<CommandResult> ApplyAsync(
        Phone phone,
        string id,
        bool confirmed,
        System.Threading.CancellationToken cancellation)
    {
        Command command;
        lock (this.gate)
        {
            this.state.Require(phone, Scope.Agent);
            if (!confirmed) throw new LinkError("Önerilen komutu telefonda onaylayın.", 409);
            command = this.RequireProposal(phone, this.FindJob(phone, id));
        }

        return this.desktop.RunAsync(phone, command.Id, true, cancellation, () =>
        {
            lock (this.gate)
            {
                cancellation.ThrowIfCancellationRequested();
                var current = this.FindJob(phone, id);
                this.RequireProposal(phone, current);
                current.Proposal = null;
            }
        });
    }

    /// <summary>
    /// Passes only if the job's profile is still current, the job is "done", a proposal exists, its
    /// deadline is still ahead and the phone holds the command's scope; otherwise 409.
    /// </summary>
    private Command RequireProposal(Phone phone, Job job)
    {
        this.state.RequireAgentProfile(phone, job.ProfileId);
        if (job.Status != "done" || job.Proposal is null || job.ProposalDeadline <= System.Environment.TickCount64)
            throw new LinkError("Bu komut önerisi artık etkin değil.", 409);
        this.state.Require(phone, job.Proposal.Scope);
        return job.Proposal;
    }

    /// <summary>
    /// Run jobs need the stored profile id to still be current; setup jobs only need Agent scope.
    /// Because no job may be running here, pruned jobs are finished ones: with jobs 1–12 stored,
    /// Skip(11) removes job 1, and adding job 13 leaves 12.
    /// </summary>
    private Job CreateJob(Phone phone, string mode, string profileId, string detail)
    {
        lock (this.gate)
        {
            if (mode == "run")
                this.state.RequireAgentProfile(phone, profileId);
            else
                this.state.Require(phone, Scope.Agent);
            if (this.jobs.Values.Any(job => job.Status == "running"))
                throw new LinkError("PC'de bir agent işlemi sürüyor. Önce onu tamamlayın veya iptal edin.", 409);
            foreach (var old in this.jobs.Values.OrderByDescending(job => job.Sequence).Skip(11).ToArray())
            {
                old.Cancellation.Dispose();
                this.jobs.Remove(old.Id);
            }
            var job = new Job(++this.jobSequence, phone, mode, profileId, detail);
            this.jobs.Add(job.Id, job);
            return job;
        }
    }

    /// <summary>
    /// Callers hold the gate; an unknown id or another phone's job both give 404.
    /// </summary>
    private Job FindJob(Phone phone, string id)
    {
        if (!this.jobs.TryGetValue(id, out var job) || job.Phone.Id != phone.Id)
            throw new LinkError("Agent işlemi bulunamadı.", 404);
        return job;
    }

    /// <summary>
    /// The proposal title and remaining time are shown only while RequireProposal still accepts it;
    /// a deadline 30 seconds away shows 30000, an expired one shows 0 and no title.
    /// </summary>
    private object View(Job job)
    {
        lock (this.gate)
        {
            Command? proposal = null;
            if (job.Proposal is not null)
            {
                try { proposal = this.RequireProposal(job.Phone, job); } catch (LinkError) { }
            }
            var ttl = proposal is null
                ? 0
                : System.Math.Clamp(job.ProposalDeadline - System.Environment.TickCount64, 0, ProposalLifetimeMillis);
            return new
            {
                job.Id,
                job.Mode,
                job.Status,
                job.Detail,
                job.Reply,
                actionTitle = proposal?.Title,
                actionExpiresInMillis = ttl
            };
        }
    }

    private void SetDetail(Job job, string detail)
    {
        lock (this.gate)
            job.Detail = detail;
    }

    /// <summary>
    /// Only the first final status counts; later calls on a finished job are ignored.
    /// </summary>
    private void Finish(Job job, string status, string detail)
    {
        lock (this.gate)
        {
            if (job.Status != "running")
                return;
            job.Status = status;
            job.Detail = detail;
        }
    }

    private void PublishEvent(Job job, string title, string text)
    {
        try
        {
            this.state.AddEvent("agent", title, text, job.Phone.Id);
        }
        catch (System.Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException)
        {
            System.Diagnostics.Trace.TraceWarning(
                "MiviVel agent event write failed ({0}).", exception.GetType().Name);
        }
    }
}
