/*
 * The calls that the settings window rests on: the model lists, Like in History and Repeat.
 */
using System.Text.Json;
using NorvaNo;

namespace WallRove.Tests;

public sealed class SettingsCallsTests : StateFolder
{
    private static object Model(string id, bool available = true, string sizePolicy = "openai", bool requiresImage = false) =>
        new { id, name = id, provider = "openai", qualities = new[] { "high" }, available, sizePolicy, requiresImage, priceLabel = "1 credit" };

    [Fact]
    public async Task Models_lists_only_usable_models_for_each_provider_without_credentials()
    {
        Web.On("GET /api/v1/models", new { models = new[] {
                Model("fast"), Model("off", available: false), Model("edit", requiresImage: true), Model("odd", sizePolicy: "square"), Model("dream", sizePolicy: "seedream") } })
            .On("GET /api/v1/openrouter/models", new { models = new[] { Model("router", sizePolicy: "custom") } });
        // The secrets carry a desktop token, so the closing assertion shows the model lists are
        // fetched with no Authorization header even when a token is at hand.
        using var api = new CosmosApi(Website.Site, new Secrets { Site = Website.Site, DesktopToken = "desk-1" }, Web);

        // Of five openai models, only "fast" and "dream" are expected: "off" is unavailable,
        // "edit" needs an image, and "odd" has the "square" size policy.
        Assert.Equal(["fast", "dream"], (await api.Models("openai", CancellationToken.None)).Select(m => m.Id));
        // The openrouter list comes from its own route, and a model's text joins its name and
        // price label with a dash.
        Assert.Equal("router — 1 credit", (await api.Models("openrouter", CancellationToken.None)).Single().ToString());
        Assert.All(Web.Requests, r => Assert.Null(r.Authorization));
    }

    [Fact]
    public async Task Like_starts_a_guest_session_for_this_site_first()
    {
        var id = Guid.NewGuid().ToString();
        Web.On("POST /api/v1/session/guest", new { }, cookie: "__Host-cosmos_guest_v2=guest-2; Path=/")
            .On($"PUT /api/v1/wallpapers/{id}/like", new { likes = 12 });
        // Empty secrets hold neither site nor guest cookie, so Like has to open a guest session
        // before liking.
        var secrets = new Secrets();
        using var api = new CosmosApi(Website.Site, secrets, Web);

        Assert.Equal(12, await api.Like(id, CancellationToken.None));

        // The cookie is saved without its Path attribute, together with the site it came from.
        Assert.Equal((Website.Site, "__Host-cosmos_guest_v2=guest-2"), (State.LoadSecrets().Site, State.LoadSecrets().GuestCookie));
        var like = Web.Requests.Last();
        // The last request is the like itself, which sends the saved cookie and a JSON body.
        Assert.Equal(("__Host-cosmos_guest_v2=guest-2", "{\"liked\":true}"), (like.Cookie, like.Body));
        // An empty wallpaper id is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.Like("", CancellationToken.None));
    }

    [Fact]
    public void Repeat_takes_the_saved_recipe_and_refuses_without_one()
    {
        // This is the recipe as saved JSON, and its promptTags array comes back as the
        // comma-joined "sand,red".
        var recipe = JsonSerializer.Serialize(new { prompt = "Red dunes", width = 2560, height = 1440, provider = "openrouter",
            model = "router", quality = "low", promptTags = new[] { "sand", "red" }, acceptEdgeTrim = true });
        var state = new RunState { LastGenerationRequest = recipe, LastWallpaperId = "w-1", LastSite = Website.Site };
        var current = StateFolder.Generate();
        // RandomPrompt is set here to show that a repeat turns it off while leaving this object as
        // it was.
        current.RandomPrompt = true;

        var repeated = Runner.RepeatSettings(current, state);

        Assert.Equal(("Red dunes", 2560, 1440, "openrouter", "router", "low", "sand,red", true, "w-1"),
            (repeated.Prompt, repeated.Width, repeated.Height, repeated.Provider, repeated.Model, repeated.Quality, repeated.PromptTags, repeated.AcceptEdgeTrim, repeated.ReuseOf));
        // A repeat uses the recipe's own size and prompt, so screen detection, random prompts and
        // automatic applying are switched off.
        Assert.Equal((false, false, false), (repeated.DetectScreen, repeated.RandomPrompt, repeated.ApplyAutomatically));
        Assert.Equal(("A quiet harbour at dawn", true), (current.Prompt, current.RandomPrompt));

        // Without a saved generation request, there is nothing to repeat.
        Assert.Throws<InvalidOperationException>(() => Runner.RepeatSettings(current, new RunState { LastWallpaperId = "w-1", LastSite = Website.Site }));
        // Any pending request blocks a repeat, even an empty JSON object.
        state.PendingRequest = "{}";
        Assert.StartsWith("Resume or resolve", Assert.Throws<InvalidOperationException>(() => Runner.RepeatSettings(current, state)).Message);
        state.PendingRequest = null;
        // A recipe saved for a different site is refused.
        state.LastSite = "https://other.example";
        Assert.StartsWith("Reconnect to the website", Assert.Throws<InvalidOperationException>(() => Runner.RepeatSettings(current, state)).Message);
    }
}
