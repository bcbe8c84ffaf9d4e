/*
 * Plays the website in process, through the HttpMessageHandler that CosmosApi takes: answers each
 * "METHOD address" it was given and records what the program sent. Each test gets its own State
 * folder, removed afterwards; tests run one at a time because State.Root is shared.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using NorvaNo;
using SkiaSharp;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WallRove.Tests;

internal sealed record Sent(string Method, Uri Uri, string? Authorization, string? Cookie, string? Body);

internal sealed class Website : HttpMessageHandler
{
    public const string Site = "https://wall.example";
    public readonly List<Sent> Requests = [];
    private readonly Dictionary<string, Func<HttpResponseMessage>> answers = [];

    /// <summary>
    /// A route is "GET /api/v1/path" on the site, or a method and an absolute address; the query
    /// is not part of it.
    /// </summary>
    public Website On(string route, object body, HttpStatusCode status = HttpStatusCode.OK, string? cookie = null)
    {
        answers[route] = () =>
        {
            var response = new HttpResponseMessage(status)
            {
                Content = body as HttpContent ?? new StringContent(body as string ?? JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
            };
            if (cookie is not null) response.Headers.Add("Set-Cookie", cookie);
            return response;
        };
        return this;
    }

    /// <summary>
    /// Serves a published wallpaper of that size from the site: its record under both
    /// /wallpapers/next and /wallpapers/{id}, and real JPEG bytes at its address.
    /// </summary>
    public Website Published(string id, int width = 256, int height = 256) =>
        On("GET /api/v1/wallpapers/next", Wallpaper(id, "published", $"/images/{id}/wallpaper.jpg", width, height))
            .On($"GET /api/v1/wallpapers/{id}", Wallpaper(id, "published", $"/images/{id}/wallpaper.jpg", width, height))
            .On($"GET {Site}/images/{id}/wallpaper.jpg", new ByteArrayContent(Jpeg(width, height)));

    public static object Wallpaper(string id, string status, string full, int width = 256, int height = 256, string? ownerId = null) =>
        new { id, groupId = "group-" + id, width, height, status, full, file = full, publicationCheck = "", preview = "", ownerId };

    public static byte[] Jpeg(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        using var image = SKImage.FromBitmap(bitmap);
        return image.Encode(SKEncodedImageFormat.Jpeg, 80).ToArray();
    }

    public IEnumerable<Sent> To(string method, string path) =>
        Requests.Where(r => r.Method == method && r.Uri.AbsolutePath == path);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var uri = request.RequestUri!;
        Requests.Add(new(request.Method.Method, uri, request.Headers.Authorization?.ToString(),
            request.Headers.TryGetValues("Cookie", out var cookie) ? cookie.Single() : null,
            request.Content is null ? null : await request.Content.ReadAsStringAsync(ct)));
        var key = request.Method.Method + " " + (uri.GetLeftPart(UriPartial.Authority) == Site && uri.AbsolutePath.StartsWith("/api/")
            ? uri.AbsolutePath : uri.GetLeftPart(UriPartial.Path));
        return answers.TryGetValue(key, out var answer)
            ? answer()
            : new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("{\"message\":\"No route " + key + "\"}") };
    }
}

/// <summary>
/// Points State.Root at a fresh folder and runs passes as Program does, through the program's own
/// seams: the API factory builds CosmosApi on the fake website, and applying records the file.
/// </summary>
public abstract class StateFolder : IDisposable
{
    internal readonly Website Web = new();
    internal readonly List<string> Applied = [];

    protected StateFolder() => State.Root = Path.Combine(Path.GetTempPath(), "wallrove-tests-" + Guid.NewGuid());

    internal static Settings Gallery() => new() { Site = Website.Site, DetectScreen = false, Width = 256, Height = 256 };

    internal static Settings Generate() => new()
    {
        Site = Website.Site, Source = "generate", DetectScreen = false, Width = 256, Height = 256,
        Provider = "openai", Model = "gpt-image-2", Quality = "high", Prompt = "A quiet harbour at dawn",
        PromptTags = "sea, dawn", AcceptCharges = true
    };

    internal Task<string?> Run(Settings settings, Secrets secrets, bool startup = false) =>
        Runner.Run(settings, secrets, forceApply: false, startup, progress: null, CancellationToken.None,
            apiFactory: () => new CosmosApi(settings.Site, secrets, Web), applyWallpaper: Applied.Add);

    internal static RunState Activity() => State.Load<RunState>(Runner.Activity);

    public void Dispose()
    {
        if (Directory.Exists(State.Root)) Directory.Delete(State.Root, true);
    }
}
