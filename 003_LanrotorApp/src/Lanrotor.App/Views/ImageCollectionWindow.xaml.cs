using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Lanrotor.Core.Plans;

namespace Lanrotor.App;

/// <summary>
/// Collects one or more image slides that will be stored together as a new image collection.
/// Every image keeps its own <see cref="PlanImage.Copyright"/>.
/// </summary>
public partial class ImageCollectionWindow : Window
{
    /// <summary>Display/collection name entered by the user.</summary>
    public string CollectionName =>
        string.IsNullOrWhiteSpace(NameBox.Text) ? "Bildfolien" : NameBox.Text.Trim();

    /// <summary>Row view-model: a <see cref="PlanImage"/> plus its copyright.</summary>
    public sealed class ImageRow : INotifyPropertyChanged
    {
        public PlanImage Image { get; }
        public ImageSource? Preview { get; }
        public string Name => Image.Name;
        public ImageRow(PlanImage image)
        {
            Image = image;
            try
            {
                // The thumbnail is built from the encoded bytes. Empty bytes or a decode error
                // leave Preview null, so a bad image still gets a row.
                var bytes = PlanImageCodec.Bytes(image);
                if (bytes.Length > 0)
                {
                    var bmp = new BitmapImage();
                    using var ms = new MemoryStream(bytes);
                    bmp.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the bitmap still works
                    // after the MemoryStream is disposed. Setting only the width to 200 keeps the
                    // aspect ratio. Freeze makes the bitmap immutable.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.DecodePixelWidth = 200;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    bmp.Freeze();
                    Preview = bmp;
                }
            }
            catch { Preview = null; }
        }
        public string Copyright
        {
            get => Image.Copyright;
            set
            {
                Image.Copyright = value ?? "";
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Copyright)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CopyrightMissingVisibility)));
            }
        }
        public Visibility CopyrightMissingVisibility =>
            string.IsNullOrWhiteSpace(Image.Copyright) ? Visibility.Visible : Visibility.Collapsed;
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    private readonly ObservableCollection<ImageRow> _rows = new();

    /// <summary>The chosen images (in order), set when the dialog closes with OK.</summary>
    public List<PlanImage> Result { get; } = new();

    public ImageCollectionWindow()
    {
        InitializeComponent();

        ImageList.ItemsSource = _rows;

        AddImagesButton.Click += (_, _) => AddImages();
        // Setting DialogResult on a modal window also closes it.
        CancelButton.Click += (_, _) => DialogResult = false;
        OkButton.Click += (_, _) => Confirm();
        UpdateHint();
    }

    private void AddImages()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Bilder wählen",
            Multiselect = true,
            Filter = "Bilder (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|Alle Dateien (*.*)|*.*",
        };
        if (dlg.ShowDialog() != true)
            return;

        foreach (var file in dlg.FileNames)
        {
            try
            {
                // Files that PlanImageCodec cannot read are skipped without notice.
                var row = new ImageRow(PlanImageCodec.FromFile(file));
                row.PropertyChanged += (_, _) => UpdateHint();   // copyright typed in -> refresh the hint
                _rows.Add(row);
            }
            catch { /* skip files that can't be embedded */ }
        }

        UpdateHint();
    }

    private void RemoveImage_Click(object sender, RoutedEventArgs e)
    {
        // The remove button's Tag must hold its ImageRow; any other sender is ignored.
        if (sender is not Button btn || btn.Tag is not ImageRow row)
            return;
        _rows.Remove(row);
        UpdateHint();
    }

    private void UpdateHint()
    {
        var missing = _rows.Count(r => string.IsNullOrWhiteSpace(r.Copyright));
        HintText.Text = _rows.Count == 0
            ? "Noch keine Bilder."
            : missing == 0
                ? $"{_rows.Count} Bild(er) – bereit."
                : $"{missing} von {_rows.Count} Bild(ern) ohne Copyright.";
    }

    private void Confirm()
    {
        UpdateHint();
        if (_rows.Count == 0)
        {
            MessageBox.Show(this, "Bitte mindestens ein Bild hinzufügen.",
                "Bildfolien", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Result is filled only after both checks pass. If either check fails, Result is left as
        // it was and the dialog stays open.
        var missing = _rows.Where(r => string.IsNullOrWhiteSpace(r.Copyright)).ToList();
        if (missing.Count > 0)
        {
            MessageBox.Show(this,
                $"{missing.Count} Bild(er) haben noch kein Copyright. " +
                "Bitte für jedes Bild ein Copyright angeben.",
                "Copyright fehlt", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Result.Clear();
        foreach (var row in _rows)
            Result.Add(row.Image);
        // Closes the dialog with success after Result has been rebuilt from the current rows in
        // display order.
        DialogResult = true;
    }
}
