/*
 * Shows what a license file contains and activates it with the user's e-mail address. When the
 * window loads, LicenseManager.Preview fills the info text. If the preview throws, the exception
 * message is shown and the activate button is disabled. Activating trims the e-mail, passes it
 * with the file path to LicenseManager.Activate, and closes with DialogResult true on success;
 * otherwise the message returned by Activate is shown. After rendering, focus moves to the e-mail
 * box.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Lanrotor.Licensing;

namespace Lanrotor.App;

public partial class ActivationWindow : Window
{
    private readonly LicenseManager _license;
    private readonly string _path;

    public ActivationWindow(LicenseManager license, string filePath)
    {
        InitializeComponent();
        _license = license;
        _path = filePath;
        FileText.Text = "Datei: " + Path.GetFileName(filePath);

        CancelButton.Click += (_, _) => { DialogResult = false; Close(); };
        ActivateButton.Click += (_, _) => TryActivate();

        // E-Mail-Feld als Standard-Eingabefokus: beim Öffnen (nach dem Preview) fokussieren.
        Loaded += (_, _) => LoadPreview();
        // Queued at Input priority so the focus call runs after pending rendering work, in
        // addition to the call made by LoadPreview on success.
        ContentRendered += (_, _) => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, FocusEmail);
    }

    /// <summary>E-Mail-Feld anspringen und Cursor ans Ende stellen.</summary>
    private void FocusEmail()
    {
        // Does nothing while the box is disabled.
        if (!EmailBox.IsEnabled) return;
        Activate();
        EmailBox.Focus();
        Keyboard.Focus(EmailBox);
        // Puts the caret after the existing text; null text puts it at 0.
        EmailBox.CaretIndex = EmailBox.Text?.Length ?? 0;
    }

    private void LoadPreview()
    {
        try
        {
            var p = _license.Preview(_path);
            // A null expiry is shown as unlimited (lifetime) instead of a date.
            string expiry = p.ExpiresUtc.HasValue
                ? p.ExpiresUtc.Value.ToLocalTime().ToString("dd.MM.yyyy")
                : "unbegrenzt (Lifetime)";
            string name = string.IsNullOrWhiteSpace(p.LicenseeName) ? "—" : p.LicenseeName;
            InfoText.Text = $"Lizenznehmer: {name}\nTyp: {LicenseTypes.DisplayName(p.Type)}\nGültig bis: {expiry}";
            FocusEmail();
        }
        catch (Exception ex)
        {
            InfoText.Text = "Diese Datei ist keine gültige Cantivo-Lizenz.";
            ShowError(ex.Message);
            // Only the button is disabled, so the dialog can still be cancelled.
            ActivateButton.IsEnabled = false;
        }
    }

    private void TryActivate()
    {
        HideError();
        string email = EmailBox.Text?.Trim() ?? "";
        // Checked locally before LicenseManager.Activate is called, so an empty or whitespace-only
        // address never reaches it.
        if (email.Length == 0) { ShowError("Bitte die E-Mail-Adresse eingeben."); return; }

        if (_license.Activate(_path, email, out string message))
        {
            MessageBox.Show(this, "Lizenz erfolgreich aktiviert. Vielen Dank!", "Aktiviert",
                MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }
        else ShowError(message);
    }

    private void ShowError(string text)
    {
        ErrorText.Text = text;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;
}
