/*
 * Fetches the update feed, decides whether it offers a newer release of this product, and
 * downloads and starts its installer. CheckForUpdateAsync and DownloadInstallerAsync both pass the
 * manifest through ValidateManifest, which limits downloads to HTTPS under one allowed base
 * address and requires a well-formed version and SHA-256 hash. The installer is streamed to a
 * temporary file and checked for size and hash before it is moved to its final name, whose path
 * LaunchInstaller opens. Both HTTP clients refuse redirects, so a response cannot send the request
 * to another host.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Lanrotor.Core.Updates;

namespace Lanrotor.App.Services;

public sealed class AppUpdateService : IAppUpdateService, IDisposable
{
  private static readonly Uri FeedUri = new("https://updates.example/plugins/app-updates/tools/api/app-update-feed.php?tool=lanrotor");
  private static readonly Uri AllowedBaseUri = new("https://updates.example/plugins/app-updates/");
  private readonly HttpClient _feedClient;
  private readonly HttpClient _downloadClient;

  public AppUpdateService()
  {
    // The feed request gets a short eight-second timeout, while the download client has none and
    // relies on the cancellation token instead.
    _feedClient = new HttpClient(new HttpClientHandler
    {
      AllowAutoRedirect = false
    }) { Timeout = TimeSpan.FromSeconds(8) };
    _downloadClient = new HttpClient(new HttpClientHandler
    {
      AllowAutoRedirect = false
    }) { Timeout = Timeout.InfiniteTimeSpan };
    var userAgent = new ProductInfoHeaderValue("Lanrotor", AppVersion.CurrentDisplay);
    _feedClient.DefaultRequestHeaders.UserAgent.Add(userAgent);
    _downloadClient.DefaultRequestHeaders.UserAgent.Add(userAgent);
  }

  public async Task<UpdateManifest?> CheckForUpdateAsync(CancellationToken cancellationToken = default)
  {
    // Every expected failure yields null, including a timeout surfacing as cancellation and a
    // manifest rejected by ValidateManifest, so callers treat it the same as having no update.
    try
    {
      using var response = await _feedClient
        .GetAsync(FeedUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
        .ConfigureAwait(false);
      if (!response.IsSuccessStatusCode) return null;

      await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
      var manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
      if (manifest is null || !manifest.Ok) return null;
      if (!string.Equals(manifest.Product, "lanrotor", StringComparison.OrdinalIgnoreCase)) return null;
      if (!AppVersion.TryParse(manifest.Version, out var incoming)) return null;
      // Only a strictly newer version counts, so the same version as the running build returns
      // null.
      if (incoming <= AppVersion.Current) return null;
      ValidateManifest(manifest);
      return manifest;
    }
    catch (OperationCanceledException) { return null; }
    catch (HttpRequestException) { return null; }
    catch (JsonException) { return null; }
    catch (InvalidOperationException) { return null; }
  }

  public async Task<string> DownloadInstallerAsync(UpdateManifest manifest,
    IProgress<double>? progress = null,
    CancellationToken cancellationToken = default)
  {
    ValidateManifest(manifest);
    var downloadUri = new Uri(manifest.DownloadUrl, UriKind.Absolute);
    // GetFileName drops any directory part, so a manifest name like ../x.exe becomes x.exe and
    // stays inside the update folder.
    var fileName = Path.GetFileName(manifest.Filename);
    if (string.IsNullOrWhiteSpace(fileName)) throw new InvalidOperationException("Der Dateiname des Updates ist ungültig.");

    var root = Path.Combine(Path.GetTempPath(), "Fendavel", "Updates", SafeSegment(manifest.Version));
    Directory.CreateDirectory(root);
    var targetPath = Path.Combine(root, fileName);
    var tempPath = targetPath + ".download";
    TryDelete(tempPath);

    using var response = await _downloadClient
      .GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
      .ConfigureAwait(false);
    response.EnsureSuccessStatusCode();

    // The server's Content-Length is preferred for progress, with the manifest size as the
    // fallback; with neither, no progress is reported until the final 1.
    var total = response.Content.Headers.ContentLength ?? (manifest.SizeBytes > 0 ? manifest.SizeBytes : null);
    await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
    await using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write,
             FileShare.None, 128 * 1024, true))
    {
      var buffer = new byte[128 * 1024];
      long transferred = 0;
      while (true)
      {
        var read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
        if (read == 0) break;
        await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        transferred += read;
        // Example: 3 MB received of a 12 MB total reports 0.25, and Clamp caps the value at 1 if
        // the stream runs past the announced size.
        if (total is > 0) progress?.Report(Math.Clamp(transferred / (double)total.Value, 0, 1));
      }
      await output.FlushAsync(cancellationToken).ConfigureAwait(false);
      if (manifest.SizeBytes > 0 && transferred != manifest.SizeBytes)
      {
        await output.DisposeAsync().ConfigureAwait(false);   // erst schließen, sonst lässt sich die Datei nicht löschen
        TryDelete(tempPath);
        throw new InvalidDataException("Die Größe der heruntergeladenen Datei ist nicht korrekt.");
      }
    }

    // The hash is computed from the closed file on disk, so it covers exactly the bytes that will
    // be moved into place.
    var actualHash = await CalculateSha256Async(tempPath, cancellationToken).ConfigureAwait(false);
    if (!string.Equals(actualHash, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
    {
      TryDelete(tempPath);
      throw new InvalidDataException("Die Prüfsumme des Updates ist nicht korrekt. Der Download wurde verworfen.");
    }

    // File.Move without overwrite throws when the target exists, so an earlier download of the
    // same version is removed first.
    TryDelete(targetPath);
    File.Move(tempPath, targetPath);
    progress?.Report(1);
    return targetPath;
  }

  public void LaunchInstaller(string installerPath)
  {
    if (!File.Exists(installerPath)) throw new FileNotFoundException("Die Update-Datei wurde nicht gefunden.", installerPath);

    var startInfo = new ProcessStartInfo
    {
      FileName = installerPath,
      UseShellExecute = true,
      WorkingDirectory = Path.GetDirectoryName(installerPath) ?? Environment.CurrentDirectory
    };

    if (Process.Start(startInfo) is null)
      throw new InvalidOperationException("Das Fendavel-Setup konnte nicht gestartet werden.");
  }

  private static void ValidateManifest(UpdateManifest manifest)
  {
    if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var uri)) throw new InvalidOperationException("Die Update-Adresse ist ungültig.");
    if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Updates dürfen nur über HTTPS geladen werden.");
    // Both the host and the path prefix must match the allowed base, so an address on the same
    // host but outside that folder is rejected.
    if (!string.Equals(uri.Host, AllowedBaseUri.Host, StringComparison.OrdinalIgnoreCase) || !AllowedBaseUri.IsBaseOf(uri)) throw new InvalidOperationException("Der Update-Server ist nicht erlaubt.");
    if (!AppVersion.TryParse(manifest.Version, out _)) throw new InvalidOperationException("Die Update-Version ist ungültig.");
    // 64 hex digits is the length of a SHA-256 digest, and a null hash is treated as empty and
    // fails.
    if (!Regex.IsMatch(manifest.Sha256 ?? "", "^[a-fA-F0-9]{64}$")) throw new InvalidOperationException("Die SHA-256-Prüfsumme ist ungültig.");
  }

  private static string SafeSegment(string value)
  {
    // Keeps letters, digits, dash, dot and underscore, so a version like 1.2.0/beta becomes
    // 1.2.0beta; if nothing remains, the folder is named update.
    var safe = new string(value.Where(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_').ToArray());
    return string.IsNullOrWhiteSpace(safe) ? "update" : safe;
  }

  private static async Task<string> CalculateSha256Async(string filePath, CancellationToken ct)
  {
    await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read,
      FileShare.Read, 128 * 1024, true);
    using var sha256 = SHA256.Create();
    var hash = await sha256.ComputeHashAsync(stream, ct).ConfigureAwait(false);
    return Convert.ToHexString(hash).ToLowerInvariant();
  }

  private static void TryDelete(string path)
  {
    try { if (File.Exists(path)) File.Delete(path); } catch { /* unkritisch */ }
  }

  public void Dispose()
  {
    _feedClient.Dispose();
    _downloadClient.Dispose();
  }
}
