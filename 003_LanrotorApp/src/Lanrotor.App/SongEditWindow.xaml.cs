/*
 * Edits one song in a modal dialog. The constructor copies the song's fields into text boxes and
 * turns its blocks, sorted by Order, into editable BlockRow rows with each row's lines joined by
 * newlines. The add, delete and move handlers change only that row collection. Save is the only
 * place that writes back: it changes the same Song instance it was given and rebuilds its blocks
 * from the rows. Save sets DialogResult to true and Cancel sets it to false, so the caller can
 * tell whether the song changed.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Lanrotor.Domain;

namespace Lanrotor.App;

/// <summary>
/// Reusable song editor — the same dialog serves "Add song" and "Edit song". Edits the
/// song's metadata and its blocks; the blocks and lines are rebuilt from the rows on save.
/// </summary>
public partial class SongEditWindow : Window
{
    private readonly Song _song;

    public ObservableCollection<BlockRow> Blocks { get; } = new();

    public SongEditWindow(Song song)
    {
        _song = song;
        // The DataContext is set before the XAML loads so that bindings to Blocks and
        // BlockTypeOptions resolve on the first pass; BlockTypeOptions is already filled by its
        // initializer at this point.
        DataContext = this;
        InitializeComponent();

        TitleBox.Text = song.Title;
        AuthorBox.Text = song.Author ?? "";
        CopyrightBox.Text = song.Copyright ?? "";
        CcliBox.Text = song.CcliNumber ?? "";
        NumberBox.Text = song.SongNumber?.ToString() ?? "";
        SongbookBox.Text = song.Songbook ?? "";
        // The alternation hint appears only for multilingual songs, which matches the language
        // rule in Save.
        HintText.Text = song.LangCount > 1
            ? "Mehrsprachig: Zeilen wechseln sich ab (1. Zeile Hauptsprache, 2. Zeile Übersetzung)."
            : "";

        // Each block's lines are joined with Environment.NewLine, so lines "A" and "B" become
        // "A\r\nB" on Windows; Save turns "\r\n" back into "\n" before splitting.
        foreach (var b in song.Blocks.OrderBy(x => x.Order))
            Blocks.Add(new BlockRow
            {
                Type = b.Type,
                NumberText = b.Number?.ToString() ?? "",
                Text = string.Join(Environment.NewLine, b.Lines.Select(l => l.Text))
            });

        CancelButton.Click += (_, _) => { DialogResult = false; Close(); };
        SaveButton.Click += (_, _) => Save();
        CcliSearchButton.Click += (_, _) => OpenCcliSearch();
    }

    private void OpenCcliSearch()
    {
        // The search uses the trimmed title from the box, falling back to the stored title when
        // the box is blank, and starts from whatever is currently in the number box.
        var win = new CcliWebWindow(string.IsNullOrWhiteSpace(TitleBox.Text) ? _song.Title : TitleBox.Text.Trim(), CcliBox.Text) { Owner = this };
        if (win.ShowDialog() == true && !string.IsNullOrWhiteSpace(win.ResultNumber))
            CcliBox.Text = win.ResultNumber;
    }

    private void AddBlock(object sender, RoutedEventArgs e) => Blocks.Add(new BlockRow { Type = BlockType.Verse });
    private void DeleteBlock(object sender, RoutedEventArgs e)
    {
        // Row buttons carry their BlockRow in Tag; any other sender or tag is ignored.
        if ((sender as FrameworkElement)?.Tag is BlockRow r) Blocks.Remove(r);
    }
    private void MoveUp(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not BlockRow r) return;
        // i is 0 for the top row, so it does not move, and -1 for a row no longer in the list.
        var i = Blocks.IndexOf(r); if (i > 0) Blocks.Move(i, i - 1);
    }
    private void MoveDown(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not BlockRow r) return;
        // The i >= 0 check skips rows not in the collection, and the upper bound keeps the last
        // row in place.
        var i = Blocks.IndexOf(r); if (i >= 0 && i < Blocks.Count - 1) Blocks.Move(i, i + 1);
    }

    private void Save()
    {
        if (string.IsNullOrWhiteSpace(TitleBox.Text))
        {
            MessageBox.Show("Bitte einen Titel eingeben.", "Lied bearbeiten", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _song.Title = TitleBox.Text.Trim();
        _song.Author = NullIfEmpty(AuthorBox.Text);
        _song.Copyright = NullIfEmpty(CopyrightBox.Text);
        _song.CcliNumber = NormalizeCcli(CcliBox.Text);
        _song.Songbook = NullIfEmpty(SongbookBox.Text);
        // Text that does not parse, such as "12a", clears the song number to null and raises no
        // error.
        _song.SongNumber = int.TryParse(NumberBox.Text.Trim(), out var n) ? n : null;

        // Rebuild blocks. Order follows the row order.
        _song.Blocks.Clear();
        // order counts only the blocks that are kept, so rows [empty, X, Y] give X Order 0 and Y
        // Order 1.
        var order = 0;
        foreach (var row in Blocks)
        {
            // Lines are trimmed and blank lines dropped, so a row with only whitespace produces no
            // block, and empty lines inside a block are lost.
            var lines = (row.Text ?? "").Replace("\r\n", "\n").Split('\n')
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            if (lines.Count == 0) continue;

            var number = int.TryParse(row.NumberText?.Trim(), out var bn) ? bn : (int?)null;
            var block = new SongBlock { Order = order++, Type = row.Type, Number = number, Label = LabelFor(row.Type, number) };
            // lang restarts at 1 for every block; because blanks were already removed, an empty
            // line cannot shift the pairing.
            var lang = 1;
            foreach (var line in lines)
            {
                block.Lines.Add(new SongLine { Text = line, Language = _song.LangCount > 1 ? lang : 1 });
                // With LangCount 2, lines L1, L2 and L3 get languages 1, 2 and 1; single-language
                // songs put every line in language 1.
                if (_song.LangCount > 1) lang = lang == 1 ? 2 : 1;
            }
            _song.Blocks.Add(block);
        }

        // The modified time is stored in UTC.
        _song.ModifiedAt = DateTime.UtcNow;
        DialogResult = true;
        Close();
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    private static string? NormalizeCcli(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Only digits are kept, so "12-345 67" becomes "1234567"; input with no digits gives null.
        var digits = new string(s.Where(char.IsDigit).ToArray());
        return digits.Length > 0 ? digits : null;
    }

    /// <summary>
    /// Only Verse and Part use the number in their label; other types ignore it, and Unknown or any
    /// unlisted type gets an empty label.
    /// </summary>
    private static string LabelFor(BlockType type, int? number) => type switch
    {
        BlockType.Verse => number is { } n ? $"Strophe {n}" : "Strophe",
        BlockType.Chorus => "Refrain",
        BlockType.PreChorus => "Pre-Refrain",
        BlockType.Bridge => "Bridge",
        BlockType.PreBridge => "Pre-Bridge",
        BlockType.Intro => "Intro",
        BlockType.Ending => "Schluss",
        BlockType.Part => number is { } n ? $"Teil {n}" : "Teil",
        _ => ""
    };

    /// <summary>
    /// Options for the block type picker; unlike AddBlock's default of Verse, this list also offers
    /// Unknown.
    /// </summary>
    public IReadOnlyList<BlockTypeOption> BlockTypeOptions { get; } = new List<BlockTypeOption>
    {
        new(BlockType.Verse, "Strophe"),
        new(BlockType.Chorus, "Refrain"),
        new(BlockType.PreChorus, "Pre-Refrain"),
        new(BlockType.Bridge, "Bridge"),
        new(BlockType.PreBridge, "Pre-Bridge"),
        new(BlockType.Intro, "Intro"),
        new(BlockType.Ending, "Schluss"),
        new(BlockType.Part, "Teil"),
        new(BlockType.Unknown, "—")
    };

    public sealed record BlockTypeOption(BlockType Type, string Label)
    {
        /// <summary>
        /// The label is returned so the picker shows it even where no item template is set.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>A block being edited — plain text lines, no UI framework dependency.</summary>
    public sealed class BlockRow : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name. Each setter raises the event even
        /// when the value has not changed.
        /// </summary>
        private void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));

        private BlockType _type;
        public BlockType Type { get => _type; set { _type = value; OnChanged(); } }
        private string _numberText = "";
        public string NumberText { get => _numberText; set { _numberText = value; OnChanged(); } }
        private string _text = "";
        public string Text { get => _text; set { _text = value; OnChanged(); } }
    }
}
