/*
 * Keeps the downloaded wallpapers newest first in the run state, one entry a file and as many as
 * the cache keeps, and stamps the one that Windows shows.
 */
namespace NorvaNo;

internal sealed class HistoryEntry
{
    public string File { get; set; } = "";
    public string WallpaperId { get; set; } = "";
    public string Site { get; set; } = "";
    public string? Request { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public DateTimeOffset SavedAt { get; set; }
    public bool PrivateWhenSaved { get; set; }
    public DateTimeOffset? AppliedAt { get; set; }

    /// <summary>
    /// This shows the local time in the short general format, then the size, then "applied" when
    /// the entry is stamped.
    /// </summary>
    public override string ToString() => $"{SavedAt.LocalDateTime:g}  {Width} × {Height}" + (AppliedAt is null ? "" : "  applied");
}

internal static class WallpaperHistory
{
    /// <summary>
    /// The history keeps at most this many entries.
    /// </summary>
    private const int Limit = 20;

    public static HistoryEntry Add(RunState state, string file, string id, string site, string? request, int width, int height)
    {
        var entry = new HistoryEntry
        {
            File = file, WallpaperId = id, Site = site, Request = request,
            Width = width, Height = height, SavedAt = DateTimeOffset.UtcNow
        };
        // A file downloaded again replaces its old entry instead of appearing twice, compared
        // case-insensitively.
        state.History.RemoveAll(old => string.Equals(old.File, file, StringComparison.OrdinalIgnoreCase));
        state.History.Insert(0, entry);
        // The list is newest first, so Take drops the oldest; for example, 20 entries plus a new
        // one leaves 20.
        state.History = state.History.Take(Limit).ToList();
        return entry;
    }

    public static void MarkApplied(RunState state, HistoryEntry entry)
    {
        entry.AppliedAt = DateTimeOffset.UtcNow;
        // Only this entry gets a new stamp, and AppliedFile names the file now shown.
        state.AppliedFile = entry.File;
    }
}
