/*
 * Converts a local service plan to a cloud payload and back. ToCloudAsync walks the entries by
 * Order and turns each into one of three kinds: a presentation whose file and slide PNGs are
 * uploaded to a presentations folder, an image entry whose pictures are uploaded and referenced by
 * storage path, or a song referenced by an identity key. FromCloudAsync reverses this, downloading
 * blobs where a local store or cache is given and looking songs up by identity in the repository.
 * Entries that cannot be represented are left out during export, so the cloud list can be shorter
 * than the local one and Order values can have gaps. The imported plan is marked shared and
 * carries the cloud key it came from.
 */
using Lanrotor.Domain;
using Lanrotor.Core.Repositories;

namespace Lanrotor.Core.Cloud;

/// <summary>
/// Image metadata with a storage path instead of bytes; the bytes sit in storage and are fetched on
/// import.
/// </summary>
public sealed class CloudPlanImage
{
    public string Name { get; set; } = "";
    public string Mime { get; set; } = "image/png";
    public string Copyright { get; set; } = "";
    public string StoragePath { get; set; } = "";
}

/// <summary>Slide-Übersicht als kleine PNG-Blobs (Drive).</summary>
public sealed class CloudPlanPresentationSlide
{
    /// <summary>
    /// Index is the position in the source PNG list, so a skipped empty PNG leaves a gap instead of
    /// renumbering the rest.
    /// </summary>
    public int Index { get; set; }

    /// <summary>Drive-Pfad relativ zum DB-Ordner.</summary>
    public string StoragePath { get; set; } = "";
}

/// <summary>Original-PPT im Ordner <c>presentations</c>.</summary>
public sealed class CloudPlanPresentation
{
    public string Title { get; set; } = "Präsentation";
    public string FileHash { get; set; } = "";
    public string OriginalName { get; set; } = "";
    public int SlideCount { get; set; }
    public bool HasVideos { get; set; }
    public int ClickSteps { get; set; }
    public long SizeBytes { get; set; }
    public string StoragePath { get; set; } = "";
    /// <summary>
    /// Stays null, not an empty list, when no slide PNG was uploaded.
    /// </summary>
    public List<CloudPlanPresentationSlide>? Slides { get; set; }
}

/// <summary>Ein Ablaufplan-Eintrag in der Cloud (Song oder Bild-Overlay).</summary>
public sealed class CloudPlanEntry
{
    public int Order { get; set; }
    public string Title { get; set; } = "";
    /// <summary>Identität des Songs (SongIdentity.Key) — plattformunabhängig.</summary>
    public string? Identity { get; set; }
    public string? CcliNumber { get; set; }
    public int? SongNumber { get; set; }
    public string? Songbook { get; set; }
    public string? SungBlocks { get; set; }
    public bool ShowSecondary { get; set; } = true;
    /// <summary>Bild-Overlay-Einträge (Notizen/Foto/Sonstiges).</summary>
    public List<CloudPlanImage>? Images { get; set; }
    /// <summary>Präsentation (Gottesdienstfolie; nur eines von Song/Bilder/Präsentation).</summary>
    public CloudPlanPresentation? Presentation { get; set; }
}

public sealed class CloudPlanPayload
{
    public string Name { get; set; } = "";
    public DateTime Date { get; set; }
    public string? Notes { get; set; }
    public List<CloudPlanEntry> Entries { get; set; } = new();
}

/// <summary>Wandelt einen lokalen ServicePlan von/zu plattformunabhängigem Payload.</summary>
public static class CloudPlanCodec
{
    /// <summary>
    /// Uploads run one after another while the payload is built, and dbId names the storage folder
    /// used for every upload.
    /// </summary>
    public static async Task<CloudPlanPayload> ToCloudAsync(ServicePlan plan, ISongRepository repo, IStorageClient storage, string dbId, CancellationToken ct = default,
        IPresentationBlobStore? presentations = null)
    {
        var payload = new CloudPlanPayload { Name = plan.Name, Date = plan.Date, Notes = plan.Notes };
        foreach (var entry in plan.Entries.OrderBy(x => x.Order))
        {
            var ce = new CloudPlanEntry { Order = entry.Order, Title = entry.Title, SungBlocks = entry.SungBlocks, ShowSecondary = entry.ShowSecondary };
            // A presentation takes precedence over images and songs; the continue below skips the
            // rest of the loop, so the entry is added only when decoding succeeds, a blob store is
            // passed in and the stored file has bytes.
            if (!string.IsNullOrWhiteSpace(entry.PresentationJson))
            {
                var pres = Plans.PlanPresentationCodec.Decode(entry.PresentationJson);
                if (pres != null && presentations != null)
                {
                    // The file is looked up by its content hash in the local blob store.
                    var bytes = await presentations.ReadAsync(pres.FileHash, ct);
                    if (bytes is { Length: > 0 })
                    {
                        // The content type follows the extension of the original file name, and
                        // that extension is passed on for the stored file.
                        var storagePath = await storage.UploadInFolderAsync(dbId, "presentations", bytes,
                            PptContentType(pres.OriginalName), Path.GetExtension(pres.OriginalName), ct);
                        var slides = new List<CloudPlanPresentationSlide>();
                        var pngs = presentations.SlidePngs(pres.FileHash);
                        // Slide index i is kept even when a PNG is skipped, e.g. PNGs [filled,
                        // empty, filled] give slides 0 and 2.
                        for (var i = 0; i < pngs.Count; i++)
                        {
                            var png = pngs[i];
                            if (png is not { Length: > 0 }) continue;
                            var pngPath = await storage.UploadInFolderAsync(dbId, "presentations", png, "image/png", ".png", ct);
                            slides.Add(new CloudPlanPresentationSlide { Index = i, StoragePath = pngPath });
                        }
                        ce.Presentation = new CloudPlanPresentation
                        {
                            Title = pres.Title, FileHash = pres.FileHash, OriginalName = pres.OriginalName,
                            SlideCount = pres.SlideCount, HasVideos = pres.HasVideos, ClickSteps = pres.ClickSteps,
                            SizeBytes = pres.SizeBytes, StoragePath = storagePath, Slides = slides.Count > 0 ? slides : null,
                        };
                        // Added here because the continue below bypasses the shared Add at the end
                        // of the loop.
                        payload.Entries.Add(ce);
                    }
                }
                continue;
            }
            if (!string.IsNullOrWhiteSpace(entry.ImagesJson))
            {
                // Bild-/Notizen-Eintrag: Bilder referenzweise in Drive ablegen, die Metadaten komplett in den Payload.
                var images = Plans.PlanImageCodec.Decode(entry.ImagesJson);
                var cloudImages = new List<CloudPlanImage>();
                foreach (var img in images)
                {
                    if (!img.HasCopyright) continue;
                    var bytes = Plans.PlanImageCodec.Bytes(img);
                    if (bytes.Length == 0) continue;
                    var path = await storage.UploadAsync(dbId, bytes, img.Mime, img.Name, ct);
                    cloudImages.Add(new CloudPlanImage { Name = img.Name, Mime = img.Mime, Copyright = img.Copyright, StoragePath = path });
                }
                // If every image was skipped, Images stays null and the entry is still added,
                // carrying neither images nor a song identity.
                if (cloudImages.Count > 0) ce.Images = cloudImages;
            }
            else
            {
                // Starts from the stored identity key so the entry still exports when the song is
                // no longer in the repository; a found song replaces it with a freshly computed
                // key plus its catalogue data.
                ce.Identity = entry.SongIdentityKey;
                if (entry.SongId is { } sid && await repo.GetByIdAsync(sid, ct) is { } song)
                {
                    ce.Identity = SongIdentity.Key(song);
                    ce.CcliNumber = song.CcliNumber;
                    ce.SongNumber = song.SongNumber;
                    ce.Songbook = song.Songbook;
                    // The entry's own title wins; the song title only fills an empty one.
                    if (string.IsNullOrWhiteSpace(ce.Title)) ce.Title = song.Title;
                }
                // Song entries left without any identity key are dropped from the payload.
                if (string.IsNullOrWhiteSpace(ce.Identity)) continue; // unauflösbar
            }
            payload.Entries.Add(ce);
        }
        return payload;
    }

    /// <summary>Baut den Payload-Plan; Songs werden über die Identität aufgelöst (SongId kann fehlen).</summary>
    public static async Task<ServicePlan> FromCloudAsync(CloudPlanPayload payload, string cloudKey, ISongRepository repo, IStorageClient storage, CancellationToken ct = default,
        ImageCache? cache = null, IPresentationBlobStore? presentations = null)
    {
        // The branch for each entry is chosen by which fields are set: a presentation with a file
        // hash first, then a non-empty image list, otherwise a song.
        var plan = new ServicePlan { Name = payload.Name, Date = payload.Date, Notes = payload.Notes, CloudKey = cloudKey, IsShared = true };
        foreach (var ce in payload.Entries.OrderBy(x => x.Order))
        {
            var entry = new PlanEntry { Order = ce.Order, Title = ce.Title, SungBlocks = ce.SungBlocks, ShowSecondary = ce.ShowSecondary };
            if (ce.Presentation is { } remote && !string.IsNullOrWhiteSpace(remote.FileHash))
            {
                var meta = new Plans.PlanPresentation
                {
                    Title = remote.Title, FileHash = remote.FileHash, OriginalName = remote.OriginalName,
                    SlideCount = remote.SlideCount, HasVideos = remote.HasVideos, ClickSteps = remote.ClickSteps,
                    SizeBytes = remote.SizeBytes, StoragePath = remote.StoragePath,
                };
                // Downloads only when a blob store is given, it lacks this hash and a path exists;
                // download or store errors are swallowed, so the entry keeps its metadata even
                // without a local file.
                if (presentations != null && !presentations.Has(remote.FileHash) && !string.IsNullOrWhiteSpace(remote.StoragePath))
                {
                    try
                    {
                        var bytes = await storage.DownloadAsync(remote.StoragePath, ct);
                        if (bytes is { Length: > 0 })
                            await presentations.EnsureLocalAsync(meta, bytes, ct);
                    }
                    catch { }
                }
                // Slide paths are not carried over; only the presentation fields copied into meta
                // are encoded.
                entry.PresentationJson = Plans.PlanPresentationCodec.Encode(meta);
            }
            else if (ce.Images is { Count: > 0 } cloudImages)
            {
                var local = new List<Plans.PlanImage>();
                foreach (var ci in cloudImages)
                {
                    if (string.IsNullOrWhiteSpace(ci.Copyright)) continue; // ohne Urheberangabe nicht reproduzieren
                    // With a cache, bytes go through it; without one, each image is downloaded
                    // directly.
                    var bytes = cache != null ? await cache.GetAsync(storage, ci.StoragePath, ct)
                                              : await storage.DownloadAsync(ci.StoragePath, ct);
                    if (bytes is not { Length: > 0 }) continue;
                    // Images are stored inline as Base64 in the local entry.
                    local.Add(new Plans.PlanImage { Name = ci.Name, Mime = ci.Mime, Copyright = ci.Copyright, Base64 = Convert.ToBase64String(bytes) });
                }
                // If no image survives, ImagesJson stays unset and the entry has neither images
                // nor a song.
                if (local.Count > 0) entry.ImagesJson = Plans.PlanImageCodec.Encode(local);
            }
            else
            {
                // Without a stored identity the key is recomputed from CCLI number, song number,
                // songbook and title, the fields the export writes alongside it.
                var identity = string.IsNullOrWhiteSpace(ce.Identity)
                    ? SongIdentity.Key(ce.CcliNumber, ce.SongNumber, ce.Songbook, ce.Title)
                    : ce.Identity;
                entry.SongIdentityKey = identity;
                var song = await repo.FindByIdentityAsync(identity, ct);
                // A song not found locally leaves SongId null while SongIdentityKey is still set.
                entry.SongId = song?.Id;
            }
            plan.Entries.Add(entry);
        }
        return plan;
    }

    /// <summary>MIME-Typ passend zur Dateiendung der Präsentation.</summary>
    private static string PptContentType(string fileName)
    {
        // Letter case is ignored, so ".PPT" matches; any other or missing extension, .pptx
        // included, gets the OpenXML presentation type.
        var ext = Path.GetExtension(fileName ?? "").ToLowerInvariant();
        return ext switch
        {
            ".ppt" => "application/vnd.ms-powerpoint",
            ".pps" => "application/vnd.ms-powerpoint",
            ".ppsx" => "application/vnd.openxmlformats-officedocument.presentationml.slideshow",
            ".odp" => "application/vnd.oasis.opendocument.presentation",
            _ => "application/vnd.openxmlformats-officedocument.presentationml.presentation", // .pptx
        };
    }
}
