/*
 * The background pass of Program, one test a job, then the error paths that the jobs rest on.
 */
using System.Net;
using System.Text.Json;
using NorvaNo;

namespace WallRove.Tests;

public sealed class RunnerTests : StateFolder
{
    /// <summary>
    /// This is the cookie the fake guest endpoint sets; the pass must save it and send it back.
    /// </summary>
    private const string Guest = "__Host-cosmos_guest_v2=guest-1";
    /// <summary>
    /// This is the fixed storage wording that IsAccountImageLimit recognises without a code.
    /// </summary>
    private const string Storage = "Your storage limit is 20 images, including sizes. Remove an image before creating another.";
    /// <summary>
    /// This is the UTC date, in the same form that Day and LastStartupDay are compared with below.
    /// </summary>
    private static readonly string Today = DateTime.UtcNow.ToString("yyyy-MM-dd");
    /// <summary>
    /// A GUID is used, since Download refuses any other wallpaper ID.
    /// </summary>
    private readonly string id = Guid.NewGuid().ToString();

    /// <summary>
    /// This is a desktop token for the test site itself, so the site check lets the pass go on.
    /// </summary>
    private static Secrets Token() => new() { Site = Website.Site, DesktopToken = "desk-1" };

    /// <summary>
    /// The session owner is owner-1, the submit returns the job, and the job is ready with this
    /// test's wallpaper. Each test adds the image route it needs.
    /// </summary>
    private Website Generation(string job = "job-1") => Web
        .On("GET /api/v1/session", new { profile = new { id = "owner-1" } })
        .On("POST /api/v1/generations", new { id = job })
        .On($"GET /api/v1/jobs/{job}", new { id = job, state = "ready", wallpaperId = id });

    /// <summary>
    /// This saves a request already counted once today. Site and owner drive the resume checks, and
    /// a null job means the request was never confirmed.
    /// </summary>
    private static void SavePending(string? job, string site = Website.Site, string owner = "owner-1") =>
        State.Save(Runner.Activity, new RunState
        {
            PendingRequest = JsonSerializer.Serialize(new { provider = "openai", prompt = "saved", idempotencyKey = "key-1" }),
            PendingJob = job, PendingSite = site, PendingOwner = owner, Day = Today, SubmittedToday = 1
        });

    [Fact]
    public async Task Gallery_pass_downloads_records_applies_and_prunes()
    {
        var folder = Directory.CreateDirectory(Path.Combine(State.Root, "wallpapers"));
        // There are 22 old files dated 1 to 22 days back, so the new download makes 23, and
        // pruning keeps 20.
        for (var i = 0; i < 22; i++)
        {
            var old = Path.Combine(folder.FullName, $"old-{i}.jpg");
            File.WriteAllText(old, "");
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-1 - i));
        }
        var settings = Gallery();
        // Tags drops the blank entry and the spaces, so the query must carry include=nature%2Csky.
        settings.Include = " nature, ,sky";
        Web.Published(id);

        var file = await Run(settings, new Secrets());

        Assert.Equal(Path.Combine(folder.FullName, id + ".jpg"), file);
        Assert.Equal([file!], Applied);
        var query = Web.To("GET", "/api/v1/wallpapers/next").Single().Uri.Query;
        Assert.Contains("width=256&height=256&fit=fill&priority=popular&include=nature%2Csky&exclude=&excludeGroups=", query);
        var state = Activity();
        Assert.Equal("Wallpaper applied.", state.Status);
        Assert.Equal(file, state.AppliedFile);
        Assert.Equal(["group-" + id], state.RecentGroups);
        var entry = Assert.Single(state.History);
        Assert.Equal((id, Website.Site, false), (entry.WallpaperId, entry.Site, entry.PrivateWhenSaved));
        Assert.NotNull(entry.AppliedAt);
        // The three oldest files, old-19 to old-21, are removed, and the new download stays.
        Assert.Equal(20, folder.GetFiles("*.jpg").Length);
        Assert.False(File.Exists(Path.Combine(folder.FullName, "old-21.jpg")));
    }

    [Fact]
    public async Task Generation_with_an_api_key_connects_a_guest_submits_polls_and_downloads_its_own_draft()
    {
        // Only the caller's own draft on this S3 host, with a signature, is fetched.
        var draft = $"https://bucket.s3.us-east-1.amazonaws.com/drafts/{id}/wallpaper.jpg?X-Amz-Signature=sig";
        Generation()
            .On("POST /api/v1/session/guest", new { }, cookie: Guest + "; Path=/; Secure; HttpOnly")
            .On("POST /api/v1/connection", new { })
            .On($"GET /api/v1/wallpapers/{id}", Website.Wallpaper(id, "draft", draft, ownerId: "owner-1"))
            .On($"GET https://bucket.s3.us-east-1.amazonaws.com/drafts/{id}/wallpaper.jpg", new ByteArrayContent(Website.Jpeg(256, 256)));
        // An API key with no desktop token makes the pass open a guest session and connect the
        // key.
        var secrets = new Secrets { Site = Website.Site, ApiKey = "sk-1", ApiKeyProvider = "openai" };

        var file = await Run(Generate(), secrets);

        Assert.Equal([file!], Applied);
        Assert.Equal(Guest, State.LoadSecrets().GuestCookie);
        var connection = Web.To("POST", "/api/v1/connection").Single();
        // The key is sent with the guest cookie and remember set to false.
        Assert.Equal((Guest, "{\"provider\":\"openai\",\"key\":\"sk-1\",\"remember\":false}"), (connection.Cookie, connection.Body));
        var submitted = JsonSerializer.Deserialize<JsonElement>(Web.To("POST", "/api/v1/generations").Single().Body!);
        Assert.Equal("A quiet harbour at dawn", submitted.GetProperty("prompt").GetString());
        Assert.Equal("[\"sea\",\"dawn\"]", submitted.GetProperty("promptTags").GetRawText());
        Assert.True(submitted.GetProperty("acceptCharges").GetBoolean());
        var download = Web.Requests.Last();
        // The signed S3 download carries neither a token nor the cookie.
        Assert.Equal(("bucket.s3.us-east-1.amazonaws.com", null, null), (download.Uri.Host, download.Authorization, download.Cookie));
        var state = Activity();
        Assert.Equal("Wallpaper applied privately. Check publication status on the website.", state.Status);
        // The job was collected, so the request is cleared, but the submission still counts.
        Assert.Equal((null, null, 1), (state.PendingRequest, state.PendingJob, state.SubmittedToday));
        Assert.Equal(submitted.GetRawText(), state.LastGenerationRequest);
        Assert.True(state.History.Single().PrivateWhenSaved);
    }

    [Fact]
    public async Task Next_run_resumes_an_accepted_job_without_submitting_again()
    {
        // job-7 was accepted earlier, so the pass must poll it instead of submitting.
        SavePending("job-7");
        Generation("job-7").Published(id);

        var file = await Run(Gallery(), Token());

        Assert.NotNull(file);
        // No request other than GET is sent: no new submission and no session setup.
        Assert.DoesNotContain(Web.Requests, r => r.Method != "GET");
        Assert.Equal("Bearer desk-1", Web.To("GET", "/api/v1/jobs/job-7").Single().Authorization);
        var state = Activity();
        // Resuming does not count the submission a second time.
        Assert.Equal((null, null, 1), (state.PendingRequest, state.PendingJob, state.SubmittedToday));
        Assert.Equal("Wallpaper applied.", state.Status);
    }

    [Fact]
    public async Task Saved_request_with_no_job_is_resent_unchanged_once()
    {
        // A request saved with no job is sent again unchanged instead of being rebuilt from
        // Generate().
        SavePending(null);
        Generation().Published(id);

        await Run(Generate(), Token());

        var state = Activity();
        Assert.Equal(state.LastGenerationRequest, Web.To("POST", "/api/v1/generations").Single().Body);
        // The saved prompt "saved" went out, and the count stays at the 1 already recorded.
        Assert.Equal(("saved", 1), (JsonSerializer.Deserialize<JsonElement>(state.LastGenerationRequest!).GetProperty("prompt").GetString(), state.SubmittedToday));
    }

    [Fact]
    public async Task Startup_pass_runs_once_a_day_and_only_when_enabled()
    {
        Web.Published(id);
        var settings = Gallery();

        // With startup disabled, there is no pass and no request.
        Assert.Null(await Run(settings, new Secrets(), startup: true));
        Assert.Empty(Web.Requests);
        settings.Startup = true;
        Assert.NotNull(await Run(settings, new Secrets(), startup: true));
        Assert.Equal(Today, Activity().LastStartupDay);
        var sent = Web.Requests.Count;
        // On the same day again, there is no pass and no request.
        Assert.Null(await Run(settings, new Secrets(), startup: true));
        Assert.Equal(sent, Web.Requests.Count);
    }

    [Fact]
    public void Self_test_passes()
    {
        Assert.Equal(0, SelfTest.Run());
        // The self-test writes nothing, so State.Root is never created.
        Assert.False(Directory.Exists(State.Root));
    }

    [Fact]
    public async Task Generation_is_refused_before_submitting_by_the_daily_limit_and_by_an_edge_trim()
    {
        Generation().Published(id);
        // 5 submissions today reach the default limit of 5.
        State.Save(Runner.Activity, new RunState { Day = Today, SubmittedToday = 5 });
        var limited = await Assert.ThrowsAsync<InvalidOperationException>(() => Run(Generate(), Token()));
        Assert.StartsWith("Your PC's daily generation limit has been reached.", limited.Message);

        var trimmed = Generate();
        trimmed.Width = 1921;
        // Width 1921 needs an edge trim, which these settings do not accept. The count is still 5
        // here, so the trim check comes before the limit.
        var trim = await Assert.ThrowsAsync<InvalidOperationException>(() => Run(trimmed, Token()));
        Assert.Equal(Runner.EdgeTrimDescription(1921, 256) + " Enable small edge trims in Wallpaper settings before generating.", trim.Message);
        Assert.Empty(Web.To("POST", "/api/v1/generations"));
        // Neither refusal submits anything or changes the count.
        Assert.Equal(5, Activity().SubmittedToday);
    }

    [Fact]
    public async Task Storage_limit_releases_the_request_and_its_count()
    {
        Generation().On("POST /api/v1/generations", new { message = Storage, requestId = "R1" }, (HttpStatusCode)429);

        await Assert.ThrowsAsync<ApiException>(() => Run(Generate(), Token()));

        var state = Activity();
        // The request is dropped and its count released back to 0, since nothing was created.
        Assert.Equal((null, 0, 429), (state.PendingRequest, state.SubmittedToday, state.LastHttpStatus));
        // The status replaces the stage with "Generation stopped." and adds where to free a slot,
        // keeping the reference R1.
        Assert.Equal("Generation stopped. " + Storage + " Open your WallRove library to free a slot, or choose Gallery on this PC. Support reference: R1", state.Status);
    }

    [Fact]
    public async Task Failed_job_forgets_the_request_but_keeps_its_count()
    {
        Generation().On("GET /api/v1/jobs/job-1", new { id = "job-1", state = "failed", message = "Provider refused the prompt." });

        await Assert.ThrowsAsync<InvalidOperationException>(() => Run(Generate(), Token()));

        var state = Activity();
        // The request is forgotten so it is not sent again, but the count of 1 stays, since it was
        // submitted.
        Assert.Equal((null, null, 1), (state.PendingRequest, state.PendingJob, state.SubmittedToday));
        Assert.Equal("Submitting the saved generation request… Provider refused the prompt.", state.Status);
    }

    [Theory]
    [InlineData("https://other.example", "owner-1", "An unfinished generation belongs to a different website.")]
    [InlineData(Website.Site, "owner-2", "Reconnect the same account that submitted the pending request.")]
    public async Task Pending_request_of_another_site_or_account_is_not_resumed(string site, string owner, string refusal)
    {
        SavePending("job-1", site, owner);
        Generation().Published(id);

        var exception = await Assert.ThrowsAsync<InvalidOperationException>(() => Run(Generate(), Token()));

        Assert.StartsWith(refusal, exception.Message);
        // The job is never polled and stays saved for the site or account it belongs to.
        Assert.Empty(Web.To("GET", "/api/v1/jobs/job-1"));
        Assert.Equal("job-1", Activity().PendingJob);
    }

    [Fact]
    public async Task Status_keeps_the_stage_and_a_valid_support_reference()
    {
        // The reference "req_1=" is shown in the status.
        Web.On("GET /api/v1/wallpapers/next", new { message = "Gallery is resting.", requestId = "req_1=" }, HttpStatusCode.ServiceUnavailable);
        await Assert.ThrowsAsync<ApiException>(() => Run(Gallery(), new Secrets()));
        Assert.Equal("Finding a wallpaper… Gallery is resting. Support reference: req_1=", Activity().Status);
        Assert.Equal(503, Activity().LastHttpStatus);

        // A reference with a space is left out of the status.
        Web.On("GET /api/v1/wallpapers/next", new { message = "Gallery is resting.", requestId = "bad id" }, HttpStatusCode.ServiceUnavailable);
        await Assert.ThrowsAsync<ApiException>(() => Run(Gallery(), new Secrets()));
        Assert.Equal("Finding a wallpaper… Gallery is resting.", Activity().Status);

        // An HTML page with status 200 makes the pass throw an ApiException with status 200 and
        // the fixed unexpected-response message.
        Web.On("GET /api/v1/wallpapers/next", "<html>Sign in</html>");
        var unexpected = await Assert.ThrowsAsync<ApiException>(() => Run(Gallery(), new Secrets()));
        Assert.Equal((200, "Finding a wallpaper… " + unexpected.Message), (unexpected.Status, Activity().Status));
        Assert.Equal(CosmosConstants.UnexpectedResponseMessage, unexpected.Message);
    }

    [Fact]
    public async Task Credentials_of_another_website_stop_the_pass_before_any_request()
    {
        var secrets = Token();
        secrets.Site = "https://other.example";

        await Assert.ThrowsAsync<InvalidOperationException>(() => Run(Gallery(), secrets));

        // The pass is refused before any request is sent.
        Assert.Empty(Web.Requests);
        Assert.Equal("Credentials belong to another website. Disconnect before changing the website.", Activity().Status);
    }

    [Fact]
    public void Settings_screen_repairs_a_legacy_storage_rejection_once()
    {
        const string stage = "Submitting the saved generation request…";
        // A 429 storage rejection is saved with its request still pending and its count of 2 kept.
        State.Save(Runner.Activity, new RunState
        {
            PendingRequest = "{}", LastHttpStatus = 429, LastStage = stage, LastRequestId = "R1", SubmittedToday = 2,
            Status = stage + " " + Storage + " Support reference: R1"
        });

        var state = Runner.ReadActivityForSettings();

        // Reading repairs it: the request is removed and the count drops from 2 to 1.
        Assert.Equal((null, 1), (state.PendingRequest, state.SubmittedToday));
        Assert.Equal("Generation stopped. " + Storage + " Open your WallRove library to free a slot, or choose Gallery on this PC. Support reference: R1", state.Status);
        // The repaired status is written back to the activity file.
        Assert.Equal(state.Status, Activity().Status);
        // A second read finds nothing to repair, so the count stays at 1.
        Assert.Equal(1, Runner.ReadActivityForSettings().SubmittedToday);

        // A 429 without the storage wording is left pending.
        State.Save(Runner.Activity, new RunState { PendingRequest = "{}", LastHttpStatus = 429, LastStage = stage, Status = stage + " Try again later." });
        Assert.Equal("{}", Runner.ReadActivityForSettings().PendingRequest);
    }
}
