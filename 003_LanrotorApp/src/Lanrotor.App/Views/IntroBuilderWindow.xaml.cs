using System.IO;
using System.Reflection;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Lanrotor.Core;

namespace Lanrotor.App;

/// <summary>
/// Livestream-intro builder: hosts the bundled HTML/JS tool (<c>prilaza-intro-builder.html</c>) in
/// a WebView2. The HTML is extracted next to a WebView2 user-data folder under the app's IntroBuilder
/// folder, which is served through a virtual host mapping.
/// </summary>
public partial class IntroBuilderWindow : Window
{
    /// <summary>
    /// The folder is created on every call. It holds both the extracted HTML and the WebView2
    /// profile, and the whole folder is served under the virtual host.
    /// </summary>
    private static string BaseDir()
    {
        var dir = AppPaths.Combine("IntroBuilder");
        Directory.CreateDirectory(dir);
        return dir;
    }

    private const string VirtualHost = "prilaza-intro.local";
    private const string HtmlFileName = "prilaza-intro-builder.html";

    public IntroBuilderWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        CloseButton.Click += (_, _) => Close();
        // Before WebView2 has initialised, CoreWebView2 is null, so Reload does nothing.
        ReloadButton.Click += (_, _) => Web.CoreWebView2?.Reload();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var baseDir = BaseDir();
            // Always refresh from the embedded resource so the app shows the bundled builder.
            ExtractEmbeddedHtml(Path.Combine(baseDir, HtmlFileName));

            var userData = Path.Combine(baseDir, "WebView2");
            Directory.CreateDirectory(userData);
            // An explicit user-data folder keeps the WebView2 profile under the IntroBuilder
            // folder.
            var env = await CoreWebView2Environment.CreateAsync(null, userData, null);
            await Web.EnsureCoreWebView2Async(env);

            var core = Web.CoreWebView2;
            // The mapping must exist before Navigate, otherwise the virtual host URL cannot be
            // resolved.
            core.SetVirtualHostNameToFolderMapping(VirtualHost, baseDir, CoreWebView2HostResourceAccessKind.Allow);
            core.Settings.AreDefaultContextMenusEnabled = true;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDevToolsEnabled = false;

            // The builder downloads the exported intro. Intercept that download
            // so a save dialog appears instead of WebView2 writing into its default download folder.
            core.DownloadStarting += OnDownloadStarting;

            core.Navigate("https://" + VirtualHost + "/" + HtmlFileName);
            StatusText.Text = "Bereit – gestalte dein Intro und exportiere es mit „Für OBS exportieren“.";
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing resource or WebView2 failing to start, is reported
            // here and the window stays open.
            StatusText.Text = "Fehler beim Laden.";
            MessageBox.Show(this, "Der Intro Builder konnte nicht geladen werden.\n\n" + ex.Message,
                "Livestream-Intro Builder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// File.Create overwrites an earlier copy. The resource is matched by a case-insensitive
    /// suffix, and the first match wins.
    /// </summary>
    private static void ExtractEmbeddedHtml(string targetPath)
    {
        var asm = Assembly.GetExecutingAssembly();
        var resName = Array.Find(asm.GetManifestResourceNames(),
            n => n.EndsWith(HtmlFileName, StringComparison.OrdinalIgnoreCase));
        if (resName == null)
            throw new FileNotFoundException("Eingebettete Intro-Builder-HTML wurde nicht gefunden.");
        using var stream = asm.GetManifestResourceStream(resName)
                           ?? throw new FileNotFoundException("Eingebettete Intro-Builder-HTML konnte nicht geöffnet werden.");
        using var fs = File.Create(targetPath);
        stream.CopyTo(fs);
    }

    /// <summary>
    /// Routes WebView2 downloads through a native save dialog so
    /// exports land where the user chooses.
    /// </summary>
    private void OnDownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        try
        {
            // Only the file name WebView2 proposes is reused. It falls back to a fixed name when
            // that is empty.
            var defaultName = Path.GetFileName(e.ResultFilePath ?? "") ?? "";
            if (string.IsNullOrWhiteSpace(defaultName))
                defaultName = "prilaza-intro-obs.html";

            // A .json name is treated as a preset export, and anything else as an OBS HTML export.
            var isPreset = defaultName.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
            var dlg = new SaveFileDialog
            {
                FileName = defaultName,
                Title = "Intro exportieren",
                Filter = isPreset
                    ? "Intro-Preset (*.json)|*.json|Alle Dateien (*.*)|*.*"
                    : "OBS-Intro (*.html)|*.html|Alle Dateien (*.*)|*.*",
                AddExtension = true,
                OverwritePrompt = true,
            };

            if (dlg.ShowDialog(this) == true)
            {
                // Assigning ResultFilePath redirects the download to the chosen path.
                e.ResultFilePath = dlg.FileName;
                StatusText.Text = "Exportiert: " + dlg.FileName;
            }
            else
            {
                // Dismissing the dialog cancels the download entirely.
                e.Cancel = true;
            }
        }
        catch
        {
            // Fall back silently to WebView2's default download behaviour if the dialog fails.
        }
    }
}
