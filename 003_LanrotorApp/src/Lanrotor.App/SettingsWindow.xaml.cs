/*
 * Backs a settings dialog in which each button runs one handler. The handlers cover backup export
 * and restore, emptying the song database, license activation and removal, online-database
 * connect, sync and upload, and choosing the presentation engine and audio device. The license,
 * cloud and sync services may be null, and the matching handlers then return early or show a
 * not-available state. Restore takes two steps: a validated backup waits in _pendingImport until
 * the user picks a mode and runs it. After import, reset or sync, the optional _onDatabaseChanged
 * callback is awaited so the caller can reload its own data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Lanrotor.App.Presentations;
using Lanrotor.Core.Backup;
using Lanrotor.Core.Cloud;
using Lanrotor.Core.Repositories;
using Lanrotor.Core.Presentations;
using Lanrotor.Core.Settings;
using Lanrotor.Licensing;

namespace Lanrotor.App
{
    /// <summary>Audio-Geräteauswahl, Anzeige-Einstellung, Lizenz, Online-Datenbank, Datensicherung und -wiederherstellung der Liederdatenbank.</summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Writes export files and validates and restores backup files; ExportAsync,
        /// ChooseImportAsync and RunImportAsync go through it.
        /// </summary>
        private readonly BackupService _backup;
        /// <summary>
        /// Song store used for the song count, the songbook list in the export dropdown and the
        /// full reset.
        /// </summary>
        private readonly ISongRepository _repo;
        private readonly Action _openDisplaySettings;
        /// <summary>
        /// Awaited after each operation that can change the song set (sync, import, reset); null
        /// means there is nobody to notify.
        /// </summary>
        private readonly Func<Task>? _onDatabaseChanged;
        /// <summary>
        /// May be null; the license and cloud sections then behave as unlicensed, and the activate
        /// and remove handlers return without doing anything.
        /// </summary>
        private readonly LicenseManager? _license;
        /// <summary>
        /// When null, the cloud section shows "Nicht verfügbar", both cloud panels stay hidden, and
        /// every cloud handler returns at once.
        /// </summary>
        private readonly CloudConnectionService? _cloud;
        private readonly CloudSyncService? _sync;
        /// <summary>
        /// Each settings handler calls Load right before changing one field and Save right after,
        /// instead of keeping a cached settings object in this window.
        /// </summary>
        private readonly SettingsStore _settingsStore = SettingsStore.CreateDefault();
        /// <summary>
        /// Backup data that passed validation and waits for a restore mode. HideImportOptions
        /// clears it, so a Run click after cancel, export or reset finds null and does nothing.
        /// </summary>
        private BackupData? _pendingImport;

        public SettingsWindow(BackupService backup, ISongRepository repo, Action openDisplaySettings, Func<Task>? onDatabaseChanged,
                              LicenseManager? license = null, CloudConnectionService? cloud = null, CloudSyncService? sync = null)
        {
            // Must run first: every assignment and event hookup below uses controls created by the
            // XAML.
            InitializeComponent();
            _backup = backup;
            _repo = repo;
            _openDisplaySettings = openDisplaySettings;
            _onDatabaseChanged = onDatabaseChanged;
            _license = license;
            _cloud = cloud;
            _sync = sync;

            VersionText.Text = AppInfo.VersionLine;
            CopyrightText.Text = AppInfo.CopyrightLine;

            // Each button maps to exactly one handler. SetBusy disables the backup-related buttons
            // as a group while a long operation runs; cloud and license buttons are handled by
            // their own methods.
            OpenDisplayButton.Click += (_, _) => _openDisplaySettings();
            CloseButton.Click += (_, _) => Close();
            ExportButton.Click += async (_, _) => await ExportAsync();
            ImportButton.Click += async (_, _) => await ChooseImportAsync();
            ImportCancelButton.Click += (_, _) => HideImportOptions();
            ImportRunButton.Click += async (_, _) => await RunImportAsync();
            ResetButton.Click += async (_, _) => await ResetAsync();
            ActivateLicenseButton.Click += (_, _) => ActivateLicense();
            RemoveLicenseButton.Click += (_, _) => RemoveLicense();
            CloudCreateButton.Click += async (_, _) => await CloudCreateAsync();
            CloudConnectButton.Click += async (_, _) => await CloudConnectAsync();
            CloudRenewButton.Click += async (_, _) => await CloudRenewAsync();
            CloudDisconnectButton.Click += (_, _) => CloudDisconnect();
            CloudSyncButton.Click += async (_, _) => await CloudSyncAsync();
            CloudUploadAllButton.Click += async (_, _) => await CloudUploadAllAsync();

            // The song count and export scopes await repository reads before the synchronous
            // license, cloud, engine and audio setup runs, so those sections are filled only after
            // both database queries finish.
            Loaded += async (_, _) =>
            {
                await UpdateCountAsync();
                await PopulateExportScopesAsync();
                UpdateLicenseUi();
                UpdateCloudUi();
                PopulatePresentationEngine();
                PopulateAudioDevices();
            };
        }

        /// <summary>Dropdown mit den verfügbaren Audio-Ausgabegeräten. Wird mit der
        ///     gespeicherten Geräte-ID vorbefüllt; eine Änderung greift beim nächsten Video.</summary>
        private void PopulateAudioDevices()
        {
            // The first entry is the system default and carries an empty Tag, which the selection
            // handler turns into a stored null device ID.
            AudioDeviceBox.Items.Clear();
            AudioDeviceBox.Items.Add(new ComboBoxItem { Content = "Windows-Standard", Tag = "" });
            IReadOnlyList<(string? id, string name)> devices;
            // If device enumeration throws, an empty list is used and the dropdown still offers
            // the default entry; the media service is disposed right after the query.
            try
            {
                using var pm = new PresentationMediaService();
                devices = pm.AudioDevices();
            }
            catch { devices = Array.Empty<(string?, string)>(); }
            foreach (var d in devices)
                AudioDeviceBox.Items.Add(new ComboBoxItem { Content = d.name, Tag = d.id });

            // A stored ID that matches no listed device leaves index 0 selected. For example, the
            // ID of an unplugged device shows the default entry without changing the stored value.
            var current = _settingsStore.Load().PresentationAudioDeviceId ?? "";
            var idx = 0;
            for (var i = 0; i < AudioDeviceBox.Items.Count; i++)
                if (AudioDeviceBox.Items[i] is ComboBoxItem cbi && (cbi.Tag as string) == current) { idx = i; break; }
            AudioDeviceBox.SelectedIndex = idx;
            // The handler is attached only after SelectedIndex is set, so the preselection above
            // does not write back to the settings.
            AudioDeviceBox.SelectionChanged += (_, _) =>
            {
                if (AudioDeviceBox.SelectedItem is ComboBoxItem cbi && cbi.Tag is string id)
                {
                    var s = _settingsStore.Load();
                    s.PresentationAudioDeviceId = string.IsNullOrEmpty(id) ? null : id;
                    _settingsStore.Save(s);
                }
            };
        }

        /// <summary>Wiedergabe-Maschine umschalten. LibreOffice ist mitgeliefert und immer
        ///     verfügbar; PowerPoint ist die Profi-Option (volle Effekt-/Video-/Audio-Treue) und
        ///     wird nur angeboten, wenn es installiert ist.</summary>
        private void PopulatePresentationEngine()
        {
            // Availability is read once. The PowerPoint entry is always added, only disabled when
            // missing, so the list keeps fixed indexes: 0 for LibreOffice and 1 for PowerPoint.
            bool pptOk = PresentationEngines.PowerPointAvailable;
            PresentationEngineBox.Items.Clear();
            PresentationEngineBox.Items.Add(new ComboBoxItem
            {
                Content = "LibreOffice (mitgeliefert, empfohlen)",
                Tag = PresentationEngineKind.LibreOffice
            });
            PresentationEngineBox.Items.Add(new ComboBoxItem
            {
                Content = pptOk ? "Microsoft PowerPoint (installiert)" : "Microsoft PowerPoint (nicht gefunden)",
                Tag = PresentationEngineKind.PowerPoint,
                IsEnabled = pptOk
            });

            var current = _settingsStore.Load().PresentationEngine;
            // Index 1 is chosen only when PowerPoint is both stored and available. A stored
            // PowerPoint choice on a PC without it shows index 0, and since the handler is
            // attached afterwards, the stored value stays as it was.
            PresentationEngineBox.SelectedIndex = current == PresentationEngineKind.PowerPoint && pptOk ? 1 : 0;
            PresentationEngineHint.Text = pptOk
                ? "PowerPoint bietet die höchste Wiedergabetreue (alle Effekte, Video und Audio nativ). LibreOffice ist mitgeliefert und funktioniert auch ohne installiertes Office."
                : "Microsoft PowerPoint wurde auf diesem PC nicht gefunden – Cantivo nutzt das mitgelieferte LibreOffice.";

            PresentationEngineBox.SelectionChanged += (_, _) =>
            {
                if (PresentationEngineBox.SelectedItem is ComboBoxItem cbi && cbi.Tag is PresentationEngineKind kind)
                {
                    var s = _settingsStore.Load();
                    // Skips the save when the picked engine already equals the stored one.
                    if (s.PresentationEngine == kind) return;
                    s.PresentationEngine = kind;
                    _settingsStore.Save(s);
                }
            };
        }

        /// <summary>Liederbücher anhand der vorhandenen Lieder erkennen und im Dropdown auflisten,
        ///     statt jeden Namen als eigenen Button anzulegen.</summary>
        private async Task PopulateExportScopesAsync()
        {
            // Keeps the current book tag before the list is rebuilt, so a refresh keeps the user's
            // choice while that book still exists.
            var remembered = (ExportScopeBox.SelectedItem as ComboBoxItem)?.Tag as string;

            var songs = await _repo.GetAllAsync();
            // Books are trimmed, blank ones are dropped, and duplicates are merged ignoring case
            // before a current-culture sort. Example: Songbook values "Praise", " praise " and
            // null give one entry, labelled with a count of 2.
            var books = songs.Select(s => s.Songbook).Where(b => !string.IsNullOrWhiteSpace(b))
                .Select(b => b!.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(b => b, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            ExportScopeBox.Items.Clear();
            // A null Tag marks the all-books entry; SelectedExportSongbook passes that null on, so
            // ExportAsync exports the whole database.
            ExportScopeBox.Items.Add(new ComboBoxItem { Content = "Alle Liederbücher", Tag = null });
            foreach (var book in books)
            {
                // Repeats the trim and case-insensitive match used for grouping, so the number in
                // the label matches the songs merged into that entry; it scans all songs once per
                // book.
                var count = songs.Count(s => string.Equals((s.Songbook ?? "").Trim(), book, StringComparison.OrdinalIgnoreCase));
                ExportScopeBox.Items.Add(new ComboBoxItem { Content = $"Nur: {book}  ({count})", Tag = book });
            }
            ExportScopeBox.SelectedIndex = 0;
            // Starts at 1 to skip the all-books entry and compares tags with case-sensitive ==. If
            // the book no longer exists, the selection stays at index 0.
            if (remembered != null)
                for (var i = 1; i < ExportScopeBox.Items.Count; i++)
                    if ((ExportScopeBox.Items[i] as ComboBoxItem)?.Tag as string == remembered)
                    {
                        ExportScopeBox.SelectedIndex = i;
                        break;
                    }
        }

        /// <summary>Den aktuell gewählten Einzel-Liederbuch-Namen aus dem Dropdown lesen,
        ///     oder <c>null</c>, wenn "Alle Liederbücher" gewählt ist.</summary>
        private string? SelectedExportSongbook => (ExportScopeBox.SelectedItem as ComboBoxItem)?.Tag as string;

        /// <summary>
        /// Without a license manager, a default LicenseStatus is shown. The detail line appears for
        /// licensed or Invalid states, so a rejected license still shows its holder and type. The
        /// remove button follows HasStoredLicense rather than IsLicensed, so a stored but invalid
        /// license can still be removed.
        /// </summary>
        private void UpdateLicenseUi()
        {
            var status = _license?.Current ?? new LicenseStatus();
            LicenseStatusText.Text = status.Headline;
            LicenseStatusText.Foreground = (System.Windows.Media.Brush)FindResource(status.IsLicensed ? "AccentBrush" : "WarnBrush");

            if (status.IsLicensed || status.State == LicenseState.Invalid)
            {
                var who = string.IsNullOrWhiteSpace(status.LicenseeName) ? "—" : status.LicenseeName;
                var type = status.Type.HasValue ? LicenseTypes.DisplayName(status.Type.Value) : "—";
                // A null expiry is shown as lifetime; otherwise the UTC date is converted to local
                // time and formatted as day.month.year.
                var valid = status.ExpiresUtc != null ? status.ExpiresUtc.Value.ToLocalTime().ToString("dd.MM.yyyy") : "unbegrenzt (Lifetime)";
                var hint = status.AllowsCustomBranding
                    ? $"  ·  Eigener Hinweis: „{status.CustomBranding!.Trim()}“"
                    : "";
                LicenseDetailText.Text = $"Lizenznehmer: {who}  ·  Paket: {type}  ·  Gültig bis: {valid}{hint}";
            }
            else
            {
                LicenseDetailText.Text = "Kostenlose Version – alle Funktionen sind nutzbar. Mit einem Unterstützerpaket (ab „Mitgestalter“) kannst du den Standardhinweis durch einen eigenen Text ersetzen.";
            }
            RemoveLicenseButton.Visibility = (_license?.HasStoredLicense ?? false) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// First picks a file, then hands it to ActivationWindow as an owned modal dialog. The UI
        /// is refreshed and thanks are shown only when that window returns true; cancelling either
        /// dialog changes nothing.
        /// </summary>
        private void ActivateLicense()
        {
            if (_license == null) return;
            var dlg = new OpenFileDialog
            {
                Title = "Lizenzdatei auswählen",
                Filter = "Cantivo-Lizenz (*.prxlic)|*.prxlic|Alle Dateien (*.*)|*.*"
            };
            if (dlg.ShowDialog(this) != true) return;

            var window = new ActivationWindow(_license, dlg.FileName) { Owner = this };
            if (window.ShowDialog() == true)
            {
                UpdateLicenseUi();
                ShowResult("✓ Unterstützerpaket aktiviert. Vielen Dank für deine Unterstützung!", error: false);
            }
        }

        /// <summary>
        /// Needs a Yes answer. The message goes to the backup result line through ShowResult, not
        /// to the cloud result line.
        /// </summary>
        private void RemoveLicense()
        {
            if (_license == null) return;
            var confirm = MessageBox.Show(this,
                "Lizenz wirklich entfernen? Die App bleibt voll nutzbar (kostenlose Version); ein eigener Hinweistext wird dann wieder durch den Standardhinweis ersetzt.",
                "Lizenz entfernen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
            _license.Remove();
            UpdateLicenseUi();
            ShowResult("Lizenz entfernt – kostenlose Version aktiv.", error: false);
        }

        /// <summary>Ergebnismeldung in der Online-Datenbank-Sektion anzeigen (Erfolg/Fehler farblich).</summary>
        private void ShowCloudResult(string message, bool error = false)
        {
            // Unlike ShowResult, this leaves ProgressPanel as it is and writes to the separate
            // cloud result line.
            CloudResultText.Text = message;
            CloudResultText.Foreground = (System.Windows.Media.Brush)FindResource(error ? "WarnBrush" : "AccentBrush");
            CloudResultText.Visibility = Visibility.Visible;
        }

        /// <summary>Status der verbundenen Online-Datenbank anzeigen bzw. die Anlege-/
        ///     Verbindungsfelder einblenden, je nachdem, ob gerade eine Verbindung besteht.</summary>
        private void UpdateCloudUi()
        {
            // Both panels are hidden and the method stops, so the status text keeps its default
            // foreground.
            if (_cloud is null)
            {
                CloudStatusText.Text = "Nicht verfügbar";
                CloudSetupPanel.Visibility = Visibility.Collapsed;
                CloudConnectedPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // The license only decides whether creating a database and its input fields are
            // enabled; connecting to an existing database stays possible without a license.
            var licensed = _license?.Current.IsLicensed ?? false;
            var info = _cloud.Current;
            // Connected state needs both IsConnected and a non-null Current; if either is missing,
            // the setup panel is shown instead.
            if (_cloud.IsConnected && info is not null)
            {
                CloudStatusText.Text = "Verbunden";
                CloudStatusText.Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush");
                var role = info.IsOwner ? "Eigentümer dieser Datenbank" : "verbunden als weiterer PC";
                var who = string.IsNullOrWhiteSpace(info.DisplayName) ? "Online-Datenbank" : info.DisplayName;
                CloudDetailText.Text = who + "  ·  " + role + ". Lieder und Ablaufpläne können mit dieser Datenbank abgeglichen werden.";
                CloudIdText.Text = info.DbId;
                CloudPwText.Text = info.Password;
                // Only the owner of the database can request a new password, so the renew button
                // is hidden for other PCs.
                CloudRenewButton.Visibility = info.IsOwner ? Visibility.Visible : Visibility.Collapsed;
                CloudConnectedPanel.Visibility = Visibility.Visible;
                CloudSetupPanel.Visibility = Visibility.Collapsed;
                // The pending-changes list is refreshed only in the connected state.
                UpdatePendingUi();
            }
            else
            {
                CloudStatusText.Text = "Nicht verbunden";
                CloudStatusText.Foreground = (System.Windows.Media.Brush)FindResource("TextSoftBrush");
                CloudDetailText.Text = licensed
                    ? "Du kannst eine eigene Online-Datenbank anlegen oder dich mit einer bestehenden verbinden."
                    : "Verbinden ist mit jeder Version möglich. Das Anlegen einer eigenen Online-Datenbank ist ab dem Unterstützer-Paket möglich.";
                CloudConnectedPanel.Visibility = Visibility.Collapsed;
                CloudSetupPanel.Visibility = Visibility.Visible;
                CloudCreateButton.IsEnabled = licensed;
                CloudEmailBox.IsEnabled = licensed;
                CloudNameBox.IsEnabled = licensed;
            }
        }

        /// <summary>Offene Änderungen (lokal noch nicht in die Cloud übernommen) anzeigen.</summary>
        private void UpdatePendingUi()
        {
            // Without a sync service, the list is cleared and both sync buttons are disabled.
            if (_sync is null)
            {
                CloudPendingText.Text = "Abgleich nicht verfügbar.";
                CloudPendingList.ItemsSource = null;
                CloudSyncButton.IsEnabled = false;
                CloudUploadAllButton.IsEnabled = false;
                return;
            }
            var pending = _sync.Pending();
            CloudPendingText.Text = pending.Count == 0
                ? "Keine offenen Änderungen."
                : $"{pending.Count} offene Änderung(en) warten auf die Übertragung:";
            // Each pending entry is shown as a bullet line built from the tuple's first and third
            // items.
            CloudPendingList.ItemsSource = pending.Select(p => "• " + p.Item1 + ": " + p.Item3).ToList();
            // Upload-all is enabled whenever a sync service exists. The sync button is left to the
            // cloud count check, which starts without being awaited so the list appears at once.
            CloudUploadAllButton.IsEnabled = true;
            _ = UpdateSyncAvailabilityAsync();
        }

        /// <summary>
        /// Enables two-way sync only when the online database already holds at least one song; an
        /// empty database gets a tooltip pointing to upload-all first. If the count call throws,
        /// the sync button stays disabled.
        /// </summary>
        private async Task UpdateSyncAvailabilityAsync()
        {
            if (_sync is null) return;
            try
            {
                var count = await _sync.CountCloudSongsAsync();
                CloudSyncButton.IsEnabled = count > 0;
                CloudSyncButton.ToolTip = count > 0
                    ? $"{count} Lied(er) online – gleicht in beide Richtungen ab (neueste Änderung gewinnt)."
                    : "Die Online-Datenbank ist noch leer. Bitte zuerst „Alle Lieder hochladen“.";
            }
            catch { CloudSyncButton.IsEnabled = false; }
        }

        /// <summary>
        /// Both cloud buttons are disabled during the run, and progress strings temporarily replace
        /// the pending text. A report with Failed &gt; 0 is shown in the warning colour. Because
        /// syncing can change local songs, the callback and the count refresh follow. The finally
        /// block runs UpdatePendingUi even after an exception, which re-enables the buttons.
        /// </summary>
        private async Task CloudSyncAsync()
        {
            if (_sync is null) return;
            CloudSyncButton.IsEnabled = false;
            CloudUploadAllButton.IsEnabled = false;
            try
            {
                var progress = new Progress<string>(s => CloudPendingText.Text = s);
                var report = await _sync.SyncAllAsync(progress);
                ShowCloudResult(report.Message, error: report.Failed > 0);
                if (_onDatabaseChanged != null) await _onDatabaseChanged();
                await UpdateCountAsync();
            }
            catch (Exception ex)
            {
                ShowCloudResult("Abgleich fehlgeschlagen: " + ex.Message, error: true);
            }
            finally
            {
                UpdatePendingUi();
            }
        }

        /// <summary>
        /// Needs a Yes answer because cloud copies are overwritten. Only the cloud side changes, so
        /// there is no callback or count refresh here; UpdatePendingUi in finally restores the
        /// buttons.
        /// </summary>
        private async Task CloudUploadAllAsync()
        {
            if (_sync is null) return;
            var confirm = MessageBox.Show(this,
                "Den gesamten lokalen Liedbestand in die Online-Datenbank übertragen?\n\nVorhandene Cloud-Fassungen derselben Lieder werden dabei überschrieben.",
                "Alle Lieder hochladen", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            CloudSyncButton.IsEnabled = false;
            CloudUploadAllButton.IsEnabled = false;
            try
            {
                var progress = new Progress<string>(s => CloudPendingText.Text = s);
                var report = await _sync.UploadAllAsync(progress);
                ShowCloudResult(report.Message, error: report.Failed > 0);
            }
            catch (Exception ex)
            {
                ShowCloudResult("Übertragung fehlgeschlagen: " + ex.Message, error: true);
            }
            finally
            {
                UpdatePendingUi();
            }
        }

        /// <summary>
        /// The checks run in order: license, non-empty e-mail, e-mail matching the license. The
        /// first one that fails shows its message and returns before any call to the cloud service.
        /// The create button is re-enabled in finally whatever the outcome.
        /// </summary>
        private async Task CloudCreateAsync()
        {
            if (_cloud is null) return;
            if (_license?.Current.IsLicensed != true)
            {
                ShowCloudResult("Das Anlegen einer Online-Datenbank ist ab dem Unterstützer-Paket möglich.", error: true);
                return;
            }
            // A null TextBox text counts as empty, so a missing address is caught by the length
            // check.
            var email = CloudEmailBox.Text?.Trim() ?? "";
            if (email.Length == 0)
            {
                ShowCloudResult("Bitte die Lizenz-E-Mail-Adresse eingeben.", error: true);
                return;
            }
            if (_license?.MatchesEmail(email) != true)
            {
                ShowCloudResult("Diese E-Mail-Adresse passt nicht zur aktivierten Lizenz.", error: true);
                return;
            }

            CloudCreateButton.IsEnabled = false;
            try
            {
                var result = await _cloud.CreateOrReconnectAsync(email, CloudNameBox.Text?.Trim() ?? "", AppInfo.Version, CloudConnectPwBox.Text);
                ShowCloudResult(result.Message, error: !result.Ok);
                UpdateCloudUi();
            }
            catch (Exception ex)
            {
                ShowCloudResult("Fehler: " + ex.Message, error: true);
            }
            finally
            {
                CloudCreateButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Works without a license. Null box texts are passed as empty strings; result.Ok decides
        /// the message colour, and UpdateCloudUi then switches panels if the connection now exists.
        /// </summary>
        private async Task CloudConnectAsync()
        {
            if (_cloud is null) return;
            CloudConnectButton.IsEnabled = false;
            try
            {
                var result = await _cloud.ConnectAsync(CloudConnectIdBox.Text ?? "", CloudConnectPwBox.Text ?? "");
                ShowCloudResult(result.Message, error: !result.Ok);
                UpdateCloudUi();
            }
            catch (Exception ex)
            {
                ShowCloudResult("Fehler: " + ex.Message, error: true);
            }
            finally
            {
                CloudConnectButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Reachable only from the owner's connected panel. After a successful renew, UpdateCloudUi
        /// shows the new password from Current.
        /// </summary>
        private async Task CloudRenewAsync()
        {
            if (_cloud is null) return;
            var confirm = MessageBox.Show(this,
                "Neues Zugangskennwort erzeugen? Andere PCs müssen sich danach mit dem neuen Kennwort neu verbinden.",
                "Kennwort erneuern", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            CloudRenewButton.IsEnabled = false;
            try
            {
                var result = await _cloud.RenewPasswordAsync();
                ShowCloudResult(result.Message, error: !result.Ok);
                UpdateCloudUi();
            }
            catch (Exception ex)
            {
                ShowCloudResult("Fehler: " + ex.Message, error: true);
            }
            finally
            {
                CloudRenewButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Synchronous; after Disconnect, UpdateCloudUi falls into the not-connected branch and
        /// shows the setup panel again.
        /// </summary>
        private void CloudDisconnect()
        {
            if (_cloud is null) return;
            var confirm = MessageBox.Show(this,
                "Verbindung zur Online-Datenbank trennen? Die lokale Liederdatenbank bleibt vollständig erhalten.",
                "Verbindung trennen", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;
            _cloud.Disconnect();
            ShowCloudResult("Verbindung getrennt. Es wird wieder ausschließlich lokal gearbeitet.", error: false);
            UpdateCloudUi();
        }

        /// <summary>
        /// Called after loading, sync, import and reset so the label follows the repository.
        /// </summary>
        private async Task UpdateCountAsync()
        {
            var count = await _repo.CountAsync();
            CountText.Text = $"{count} Lieder in der Datenbank";
        }

        /// <summary>
        /// Each call creates a new Progress, which posts reports to the UI thread it was created
        /// on. Maximum is at least 1 so a Total of 0 still gives a valid range. Counts appear only
        /// in determinate mode with Total &gt; 0: Phase "Import", Done 3, Total 10 shows "Import
        /// (3/10)".
        /// </summary>
        private IProgress<BackupProgress> UiProgress() => new Progress<BackupProgress>(p =>
        {
            ProgressPanel.Visibility = Visibility.Visible;
            Progress.IsIndeterminate = p.Indeterminate;
            Progress.Maximum = Math.Max(1, p.Total);
            Progress.Value = p.Done;
            StatusText.Text = !p.Indeterminate && p.Total > 0 ? $"{p.Phase} ({p.Done}/{p.Total})" : p.Phase;
        });

        /// <summary>
        /// Disables export, import, reset, display settings and both import-option buttons
        /// together; cloud and license buttons are not included.
        /// </summary>
        private void SetBusy(bool busy)
        {
            ExportButton.IsEnabled = ImportButton.IsEnabled = ResetButton.IsEnabled = OpenDisplayButton.IsEnabled =
                ImportRunButton.IsEnabled = ImportCancelButton.IsEnabled = !busy;
        }

        /// <summary>
        /// The scope is read before the dialog opens; null means the whole database. The suggested
        /// name comes from the current time and the book. Cancelling leaves everything unchanged,
        /// and SetBusy(false) in finally always runs.
        /// </summary>
        private async Task ExportAsync()
        {
            var songbook = SelectedExportSongbook;
            var dlg = new SaveFileDialog
            {
                Title = songbook == null ? "Liederdatenbank sichern" : $"Liederbuch „{songbook}“ sichern",
                Filter = "Cantivo-Sicherung (*.smbak)|*.smbak",
                DefaultExt = ".smbak",
                FileName = BackupService.SuggestFileName(DateTime.Now, songbook),
                AddExtension = true,
                OverwritePrompt = true
            };
            if (dlg.ShowDialog(this) != true) return;

            // A held import is discarded and any old result hidden before export starts.
            HideImportOptions();
            ResultText.Visibility = Visibility.Collapsed;
            SetBusy(true);
            try
            {
                // Returns the number of songs written; the message names only the file, not its
                // folder.
                var count = await _backup.ExportAsync(dlg.FileName, UiProgress(), songbook);
                var fileName = Path.GetFileName(dlg.FileName);
                var scope = songbook == null ? "" : $" aus „{songbook}“";
                ShowResult($"✓ Sicherung abgeschlossen: {count} Lieder{scope} gespeichert in '{fileName}'.", error: false);
            }
            catch (Exception ex)
            {
                ShowResult("Sicherung fehlgeschlagen: " + ex.Message, error: true);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Validation phase: indeterminate progress is shown while the file is read. An invalid
        /// file shows an error. A valid one is held and the options panel is shown, where it waits
        /// for RunImportAsync or cancel. SetBusy(false) in finally re-enables the Run and Cancel
        /// buttons.
        /// </summary>
        private async Task ChooseImportAsync()
        {
            var dlg = new OpenFileDialog
            {
                Title = "Sicherung wiederherstellen",
                Filter = "Cantivo-Sicherung (*.smbak)|*.smbak|Alle Dateien (*.*)|*.*"
            };
            if (dlg.ShowDialog(this) != true) return;

            ResultText.Visibility = Visibility.Collapsed;
            HideImportOptions();
            SetBusy(true);
            StatusText.Text = "Sicherung wird geprüft …";
            ProgressPanel.Visibility = Visibility.Visible;
            Progress.IsIndeterminate = true;

            try
            {
                var info = await _backup.ValidateAsync(dlg.FileName);
                ProgressPanel.Visibility = Visibility.Collapsed;
                if (!info.Ok || info.Data == null)
                {
                    ShowResult("Ungültige oder beschädigte Sicherung – kann nicht gelesen werden.", error: true);
                    return;
                }
                _pendingImport = info.Data;
                // A default CreatedUtc means no creation time was read, so that part of the text
                // is left out.
                var when = info.CreatedUtc == default ? "" : $" · erstellt am {info.CreatedUtc.ToLocalTime():dd.MM.yyyy HH:mm}";
                ImportInfoText.Text = $"Gültige Sicherung · {info.SongCount} Lieder{when}. Wie möchtest du wiederherstellen?";
                ImportOptions.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                ProgressPanel.Visibility = Visibility.Collapsed;
                ShowResult("Prüfen fehlgeschlagen: " + ex.Message, error: true);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async Task RunImportAsync()
        {
            // Copied to a local first because HideImportOptions below sets the field to null.
            var data = _pendingImport;
            if (data == null) return;
            // The first checked option among Replace, Overwrite and Merge wins; if none is
            // checked, Skip is used.
            var mode = ModeReplace.IsChecked == true ? RestoreMode.Replace
                     : ModeOverwrite.IsChecked == true ? RestoreMode.Overwrite
                     : ModeMerge.IsChecked == true ? RestoreMode.Merge
                     : RestoreMode.Skip;

            // Only Replace, which empties the database before rebuilding it, asks for an extra
            // confirmation.
            if (mode == RestoreMode.Replace)
            {
                var confirm = MessageBox.Show(
                    "Achtung: Dabei wird die gesamte Datenbank zuerst GELÖSCHT und komplett aus der Sicherung neu aufgebaut.\n\nFortfahren?",
                    "Datenbank ersetzen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (confirm != MessageBoxResult.Yes) return;
            }

            HideImportOptions();
            SetBusy(true);
            try
            {
                var report = await _backup.ImportAsync(data, mode, UiProgress());
                ShowResult("✓ Wiederherstellung abgeschlossen: " + report, error: false);
                // The count is refreshed before the callback, so this window is up to date even if
                // the callback is slow.
                await UpdateCountAsync();
                if (_onDatabaseChanged != null) await _onDatabaseChanged();
            }
            catch (Exception ex)
            {
                ShowResult("Wiederherstellung fehlgeschlagen: " + ex.Message, error: true);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// The count is read before asking, so the prompt can name how many songs will go. Two
        /// separate Yes answers are needed, and a No at either one returns before anything is
        /// deleted.
        /// </summary>
        private async Task ResetAsync()
        {
            var count = await _repo.CountAsync();
            var confirm = MessageBox.Show($"Wirklich ALLE {count} Lieder aus der Datenbank löschen?\n\nAblaufpläne bleiben erhalten, verlieren aber ihre Liedverknüpfungen.",
                "Datenbank zurücksetzen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            var extremeConfirm = MessageBox.Show(
                "Endgültig löschen? Diese Aktion kann NICHT rückgängig gemacht werden.\n\nTipp: Vorher eine Sicherung exportieren.",
                "Wirklich zurücksetzen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (extremeConfirm != MessageBoxResult.Yes) return;

            HideImportOptions();
            SetBusy(true);
            ProgressPanel.Visibility = Visibility.Visible;
            Progress.IsIndeterminate = true;
            StatusText.Text = "Datenbank wird geleert …";
            try
            {
                await _repo.DeleteAllAsync();
                // Progress is hidden before the result, count refresh and callback.
                ProgressPanel.Visibility = Visibility.Collapsed;
                ShowResult("✓ Datenbank zurückgesetzt – alle Lieder wurden gelöscht.", error: false);
                await UpdateCountAsync();
                if (_onDatabaseChanged != null) await _onDatabaseChanged();
            }
            catch (Exception ex)
            {
                ProgressPanel.Visibility = Visibility.Collapsed;
                ShowResult("Zurücksetzen fehlgeschlagen: " + ex.Message, error: true);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Hiding the panel and dropping the held data together keeps a later Run click from
        /// restoring a backup the user has moved away from.
        /// </summary>
        private void HideImportOptions()
        {
            ImportOptions.Visibility = Visibility.Collapsed;
            _pendingImport = null;
        }

        /// <summary>
        /// Hides the progress panel so the result takes its place. error picks WarnBrush and
        /// otherwise AccentBrush; both keys must be reachable by FindResource. Backup and license
        /// actions report through this method.
        /// </summary>
        private void ShowResult(string text, bool error = false)
        {
            ProgressPanel.Visibility = Visibility.Collapsed;
            ResultText.Text = text;
            ResultText.Foreground = (System.Windows.Media.Brush)FindResource(error ? "WarnBrush" : "AccentBrush");
            ResultText.Visibility = Visibility.Visible;
        }
    }
}
