/*
 * Lets the user pick a condition in ConditionBox and an action in ActionBox, then change one field
 * on every song that matches. Preview only counts the matches. Apply checks the inputs, asks for
 * confirmation, and passes the match predicate and the apply action to the repository's
 * BulkEditAsync. The dialog also runs optional import callbacks and a CCLI folder match, in which
 * parsed text files are reviewed and the accepted values are written back one song at a time.
 * After each successful write the onChanged callback is awaited. The predicate and the action are
 * rebuilt from the current inputs on every use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Lanrotor.Core.Repositories;

namespace Lanrotor.App;

/// <summary>
/// Experten-Dialog „Massenbearbeitung": sucht Lieder, auf die eine Bedingung zutrifft (z.B. Liederbuch fehlt),
/// und ändert bei allen Treffern ein Feld.
/// </summary>
public partial class MassEditWindow : Window
{
    private readonly ISongRepository _repo;
    /// <summary>
    /// The owner awaits this after every write so it can reload. Either import callback may be
    /// null, and its button then does nothing.
    /// </summary>
    private readonly Func<Task> _onChanged;
    private readonly Func<Task>? _onImportSng;
    private readonly Func<Task>? _onImportMissing;

    public MassEditWindow(ISongRepository repo, Func<Task> onChanged,
        Func<Task>? onImportSng = null, Func<Task>? onImportMissing = null)
    {
        InitializeComponent();
        _repo = repo;
        _onChanged = onChanged;
        _onImportSng = onImportSng;
        _onImportMissing = onImportMissing;

        // Changing either selection updates which value boxes can be edited and clears any old
        // preview text.
        ConditionBox.SelectionChanged += (_, _) => UpdateEnabled();
        ActionBox.SelectionChanged += (_, _) => UpdateEnabled();
        PreviewButton.Click += async (_, _) => await PreviewAsync();
        ApplyButton.Click += async (_, _) => await ApplyAsync();
        // Zeilen-Aktionen direkt im Experten-Dialog
        ImportSngButton.Click += async (_, _) => await RunImport(_onImportSng, ImportSngButton);
        ImportMissingButton.Click += async (_, _) => await RunImport(_onImportMissing, ImportMissingButton);
        // The CCLI match runs through RunImport, so its button stays disabled for the whole dialog
        // flow.
        CcliMatchButton.Click += async (_, _) => await RunImport(MatchCcliFolderAsync, CcliMatchButton);
        CloseButton.Click += (_, _) => Close();
        Loaded += (_, _) => UpdateEnabled();
    }

    /// <summary>
    /// The button is disabled while the action is awaited and re-enabled in finally, even if the
    /// action throws. The exception is not caught here.
    /// </summary>
    private static async Task RunImport(Func<Task>? action, Button btn)
    {
        if (action is null) return;
        btn.IsEnabled = false;
        try { await action(); } finally { btn.IsEnabled = true; }
    }

    /// <summary>CCLI-Textdateien eines Ordners den Liedern zuordnen; nach Prüfung CCLI-Nr./Copyright nachtragen.</summary>
    private async Task MatchCcliFolderAsync()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Ordner mit CCLI-Textdateien wählen" };
        if (dlg.ShowDialog(this) != true) return;
        var parser = new Core.Ccli.CcliParser();
        var sources = new List<(Domain.Song?, string?)>();
        // Only *.txt files directly inside the chosen folder are read.
        foreach (var file in Directory.EnumerateFiles(dlg.FolderName, "*.txt"))
        {
            // A file that fails to parse is still added, with a null song, so the matcher still
            // receives it.
            try { sources.Add((parser.ParseFile(file).Song, file)); }
            catch (Exception) { sources.Add((null, file)); }
        }
        var review = new CcliMatchWindow(new Core.Ccli.CcliMatcher().Match(await _repo.GetAllAsync(), sources)) { Owner = this };
        if (review.ShowDialog() != true) return;

        int count = 0;
        foreach (var p in review.Accepted)
        {
            bool changed = false;
            // Only non-null proposed values overwrite the stored song. A pair that changes nothing
            // is skipped and not counted, for example when ApplyCcli is off and NewCopyright is
            // null.
            if (review.ApplyCcli && p.NewCcli is { } ccli) { p.DbSong.CcliNumber = ccli; changed = true; }
            if (review.ApplyCopyright && p.NewCopyright is { } copyright) { p.DbSong.Copyright = copyright; changed = true; }
            if (!changed) continue;
            await _repo.UpdateAsync(p.DbSong);
            count++;
        }
        ResultText.Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush");
        ResultText.Text = $"✓ CCLI-Abgleich: {count} Lied(er) aktualisiert.";
        // The owner is notified even when count is 0.
        await _onChanged();
    }

    private void UpdateEnabled()
    {
        // Only conditions 3 and 6 compare against a typed value, and only actions 0 to 2 use one.
        ConditionValue.IsEnabled = ConditionBox.SelectedIndex == 3 || ConditionBox.SelectedIndex == 6;
        ActionValue.IsEnabled = ActionBox.SelectedIndex is 0 or 1 or 2;
        PreviewText.Text = "";
    }

    // Indizes entsprechen der Reihenfolge der Einträge in ConditionBox.
    private Func<Domain.Song, bool> BuildMatch()
    {
        // The value is trimmed once, when the predicate is built. Song fields are also trimmed and
        // compared case-insensitively, so " ab " under condition 3 matches songbook "AB".
        var val = (ConditionValue.Text ?? "").Trim();
        return ConditionBox.SelectedIndex switch
        {
            0 => _ => true,
            1 => s => string.IsNullOrWhiteSpace(s.CcliNumber),
            2 => s => string.IsNullOrWhiteSpace(s.Songbook),
            3 => s => string.Equals((s.Songbook ?? "").Trim(), val, StringComparison.OrdinalIgnoreCase),
            4 => s => !string.IsNullOrWhiteSpace(s.CcliNumber),
            5 => s => string.IsNullOrWhiteSpace(s.CcliNumber),
            6 => s => string.Equals((s.CcliNumber ?? "").Trim(), val, StringComparison.OrdinalIgnoreCase),
            7 => s => Core.Import.VerseNumbering.NeedsNumbering(s),
            _ => _ => false,
        };
    }

    // Indizes entsprechen der Reihenfolge der Einträge in ActionBox.
    private Action<Domain.Song> BuildApply()
    {
        var val = (ActionValue.Text ?? "").Trim();
        return ActionBox.SelectedIndex switch
        {
            0 => s => s.Songbook = val.Length == 0 ? null : val,
            1 => s => s.CcliNumber = val.Length == 0 ? null : val,
            2 => s => Domain.CcliRules.AppendCopyright(s, val),
            3 => _ => { },
            4 => s => Core.Import.VerseNumbering.Apply(s),
            _ => _ => { },
        };
    }

    /// <summary>
    /// Returns the message for the first missing required value, or null if none is missing.
    /// Actions 0 and 1 may be left empty, because empty clears the field.
    /// </summary>
    private string? ValidationError()
    {
        if ((ConditionBox.SelectedIndex == 3 || ConditionBox.SelectedIndex == 6)
            && (ConditionValue.Text ?? "").Trim().Length == 0)
            return "Bitte einen Wert für die Bedingung eingeben.";
        if (ActionBox.SelectedIndex == 2 && (ActionValue.Text ?? "").Trim().Length == 0)
            return "Bitte den zu ergänzenden Copyright-Text eingeben.";
        return null;
    }

    private async Task PreviewAsync()
    {
        ResultText.Text = "";
        var err = ValidationError();
        if (err is not null) { PreviewText.Text = err; return; }
        var match = BuildMatch();
        var all = await _repo.GetAllAsync();
        // Counting only reads the songs, so Preview changes nothing.
        var n = all.Count(match);
        PreviewText.Text = $"{n} von {all.Count} Liedern betroffen.";
    }

    private async Task ApplyAsync()
    {
        var err = ValidationError();
        if (err is not null) { PreviewText.Text = err; return; }
        var match = BuildMatch();
        var all = await _repo.GetAllAsync();
        // This count only decides whether to warn or ask. BulkEditAsync applies the predicate
        // again and returns its own count, and that count is the one shown.
        var n = all.Count(match);
        if (n == 0) { ResultText.Foreground = (System.Windows.Media.Brush)FindResource("WarnBrush");
            ResultText.Text = "Keine Lieder passen zur Bedingung – nichts geändert."; return; }

        var go = MessageBox.Show(this,
            $"{n} Lied(er) werden geändert. Fortfahren?\n\nTipp: Vorher in den Einstellungen ein Backup exportieren.",
            "Experten-Einstellungen – anwenden", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (go != MessageBoxResult.Yes) return;

        // Both buttons stay off during the write so a second run cannot start. The finally block
        // turns them back on.
        ApplyButton.IsEnabled = PreviewButton.IsEnabled = false;
        try
        {
            var count = await _repo.BulkEditAsync(match, BuildApply());
            ResultText.Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush");
            ResultText.Text = $"✓ Fertig: {count} Lied(er) aktualisiert.";
            await _onChanged();
        }
        catch (Exception ex)
        {
            // Any failure in the write or in the callback is shown in the result line.
            ResultText.Foreground = (System.Windows.Media.Brush)FindResource("WarnBrush");
            ResultText.Text = "Fehler: " + ex.Message;
        }
        finally { ApplyButton.IsEnabled = PreviewButton.IsEnabled = true; }
    }
}
