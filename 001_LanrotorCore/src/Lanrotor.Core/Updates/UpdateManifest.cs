/*
 * Holds one update-feed JSON response: each property binds through its JsonPropertyName attribute
 * to a snake_case field such as download_url. The required strings start as empty text, so a field
 * absent from the JSON leaves "" rather than null, while summary, details_url and released_at stay
 * nullable.
 */
using System.Text.Json.Serialization;

namespace Lanrotor.Core.Updates;

/// <summary>Antwort des Update-Feeds: die neueste Fassung und ihr Installer.</summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("product")] public string Product { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("download_url")] public string DownloadUrl { get; set; } = "";
    [JsonPropertyName("filename")] public string Filename { get; set; } = "";
    [JsonPropertyName("size_bytes")] public long SizeBytes { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("summary")] public string? Summary { get; set; }
    [JsonPropertyName("details_url")] public string? DetailsUrl { get; set; }
    [JsonPropertyName("released_at")] public string? ReleasedAt { get; set; }
}
