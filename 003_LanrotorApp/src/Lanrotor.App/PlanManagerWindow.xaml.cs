/*
 * Shows a window that manages service plans in two lists: plans stored only on this PC, and shared
 * plans that are merged from the online database with their local copies. The constructor stores
 * the repository, an optional sync service and caller-supplied callbacks, then binds each button
 * to a handler. ReloadAsync rebuilds both lists and the button states on load and after each
 * change that succeeds. Opening, exporting, importing and creating a plan go to the caller's
 * callbacks and then close the window. Publishing, syncing, unpublishing and shared deletion go
 * through the sync service and report its result text.
 */
using System.Windows;
using Lanrotor.Core.Cloud;
using Lanrotor.Core.Repositories;
using Lanrotor.Domain;

namespace Lanrotor.App;

/// <summary>
/// Verwaltung der Ablaufpläne auf einen Blick: oben die lokalen Pläne, darunter die
/// freigegebenen Pläne aus der Online-Datenbank.
/// </summary>
public partial class PlanManagerWindow : Window
{
    private readonly IPlanRepository _plans;
    /// <summary>
    /// May be null. In that case the cloud list is built only from plans marked as shared, and
    /// actions that need the online database report an error instead of calling it.
    /// </summary>
    private readonly CloudSyncService? _sync;
    /// <summary>
    /// These callbacks belong to the caller. The window only passes it the chosen plan or signals
    /// the action, and closes after the awaited call returns.
    /// </summary>
    private readonly Func<ServicePlan, Task> _onOpen;
    private readonly Func<Task> _onImport;
    private readonly Func<ServicePlan, Task> _onExport;
    private readonly Action _onNew;

    public PlanManagerWindow(IPlanRepository plans, CloudSyncService? sync,
        Func<ServicePlan, Task> onOpen, Func<Task> onImport, Func<ServicePlan, Task> onExport, Action onNew)
    {
        InitializeComponent();
        _plans = plans;
        _sync = sync;
        _onOpen = onOpen;
        _onImport = onImport;
        _onExport = onExport;
        _onNew = onNew;

        // Each handler is an async lambda, so an exception from a handler without its own
        // try/catch is not shown in ResultText.
        OpenLocalButton.Click += async (_, _) => await OpenLocalAsync();
        PublishButton.Click += async (_, _) => await PublishAsync();
        ExportButton.Click += async (_, _) => await ExportAsync();
        DeleteLocalButton.Click += async (_, _) => await DeleteLocalAsync();
        OpenCloudButton.Click += async (_, _) => await OpenCloudAsync();
        SyncPlanButton.Click += async (_, _) => await SyncSelectedAsync();
        UnpublishButton.Click += async (_, _) => await UnpublishAsync();
        DeleteSharedButton.Click += async (_, _) => await DeleteSharedAsync();
        ImportButton.Click += async (_, _) => { await _onImport(); Close(); };
        NewButton.Click += (_, _) => { _onNew(); Close(); };
        RefreshButton.Click += async (_, _) => await ReloadAsync();
        CloseButton.Click += (_, _) => Close();

        // The lists are first filled once the window has loaded, not in the constructor.
        Loaded += async (_, _) => await ReloadAsync();
    }

    /// <summary>
    /// Shows a status message in ResultText. The brush is looked up by resource key: WarnBrush for
    /// errors, AccentBrush otherwise.
    /// </summary>
    private void Show(string message, bool error = false)
    {
        ResultText.Text = message;
        ResultText.Foreground = (System.Windows.Media.Brush)FindResource(error ? "WarnBrush" : "AccentBrush");
        ResultText.Visibility = Visibility.Visible;
    }

    /// <summary>Lädt lokale und freigegebene Pläne neu und füllt die beiden Listen.</summary>
    private async Task ReloadAsync()
    {
        var plans = await _plans.GetAllAsync();
        // Plans marked as shared never appear in the local list. They show up only in the cloud
        // list below.
        LocalList.ItemsSource = plans.Where(p => !p.IsShared)
            .Select(p => new LocalRow { Plan = p }).ToList();

        // Counts as connected only if the sync service exists and reports IsConnected. A null
        // service therefore counts as not connected.
        bool connected = _sync?.IsConnected == true;
        CloudHeader.Text = connected ? "FREIGEGEBEN (ONLINE)" : "FREIGEGEBEN (ONLINE) – NICHT VERBUNDEN";
        var rows = new List<CloudRow>();
        if (connected)
        {
            var shared = await _sync!.ListSharedPlansAsync();
            foreach (var cp in shared)
            {
                // A shared plan is paired with its local copy by exact, case-sensitive equality of
                // CloudKey and the online key.
                var local = plans.FirstOrDefault(p => string.Equals(p.CloudKey, cp.Key, StringComparison.Ordinal));
                rows.Add(new CloudRow
                {
                    Key = cp.Key,
                    Name = string.IsNullOrWhiteSpace(cp.Name) ? (local?.Name ?? cp.Key) : cp.Name,
                    UpdatedUtc = cp.Meta?.UpdatedUtc ?? 0,
                    Local = local
                });
            }
            // Lokal als freigegeben markierte, online aber nicht vorhandene Pläne mit anzeigen
            foreach (var p in plans.Where(p => p.IsShared
                                              && !rows.Any(r => r.Local?.Id == p.Id)))
                rows.Add(new CloudRow { Key = p.CloudKey ?? "", Name = p.Name + " (noch nicht übertragen)", Local = p });
        }
        else
        {
            // Offline rows carry no UpdatedUtc, so every one shows "—" and "auch lokal".
            foreach (var p in plans.Where(p => p.IsShared))
                rows.Add(new CloudRow { Key = p.CloudKey ?? "", Name = p.Name, Local = p });
        }
        CloudList.ItemsSource = rows;
        // The chained assignment sets all three buttons from the row count. The next line then
        // overwrites UnpublishButton, so its final state depends only on connection and ownership,
        // even when the list is empty.
        OpenCloudButton.IsEnabled = SyncPlanButton.IsEnabled = UnpublishButton.IsEnabled = rows.Count > 0;
        PublishButton.IsEnabled = connected;
        UnpublishButton.IsEnabled = connected && _sync?.IsOwner == true;
    }

    /// <summary>
    /// Read fresh from the list on every access, so repeated uses can see different selections if
    /// the user clicks in between.
    /// </summary>
    private LocalRow? SelectedLocal => LocalList.SelectedItem as LocalRow;
    private CloudRow? SelectedCloud => CloudList.SelectedItem as CloudRow;

    private async Task OpenLocalAsync()
    {
        if (SelectedLocal == null) { Show("Bitte einen lokalen Ablaufplan auswählen.", error: true); return; }
        await _onOpen(SelectedLocal.Plan);
        Close();
    }

    private async Task OpenCloudAsync()
    {
        if (SelectedCloud == null) { Show("Bitte einen freigegebenen Ablaufplan auswählen.", error: true); return; }
        // The row is captured before any await, so a selection change during the download does not
        // change which plan is opened.
        var row = SelectedCloud;
        OpenCloudButton.IsEnabled = false;
        try
        {
            // Lokale Kopie vorhanden → sofort öffnen; sonst online laden
            var plan = row.Local;
            // A download is attempted only when there is no local copy. Without a sync service, an
            // online-only row leads to the load error below.
            if (plan == null && _sync != null)
            {
                Show("Ablaufplan wird geladen …");
                plan = await _sync.PullPlanAsync(row.Key);
            }
            if (plan == null) { Show("Der Ablaufplan konnte nicht geladen werden.", error: true); return; }
            await _onOpen(plan);
            Close();
        }
        catch (Exception ex) { Show("Fehler: " + ex.Message, error: true); }
        finally { OpenCloudButton.IsEnabled = true; }
    }

    private async Task PublishAsync()
    {
        if (SelectedLocal == null) { Show("Bitte einen lokalen Ablaufplan auswählen.", error: true); return; }
        // This check also covers a null _sync, because IsConnected != true holds for null. The
        // later _sync calls rely on that.
        if (_sync?.IsConnected != true) { Show("Keine Online-Datenbank verbunden.", error: true); return; }
        PublishButton.IsEnabled = false;
        try
        {
            Show("Freigabe läuft …");
            string result = await _sync.PublishPlanAsync(SelectedLocal.Plan);
            Show(result);
            await ReloadAsync();
        }
        catch (Exception ex) { Show("Freigabe fehlgeschlagen: " + ex.Message, error: true); }
        finally { PublishButton.IsEnabled = _sync?.IsConnected == true; }   // wie ReloadAsync
    }

    private async Task UnpublishAsync()
    {
        // Only rows with a local copy can be unpublished. Online-only rows are rejected here.
        if (SelectedCloud?.Local == null) { Show("Bitte einen freigegebenen Ablaufplan auswählen.", error: true); return; }
        if (_sync?.IsOwner != true)
        {
            Show("Nur der Eigentümer der Online-Datenbank kann eine Freigabe zurücknehmen.", error: true);
            return;
        }
        var confirm = MessageBox.Show(this,
            "Freigabe zurücknehmen? Der Ablaufplan wird aus der Online-Datenbank entfernt und ist "
            + "danach nur noch lokal vorhanden.",
            "Freigabe zurücknehmen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;
        try
        {
            // SelectedCloud is read again after the dialog, so this uses the current selection
            // rather than the one checked above.
            string result = await _sync.UnpublishPlanAsync(SelectedCloud.Local);
            Show(result);
            await ReloadAsync();
        }
        catch (Exception ex) { Show("Fehler: " + ex.Message, error: true); }
    }

    /// <summary>
    /// Endgültig löschen. Als Eigentümer wird der Plan auch aus der Online-Datenbank entfernt
    /// und verschwindet beim nächsten Abgleich auf allen Rechnern; als Gast nur auf diesem PC.
    /// </summary>
    private async Task DeleteSharedAsync()
    {
        // The selection is captured once, so the row that is confirmed is the one deleted.
        var cloud = SelectedCloud;
        if (cloud == null) { Show("Bitte einen freigegebenen Ablaufplan auswählen.", error: true); return; }
        var plan = cloud.Local;
        bool owner = _sync?.IsOwner == true;
        // Online-only rows have no local plan to delete and are refused with a hint.
        if (plan == null)
        {
            Show("Dieser Plan liegt nur online. Bitte zuerst öffnen oder als Eigentümer die Freigabe "
                 + "zurücknehmen.", error: true);
            return;
        }

        string question = owner
            ? $"Ablaufplan „{plan.Name}“ endgültig löschen?\n\n"
              + "Er wird auch aus der Online-Datenbank entfernt und verschwindet beim nächsten "
              + "Abgleich auf allen verbundenen PCs."
            : $"Ablaufplan „{plan.Name}“ nur auf diesem PC löschen?\n\n"
              + "In der Online-Datenbank bleibt er erhalten.";
        var confirm = MessageBox.Show(this, question, "Löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        DeleteSharedButton.IsEnabled = false;
        try
        {
            // When a sync service exists, deletion is always left to it, even when it is not
            // connected. The repository is called directly only when no service was given.
            if (_sync != null)
            {
                string result = await _sync.DeleteSharedPlanAsync(plan);
                Show(result);
            }
            else
            {
                await _plans.DeleteAsync(plan.Id);
                Show("Lokal gelöscht: " + plan.Name);
            }
            await ReloadAsync();
        }
        catch (Exception ex) { Show("Löschen fehlgeschlagen: " + ex.Message, error: true); }
        finally { DeleteSharedButton.IsEnabled = true; }
    }

    private async Task SyncSelectedAsync()
    {
        // Syncing needs both a local copy and a connection. Online-only rows must be opened first.
        if (SelectedCloud?.Local == null) { Show("Bitte einen freigegebenen Ablaufplan auswählen.", error: true); return; }
        if (_sync?.IsConnected != true) { Show("Keine Online-Datenbank verbunden.", error: true); return; }
        SyncPlanButton.IsEnabled = false;
        try
        {
            Show("Abgleich läuft …");
            string result = await _sync.SyncPlanAsync(SelectedCloud.Local);
            Show(result);
            await ReloadAsync();
        }
        catch (Exception ex) { Show("Abgleich fehlgeschlagen: " + ex.Message, error: true); }
        finally { SyncPlanButton.IsEnabled = true; }
    }

    private async Task ExportAsync()
    {
        // The local list selection wins. Otherwise the local copy behind the cloud row is used,
        // and an online-only row yields null and an error.
        var plan = SelectedLocal?.Plan ?? SelectedCloud?.Local;
        if (plan == null) { Show("Bitte einen Ablaufplan auswählen.", error: true); return; }
        await _onExport(plan);
        Close();
    }

    private async Task DeleteLocalAsync()
    {
        if (SelectedLocal == null) { Show("Bitte einen lokalen Ablaufplan auswählen.", error: true); return; }
        var plan = SelectedLocal.Plan;
        // After the user confirms, the plan is deleted from the repository with no further check,
        // and the lists are reloaded.
        var confirm = MessageBox.Show(this, $"Ablaufplan „{plan.Name}“ wirklich löschen?",
            "Löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;
        await _plans.DeleteAsync(plan.Id);
        Show("Gelöscht: " + plan.Name);
        await ReloadAsync();
    }

    public sealed class LocalRow
    {
        public required ServicePlan Plan { get; init; }
        /// <summary>
        /// The list text is the name, the date as dd.MM.yyyy and the entry count, for example "Plan
        /// ·   01.02.2024   (5 Punkte)".
        /// </summary>
        public string Display => $"{Plan.Name}   ·   {Plan.Date:dd.MM.yyyy}   ({Plan.Entries.Count} Punkte)";
    }

    public sealed class CloudRow
    {
        public string Key { get; init; } = "";
        public string Name { get; init; } = "";
        /// <summary>
        /// Unix time in milliseconds. 0 or negative means unknown.
        /// </summary>
        public long UpdatedUtc { get; init; }
        public ServicePlan? Local { get; init; }
        public string Display
        {
            get
            {
                // A positive value is converted to local time before formatting. For example, 0
                // gives "—", and any positive value gives a local "dd.MM.yyyy HH:mm" stamp.
                string stand = UpdatedUtc <= 0 ? "—"
                    : DateTimeOffset.FromUnixTimeMilliseconds(UpdatedUtc).ToLocalTime()
                        .ToString("dd.MM.yyyy HH:mm");
                // Whether a local copy was paired with this row decides the suffix: "nur online"
                // or "auch lokal".
                string vorhanden = Local == null ? "nur online" : "auch lokal";
                return $"{Name}   ·   Stand {stand}   ({vorhanden})";
            }
        }
    }
}
