using System.Text.Json;

namespace Lanrotor.Core.Plans;

/// <summary>JSON eines PowerPoint-Bausteins (<see cref="Lanrotor.Domain.PlanEntry.PresentationJson"/>).</summary>
public static class PlanPresentationCodec
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public static string Encode(PlanPresentation? presentation) => JsonSerializer.Serialize(presentation, Json);

    /// <summary>null bei leerem oder unlesbarem Text.</summary>
    public static PlanPresentation? Decode(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<PlanPresentation>(json, Json); }
        catch (JsonException) { return null; }
    }
}

/// <summary>JSON einer Bildfolien-Sammlung (<see cref="Lanrotor.Domain.PlanEntry.ImagesJson"/>).</summary>
public static class PlanImageCodec
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public static string Encode(List<PlanImage>? images) => JsonSerializer.Serialize(images ?? new List<PlanImage>(), Json);

    /// <summary>Leere Liste bei leerem oder unlesbarem Text.</summary>
    public static List<PlanImage> Decode(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new List<PlanImage>();
        try { return JsonSerializer.Deserialize<List<PlanImage>>(json, Json) ?? new List<PlanImage>(); }
        catch (JsonException) { return new List<PlanImage>(); }
    }

    /// <summary>Bilddaten; leer bei fehlenden oder ungültigen Base64-Daten.</summary>
    public static byte[] Bytes(PlanImage image)
    {
        try { return Convert.FromBase64String(image.Base64 ?? ""); }
        catch (FormatException) { return Array.Empty<byte>(); }
    }

    /// <summary>Bild aus einer Datei: Name, MIME-Typ nach der Endung, Inhalt als Base64.</summary>
    public static PlanImage FromFile(string path) => new()
    {
        Name = Path.GetFileName(path),
        Mime = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".bmp" => "image/bmp",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            _ => "image/png",
        },
        Base64 = Convert.ToBase64String(File.ReadAllBytes(path)),
    };
}
