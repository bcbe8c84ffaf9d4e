/*
 * Records that System.Text.Json fills from the service's camelCase JSON. A model list arrives
 * wrapped under an items key. Each model carries qualities, availability and a price label. A
 * wallpaper carries its size, status and file fields, and a job's state points at a wallpaper by
 * id.
 */
using System.Text.Json.Serialization;

namespace NorvaNo;

internal sealed record Models([property: JsonPropertyName("items")] Model[] Items);

internal sealed record Model(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("qualities")] string[] Qualities,
    [property: JsonPropertyName("available")] bool Available,
    [property: JsonPropertyName("sizePolicy")] string SizePolicy,
    [property: JsonPropertyName("requiresImage")] bool RequiresImage,
    [property: JsonPropertyName("priceLabel")] string PriceLabel)
{
    /// <summary>
    /// Builds display text from the name and price joined by an em dash, so Name "Fast" with
    /// PriceLabel "2 credits" renders as "Fast — 2 credits".
    /// </summary>
    public override string ToString() => Name + " — " + PriceLabel;
}

/// <summary>
/// OwnerId is the only parameter with a default, so it stays null when the JSON omits it.
/// </summary>
internal sealed record Wallpaper(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("groupId")] string GroupId,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("full")] string Full,
    [property: JsonPropertyName("file")] string File,
    [property: JsonPropertyName("publicationCheck")] string PublicationCheck,
    [property: JsonPropertyName("preview")] string Preview,
    [property: JsonPropertyName("ownerId")] string? OwnerId = null);

internal sealed record Job(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("wallpaperId")] string WallpaperId,
    [property: JsonPropertyName("message")] string Message);
