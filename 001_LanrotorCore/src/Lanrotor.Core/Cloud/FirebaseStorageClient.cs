/*
 * Uploads, downloads and deletes binary objects in a storage bucket over REST, naming each upload
 * lanrotor/<dbId>/<folder>/<sha256 hex><ext>. Equal bytes with the same folder and extension
 * therefore always land on the same path. UploadInFolderAsync first checks with a GET whether that
 * path exists and posts the bytes only when it does not, returning the path either way. Delete,
 * exists and download send the whole path as one escaped URL segment and turn failures into false
 * or null, whereas upload errors throw.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Lanrotor.Core.Cloud;

/// <summary>Firebase Storage REST uploader. Content-addressed: the stored object name is the
/// SHA-256 of the bytes with a type extension, so identical images dedupe automatically and each
/// object name is immutable (cache-friendly). Bucket fixed for this deployment.</summary>
public sealed class FirebaseStorageClient : IStorageClient
{
    // LANROTOR_CLOUD_URL (e.g. http://127.0.0.1:5098) points the client at a server on this machine.
    private readonly string _host = Environment.GetEnvironmentVariable("LANROTOR_CLOUD_URL") is { Length: > 0 } url ? url.TrimEnd('/') : "https://firebasestorage.googleapis.com";
    /// <summary>
    /// Object collection of the fixed bucket; only the host part changes with LANROTOR_CLOUD_URL.
    /// </summary>
    private string Base => $"{_host}/v0/b/songbook-sync.appspot.example/o";
    private readonly HttpClient _http;

    public FirebaseStorageClient(HttpClient? http = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <summary>
    /// Unlisted types, including "image/jpg" or values with parameters, fall back to ".bin".
    /// </summary>
    private static string ExtFor(string mime) => mime switch
    {
        "image/jpeg" => ".jpg",
        "image/png" => ".png",
        "image/bmp" => ".bmp",
        "image/gif" => ".gif",
        "image/webp" => ".webp",
        _ => ".bin",
    };

    /// <summary>
    /// suggestedName is not used; the object name comes from the hash.
    /// </summary>
    public Task<string> UploadAsync(string dbId, byte[] data, string mime, string suggestedName, CancellationToken ct = default)
        => UploadInFolderAsync(dbId, "images", data, mime, ExtFor(mime), ct);

    public async Task<string> UploadInFolderAsync(string dbId, string folder, byte[] data, string contentType, string extension, CancellationToken ct = default)
    {
        // 64 lowercase hex characters.
        var hash = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        // Normalized extension, e.g. "PNG" becomes ".png" and blank becomes ".bin".
        var ext = string.IsNullOrWhiteSpace(extension) ? ".bin" : (extension.StartsWith('.') ? extension : "." + extension).ToLowerInvariant();
        // Outer slashes are trimmed and a blank folder becomes "images"; dbId is inserted as
        // given.
        var safeFolder = string.IsNullOrWhiteSpace(folder) ? "images" : folder.Trim('/');
        var path = $"lanrotor/{dbId}/{safeFolder}/{hash}{ext}";

        // Skip the upload entirely if the object already exists (dedupe).
        if (await ExistsAsync(path, ct)) return path;

        // EscapeDataString also encodes the slashes, so the full path travels as the name query
        // value.
        var url = Base + "?uploadType=media&name=" + Uri.EscapeDataString(path);
        using var content = new ByteArrayContent(data);
        content.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType);
        using var res = await _http.PostAsync(url, content, ct);
        res.EnsureSuccessStatusCode();
        return path;
    }

    public async Task<bool> DeleteAsync(string path, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var url = Base + "/" + Uri.EscapeDataString(path);
            using var res = await _http.DeleteAsync(url, ct);
            return res.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    private async Task<bool> ExistsAsync(string path, CancellationToken ct)
    {
        try
        {
            var url = Base + "/" + Uri.EscapeDataString(path);
            using var res = await _http.GetAsync(url, ct);
            // Any non-success status, including auth errors, counts as absent and leads to an
            // upload.
            return res.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<byte[]?> DownloadAsync(string path, CancellationToken ct = default)
    {
        try
        {
            // alt=media asks for the raw bytes instead of the object metadata.
            var url = Base + "/" + Uri.EscapeDataString(path) + "?alt=media";
            using var res = await _http.GetAsync(url, ct);
            if (!res.IsSuccessStatusCode) return null;
            return await res.Content.ReadAsByteArrayAsync(ct);
        }
        catch { return null; }
    }
}
