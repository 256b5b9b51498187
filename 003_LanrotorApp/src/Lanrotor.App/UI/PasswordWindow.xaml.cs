/*
 * Asks for the developer-mode password, which is the current local time in HHmm form. A match sets
 * DialogResult to true. A wrong entry shows an error and clears the box.
 */
using System;
using System.Windows;

namespace Lanrotor.App;

/// <summary>Kennwort-Abfrage für den Entwicklermodus: Systemzeit als HHmm, z.B. 10:21 → „1021".</summary>
public partial class PasswordWindow : Window
{
    public PasswordWindow()
    {
        InitializeComponent();
        OkButton.Click += (_, _) => Check();
        CancelButton.Click += (_, _) => { DialogResult = false; Close(); };
        Pw.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Check(); };
        ContentRendered += (_, _) => { Activate(); Pw.Focus(); System.Windows.Input.Keyboard.Focus(Pw); };
    }
    private void Check()
    {
        // The time is read at the moment of checking, in 24-hour form with leading zeros, so 09:05
        // expects "0905".
        var expected = DateTime.Now.ToString("HHmm");
        if (Pw.Password == expected) { DialogResult = true; Close(); return; }
        ErrorText.Text = "Falsches Kennwort.";
        ErrorText.Visibility = Visibility.Visible;
        Pw.Clear();
        Pw.Focus();
    }
}
