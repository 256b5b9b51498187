using System.Windows;

namespace Lanrotor.App;

/// <summary>
/// Multi-line editor for a slide's text. For a bilingual song the lines
/// alternate: 1st line language 1, 2nd line language 2, and so on.
/// </summary>
public partial class EditSlideWindow : Window
{
    /// <summary>
    /// Stays empty unless Save was clicked, so callers should read it only when DialogResult is
    /// true.
    /// </summary>
    public string ResultText { get; private set; } = string.Empty;

    public EditSlideWindow(string label, string text, bool bilingual)
    {
        InitializeComponent();
        HeaderText.Text = "Liedtext bearbeiten · " + label;
        HintText.Text = bilingual
            ? "Zeilen wechseln sich sprachlich ab (1. Zeile Hauptsprache, 2. Zeile Übersetzung, usw.). " +
              "Leere Zeilen werden entfernt."
            : "Eine Zeile pro Textzeile. Leere Zeilen werden entfernt.";
        Editor.Text = text;
        CancelButton.Click += (_, _) => { DialogResult = false; Close(); };
        SaveButton.Click += (_, _) => { ResultText = Editor.Text; DialogResult = true; Close(); };
        // Focus and caret are set on Loaded, once the editor is shown, so typing continues at the
        // end of the existing text.
        Loaded += (_, _) =>
        {
            Editor.Focus();
            Editor.CaretIndex = Editor.Text.Length;
        };
    }
}
