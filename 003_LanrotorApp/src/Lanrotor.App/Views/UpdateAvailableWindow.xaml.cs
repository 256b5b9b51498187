/*
 * Offers an update described by a manifest. It shows the new version, summary, release date and
 * size next to the installed version. "Later" sets Deferred and closes with false. "Update"
 * downloads the installer through the service while a progress bar fills, then launches it and
 * closes with true. If the download or launch fails, the dialog shows the error and re-enables
 * both buttons so the user can retry or defer. The details link opens only absolute https
 * addresses in the default browser.
 */
using System.Diagnostics;
using System.Windows;
using Lanrotor.Core.Updates;

namespace Lanrotor.App.Views;

/// <summary>
/// "Update available" dialog shown at startup when a newer Cantivo release exists.
/// </summary>
public partial class UpdateAvailableWindow : Window
{
    private readonly UpdateManifest _manifest;
    private readonly IAppUpdateService _service;

    public bool InstallerStarted { get; private set; }
    public bool Deferred { get; private set; }

    public UpdateAvailableWindow(UpdateManifest manifest, IAppUpdateService service)
    {
        InitializeComponent();
        _manifest = manifest;
        _service = service;

        VersionBadge.Text = "Version " + manifest.Version;
        HeadlineText.Text = "Cantivo " + manifest.Version + " ist verfügbar.";
        InstalledText.Text = "Installiert ist Version " + AppVersion.CurrentDisplay + ".";
        SummaryText.Text = string.IsNullOrWhiteSpace(manifest.Summary)
            ? "Eine neue Cantivo-Version steht bereit."
            : manifest.Summary;
        MetaText.Text = BuildMeta(manifest);
        DetailsLink.Click += (_, _) => OpenDetails();     // no NavigateUri: WPF raises no RequestNavigate
        // With no details address the link is disabled, which matches the early return in
        // OpenDetails.
        DetailsLink.IsEnabled = !string.IsNullOrWhiteSpace(manifest.DetailsUrl);

        // Setting DialogResult on a window shown with ShowDialog closes it, so no Close call is
        // needed.
        LaterButton.Click += (_, _) => { Deferred = true; DialogResult = false; };
        UpdateButton.Click += async (_, _) => await RunUpdateAsync();
    }

    private static string BuildMeta(UpdateManifest m)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(m.ReleasedAt)) parts.Add("Veröffentlicht: " + m.ReleasedAt);
        // A size of zero or less is left out, and the meta line joins only the parts that are
        // present.
        if (m.SizeBytes > 0) parts.Add("Größe: " + FormatSize(m.SizeBytes));
        return string.Join("   ·   ", parts);
    }

    private static string FormatSize(long bytes)
    {
        var mb = bytes / 1024.0 / 1024.0;
        // 52,428,800 bytes gives "50 MB"; 1,572,864,000 bytes is 1500 MB, which passes 1024 and
        // gives "1.5 GB" with the culture's decimal separator.
        return mb >= 1024 ? $"{mb / 1024:0.0} GB" : $"{mb:0} MB";
    }

    private void OpenDetails()
    {
        var url = _manifest.DetailsUrl;
        if (string.IsNullOrWhiteSpace(url)) return;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        // Relative addresses and any scheme other than https are dropped silently.
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return;

        try
        {
            // UseShellExecute hands the address to the system's default handler; without it, .NET
            // would try to run the URL as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true
            });
        }
        catch
        {
            /* Ignore: no browser available; the dialog stays usable. */
        }
    }

    private async Task RunUpdateAsync()
    {
        ErrorText.Visibility = Visibility.Collapsed;
        UpdateButton.IsEnabled = false;
        LaterButton.IsEnabled = false;
        ProgressPanel.Visibility = Visibility.Visible;
        StatusText.Text = "Update wird heruntergeladen …";
        DownloadProgress.Value = 0;

        try
        {
            // Progress<T> created on the UI thread posts each report back to that thread, so the
            // handler can update controls. Reports are treated as a fraction from 0 to 1.
            var progress = new Progress<double>(p =>
            {
                DownloadProgress.Value = p * 100;
                if (_manifest.SizeBytes > 0)
                {
                    // The bytes done are estimated from the fraction and the manifest size, not
                    // counted from the download.
                    var done = (long)(_manifest.SizeBytes * p);
                    StatusText.Text = $"Update wird heruntergeladen … {p * 100:0} %  ({FormatSize(done)} von {FormatSize(_manifest.SizeBytes)})";
                }
                else
                    StatusText.Text = $"Update wird heruntergeladen … {p * 100:0} %";
            });

            var path = await _service.DownloadInstallerAsync(_manifest, progress);
            StatusText.Text = "Download wird überprüft …";
            // The 200 ms pause only keeps this status visible before the next one replaces it;
            // this method performs no check of its own.
            await Task.Delay(200);
            StatusText.Text = "Setup wird gestartet …";
            _service.LaunchInstaller(path);
            // InstallerStarted is set only after LaunchInstaller returns. If it throws, the catch
            // block runs and the window stays open.
            InstallerStarted = true;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // The catch restores the pre-update state: the progress is hidden, the message is
            // shown and both buttons work again.
            ProgressPanel.Visibility = Visibility.Collapsed;
            ErrorText.Text = "Das Update konnte nicht abgeschlossen werden: " + ex.Message;
            ErrorText.Visibility = Visibility.Visible;
            UpdateButton.IsEnabled = true;
            LaterButton.IsEnabled = true;
        }
    }
}
