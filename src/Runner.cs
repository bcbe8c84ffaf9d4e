/*
 * Runs one wallpaper request from start to finish: it gets a free gallery image, or submits and
 * polls a paid generation job, then downloads, records, optionally applies the image, and trims
 * the cache. Everything goes through a single RunState loaded from the activity file and saved
 * after each stage. An unfinished generation can therefore resume on a later run. An exclusive
 * lock file keeps two runs from touching that state at once. The settings screen reads the same
 * state and shares the helpers that release a declined request and rewrite its status.
 */
using System.Text.Json;
using System.Windows.Forms;

namespace NorvaNo;

internal static class Runner
{
    internal const string Activity = "activity.json";
    private const string SubmissionStage = "Submitting the saved generation request…";
    private const string DeclinedStage = "Generation declined";

    /// <summary>
    /// Builds the status text for a request the server turned away for lack of library space; both
    /// the submit handler and the repair path use it, so the two wordings match.
    /// </summary>
    private static string StorageMessage(string reason) =>
        "Generation stopped. " + reason +
        " Open your WallRove library to free a slot, or choose Gallery on this PC.";

    /// <summary>
    /// Forgets a request the server declined and gives back its slot in the daily count, clamped at
    /// zero. PendingJob is left alone because callers only reach this before any job ID exists.
    /// Setting LastStage to DeclinedStage stops the error handler in Run from putting a stage
    /// prefix in front of the message.
    /// </summary>
    private static void ReleaseRejectedRequest(RunState state)
    {
        state.PendingRequest = null;
        state.PendingSite = null;
        state.PendingOwner = null;
        state.SubmittedToday = Math.Max(0, state.SubmittedToday - 1);
        state.LastStage = DeclinedStage;
    }

    /// <summary>
    /// Spots saved state from a submission that failed with HTTP 429 while still carrying its
    /// pending request, and pulls the reason out of the status text the error handler wrote. For
    /// example, status "Submitting the saved generation request… X Support reference: R1" with
    /// LastRequestId "R1" yields "X". Any mismatch in stage, prefix or reference suffix returns
    /// null, and a reason is returned only when ApiException accepts it as a storage message.
    /// </summary>
    private static string? LegacyStorageReason(RunState state)
    {
        if (state.PendingRequest is null || state.PendingJob is not null ||
            state.LastHttpStatus != 429 || state.LastStage != SubmissionStage ||
            !state.Status.StartsWith(SubmissionStage + " ", StringComparison.Ordinal)) return null;
        var reason = state.Status[(SubmissionStage.Length + 1)..];
        if (state.LastRequestId is not null)
        {
            var suffix = " Support reference: " + state.LastRequestId;
            if (!reason.EndsWith(suffix, StringComparison.Ordinal)) return null;
            reason = reason[..^suffix.Length];
        }
        return ApiException.IsLegacyStorageMessage(reason) ? reason : null;
    }

    /// <summary>
    /// Turns a matching rejection into a released request with the storage wording, keeping the
    /// support reference. It saves only when something changed.
    /// </summary>
    private static void RepairLegacyStorageRejection(RunState state)
    {
        if (LegacyStorageReason(state) is not { } reason) return;
        ReleaseRejectedRequest(state);
        state.Status = StorageMessage(reason) +
            (state.LastRequestId is null ? "" : " Support reference: " + state.LastRequestId);
        State.Save(Activity, state);
    }

    /// <summary>
    /// The first load takes no lock, so the settings screen stays quick when no repair is needed.
    /// When a repair is needed, the file is reloaded under the lock because a running request may
    /// have rewritten it in the meantime. If a run holds the lock, the unrepaired state is returned
    /// as it is.
    /// </summary>
    internal static RunState ReadActivityForSettings()
    {
        var state = State.Load<RunState>(Activity);
        if (LegacyStorageReason(state) is null) return state;
        FileStream lockFile;
        try { lockFile = Acquire(); }
        catch (InvalidOperationException) { return state; }
        using (lockFile)
        {
            state = State.Load<RunState>(Activity);
            RepairLegacyStorageRejection(state);
            return state;
        }
    }

    /// <summary>
    /// Rounds each edge up to the next multiple of 16 and describes the crop back to the asked
    /// size. For example, 1921 × 768 gives an extra 15 width, trimmed 7 left and 8 right, with no
    /// height change. It returns an empty string when both edges are already multiples of 16.
    /// </summary>
    internal static string EdgeTrimDescription(int width, int height)
    {
        var extraWidth = (16 - width % 16) % 16;
        var extraHeight = (16 - height % 16) % 16;
        return extraWidth != 0 || extraHeight != 0
            ? $"Generate at {width + extraWidth} × {height + extraHeight}; trim {extraWidth / 2} px left, {extraWidth - extraWidth / 2} px right, {extraHeight / 2} px top and {extraHeight - extraHeight / 2} px bottom to deliver {width} × {height}."
            : "";
    }

    /// <summary>
    /// Keeps the 20 most recently written .jpg files beside the current image and deletes older
    /// ones. It never deletes the current or applied file, and compares names without regard to
    /// case. A null applied path simply matches nothing.
    /// </summary>
    internal static void PruneCache(string current, string? applied = null)
    {
        try
        {
            foreach (var file in new DirectoryInfo(Path.GetDirectoryName(current)!).GetFiles("*.jpg")
                         .OrderByDescending(f => f.LastWriteTimeUtc).Skip(20))
            {
                if (string.Equals(file.FullName, current, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(file.FullName, applied, StringComparison.OrdinalIgnoreCase)) continue;
                try { file.Delete(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { /* cache cleanup must not interrupt a successful wallpaper change */ }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { /* file enumeration race; keep the wallpaper and cleanup results available */ }
    }

    /// <summary>
    /// FileShare.None makes a second open fail while the first stream is alive, and that failure
    /// becomes the "already running" message. The caller owns the returned stream and releases the
    /// lock by disposing it; the lock file itself stays on disk.
    /// </summary>
    public static FileStream Acquire()
    {
        Directory.CreateDirectory(State.Root);
        try
        {
            return new FileStream(Path.Combine(State.Root, "running.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            throw new InvalidOperationException("A wallpaper request is already running. Open settings again after it finishes.");
        }
    }

    internal static void Validate(Settings settings)
    {
        // The result is discarded; the call runs whatever checks Origin makes on the site before
        // any other check.
        _ = State.Origin(settings.Site);
        if (settings.SurpriseDirections.Length > 600) throw new InvalidOperationException("Keep Surprise me directions within 600 characters.");
        // Both edges must be 256–7680, and the area cap also applies. For example, 7680 × 7680
        // passes the edge checks but fails the area check.
        if (settings.Width is < 256 or > 7680 || settings.Height is < 256 or > 7680 || (long)settings.Width * settings.Height is > 33_177_600)
            throw new InvalidOperationException("Choose supported dimensions (256–7680 pixels per edge, at most 33 megapixels).");
        if (settings.Source is not ("gallery" or "generate")) throw new InvalidOperationException("Choose Gallery or Generate.");
        if (settings.Source == "generate" && (!settings.AcceptCharges || string.IsNullOrWhiteSpace(settings.Model)))
            throw new InvalidOperationException("Choose a model and enable paid generation before continuing.");
        if (settings.DailyGenerationLimit is < 1 or > 50) throw new InvalidOperationException("Daily generation limit must be 1–50.");
    }

    /// <summary>
    /// Builds settings that resend the last generation's saved recipe. It works on a copy made by a
    /// JSON round trip, so the caller's settings are not changed.
    /// </summary>
    internal static Settings RepeatSettings(Settings current, RunState state)
    {
        // Gallery runs store a null LastGenerationRequest, so only a generated wallpaper passes
        // this check.
        if (state.LastGenerationRequest is null || state.LastWallpaperId is null)
            throw new InvalidOperationException("Only wallpapers generated on this PC have a saved generation recipe.");
        if (state.PendingRequest is not null) throw new InvalidOperationException("Resume or resolve your unfinished request before generating again.");
        if (state.LastSite != State.Origin(current.Site).GetLeftPart(UriPartial.Authority))
            throw new InvalidOperationException("Reconnect to the website that generated this wallpaper.");
        var request = JsonSerializer.Deserialize<JsonElement>(state.LastGenerationRequest);
        // Screen detection and Surprise me are switched off below so they cannot overwrite the
        // saved dimensions or prompt. ReuseOf is later added to the new payload as reuseOf.
        var repeated = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(current, State.Json), State.Json)!;
        repeated.Source = "generate";
        repeated.DetectScreen = false;
        repeated.RandomPrompt = false;
        repeated.ApplyAutomatically = false;
        // GetProperty throws if the saved request lacks any of these fields.
        repeated.Prompt = request.GetProperty("prompt").GetString()!;
        repeated.Width = request.GetProperty("width").GetInt32();
        repeated.Height = request.GetProperty("height").GetInt32();
        repeated.Provider = request.GetProperty("provider").GetString()!;
        repeated.Model = request.GetProperty("model").GetString()!;
        repeated.Quality = request.GetProperty("quality").GetString()!;
        repeated.PromptTags = string.Join(',', request.GetProperty("promptTags").EnumerateArray().Select(v => v.GetString()!));
        repeated.AcceptEdgeTrim = request.GetProperty("acceptEdgeTrim").GetBoolean();
        repeated.ReuseOf = state.LastWallpaperId;
        return repeated;
    }

    public static async Task<string?> Run(Settings settings, Secrets secrets, bool forceApply,
        bool startup, IProgress<string>? progress, CancellationToken ct,
        Func<CosmosApi>? apiFactory = null, Action<string>? applyWallpaper = null,
        string? resumeJobId = null)
    {
        // The lock is held for the whole run, including polling, and is released on every exit
        // path.
        using var lockFile = Acquire();
        var state = State.Load<RunState>(Activity);
        if (resumeJobId is not null && (state.PendingJob != resumeJobId || state.PendingRequest is null))
            throw new InvalidOperationException("This request is no longer pending. Check History for your wallpaper.");
        RepairLegacyStorageRejection(state);
        // Every stage change is saved to disk at once, so the last stage survives a crash or
        // cancel and the error handler can prefix it.
        void Status(string text)
        {
            state.Status = text; state.LastStage = text; State.Save(Activity, state); progress?.Report(text);
        }

        try
        {
            var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            // A startup run does nothing if startup runs are off, or if one already finished today
            // (UTC) with nothing pending.
            if (startup && (!settings.Startup || (state.LastStartupDay == today && state.PendingRequest is null))) return null;
            state.LastAttemptAt = DateTimeOffset.UtcNow; state.LastHttpStatus = null; state.LastRequestId = null; state.LastStage = null;
            // Resuming needs both an accepted job and its request. In that case screen detection
            // and validation are skipped, so changed settings cannot block a job that was already
            // paid for.
            var resumingPendingRequest = state.PendingJob is not null && state.PendingRequest is not null;
            if (!resumingPendingRequest)
            {
                if (settings.DetectScreen)
                {
                    var bounds = (Screen.PrimaryScreen ?? throw new InvalidOperationException("No active screen.")).Bounds;
                    settings.Width = bounds.Width; settings.Height = bounds.Height;
                }
                Validate(settings);
            }
            State.Save(Activity, state);

            using var api = apiFactory?.Invoke() ?? new CosmosApi(settings.Site, secrets);
            Wallpaper? wallpaper; string? ownedDraftId = null;
            // A pending request must resume on the site that took it; the site is compared as
            // scheme and authority only.
            if (state.PendingRequest is not null && state.PendingSite != State.Origin(settings.Site).GetLeftPart(UriPartial.Authority))
                throw new InvalidOperationException("An unfinished generation belongs to a different website. Restore that website to resume it.");
            // A pending request sends the run down the generation path even when the source is
            // gallery.
            if (settings.Source == "gallery" && state.PendingRequest is null)
            {
                Status("Finding a wallpaper…");
                var query = new Dictionary<string, string> {
                    ["width"] = settings.Width.ToString(), ["height"] = settings.Height.ToString(),
                    ["fit"] = settings.Fit, ["priority"] = settings.Priority,
                    ["include"] = string.Join(',', State.Tags(settings.Include)),
                    ["exclude"] = string.Join(',', State.Tags(settings.Exclude)),
                    ["excludeGroups"] = string.Join(',', state.RecentGroups)
                };
                var next = await api.Read("/wallpapers/next?" + string.Join('&', query.Select(p =>
                    Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))), ct);
                wallpaper = JsonSerializer.Deserialize<Wallpaper>(next, State.Json)!;
            }
            else
            {
                // This is a saved request with no job ID, where the submission's outcome is
                // uncertain. It must be resent through the same provider.
                if (!resumingPendingRequest && state.PendingRequest is not null)
                {
                    var pendingRequest = JsonSerializer.Deserialize<JsonElement>(state.PendingRequest);
                    if (pendingRequest.GetProperty("provider").GetString() != settings.Provider)
                        throw new InvalidOperationException("Restore the original provider to resume this pending request.");
                }
                // Drops a seven-character provider prefix before matching the model names below.
                var providerModel = settings.Model.StartsWith("openai/", StringComparison.Ordinal) ? settings.Model[7..] : settings.Model;
                // Only new requests for the listed models, with edge trims not yet accepted, ask
                // for confirmation. Dimensions that are multiples of 16 pass without it.
                var trimConfirmation = state.PendingRequest is null && !settings.AcceptEdgeTrim &&
                    providerModel is ("gpt-image-2.5-flare" or "gpt-image-2.5-sunburst" or "gpt-image-2.6-flare" or "gpt-image-2.6-sunburst" or "gpt-image-2");
                if (trimConfirmation && EdgeTrimDescription(settings.Width, settings.Height) is { Length: > 0 } trim)
                    throw new InvalidOperationException(trim + " Enable small edge trims in Wallpaper settings before generating.");
                Status(resumingPendingRequest ? "Resuming your accepted generation…" : "Checking your provider connection…");
                // A resume only checks who is signed in, while a new request also checks
                // generation access. Either way, the owner must match the one saved with a pending
                // request.
                var owner = resumingPendingRequest ? await api.SessionOwner(ct) : await api.EnsureGenerationAccess(settings, ct);
                if (state.PendingRequest is not null && state.PendingOwner != owner)
                    throw new InvalidOperationException("Reconnect the same account that submitted the pending request. No new generation was submitted.");
                if (state.PendingRequest is null)
                {
                    // The daily count resets on a new UTC date. It goes up when the request is
                    // saved rather than when it is accepted, so an uncertain submission still
                    // counts.
                    if (state.Day != today) { state.Day = today; state.SubmittedToday = 0; }
                    if (state.SubmittedToday >= settings.DailyGenerationLimit) throw new InvalidOperationException("Your PC's daily generation limit has been reached. Gallery wallpapers remain free.");
                    if (settings.RandomPrompt) Status("Finding a fresh idea for your directions…");
                    var ideaSite = State.Origin(settings.Site).GetLeftPart(UriPartial.Authority);
                    // Recent ideas belong to one site and account, so switching either starts the
                    // list afresh.
                    if (state.IdeaSite != ideaSite || state.IdeaOwner != owner)
                    {
                        state.RecentIdeas.Clear();
                        state.IdeaSite = ideaSite;
                        state.IdeaOwner = owner;
                    }
                    var prompt = settings.RandomPrompt
                        ? await api.PromptIdea(settings, state.RecentIdeas, ct)
                        : settings.Prompt.Trim();
                    // Only the last 8 ideas are kept for the next idea request.
                    if (settings.RandomPrompt) state.RecentIdeas = state.RecentIdeas.Append(prompt).TakeLast(8).ToList();
                    if (prompt.Length < 3) throw new InvalidOperationException("Enter a prompt or enable Surprise me.");
                    var payload = JsonSerializer.SerializeToNode(new { width = settings.Width, height = settings.Height,
                        prompt, promptTags = State.Tags(settings.PromptTags), provider = settings.Provider, model = settings.Model,
                        quality = settings.Quality, acceptCharges = true, acceptEdgeTrim = settings.AcceptEdgeTrim,
                        autoPublish = true, sharePrompt = settings.SharePrompt,
                        idempotencyKey = Guid.NewGuid().ToString() }, State.Json)!;
                    if (settings.ReuseOf is not null) payload["reuseOf"] = settings.ReuseOf;
                    state.PendingRequest = payload.ToJsonString(State.Json);
                    state.PendingSite = State.Origin(settings.Site).GetLeftPart(UriPartial.Authority);
                    state.PendingOwner = owner;
                    state.SubmittedToday++;
                    // Saving before the POST means a crash during submission leaves a request that
                    // can be resumed.
                    State.Save(Activity, state);
                }
                if (state.PendingJob is null)
                {
                    if (!settings.AcceptCharges) throw new InvalidOperationException("Enable paid generation to submit or resume an uncertain request.");
                    Status(SubmissionStage);
                    try
                    {
                        var accepted = await api.Send("POST", "/generations", state.PendingRequest, ct, true);
                        // Once the job ID is saved, later runs poll that job instead of submitting
                        // again.
                        state.PendingJob = accepted.GetProperty("id").GetString();
                        State.Save(Activity, state);
                    }
                    catch (ApiException exception) when (exception.IsAccountImageLimit)
                    {
                        ReleaseRejectedRequest(state);
                        throw new ApiException(exception.Status, StorageMessage(exception.Message),
                            exception.RequestId, exception.Code);
                    }
                }
                Job? job;
                // Polls every 8 seconds until the job fails or is ready with a wallpaper ID. Ready
                // without an ID keeps polling. Cancelling the delay leaves the pending job saved.
                for (; ; )
                {
                    var body = await api.Read($"/jobs/{state.PendingJob}", ct, true);
                    job = JsonSerializer.Deserialize<Job>(body, State.Json)!;
                    if (job.State is "failed" or "unknown")
                    {
                        // These fields are cleared only in memory; the error handler saves them.
                        // The daily count is not refunded here.
                        state.PendingRequest = null; state.PendingJob = null; state.PendingSite = null; state.PendingOwner = null;
                        throw new InvalidOperationException(job.Message ?? "Generation stopped. Check provider activity before trying again.");
                    }
                    if (job.State == "ready" && job.WallpaperId is not null)
                    {
                        var imageBody = await api.Read($"/wallpapers/{job.WallpaperId}", ct, true);
                        wallpaper = JsonSerializer.Deserialize<Wallpaper>(imageBody, State.Json)!;
                        if (wallpaper.Id != job.WallpaperId) throw new InvalidDataException("Unexpected wallpaper ID.");
                        // A draft owned by this account is downloaded privately using its ID.
                        // Anything else must already be published.
                        if (wallpaper.Status == "draft" && wallpaper.OwnerId == owner)
                            ownedDraftId = wallpaper.Id;
                        else if (wallpaper.Status != "published")
                            throw new InvalidDataException("Your wallpaper is unavailable.");
                        break;
                    }
                    Status("Generating… You can close settings; the request remains saved.");
                    await Task.Delay(TimeSpan.FromSeconds(8), ct);
                }
            }

            Status("Downloading wallpaper…");
            var file = await api.Download(wallpaper, ct, ownedDraftId);
            // For a gallery image PendingRequest is null. That null is also copied to
            // LastGenerationRequest, which makes a later repeat refuse.
            var entry = WallpaperHistory.Add(state, file, wallpaper.Id,
                State.Origin(settings.Site).GetLeftPart(UriPartial.Authority), state.PendingRequest,
                wallpaper.Width, wallpaper.Height);
            entry.PrivateWhenSaved = ownedDraftId is not null;
            state.LastWallpaperId = wallpaper.Id;
            state.LastSite = State.Origin(settings.Site).GetLeftPart(UriPartial.Authority);
            state.LastGenerationRequest = state.PendingRequest;
            state.PendingRequest = null; state.PendingJob = null; state.PendingSite = null; state.PendingOwner = null;
            state.LastFile = file;
            // A wallpaper with no group counts as its own group. The group moves to the end of the
            // recent list, which keeps 20 entries without duplicates.
            var groupId = wallpaper.GroupId ?? wallpaper.Id;
            state.RecentGroups.RemoveAll(group => group == groupId);
            state.RecentGroups.Add(groupId);
            state.RecentGroups = state.RecentGroups.TakeLast(20).ToList();
            // The startup day is recorded only after a successful run, so a failed startup run
            // tries again on the next start.
            if (startup) state.LastStartupDay = today;
            // State is saved before applying, so an apply failure still leaves the image in
            // History.
            State.Save(Activity, state);
            if (forceApply || settings.ApplyAutomatically)
            {
                try
                {
                    (applyWallpaper ?? WindowsIntegration.Apply)(file);
                }
                catch (Exception)
                {
                    // The history entry is not marked applied when Windows rejects the image.
                    throw new InvalidOperationException("Wallpaper saved in History, but Windows could not apply it. Open History to try applying it again.");
                }
                WallpaperHistory.MarkApplied(state, entry);
                Status(ownedDraftId is null
                    ? "Wallpaper applied."
                    : "Wallpaper applied privately. Check publication status on the website.");
            }
            else Status("Wallpaper ready to preview.");
            PruneCache(file, state.AppliedFile);
            return file;
        }
        catch (OperationCanceledException)
        {
            // Only the status changes here. Any pending request and job ID were saved earlier and
            // are resumed by the next run.
            Status("Stopped waiting. Any accepted generation is saved; run Next again to resume it.");
            throw;
        }
        catch (Exception exception)
        {
            // The stage is read before the status is overwritten. The status is stage, space,
            // message, then any support reference, which is the layout LegacyStorageReason parses.
            // Failures before any stage, and declined requests, carry no prefix.
            var stage = state.LastStage;
            if (exception is ApiException apiException)
            {
                state.LastHttpStatus = apiException.Status;
                state.LastRequestId = apiException.RequestId;
            }
            // Unexpected exceptions get a generic retry message instead of their own text.
            var message = exception is ApiException or InvalidOperationException
                ? exception.Message
                : "The request could not finish. Check your connection, then retry to resume safely.";
            state.Status = (stage is not null && stage != DeclinedStage ? stage + " " : "") + message +
                (state.LastRequestId is not null ? " Support reference: " + state.LastRequestId : "");
            State.Save(Activity, state);
            progress?.Report(state.Status);
            throw;
        }
    }
}
