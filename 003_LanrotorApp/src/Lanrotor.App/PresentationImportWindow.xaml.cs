/*
 * A WPF dialog for picking a presentation file. It analyses and renders the file in the
 * background, shows its thumbnails, and hands back the prepared presentation once the user
 * confirms. Choosing a file starts PrepareAsync. That method clears any earlier result and
 * disables Import until rendering has succeeded, so Commit only ever sees a fully imported
 * presentation. Commit applies the final name and closes with DialogResult true, and the caller
 * then reads Result.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Lanrotor.App.Presentations;
using Lanrotor.Core.Plans;
using Lanrotor.Core.Presentations;

namespace Lanrotor.App;

public partial class PresentationImportWindow : Window
{
    private readonly IPresentationEngine _engine = PresentationEngines.Preferred();
    private readonly PresentationStore _store = new();
    private string? _file;
    private PlanPresentation? _prepared;

    /// <summary>Das fertig vorbereitete Objekt, sobald der Dialog mit OK schließt.</summary>
    public PlanPresentation? Result { get; private set; }

    public PresentationImportWindow()
    {
        InitializeComponent();
        ChooseButton.Click += (_, _) => ChooseFile();
        CancelButton.Click += (_, _) => { DialogResult = false; };
        ImportButton.Click += (_, _) => Commit();
        if (!_engine.IsAvailable)
            StatusText.Text = "Hinweis: Die Präsentations-Engine (LibreOffice/PowerPoint) wurde nicht gefunden.";
    }

    private void ChooseFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "PowerPoint-Datei wählen",
            Filter = "Präsentationen (*.pptx;*.ppt;*.odp;*.ppsx;*.pps)|*.pptx;*.ppt;*.odp;*.ppsx;*.pps|" +
                     "Alle Dateien (*.*)|*.*",
        };
        if (dialog.ShowDialog(this) != true) return;
        _file = dialog.FileName;
        FileBox.Text = _file;
        // The name is replaced only while it is empty or still holds the default, so a name the
        // user typed survives picking another file.
        if (string.IsNullOrWhiteSpace(NameBox.Text) || NameBox.Text == "Präsentation")
            NameBox.Text = Path.GetFileNameWithoutExtension(_file);
        // Started without awaiting. Failures inside its try block are reported there by a message
        // box.
        _ = PrepareAsync();
    }

    private async System.Threading.Tasks.Task PrepareAsync()
    {
        if (_file is null) return;
        SetBusy(true);
        ThumbList.ItemsSource = null;
        _prepared = null;
        ImportButton.IsEnabled = false;
        // A local copy keeps this run's background analysis and import on the same path even if
        // _file changes meanwhile.
        var file = _file;

        try
        {
            // Analyse sofort
            var analysis = await System.Threading.Tasks.Task.Run(() => PptxInspector.Analyze(file, null));
            // Legacy binary files report zero slides, so they get a rendering hint instead of "0
            // Folie(n)". Example: 12 slides, 2 videos and no click builds gives "12 Folie(n) · 2
            // Video(s)".
            SummaryText.Text = analysis.SlideCount == 0 && analysis.IsLegacyBinary
                ? "Altes .ppt-Format – wird über die Engine gerendert."
                : $"{analysis.SlideCount} Folie(n)"
                  + (analysis.HasVideos ? $" · {analysis.TotalVideos} Video(s)" : "")
                  + (analysis.HasClickBuilds ? $" · {analysis.TotalClickSteps} Klick-Schritt(e)" : "");
            NotesList.ItemsSource = analysis.Notes;

            if (!_engine.IsAvailable)
            {
                StatusText.Text = "Engine fehlt – Import derzeit nicht möglich.";
                SetBusy(false);
                return;
            }

            StatusText.Text = "Folien werden gerendert …";
            // Progress<T> created on the UI thread posts its reports back to that thread, so the
            // callback may set Progress.Value directly.
            var reporter = new System.Progress<double>(v => Progress.Value = v);
            // The name typed at this moment goes into the import, but Commit later overwrites
            // Title with the final name.
            _prepared = await _store.ImportAsync(file, NameBox.Text, _engine, reporter, CancellationToken.None);

            ThumbList.ItemsSource = LoadThumbnails(_prepared.FileHash);
            StatusText.Text = "Fertig – Namen prüfen und übernehmen.";
            ImportButton.IsEnabled = true;
            NameBox.Focus();
            NameBox.SelectAll();
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(this, "Der Import ist fehlgeschlagen.\n\n" + ex.Message,
                "PowerPoint importieren", MessageBoxButton.OK, MessageBoxImage.Warning);
            StatusText.Text = "Fehlgeschlagen.";
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>Lädt die Vorschaubilder mit reduzierter Breite; nicht ladbare Bilder werden übersprungen.</summary>
    private List<ImageSource> LoadThumbnails(string hash)
    {
        var list = new List<ImageSource>();
        foreach (var path in _store.ThumbnailPaths(hash))
        {
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the image completely during EndInit, so the file is not held open.
                // DecodePixelWidth decodes at 300 pixels wide to save memory, and Freeze makes the
                // bitmap immutable.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.UriSource = new System.Uri(path);
                bmp.DecodePixelWidth = 300;
                bmp.EndInit();
                bmp.Freeze();
                list.Add(bmp);
            }
            catch { /* einzelnes Bild ignorieren */ }
        }
        return list;
    }

    private void Commit()
    {
        if (_prepared is null) return;
        // A blank box falls back to OriginalName, and if that is blank too, to "Präsentation". "
        // Q3 " becomes "Q3".
        var name = string.IsNullOrWhiteSpace(NameBox.Text) ? _prepared.OriginalName : NameBox.Text.Trim();
        _prepared.Title = string.IsNullOrWhiteSpace(name) ? "Präsentation" : name;
        Result = _prepared;
        DialogResult = true;
    }

    /// <summary>
    /// The Import button is left alone here. It is enabled only after a successful render.
    /// </summary>
    private void SetBusy(bool busy)
    {
        Progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        ChooseButton.IsEnabled = !busy;
        CancelButton.IsEnabled = true; // Abbruch bleibt möglich
        NameBox.IsEnabled = !busy;
    }
}
