/*
 * A two-step window for creating a song. Step 1 chooses between lyrics and a responsive reading.
 * Step 2 takes the title, CCLI number and text. Saving builds a Song and passes it to the caller's
 * onSave callback. The CCLI search button only passes the current title to the caller's callback.
 * The choice made in step 1 sets both the hint text and how LyricTextParser splits the text.
 */
using System;
using System.Windows;
using Lanrotor.Core.Import;
using Lanrotor.Domain;

namespace Lanrotor.App;

/// <summary>Fenster zum Anlegen eines neuen Lieds oder einer Wechsellesung.</summary>
public partial class AddSongWizard : Window
{
    private readonly Func<Song, System.Threading.Tasks.Task> _onSave;
    private readonly Action<string> _onSearchCcli;
    /// <summary>
    /// Set only in GoStep2; false until a type button is pressed.
    /// </summary>
    private bool _reading;

    public AddSongWizard(Func<Song, System.Threading.Tasks.Task> onSave, Action<string> onSearchCcli)
    {
        InitializeComponent();
        _onSave = onSave;
        _onSearchCcli = onSearchCcli;

        TypeLyricButton.Click += (_, _) => GoStep2(reading: false);
        TypeReadingButton.Click += (_, _) => GoStep2(reading: true);
        // Back only swaps the panels, so the title, text and _reading are kept until a type button
        // is pressed again.
        BackButton.Click += (_, _) => { Step2.Visibility = Visibility.Collapsed; Step1.Visibility = Visibility.Visible; };
        CancelButton.Click += (_, _) => Close();
        SearchCcliButton.Click += (_, _) => _onSearchCcli.Invoke(TitleBox.Text ?? "");
        SaveButton.Click += async (_, _) => await SaveAsync();
    }

    private void GoStep2(bool reading)
    {
        _reading = reading;
        Step2Title.Text = reading ? "Wechsellesung" : "Liedtext";
        TextHint.Text = reading
            ? "TEXT – Ruf normal, die antwortende Stimme mit einem Tab oder zwei Leerzeichen einrücken. Abschnitte durch Leerzeile trennen."
            : "TEXT – Strophen durch Leerzeile trennen. Marker wie „Refrain:“ oder „1.“ werden erkannt.";
        Step1.Visibility = Visibility.Collapsed;
        Step2.Visibility = Visibility.Visible;
        TitleBox.Focus();
    }

    private async System.Threading.Tasks.Task SaveAsync()
    {
        string title = (TitleBox.Text ?? "").Trim();
        if (title.Length == 0)
        {
            MessageBox.Show(this, "Bitte einen Titel eingeben.", "Neues Lied", MessageBoxButton.OK, MessageBoxImage.Warning);
            TitleBox.Focus();
            return;
        }

        string ccli = (CcliBox.Text ?? "").Trim();
        var song = new Song
        {
            Title = title,
            CcliNumber = SongIdentity.HasUniqueCcli(ccli, out _) ? ccli : CcliRules.UnknownCcli(title),
            LangCount = 1,
            IsReadingManual = _reading,
            Blocks = LyricTextParser.Parse(TextBox.Text, _reading),
        };

        // Disabled while the callback runs so a second click cannot save twice; re-enabled only on
        // failure, because success closes the window.
        SaveButton.IsEnabled = false;
        try
        {
            await _onSave(song);
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Speichern fehlgeschlagen: " + ex.Message, "Neues Lied",
                MessageBoxButton.OK, MessageBoxImage.Error);
            SaveButton.IsEnabled = true;
        }
    }
}
