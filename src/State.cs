/*
 * Keeps the program's files under one folder: the settings, the secrets and the activity of the
 * last run, each a JSON file written to a .tmp file and then moved into place. It also gives the
 * JSON options, the program's version, the website's origin and the tag lists that every other
 * file shares.
 */
using System.Text.Json;

namespace NorvaNo;

internal static class State
{
    /// <summary>
    /// The folder WallRove under the user's local application data; a test points it elsewhere.
    /// </summary>
    public static string Root { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WallRove");

    public static string Version { get; } = typeof(State).Assembly.GetName().Version?.ToString() ?? "0";

    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Gives the scheme and authority of an absolute https address with no user info, so
    /// "https://example.com/gallery" becomes "https://example.com/".
    /// </summary>
    public static Uri Origin(string site)
    {
        if (!Uri.TryCreate(site.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0)
            throw new InvalidOperationException("Enter the website address as https://your-site, without a user name.");
        return new Uri(uri.GetLeftPart(UriPartial.Authority));
    }

    /// <summary>
    /// Splits comma-separated tags, trims each and drops the empty ones.
    /// </summary>
    public static List<string> Tags(string text) =>
        text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>
    /// A missing file gives a new T; a file that is not valid JSON throws.
    /// </summary>
    public static T Load<T>(string name) where T : new()
    {
        var path = Path.Combine(Root, name);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) ?? new T() : new T();
    }

    public static void Save<T>(string name, T value)
    {
        Directory.CreateDirectory(Root);
        var path = Path.Combine(Root, name);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, Json));
        File.Move(path + ".tmp", path, true);
    }

    public static Secrets LoadSecrets() => Load<Secrets>("secrets.json");

    public static void SaveSecrets(Secrets secrets) => Save("secrets.json", secrets);
}

internal sealed class Settings
{
    public string Site { get; set; } = "";
    public string Source { get; set; } = "gallery";
    public bool DetectScreen { get; set; } = true;
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public string Fit { get; set; } = "fill";
    public string Priority { get; set; } = "popular";
    public string Include { get; set; } = "";
    public string Exclude { get; set; } = "";
    public bool ApplyAutomatically { get; set; } = true;
    public bool Startup { get; set; }
    public bool AcceptEdgeTrim { get; set; }
    public string Provider { get; set; } = "openai";
    public string Model { get; set; } = "";
    public string Quality { get; set; } = "";
    public string Prompt { get; set; } = "";
    public bool RandomPrompt { get; set; }
    public string SurpriseDirections { get; set; } = "";
    public string PromptTags { get; set; } = "";
    public bool SharePrompt { get; set; }
    public bool AcceptCharges { get; set; }
    public int DailyGenerationLimit { get; set; } = 5;
    public string? ReuseOf { get; set; }
}

internal sealed class Secrets
{
    /// <summary>
    /// The scheme and authority of the website that the credentials below belong to.
    /// </summary>
    public string Site { get; set; } = "";
    public string DesktopToken { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string ApiKeyProvider { get; set; } = "";
    public string GuestCookie { get; set; } = "";
}

internal sealed class RunState
{
    public string Status { get; set; } = "";
    public string? LastStage { get; set; }
    public int? LastHttpStatus { get; set; }
    public string? LastRequestId { get; set; }
    public DateTimeOffset? LastAttemptAt { get; set; }
    public string? LastStartupDay { get; set; }
    public string? Day { get; set; }
    public int SubmittedToday { get; set; }
    public string? PendingRequest { get; set; }
    public string? PendingJob { get; set; }
    public string? PendingSite { get; set; }
    public string? PendingOwner { get; set; }
    public string? IdeaSite { get; set; }
    public string? IdeaOwner { get; set; }
    public List<string> RecentIdeas { get; set; } = [];
    public List<string> RecentGroups { get; set; } = [];
    public string? LastWallpaperId { get; set; }
    public string? LastSite { get; set; }
    public string? LastGenerationRequest { get; set; }
    public string? LastFile { get; set; }
    public string? AppliedFile { get; set; }
    public List<HistoryEntry> History { get; set; } = [];
}
