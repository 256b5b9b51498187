/*
 * Drives the main window of a song library that feeds a projector ("beamer") and a service-plan
 * editor. RunSearchAsync caches repository hits in _allResults, and ApplyFilter narrows them by
 * category, songbook and CCLI into SearchResults. Choosing a search result or a plan entry calls
 * BuildSlides, which refills Slides, resets slide media and pushes the slides to the beamer when
 * it is live. Plans are saved and loaded through IPlanRepository. Shared plans are also pulled and
 * pushed through Sync, and a 25-second timer compares the server revision with the one recorded at
 * opening. Many operations return early while IsBusy is set, and each import ends by refreshing
 * the count, the search and the songbook filters.
 */
using Lanrotor.Domain;
using Lanrotor.App.Mvvm;
using Lanrotor.App.Output;
using Lanrotor.App.Presentations;
using Lanrotor.App.Views;
using Lanrotor.Core.Backup;
using Lanrotor.Core.Ccli;
using Lanrotor.Core.Cloud;
using Lanrotor.Core.Import;
using Lanrotor.Core.Presentation;
using Lanrotor.Core.Repositories;
using Lanrotor.Core.Plans;
using Lanrotor.Licensing;
using Lanrotor.Core.Settings;
using System.Text;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;


namespace Lanrotor.App.ViewModels;

/// <summary>
/// Notification goes through the base class's Set, whose bool result is used throughout to act only
/// on real changes. Computed properties such as CountText, NotBusy, AnyFilterActive and the
/// plan-state labels have no backing field, so they are announced with Raise whenever their sources
/// change.
/// </summary>
public sealed class LiedmasterViewModel : ViewModelBase
{
    private readonly ISongRepository _repo;
    private readonly SongImporter _importer;
    /// <summary>
    /// These helpers are created per view model rather than passed in; only the repositories, the
    /// importer and the settings store come from the constructor.
    /// </summary>
    private readonly SlideBuilder _slideBuilder = new();
    private readonly CcliParser _ccli = new();
    private readonly IPlanRepository _plans;
    private readonly SettingsStore _settings;
    /// <summary>
    /// Output controller for the projector window. IsLive decides whether slide rebuilds and slide
    /// steps push anything to it; while it is not live, only the control window changes.
    /// </summary>
    private readonly PresentationController _beamer = new();
    private readonly PresentationStore _presentations = new();
    private readonly PresentationMediaService _media = new();
    /// <summary>
    /// Read once from the settings at construction. OpenBeamerSettings hands this same instance to
    /// the settings window and then stores it as the active profile.
    /// </summary>
    private DisplayProfile _profile;
    /// <summary>Laufende Präsentations-Darbietung (PowerPoint/LibreOffice), sofern gestartet.</summary>
    private Lanrotor.Core.Presentations.IPresentationSession? _pptSession;
    /// <summary>Medien der aktuell gezeigten Folie (Video/Ton, berührungslos auf dem Beamer).</summary>
    private string? _currentMediaPath;
    /// <summary>
    /// True when the slide's MediaKind is 1. Video needs a live beamer to be shown, while other
    /// media play without it.
    /// </summary>
    private bool _currentMediaIsVideo;
    /// <summary>Plan, der aktuell im Planmanager geladen ist (0 = keiner/neuer).</summary>
    private int _currentPlanId;
    /// <summary>
    /// Mirrors the share flag of the plan in the editor. NewPlan resets it, and OpenPlanAsync and
    /// SavePlanAsync set it; the label, link and freshness check read it.
    /// </summary>
    private bool _currentPlanIsShared;
    /// <summary>
    /// Server-side key of the plan in the editor, used only to build the viewer link and to decide
    /// whether a link can be copied.
    /// </summary>
    private string? _currentPlanCloudKey;
    /// <summary>
    /// When non-null, BuildSlides shows this plan entry instead of SelectedSong. PlanSelection sets
    /// it, and choosing a song in the search list clears it.
    /// </summary>
    private PlanItemVm? _currentPlanItem;
    /// <summary>
    /// Polls the open shared plan for server changes; see the constructor for the interval.
    /// </summary>
    private readonly DispatcherTimer _planWatch;
    private bool _currentSlideHasMedia;
    private bool _mediaIsPlaying;
    private bool _currentMediaLoop;
    /// <summary>Herkunft des laufenden Medien-Bausteins (Datei-Hash + Folienindex) für die persistente Wiederholung.</summary>
    private string? _currentMediaHash;
    /// <summary>
    /// -1 means the current slide has no media. MediaLoop persists its value only while this is 0
    /// or more and a hash is set.
    /// </summary>
    private int _currentMediaIndex = -1;
    /// <summary>
    /// Set by HandleSlideMedia while it copies a slide's stored loop flag into MediaLoop, so the
    /// setter neither writes the flag back nor restarts playback.
    /// </summary>
    private bool _applyingLoopFromSlide;

    public DisplayProfile Profile => _profile;
    /// <summary>
    /// Falls back to 1920 by 1080 when the profile's monitor is not currently connected.
    /// </summary>
    public int TargetMonitorWidth => MonitorService.Find(_profile.TargetMonitorId)?.Width ?? 1920;
    public int TargetMonitorHeight => MonitorService.Find(_profile.TargetMonitorId)?.Height ?? 1080;

    private int _gridColumns = 3;

    /// <summary>Anzahl Spalten der Folienübersicht (Kontrollleiste, Strg+± zum Ändern).</summary>
    public int GridColumns
    {
        get => _gridColumns;
        // Values are clamped to 1 through 6, so 9 becomes 6. GridColumnsIndex is raised only when
        // the stored value actually changed.
        set { if (Set(ref _gridColumns, Math.Clamp(value, 1, 6))) Raise("GridColumnsIndex"); }
    }
    public int GridColumnsIndex
    {
        // Maps 3, 4 and 5 columns to indices 0, 1 and 2; 1 or 2 columns read as 0 and 6 reads as
        // 2. Setting index 1 gives 4 columns.
        get => Math.Clamp(_gridColumns - 3, 0, 2);
        set => GridColumns = value + 3;
    }

    public ObservableCollection<Song> SearchResults { get; } = new();
    /// <summary>
    /// Plan entries can be songs, image collections, presentations or unresolved placeholders.
    /// Changes here are not stored until SavePlanAsync runs.
    /// </summary>
    public ObservableCollection<PlanItemVm> Plan { get; } = new();
    public ObservableCollection<Slide> Slides { get; } = new();
    public ObservableCollection<ServicePlan> SavedPlans { get; } = new();

    /// <summary>
    /// Start value only; NewPlan replaces it with PlanKey.SuggestName(null).
    /// </summary>
    private string _planName = "Neuer Ablaufplan";
    // CCLI-Onlineimport: zuletzt importiertes Lied (für sle.php?<ID>) und besuchte IDs,
    // damit "Weiter" nicht in Schleifen läuft.
    private Song? _ccliAnchor;
    /// <summary>
    /// Ids already offered by NextUncatalogedTitleAsync during one browser session. Every way of
    /// opening the browser window clears it, so each session starts fresh.
    /// </summary>
    private readonly HashSet<int> _ccliVisited = new();

    public ObservableCollection<SongbookFilter> Songbooks { get; } = new();
    private string _searchText = "";
    private Song? _selectedSong;
    private PlanItemVm? _planSelection;
    private Slide? _selectedSlide;
    private int _songCount;
    private string _status = "";
    private bool _isBusy;
    private double _progress;
    private bool _progressIndeterminate;
    private string _progressText = "";
    /// <summary>
    /// Unfiltered result of the last search that finished. ApplyFilter reads only this list, so
    /// changing a filter never queries the repository again.
    /// </summary>
    private readonly List<Song> _allResults = new();

    /// <summary>Kategorien der Bibliothek (Alle, Liederbücher, Spezialgruppen) – links oben, mehrfach wählbar-ähnlich.</summary>
    public ObservableCollection<LibraryCategory> Categories { get; } = new();
    private LibraryCategory? _selectedCategory;
    public LibraryCategory? SelectedCategory
    {
        get => _selectedCategory;
        // Changing the category filters immediately. ResetFilters and RebuildCategories write the
        // backing field directly to avoid an extra pass.
        set { if (Set(ref _selectedCategory, value)) ApplyFilter(); }
    }

    private bool _onlyWithCcli;
    /// <summary>Anwendungsfilter Stufe 2: nur CCLI-gewertete Lieder.</summary>
    public bool OnlyWithCcli
    {
        get => _onlyWithCcli;
        // Raising this from the UI filters immediately; ResetFilters clears the field directly and
        // raises the name itself.
        set { if (Set(ref _onlyWithCcli, value)) ApplyFilter(); }
    }

    /// <summary>Gibt es mind. einen aktiven Filter (→ Reset-Schaltfläche).</summary>
    public bool AnyFilterActive => OnlyWithCcli || Songbooks.Any(f => f.IsSelected);

    /// <summary>
    /// Stored as Comments on songs created by ImportMissingSongsAsync, which marks them as entries
    /// that still need lyrics.
    /// </summary>
    public const string NoLyricsMarker = "Ohne Liedtext importiert – bitte Text ergänzen";

    /// <summary>
    /// Sets up the media hooks, commands and plan timer, then starts InitAsync. The constructor
    /// returns before the song count, songbooks, search results and saved plans are loaded.
    /// </summary>
    public LiedmasterViewModel(ISongRepository repo, SongImporter importer, IPlanRepository plans, SettingsStore settings)
    {
        _repo = repo;
        _importer = importer;
        _plans = plans;
        _settings = settings;
        _profile = settings.GetActiveOrDefault();

        // Präsentations-Medien auf dem Beamer (ohne Vollbild-Schleudern)
        _beamer.Media = _media;
        // Keeps MediaIsPlaying in step with the player, including when playback ends on its own.
        _media.StateChanged += (_, _) => RaiseMediaState();
        // A failure to select the audio device is ignored here. PlayCurrentMedia selects the
        // device again before every start.
        try { _media.SetAudioDevice(settings.Load().PresentationAudioDeviceId); } catch { }

        ImportCommand = new RelayCommand(async () => await ImportAsync());
        ImportCcliCommand = new RelayCommand(OnImportCcli);
        // Commands that take a parameter check its type, so a binding that passes null or another
        // object does nothing.
        AddToPlanCommand = new RelayCommand(o => { if (o is Song song) AddToPlan(song); });
        // Removal only affects the editor list; the stored plan changes on the next SavePlanAsync.
        RemoveFromPlanCommand = new RelayCommand(o => { if (o is PlanItemVm item) Plan.Remove(item); });
        NextSlideCommand = new RelayCommand(() => Move(1));
        PrevSlideCommand = new RelayCommand(() => Move(-1));
        BeamerSettingsCommand = new RelayCommand(OpenBeamerSettings);
        ShowCommand = new RelayCommand(ShowOnBeamer);
        BlackCommand = new RelayCommand(() => _beamer.Black());
        CloseBeamerCommand = new RelayCommand(() => { _beamer.Close(); Status = "Beamer aus."; });
        EditSlideCommand = new RelayCommand(EditCurrentSlide);
        SavePlanCommand = new RelayCommand(async () => await SavePlanAsync());
        ExportPlanCommand = new RelayCommand(ExportPlan);
        ImportPlanCommand = new RelayCommand(async () => await ImportPlanAsync());
        ResolveCcliCommand = new RelayCommand(o => { if (o is PlanItemVm item) ResolveViaCcli(item); });
        CreateFromMissingCommand = new RelayCommand(o => { if (o is PlanItemVm item) CreateFromMissing(item); });
        NewPlanCommand = new RelayCommand(NewPlan);
        LoadPlanCommand = new RelayCommand(async () => await LoadSelectedPlanAsync());
        DeletePlanCommand = new RelayCommand(async () => await DeleteSelectedPlanAsync());
        DeleteSongCommand = new RelayCommand(async o => { if (o is Song song) await DeleteSongAsync(song); });
        // When the command parameter is not a Song, the library's current selection is edited
        // instead.
        EditSongCommand = new RelayCommand(o => EditSong(o as Song ?? SelectedSong));

        CcliOnlineImportCommand = new RelayCommand(OpenCcliOnlineImport);
        AddSongCommand = new RelayCommand(OpenAddWizard);
        AddImageCollectionCommand = new RelayCommand(OpenImageCollection);
        AddPresentationCommand = new RelayCommand(OpenPresentationImport);
        PresentPresentationCommand = new RelayCommand(StartPresentation);
        // Play resumes a paused medium, whereas Restart always starts it from the beginning.
        MediaPlayCommand = new RelayCommand(() => PlayCurrentMedia(fromStart: false));
        MediaPauseCommand = new RelayCommand(() => _media.Pause());
        MediaStopCommand = new RelayCommand(StopCurrentMedia);
        MediaRestartCommand = new RelayCommand(() => PlayCurrentMedia(fromStart: true));

        SyncSongCommand = new RelayCommand(async o => await SyncOneSongAsync(o as Song));
        OpenPlanManagerCommand = new RelayCommand(OpenPlanManager);
        CloudRefreshCommand = new RelayCommand(async () => await CloudRefreshAsync());
        // Leaving multi-select mode also clears the single selection, so no song stays highlighted
        // from the bulk choice.
        ToggleMultiSelectCommand = new RelayCommand(() =>
        {
            MultiSelectMode = !MultiSelectMode;
            if (!MultiSelectMode) SelectedSong = null;
        });
        // A DispatcherTimer ticks on the UI thread, so the check can update bound properties
        // directly. It runs every 25 seconds, but CheckOpenPlanFreshnessAsync returns at once
        // unless a shared plan is open and sync is connected.
        _planWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(25) };
        _planWatch.Tick += async (_, _) => await CheckOpenPlanFreshnessAsync();
        _planWatch.Start();

        // Startup loading: song count, songbook filters, first search and the saved-plan list.
        InitAsync();
    }

    public ICommand ImportCommand { get; }
    public ICommand ImportCcliCommand { get; }
    public ICommand AddToPlanCommand { get; }
    public ICommand RemoveFromPlanCommand { get; }
    public ICommand NextSlideCommand { get; }
    public ICommand PrevSlideCommand { get; }
    public ICommand BeamerSettingsCommand { get; }
    public ICommand ShowCommand { get; }
    public ICommand BlackCommand { get; }
    public ICommand CloseBeamerCommand { get; }
    public ICommand EditSlideCommand { get; }
    public ICommand SavePlanCommand { get; }
    public ICommand ExportPlanCommand { get; }
    public ICommand ImportPlanCommand { get; }
    public ICommand ResolveCcliCommand { get; }
    public ICommand CreateFromMissingCommand { get; }
    public ICommand NewPlanCommand { get; }
    public ICommand LoadPlanCommand { get; }
    public ICommand DeletePlanCommand { get; }
    public ICommand DeleteSongCommand { get; }
    public ICommand EditSongCommand { get; }
    /// <summary>CCLI online importieren – öffnet ccli.de eingebettet im Programm und springt beim Import ins nächste unveröffentlichte Lied.</summary>
    public ICommand CcliOnlineImportCommand { get; }
    /// <summary>Neues Lied anlegen (Wizard).</summary>
    public ICommand AddSongCommand { get; }
    /// <summary>Bilder als Plan-Baustein sammeln (inkl. Copyright) – Layout wie DailyPPT.</summary>
    public ICommand AddImageCollectionCommand { get; }
    /// <summary>PowerPoint als Plan-Baustein übernehmen (konvertieren, Folien = Pläne).</summary>
    public ICommand AddPresentationCommand { get; }
    /// <summary>Aktive Präsentation starten.</summary>
    public ICommand PresentPresentationCommand { get; }
    /// <summary>Beamer-Medienfunktionen für eingebettete Videos/Ton in Präsentations-Bausteinen.</summary>
    public ICommand MediaPlayCommand { get; }
    /// <summary>
    /// Pause keeps the position, so a later Play resumes from it; see PlayCurrentMedia.
    /// </summary>
    public ICommand MediaPauseCommand { get; }
    /// <summary>
    /// Stop also hides the video area on the beamer.
    /// </summary>
    public ICommand MediaStopCommand { get; }
    public ICommand MediaRestartCommand { get; }

    /// <summary>Ob die aktuelle Folie einen eingebetteten Video-/Ton-Baustein hat.</summary>
    public bool CurrentSlideHasMedia { get => _currentSlideHasMedia; private set => Set(ref _currentSlideHasMedia, value); }
    public bool MediaIsPlaying { get => _mediaIsPlaying; private set => Set(ref _mediaIsPlaying, value); }

    /// <summary>Baustein wiederholen (Endlos-Schleife). Ändert er sich wird er – wie einmalig auch – neu abgespielt.</summary>
    public bool MediaLoop
    {
        get => _currentMediaLoop;
        set
        {
            // Set returns false when the value did not change, and then nothing is stored or
            // restarted.
            if (!Set(ref _currentMediaLoop, value)) return;
            if (_applyingLoopFromSlide) return;          // automatisch beim Folienwechsel gesetzt → nicht persistieren
            // Persistent im Plan merken (pro Medien-Baustein), damit es beim Laden erhalten bleibt.
            if (_currentMediaHash != null && _currentMediaIndex >= 0)
            {
                // The flag is stored per presentation file hash and slide index. A storage failure
                // is ignored and the in-memory value stays in effect.
                try { _presentations.SetMediaLoop(_currentMediaHash, _currentMediaIndex, value); } catch { }
            }
            // The loop flag is passed to the player only at start, so a running medium is
            // restarted to apply the new mode.
            if (CurrentSlideHasMedia && _media.IsPlaying) PlayCurrentMedia(fromStart: true);
        }
    }
    public ICommand SyncSongCommand { get; }
    /// <summary>Planmanager öffnen.</summary>
    public ICommand OpenPlanManagerCommand { get; }
    /// <summary>Neuen Fassungsstand mit dem Server abgleichen.</summary>
    public ICommand CloudRefreshCommand { get; }

    /// <summary>
    /// Order matters: sync first, then refresh the library, the saved-plan list and finally the
    /// server-change check for the open plan. An empty sync message leaves the previous status text
    /// in place.
    /// </summary>
    private async Task CloudRefreshAsync()
    {
        if (Sync == null || !Sync.IsConnected)
        {
            Status = "Nicht mit einer Online-Datenbank verbunden.";
            return;
        }
        var msg = await RunCloudSyncAsync();
        if (!string.IsNullOrEmpty(msg)) Status = msg;
        await RefreshAfterDbChangeAsync();
        await ReloadSavedPlansAsync();
        await CheckOpenPlanFreshnessAsync();
    }

    /// <summary>Beim Aktivieren des Fensters prüfen, ob der geöffnete Ablaufplan online geändert wurde.</summary>
    public async Task OnWindowActivatedAsync()
    {
        // Called from the window's activation handler, so switching back to the app triggers the
        // same check as the timer.
        if (Sync == null || !Sync.IsConnected) return;
        await CheckOpenPlanFreshnessAsync();
    }

    /// <summary>Planmanager öffnen und beim Schließen den Plan neu laden.</summary>
    private void OpenPlanManager()
    {
        // The dialog is modal. The callbacks let it open, import, export or start a plan through
        // this view model, so the editor state changes while the dialog is still open.
        new PlanManagerWindow(_plans, Sync,
            async plan => await OpenPlanAsync(plan),
            async () => await ImportPlanAsync(),
            async plan => await ExportSavedPlanAsync(plan),
            NewPlan)
        {
            Owner = Application.Current.MainWindow
        }.ShowDialog();
        // Runs after the dialog closes and is not awaited, so the reload finishes after this
        // method has returned.
        AfterPlanManagerAsync();
    }

    /// <summary>
    /// The saved-plan list is reloaded first so it reflects deletions made in the manager. An open
    /// plan with id 0 (never saved) skips the lookup.
    /// </summary>
    private async Task AfterPlanManagerAsync()
    {
        await ReloadSavedPlansAsync();
        // Wurde der geöffnete Plan im Manager gelöscht, die Ansicht leeren.
        if (_currentPlanId != 0 && await _plans.GetByIdAsync(_currentPlanId) == null)
        {
            NewPlan();
            Status = "Der geöffnete Ablaufplan wurde gelöscht – Ansicht geleert.";
        }
    }
    /// <summary>
    /// Exporting goes through the editor, so the chosen plan replaces what was being edited. If
    /// OpenPlanAsync returns early, for example while busy, ExportPlan writes the current editor
    /// content.
    /// </summary>
    private async Task ExportSavedPlanAsync(ServicePlan plan)
    {
        await OpenPlanAsync(plan);    // erst in den Editor laden
        ExportPlan();                  // dann wie üblich als .smplan exportieren
    }
    /// <summary>Anwendungsfilter zurücksetzen: alle Kategorien/Liederbücher/CCLI-Haken aus, wieder alle Lieder.</summary>
    public void ResetFilters()
    {
        // Changed is detached while IsSelected is cleared and reattached afterwards, so the single
        // ApplyFilter call at the end does the filtering.
        foreach (var f in Songbooks) { f.Changed = null; f.IsSelected = false; f.Changed = ApplyFilter; }
        // The backing fields are written directly to skip the setters' ApplyFilter calls, and
        // Raise keeps the bindings in step.
        _onlyWithCcli = false; Raise("OnlyWithCcli");
        // Selects the All category, otherwise the first category, or null when the list is empty.
        _selectedCategory = Categories.FirstOrDefault(c => c.Kind == LibraryCategoryKind.All) ?? Categories.FirstOrDefault();
        Raise("SelectedCategory");
        ApplyFilter();
    }
    /// <summary>
    /// True once a server change to the open shared plan has been detected, or after the user chose
    /// to keep the local version in a conflict. While true, the freshness check does not poll.
    /// </summary>
    public bool PlanOutdated
    {
        get => _planOutdated;
        private set => Set(ref _planOutdated, value);
    }
    public string PlanChangeSummary
    {
        get => _planChangeSummary;
        private set => Set(ref _planChangeSummary, value);
    }
    private bool _planOutdated;
    private string _planChangeSummary = "";
    /// <summary>Hinweis auf einen online geänderten Ablaufplan ausblenden.</summary>
    public void DismissPlanOutdated()
    {
        // Hides the hint without touching the stored plan. Polling resumes on the next timer tick
        // and compares against the unchanged baseline revision.
        PlanOutdated = false;
        PlanChangeSummary = "";
    }
    /// <summary>
    /// Does nothing for an unsaved plan, and switches to a new empty plan if the stored one is
    /// gone. For a connected shared plan it forces a pull and then reads the row again, falling
    /// back to the first read if the second finds nothing.
    /// </summary>
    public async Task ReloadOpenPlanAsync()
    {
        if (_currentPlanId == 0) return;
        var plan = await _plans.GetByIdAsync(_currentPlanId);
        if (plan == null) { NewPlan(); return; }
        PlanOutdated = false;
        PlanChangeSummary = "";
        if (Sync != null && Sync.IsConnected && plan.IsShared && !string.IsNullOrWhiteSpace(plan.CloudKey))
        {
            // Online-Stand bewusst in die lokale Datenbank ziehen, bevor die Zeile neu
            // aufgebaut wird – dabei direkt übertragen, nicht nur vormerken.
            try { await Sync.ForcePullPlanAsync(plan); }
            catch { /* offline: lokalen Stand verwenden */ }
        }
        // OpenPlanAsync repeats the shared-plan check and also records a fresh baseline revision
        // for the freshness check.
        var reloaded = await _plans.GetByIdAsync(_currentPlanId) ?? plan;
        await OpenPlanAsync(reloaded);
        Status = "Ablaufplan auf den neuesten Stand gebracht.";
    }

    /// <summary>Prüft niedrigfrequent, ob der gerade geöffnete freigegebene Ablaufplan online geändert wurde.</summary>
    private async Task CheckOpenPlanFreshnessAsync()
    {
        // Only a saved, shared plan is watched. An already raised hint stops further polling until
        // it is dismissed or the plan is reloaded.
        if (_currentPlanId == 0 || !_currentPlanIsShared) return;
        if (Sync == null || !Sync.IsConnected || PlanOutdated) return;
        try
        {
            var plan = await _plans.GetByIdAsync(_currentPlanId);
            if (plan == null || string.IsNullOrWhiteSpace(plan.CloudKey)) return;
            // A negative revision means the server gave no usable answer, so the check ends
            // without changing state.
            var rev = await Sync.GetRemoteRevAsync(plan);
            if (rev < 0) return;
            if (_openPlanRemoteRev < 0) { _openPlanRemoteRev = rev; return; }    // noch kein Ausgangsstand
            // Example: baseline 7, later read 7, nothing happens; a read of 8 builds the summary
            // and sets PlanOutdated.
            if (rev <= _openPlanRemoteRev) return;
            try
            {
                var changes = await Sync.DescribeRemoteChangesAsync(plan);
                // Lists one change description per line, or a generic sentence when the server
                // gives no details.
                PlanChangeSummary = changes.Count > 0 ? string.Join("\n", changes) : "Der Ablaufplan wurde online geändert.";
            }
            catch { PlanChangeSummary = "Der Ablaufplan wurde online geändert."; }
            PlanOutdated = true;
        }
        catch { }
    }

    // --- Online-Ablaufpläne im Editor ---
    /// <summary>Anzeige, ob der gerade bearbeitete Ablaufplan online liegt.</summary>
    public string PlanShareLabel => _currentPlanId == 0
        ? "Neuer Ablauf (noch nicht gespeichert)"
        : (_currentPlanIsShared ? "☁ Freigegeben (online)" : "Lokal gespeichert");

    public bool PlanNameEditable => _currentPlanId == 0;    // Benennung verbindlich: nur beim Anlegen
    public bool PlanNameFixed => _currentPlanId != 0;
    /// <summary>
    /// Requires a shared plan, a cloud key and a live connection, so the link is offered only when
    /// it can point at existing server data.
    /// </summary>
    public bool CanCopyPlanLink => _currentPlanIsShared && !string.IsNullOrWhiteSpace(_currentPlanCloudKey)
                                   && (Cloud?.IsConnected ?? false);
    /// <summary>Web-Link des Ablaufplans (liegt unter der Datenbanknummer): …/planung/&lt;dbid&gt;/&lt;key&gt;/</summary>
    public string? PlanViewerUrl => CanCopyPlanLink
        ? $"https://plans.example/planung/{Cloud!.Current.DbId}/{_currentPlanCloudKey}/"
        : null;

    /// <summary>
    /// Does nothing when no link can be built. Clipboard.SetText can throw when another process
    /// holds the clipboard, and that case only sets a status text.
    /// </summary>
    public void CopyPlanLink()
    {
        var url = PlanViewerUrl;
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            Clipboard.SetText(url);
            Status = "Link kopiert: " + url;
        }
        catch { Status = "Der Link konnte nicht kopiert werden (Zwischenablage belegt)."; }
    }

    /// <summary>
    /// The properties raised here are computed from the current plan fields and the connection. Any
    /// code that changes _currentPlanId, _currentPlanIsShared, _currentPlanCloudKey or the
    /// connection must call this method.
    /// </summary>
    private void RaisePlanState()
    {
        Raise("PlanShareLabel"); Raise("PlanNameEditable"); Raise("PlanNameFixed");
        Raise("CanCopyPlanLink"); Raise("PlanViewerUrl");
    }

    private bool _multiSelectMode;
    /// <summary>Mehrfachauswahl-Modus der Bibliothek (Löschen vieler Lieder bequem).</summary>
    public ICommand ToggleMultiSelectCommand { get; }
    public bool MultiSelectMode
    {
        get => _multiSelectMode;
        set => Set(ref _multiSelectMode, value);
    }
    /// <summary>Lizenzmanager (Programm und Branding).</summary>
    public LicenseManager? License { get; set; }
    /// <summary>
    /// Assigned from outside after construction. Every cloud path here checks for null and
    /// IsConnected, so without them the cloud features simply stay off.
    /// </summary>
    public CloudConnectionService? Cloud { get; set; }
    /// <summary>
    /// Source of pending counts, plan revisions and song or plan transfers; all methods that use it
    /// return early when it is null or disconnected.
    /// </summary>
    public CloudSyncService? Sync { get; set; }
    /// <summary>
    /// CloudStatusVisible depends on this text, so it is raised only when the text actually
    /// changed.
    /// </summary>
    public string? CloudStatus { get => _cloudStatus; private set { if (Set(ref _cloudStatus, value)) Raise("CloudStatusVisible"); } }
    public bool CloudStatusVisible => !string.IsNullOrWhiteSpace(_cloudStatus);
    /// <summary>Steuert Anzeige und Aktivierung der Cloud-Funktionen (nur mit Datenbankzugang).</summary>
    public bool CloudConnected => Cloud?.IsConnected ?? false;
    private string? _cloudStatus = "";

    /// <summary>Konflikt: Plan hat lokale Änderungen UND online Neues. Anwender entscheidet.</summary>
    private async Task ResolvePlanConflictAsync(ServicePlan plan, CloudPullResult pull)
    {
        // Without a remote copy there is nothing to choose between, so the dialog is not shown.
        // The dialog is modal and its Choice decides the branch taken.
        if (Sync == null || pull.Remote == null) return;
        var w = new PlanConflictWindow(plan.Name, pull.RemoteRevision, null)
        { Owner = Application.Current.MainWindow };
        w.ShowDialog();
        switch (w.Choice)
        {
            case ConflictChoice.TakeCloud:
                // ApplyRemotePlanAsync reports success as a bool. Only on success is the outdated
                // hint cleared, because the local row now holds the server version.
                if (await Sync.ApplyRemotePlanAsync(pull.Remote))
                {
                    Status = $"Cloud-Version übernommen · Revision {pull.RemoteRevision}";
                    PlanOutdated = false;
                }
                else Status = "Die Cloud-Version konnte nicht übernommen werden.";
                break;
            case ConflictChoice.CloudAsCopy:
                // The server version becomes a separate plan and the open plan stays as it is; the
                // saved-plan list is reloaded so the copy appears in it.
                var copy = await Sync.ApplyRemotePlanAsCopyAsync(pull.Remote);
                Status = copy != null ? "Cloud-Version als Kopie angelegt: " + copy.Name
                                      : "Die Kopie konnte nicht angelegt werden.";
                await ReloadSavedPlansAsync();
                break;
            case ConflictChoice.KeepLocal:
                Status = "Lokale Version behalten. Erst beim Speichern wird sie online übernommen.";
                PlanOutdated = true;    // macht den bestehenden „Neu abrufen"-Hinweis sichtbar
                break;
            // Reached when the dialog is closed without one of the three choices.
            default:
                Status = "Abgleich abgebrochen.";
                break;
        }
    }

    /// <summary>Verständliche Meldung statt technischer Ausnahmetexte.</summary>
    private static string FriendlyError(Exception ex)
    {
        // TaskCanceledException derives from OperationCanceledException, and HttpClient reports
        // request timeouts this way, so both become the timeout text.
        if (ex is TaskCanceledException or OperationCanceledException)
            return "Zeitüberschreitung bei der Online-Verbindung. Bitte erneut versuchen.";
        if (ex is System.Net.Http.HttpRequestException)
            return "Die Online-Datenbank ist nicht erreichbar.";
        return ex.Message;
    }
    /// <summary>Lied aus dem Editor gezielt mit der Online-Datenbank abgleichen.</summary>
    private async Task SyncOneSongAsync(Song? song)
    {
        // Falls back from the argument to the displayed plan entry's song, and then to the library
        // selection.
        song ??= _currentPlanItem?.Song ?? SelectedSong;
        if (song == null || Sync == null || !Sync.IsConnected) return;
        // Shows progress in the cloud label; the finally block puts the normal connection summary
        // back whatever happens.
        CloudStatus = "☁ Prüfe: " + song.Title;
        try
        {
            Status = await Sync.SyncSongAsync(song);
            await RefreshAfterDbChangeAsync();
        }
        catch (Exception ex) { Status = "Abgleich fehlgeschlagen: " + FriendlyError(ex); }
        finally { UpdateCloudStatus(); }
    }
    /// <summary>
    /// Example: DbId "abc" with 3 pending changes gives "☁ abc · 3 offen"; with none it reads "☁
    /// abc · synchron". Without a connection the label is emptied.
    /// </summary>
    public void UpdateCloudStatus()
    {
        Raise("CloudConnected");
        if (Cloud == null || !Cloud.IsConnected) { CloudStatus = ""; return; }
        var pend = Sync?.PendingCount ?? 0;
        CloudStatus = pend == 0 ? "☁ " + Cloud.Current.DbId + " · synchron"
                                : $"☁ {Cloud.Current.DbId} · {pend} offen";
    }
    /// <summary>
    /// Returns an empty string when not connected, so callers can keep their own status text. Each
    /// progress message from the sync replaces the cloud label, and the final label is rebuilt on
    /// success and on failure.
    /// </summary>
    public async Task<string> RunCloudSyncAsync()
    {
        if (Sync == null || !Sync.IsConnected) return "";
        CloudStatus = "☁ Abgleich läuft …";
        try
        {
            var report = await Sync.SyncAllAsync(new Progress<string>(s => CloudStatus = "☁ " + s));
            UpdateCloudStatus();
            return report.Message;
        }
        catch (Exception ex)
        {
            UpdateCloudStatus();
            return "Abgleich fehlgeschlagen: " + ex.Message;
        }
    }
    /// <summary>Branding-Text für die Kopfzeile (Marke bzw. Kundenbrand, falls aktiv).</summary>
    public string BrandingText => License?.Current.EffectiveBranding ?? "Musterkirche Beispielstadt · Liedmaster";
    /// <summary>
    /// Called after the settings dialog closes, because a license change there can change the
    /// branding text.
    /// </summary>
    public void RefreshBranding() => Raise("BrandingText");

    /// <summary>Einstellungsfenster öffnen (Sicherung, Datenbank löschen, Beamer).</summary>
    public void OpenSettings()
    {
        // The settings window gets a backup service plus callbacks, so it can open the beamer
        // settings and trigger a library refresh after deleting or restoring the database.
        var win = new SettingsWindow(
            new BackupService(_repo, AppInfo.Version),
            _repo,
            OpenBeamerSettings,
            RefreshAfterDbChangeAsync,
            License,
            Cloud,
            Sync)
        {
            Owner = Application.Current.MainWindow
        };
        win.ShowDialog();
        RefreshBranding();
        // The connection and the current database id may have changed in the dialog, which affects
        // the cloud label and the plan link.
        UpdateCloudStatus(); RaisePlanState();     // Verbindung kann sich geändert haben
    }

    /// <summary>Nach Datenbankänderung (Löschen/Wiederherstellen) UI aktualisieren.</summary>
    private async Task RefreshAfterDbChangeAsync()
    {
        // Remembers the selection by id, then refreshes the count, songbooks and search.
        // RunSearchAsync returns early while IsBusy is set, so callers in busy paths clear IsBusy
        // first.
        var keepId = SelectedSong?.Id;
        SongCount = await _repo.CountAsync();
        await RefreshSongbooksAsync();     // Liederbuch-Filter ohne gelöschte Bücher
        await RunSearchAsync();
        if (_currentPlanItem != null) return;      // Plan-Eintrag bleibt angezeigt
        if (keepId != null)
        {
            var again = SearchResults.FirstOrDefault(s => s.Id == keepId);
            // Re-selects the song with the same id from the new results, which rebuilds the slides
            // and runs the cloud check; a song that has disappeared clears the selection and the
            // slides.
            if (again != null) SelectedSong = again; else { SelectedSong = null; Slides.Clear(); }
        }
        else { SelectedSong = null; Slides.Clear(); }
    }

    /// <summary>
    /// Nothing is stored or started unless the dialog returns true and StartRequested is set;
    /// closing it any other way discards the intent to start.
    /// </summary>
    private void OpenBeamerSettings()
    {
        var win = new BeamerSettingsWindow(_profile, _settings)
        {
            Owner = Application.Current.MainWindow
        };
        if (win.ShowDialog() == true && win.StartRequested)
        {
            _settings.UpsertProfile(_profile, makeActive: true);
            // Sicherstellen, dass das aktuelle Profil auch aktiv ist
            Raise("Profile");
            Raise("TargetMonitorWidth");
            Raise("TargetMonitorHeight");
            // Slides are rebuilt first because the profile drives their layout. BuildSlides pushes
            // only to a live beamer, so after Start the slides are handed over explicitly.
            BuildSlides();
            _beamer.Start(_profile);
            // Falls bereits ein Lied geladen ist, dieses am Beamer anzeigen
            if (SelectedSong != null || _currentPlanItem != null)
                _beamer.SetSong(Slides);
            // The beamer starts dark; content appears only when a slide is shown.
            _beamer.Black();
            Status = "Beamer aktiv · Einstellungen gespeichert.";
        }
    }

    private void AddToPlan(Song song)
    {
        // A song counts as a duplicate when a non-placeholder entry already has the same non-zero
        // id. Songs with id 0 are always added, and placeholders never block a song.
        if (Plan.Any(p => !p.IsMissing && p.Song.Id == song.Id && song.Id != 0)) return; // nur eigene Lieder ohne Duplikat
        Plan.Add(WirePlanItem(new PlanItemVm(song)));
    }

    /// <summary>Auswahlrefresh + Neuberechnung wenn ein Stück im Plan geändert wird.</summary>
    private PlanItemVm WirePlanItem(PlanItemVm item)
    {
        // Only the entry currently on screen rebuilds the slides when its chosen verses change;
        // edits to other entries wait until they are selected.
        item.VersesChanged += () => { if (ReferenceEquals(_currentPlanItem, item)) BuildSlides(); };
        return item;
    }
    /// <summary>Aktuellen Ablaufplan als frei teilbare Datei exportieren (ohne Lieder-/Pläne-Datenbank).</summary>
    private void ExportPlan()
    {
        // Exports only references and plan settings, not song texts; image collections and
        // presentations carry their own data.
        if (Plan.Count == 0) { Status = "Kein Ablauf zum Exportieren."; return; }
        var name = string.IsNullOrWhiteSpace(PlanName) ? "Ablauf" : PlanName.Trim();
        // The file name keeps letters, digits, spaces and hyphens and turns spaces into hyphens.
        // Example: "Abend: Lob & Dank" becomes "Abend-Lob--Dank"; a name with no usable characters
        // falls back to "Ablauf".
        var safe = new string(name.Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-').ToArray()).Trim().Replace(' ', '-');
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Ablaufplan exportieren",
            Filter = "Cantivo-Ablauf (*.smplan)|*.smplan",
            DefaultExt = ".smplan",
            FileName = (safe.Length > 0 ? safe : "Ablauf") + ".smplan",
            AddExtension = true,
            OverwritePrompt = true
        };
        if (dlg.ShowDialog() != true) return;

        // EntryCount counts every editor entry, including unresolved placeholders, since each one
        // is written below.
        var export = new PlanExport
        {
            Manifest = new PlanExportManifest
            {
                App = AppInfo.Version,
                PlanName = name,
                EntryCount = Plan.Count
            }
        };
        // Order follows the current editor order and counts every written entry, so an import
        // rebuilds the same sequence.
        int order = 0;
        foreach (var p in Plan)
        {
            if (p.IsImageCollection)
            {
                export.Entries.Add(new PlanExportEntry
                {
                    Order = order++, Title = p.Title,
                    Images = p.Images
                });
            }
            else if (p.IsPresentation)
            {
                export.Entries.Add(new PlanExportEntry
                {
                    Order = order++, Title = p.Title,
                    Presentation = p.Presentation
                });
            }
            else
            {
                // Auflösung bereits versucht aber nicht gefunden → Referenz mitgeben (Roundtrip)
                if (p.MissingRef != null)
                {
                    // The stored reference's Order is overwritten in place with its current
                    // position before it is written back.
                    p.MissingRef.Order = order++;
                    export.Entries.Add(p.MissingRef);
                }
                else
                {
                    var s = p.Song;
                    // The identity key lets ImportPlanAsync find the same song in another database
                    // even when the local ids differ.
                    export.Entries.Add(new PlanExportEntry
                    {
                        Order = order++, Title = s.Title, CcliNumber = s.CcliNumber,
                        SongNumber = s.SongNumber, Songbook = s.Songbook, Identity = SongIdentity.Key(s),
                        SungBlocks = p.SungBlocksCsv, ShowSecondary = p.ShowSecondary
                    });
                }
            }
        }
        try
        {
            // Any encoding or write error is reported in the status; the dialog has already
            // confirmed overwriting an existing file.
            File.WriteAllBytes(dlg.FileName, PlanExportCodec.Encode(export));
            Status = $"Ablauf '{name}' exportiert ({export.Entries.Count} Lieder, ohne Lieddaten).";
        }
        catch (Exception ex) { Status = "Export fehlgeschlagen: " + ex.Message; }
    }
    /// <summary>Externen Ablauf importieren: Lieder werden aus der eigenen Datenbank aufgelöst;
    /// nicht vorhandene bleiben als Platzhalter mit Zuordnen-/Anlegen-Aktion im Editor.</summary>
    private async Task ImportPlanAsync()
    {
        // Songs are matched against the local library by identity. Entries that cannot be matched
        // become placeholders whose reference data supports export, CCLI lookup or manual creation
        // later.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Ablaufplan importieren",
            Filter = "Cantivo-Ablauf (*.smplan)|*.smplan|Alle Dateien (*.*)|*.*"
        };
        if (dlg.ShowDialog() != true) return;
        PlanExport exp;
        // A file that cannot be read or decoded ends the import before the editor is touched.
        try { exp = PlanExportCodec.Decode(File.ReadAllBytes(dlg.FileName)); }
        catch (Exception ex) { Status = "Ablauf-Datei ungültig oder beschädigt: " + ex.Message; return; }

        NewPlan();      // Freigabestand des vorher offenen Plans zurücksetzen
        PlanName = string.IsNullOrWhiteSpace(exp.Manifest.PlanName) ? "Importierter Ablauf" : exp.Manifest.PlanName;
        Plan.Clear();
        int missing = 0;
        int droppedImages = 0;
        // Entries are sorted by their stored Order, not by their position in the file.
        foreach (var entry in exp.Entries.OrderBy(x => x.Order))
        {
            if (entry.IsImageCollection)
            {
                // Nur freigegebene Bilder übernehmen – der Absender garantiert Urheberrecht/Lizenz
                var allowed = entry.Images.Where(i => i.HasCopyright && !string.IsNullOrWhiteSpace(i.Base64)).ToList();
                droppedImages += entry.Images.Count - allowed.Count;
                if (allowed.Count > 0) Plan.Add(WirePlanItem(new PlanItemVm(entry.Title, allowed)));
                continue;
            }
            if (entry.IsPresentation)
            {
                // IsPresentation implies the presentation payload is present. Its title falls back
                // to the entry title when empty.
                var pres = entry.Presentation!;
                if (string.IsNullOrWhiteSpace(pres.Title)) pres.Title = entry.Title;
                Plan.Add(WirePlanItem(new PlanItemVm(pres)));
                continue;
            }
            // Found songs keep the exported verse choice and secondary-language setting. Unfound
            // songs become a placeholder that holds the original entry as MissingRef.
            var song = await ResolveEntryAsync(entry);
            if (song != null)
            {
                var item = new PlanItemVm(song);
                item.ApplySung(entry.SungBlocks);
                item.ShowSecondary = entry.ShowSecondary;
                Plan.Add(WirePlanItem(item));
            }
            else
            {
                Plan.Add(new PlanItemVm(MakePlaceholder(entry), entry));
                missing++;
            }
        }
        // The entry count includes image collections and presentations, not only songs.
        var msg = missing == 0
            ? $"Ablauf importiert ({exp.Entries.Count} Einträge)."
            : $"Ablauf importiert – {missing} Lied(er) nicht in der Bibliothek. Unten je Lied auflösen.";
        if (droppedImages > 0)
            msg += $" {droppedImages} Bild(er) ohne Copyright wurden verworfen.";
        Status = msg;
    }

    /// <summary>Eintrag gegen die eigene Datenbank auflösen: bevorzugt eindeutiger Identitätsschlüssel.</summary>
    private async Task<Song?> ResolveEntryAsync(PlanExportEntry e)
    {
        // An explicit identity from the file wins; otherwise the key is computed from CCLI number,
        // song number, songbook and title, so older exports without identity still resolve.
        var identity = string.IsNullOrWhiteSpace(e.Identity)
            ? SongIdentity.Key(e.CcliNumber, e.SongNumber, e.Songbook, e.Title)
            : e.Identity;
        return await _repo.FindByIdentityAsync(identity);
    }

    /// <summary>Platzhalter-Lied für nicht gefundene Plan-Einträge (hinterlegte Referenzdaten bleiben im Platzhalter erhalten).</summary>
    private static Song MakePlaceholder(PlanExportEntry e) => new()
    {
        Title = string.IsNullOrWhiteSpace(e.Title) ? "(ohne Titel)" : e.Title,
        CcliNumber = e.CcliNumber,
        SongNumber = e.SongNumber,
        Songbook = e.Songbook,
        Blocks = { new SongBlock { Order = 0, Type = BlockType.Verse,
            Lines = { new SongLine { Text = "Lied nicht in der Bibliothek – bitte importieren oder neu anlegen." } } } }
    };

    /// <summary>CCLI online importieren für einen nicht zugeordneten Plan-Eintrag.</summary>
    private void ResolveViaCcli(PlanItemVm item)
    {
        if (item?.MissingRef == null) return;     // nur für nicht aufgelöste Einträge
        // Clears the browser navigation state, so the next-uncataloged search starts at the start
        // of the library rather than after an earlier anchor.
        _ccliVisited.Clear(); _ccliAnchor = null;
        // Searches by CCLI number when the reference has one, otherwise by title.
        var searchTerm = item.MissingRef.CcliNumber ?? item.MissingRef.Title;
        {
            var win = new CcliWebWindow(ImportOneCcliFileAsync, searchTerm)
            {
                Owner = Application.Current.MainWindow,
                NextUncatalogedProvider = NextUncatalogedTitleAsync
            };
            // The window is non-modal. When it closes, the library and songbooks are refreshed and
            // the placeholder is resolved again against the new data.
            win.Closed += async (_, _) => { await RefreshAfterDbChangeAsync(); await RefreshSongbooksAsync(); await ReResolveAsync(item); };
            win.Show();
        }
        Status = "CCLI online geöffnet – nach dem Import wird das Lied automatisch zugeordnet.";
    }

    /// <summary>Nicht gefundenes Lied manuell anlegen: Editor vorbelegt mit Plan-Referenzdaten, danach automatisch im Plan zuordnen.</summary>
    private void CreateFromMissing(PlanItemVm item)
    {
        // Only placeholders can be created from; the draft is prefilled with the reference's
        // title, CCLI number, song number and songbook.
        if (IsBusy || item?.MissingRef == null) return;
        var e = item.MissingRef;
        var draft = new Song { Title = e.Title, CcliNumber = e.CcliNumber, SongNumber = e.SongNumber, Songbook = e.Songbook };
        var win = new SongEditWindow(draft) { Owner = Application.Current.MainWindow };
        if (win.ShowDialog() != true) return;
        // Starts the save in the background so the dialog's caller returns at once.
        _ = CreateSongThenResolveAsync(draft, item);
    }

    /// <summary>
    /// Refresh and re-resolution run even when adding failed, and then ReResolveAsync reports that
    /// the song is still missing. IsBusy is cleared before the refresh because RunSearchAsync skips
    /// while busy.
    /// </summary>
    private async Task CreateSongThenResolveAsync(Song draft, PlanItemVm missingItem)
    {
        IsBusy = true; ProgressIndeterminate = true; ProgressText = "Neues Lied wird angelegt …";
        try { await Task.Run(() => _repo.AddAsync(draft)); Status = "Lied '" + draft.Title + "' angelegt."; }
        catch (Exception ex) { Status = "Anlegen fehlgeschlagen: " + ex.Message; }
        finally { IsBusy = false; }
        await RefreshAfterDbChangeAsync();
        await RefreshSongbooksAsync();
        await ReResolveAsync(missingItem);
    }

    /// <summary>Erneuter Auflösungsversuch eines Plan-Eintrags (z. B. nach CCLI-Import oder manuellem Anlegen).</summary>
    private async Task ReResolveAsync(PlanItemVm missingItem)
    {
        // Entries that are not placeholders have no reference and are left alone.
        var e = missingItem.MissingRef;
        if (e == null) return;
        var song = await ResolveEntryAsync(e);
        if (song == null) { Status = "Lied weiterhin nicht gefunden."; return; }
        int i = Plan.IndexOf(missingItem);
        if (i < 0) return;          // in der Zwischenzeit gelöscht
        var item = new PlanItemVm(song);
        item.ApplySung(e.SungBlocks);
        item.ShowSecondary = e.ShowSecondary;
        // Replacing at the same index keeps the entry's position; the new entry carries the
        // placeholder's verse choice and secondary-language flag.
        Plan[i] = WirePlanItem(item);
        Status = "'" + song.Title + "' zugeordnet.";
    }

    /// <summary>
    /// A null target moves the item to the end. Example: 4 entries, dragging index 1 onto empty
    /// space gives Move(1, 3); dropping onto itself or an unknown item does nothing.
    /// </summary>
    public void MovePlanItem(PlanItemVm dragged, PlanItemVm? target)
    {
        int from = Plan.IndexOf(dragged);
        if (from < 0) return;
        int to = target == null ? Plan.Count - 1 : Plan.IndexOf(target);
        if (to < 0 || from == to) return;
        Plan.Move(from, to);
    }

    /// <summary>Name des aktuellen Ablaufplans (wird beim Speichern verwendet).</summary>
    public string PlanName
    {
        get => _planName;
        set => Set(ref _planName, value);
    }

    private ServicePlan? _selectedSavedPlan;
    /// <summary>Ausgewählter, gespeicherter Ablaufplan (zum Laden/Löschen).</summary>
    public ServicePlan? SelectedSavedPlan
    {
        get => _selectedSavedPlan;
        set => Set(ref _selectedSavedPlan, value);
    }

    /// <summary>
    /// Builds a fresh ServicePlan from the editor. Id 0 creates a new row and any other id updates
    /// the plan loaded earlier.
    /// </summary>
    private async Task SavePlanAsync()
    {
        if (IsBusy) return;
        var plan = new ServicePlan
        {
            Id = _currentPlanId,
            Name = string.IsNullOrWhiteSpace(PlanName) ? "Ablaufplan" : PlanName.Trim()
        };

        // Bei bereits geladenem Plan Freigabe-/Cloud-Zustand erhalten
        if (_currentPlanId != 0)
        {
            // The editor holds no date, notes or share state, so these are copied from the stored
            // row so that saving does not erase them.
            var existing = await _plans.GetByIdAsync(_currentPlanId);
            if (existing != null)
            {
                plan.CloudKey = existing.CloudKey;
                plan.IsShared = existing.IsShared;
                plan.Date = existing.Date;
                plan.Notes = existing.Notes;
            }
        }

        // Freigegebener Plan ohne Schlüssel: geheimen, eindeutigen Schlüssel vergeben
        if (plan.IsShared && string.IsNullOrWhiteSpace(plan.CloudKey))
        {
            var existingKeys = (await _plans.GetAllAsync()).Select(p => p.CloudKey);
            plan.CloudKey = PlanKey.New(existingKeys!);
        }

        int order = 0;
        int skippedMissing = 0;
        // Order counts only written entries, so positions stay contiguous. Example: A,
        // placeholder, B are stored with orders 0 and 1.
        foreach (var item in Plan)
        {
            if (item.IsMissing)          // nicht in der Datenbank → NICHT in die DB schreiben
            { skippedMissing++; continue; }

            if (item.IsImageCollection)
            {
                plan.Entries.Add(new PlanEntry
                {
                    Order = order++,
                    SongId = null,
                    Title = item.Title,
                    ImagesJson = PlanImageCodec.Encode(item.Images),
                });
            }
            else if (item.IsPresentation)
            {
                plan.Entries.Add(new PlanEntry
                {
                    Order = order++,
                    SongId = null,
                    Title = item.Title,
                    PresentationJson = PlanPresentationCodec.Encode(item.Presentation),
                });
            }
            else
            {
                plan.Entries.Add(new PlanEntry
                {
                    Order = order++,
                    SongId = item.Song.Id,
                    Title = item.Title,
                    SungBlocks = item.SungBlocksCsv,            // pro Lied, nicht global
                    ShowSecondary = item.ShowSecondary,         // pro Lied
                    SongIdentityKey = SongIdentity.Key(item.Song)
                });
            }
        }

        // IsBusy is cleared on both the failure and the success path before anything else runs.
        IsBusy = true; ProgressIndeterminate = true; ProgressText = "Ablaufplan wird gespeichert …";
        ServicePlan saved;
        try { saved = await Task.Run(() => _plans.SaveAsync(plan)); }
        catch (Exception ex) { IsBusy = false; Status = "Fehler beim Speichern: " + ex.Message; return; }
        IsBusy = false;
        // Adopting the stored id, share flag and key makes later saves update this same row and
        // refreshes the plan labels.
        _currentPlanId = saved.Id;
        _currentPlanIsShared = saved.IsShared;
        _currentPlanCloudKey = saved.CloudKey;
        RaisePlanState();

        // Freigegebene Pläne nach dem Speichern sofort in die Datenbank übertragen
        if (saved.IsShared && Sync != null && Sync.IsConnected)
        {
            // The change is marked first, so a failed upload stays pending for the next full sync.
            Sync.MarkPlanChanged(saved);
            CloudStatus = "☁ Ablaufplan wird übertragen …";
            try { Status = await Sync.SyncPlanAsync(saved); _openPlanRemoteRev = await Sync.GetRemoteRevAsync(saved); }   // eigener Upload ist keine Online-Änderung
            catch { Status = "Ablaufplan vorgemerkt – Übertragung beim nächsten Abgleich."; }
            finally { UpdateCloudStatus(); }
        }

        // Placeholders are not stored, and the message says how many were left out.
        Status = skippedMissing == 0
            ? "Ablaufplan '" + saved.Name + "' gespeichert."
            : $"Ablaufplan '{saved.Name}' gespeichert – {skippedMissing} nicht gefundene(s) Lied(er) wurde(n) NICHT gespeichert (bitte vorher zuordnen). Der Datei-Export (Export) behält sie.";
        await ReloadSavedPlansAsync();
    }

    /// <summary>
    /// Id 0 marks the editor as unsaved, so the name becomes editable and the next save creates a
    /// new row. Clearing the share fields also stops the freshness timer from watching the former
    /// plan.
    /// </summary>
    private void NewPlan()
    {
        _currentPlanId = 0;
        _currentPlanIsShared = false;
        _currentPlanCloudKey = null;
        PlanOutdated = false;
        RaisePlanState();
        PlanName = PlanKey.SuggestName(null);
        Plan.Clear();
        Status = "Neuer Ablaufplan.";
    }

    private async Task LoadSelectedPlanAsync()
    {
        // Ignored while busy or when nothing is selected in the saved-plan list.
        if (IsBusy || SelectedSavedPlan == null) return;
        await OpenPlanAsync(SelectedSavedPlan);
    }

    private long _openPlanRemoteRev = -1;      // Server-Revision des geöffneten Plans (für den Ablaufplan-Monitor)

    /// <summary>
    /// For connected shared plans the server is consulted before the local row is read, so a pulled
    /// update or a conflict decision is reflected in what gets loaded. The plan is then reread, its
    /// state adopted, a baseline revision recorded and the entries rebuilt.
    /// </summary>
    public async Task OpenPlanAsync(ServicePlan planRef)
    {
        if (IsBusy) return;

        // Freigegebener Ablaufplan: vor dem Öffnen BEWUSST zur Datenbank gehen – nie überschreiben
        if (planRef.IsShared && Sync != null && Sync.IsConnected)
        {
            CloudStatus = "☁ Prüfe Ablaufplan …";
            try
            {
                var freshLocal = await _plans.GetByIdAsync(planRef.Id);
                if (freshLocal != null)
                {
                    var pull = await Sync.RefreshSharedPlanAsync(freshLocal);
                    if (pull.State == CloudPlanState.Conflict && pull.Remote != null)
                        await ResolvePlanConflictAsync(freshLocal, pull);
                    else if (!string.IsNullOrWhiteSpace(pull.Message)) Status = pull.Message;
                }
            }
            catch { /* Cloudprüfung blockiert das Öffnen nicht; lokaler Stand genügt */ }
            finally { UpdateCloudStatus(); }
        }

        // Read again after the possible pull. A plan deleted in the meantime leaves the editor
        // unchanged.
        var plan = await _plans.GetByIdAsync(planRef.Id);
        if (plan == null) return;

        _currentPlanId = plan.Id;
        _currentPlanIsShared = plan.IsShared;
        _currentPlanCloudKey = plan.CloudKey;
        PlanName = plan.Name;
        RaisePlanState();
        PlanOutdated = false;
        PlanChangeSummary = "";
        // -1 means no baseline. If fetching it fails below, the first successful freshness check
        // records the baseline instead of raising a hint.
        _openPlanRemoteRev = -1;

        if (_currentPlanIsShared && Sync != null && Sync.IsConnected)
        {
            try
            {
                _openPlanRemoteRev = await Sync.GetRemoteRevAsync(plan);   // Ausgangsstand für die Änderungsüberwachung
            }
            catch { /* offline: vorhandenen lokalen Bezugsstand bewahren */ }
        }

        // The entry kind is decided by which payload is filled: images first, then presentation,
        // otherwise a song reference.
        Plan.Clear();
        foreach (var entry in plan.Entries.OrderBy(e => e.Order))
        {
            if (!string.IsNullOrWhiteSpace(entry.ImagesJson))
            {
                var images = PlanImageCodec.Decode(entry.ImagesJson);
                // A collection whose image list decodes to nothing is skipped.
                if (images.Count > 0) Plan.Add(WirePlanItem(new PlanItemVm(entry.Title, images)));
                continue;
            }
            if (!string.IsNullOrWhiteSpace(entry.PresentationJson))
            {
                var pres = PlanPresentationCodec.Decode(entry.PresentationJson!);
                if (pres != null)
                {
                    if (string.IsNullOrWhiteSpace(pres.Title)) pres.Title = entry.Title;
                    Plan.Add(WirePlanItem(new PlanItemVm(pres)));
                }
                continue;
            }
            // Looks the song up by stored id first and falls back to the identity key.
            Song? song = entry.SongId is int sid ? await _repo.GetByIdAsync(sid) : null;
            // Fehlt das Lied unter seiner bisherigen ID (z. B. nach Datenbankwechsel), über den eindeutigen Schlüssel wiederfinden
            if (song == null && !string.IsNullOrWhiteSpace(entry.SongIdentityKey))
                song = await _repo.FindByIdentityAsync(entry.SongIdentityKey!);
            if (song != null)
            {
                var item = new PlanItemVm(song);
                item.ApplySung(entry.SungBlocks);               // pro Lied, nicht global
                item.ShowSecondary = entry.ShowSecondary;
                // Wired the same way as WirePlanItem, so verse changes rebuild the slides only
                // while this entry is displayed.
                item.VersesChanged += () => { if (ReferenceEquals(_currentPlanItem, item)) BuildSlides(); };
                Plan.Add(item);
            }
            else if (!string.IsNullOrWhiteSpace(entry.Title))
            {
                // Weder unter der alten Nummer noch über den Schlüssel vorhanden → als nicht aufgelöst anzeigen
                var missingRef = new PlanExportEntry { Title = entry.Title, Identity = entry.SongIdentityKey };
                // The placeholder reference keeps only the title and identity. Entries with
                // neither a song nor a title are dropped.
                Plan.Add(new PlanItemVm(MakePlaceholder(missingRef), missingRef));
            }
        }
        // The count covers every rebuilt entry, including images, presentations and placeholders.
        Status = $"Ablaufplan '{plan.Name}' geladen ({Plan.Count} Lieder).";
    }

    /// <summary>
    /// Replaces the whole collection, so the list always mirrors the repository order.
    /// </summary>
    private async Task ReloadSavedPlansAsync()
    {
        var plans = await _plans.GetAllAsync();
        SavedPlans.Clear();
        foreach (var p in plans) SavedPlans.Add(p);
    }

    private async Task DeleteSelectedPlanAsync()
    {
        // Ignored while busy or without a selection. The confirmation states that the songs
        // themselves stay in the database.
        if (IsBusy || SelectedSavedPlan == null) return;
        var plan = SelectedSavedPlan;
        var result = MessageBox.Show(
            "Ablaufplan '" + plan.Name + "' wirklich löschen?\n\nDie Lieder selbst bleiben in der Datenbank erhalten.",
            "Ablaufplan löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        await _plans.DeleteAsync(plan.Id);
        // If the deleted plan is open in the editor, the editor is reset to a new empty plan.
        if (_currentPlanId == plan.Id) NewPlan();
        await ReloadSavedPlansAsync();
        Status = "Ablaufplan '" + plan.Name + "' gelöscht.";
    }

    private async Task DeleteSongAsync(Song song)
    {
        // Deletion is permanent, so the user must confirm first; the repository call runs on the
        // thread pool.
        if (IsBusy) return;
        var result = MessageBox.Show(
            $"Lied '{song.Title}' wirklich dauerhaft aus der Datenbank löschen?\n\nDies kann nicht rückgängig gemacht werden.",
            "Lied löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        IsBusy = true; ProgressIndeterminate = true; ProgressText = "Lied wird gelöscht …";
        try { await Task.Run(() => _repo.DeleteAsync(song.Id)); }
        catch (Exception ex) { IsBusy = false; Status = "Fehler beim Löschen: " + ex.Message; return; }
        IsBusy = false;

        // Falls aus dem Ablaufplan-Editor entfernen
        foreach (var p in Plan.Where(p => p.Song.Id == song.Id).ToList())
            Plan.Remove(p);
        // Clears the slides if the deleted song was on display from the library list.
        if (SelectedSong?.Id == song.Id) { SelectedSong = null; Slides.Clear(); }

        // The count and search are refreshed after IsBusy is cleared, because RunSearchAsync skips
        // while busy.
        SongCount = await _repo.CountAsync();
        await RunSearchAsync();
        Status = $"Lied '{song.Title}' gelöscht.";
    }

    /// <summary>Mehrere ausgewählte Lieder dauerhaft löschen (Massenbearbeitung/CCLI-Bereinigung).</summary>
    public async Task DeleteSongsAsync(IReadOnlyList<Song> songs)
    {
        // Songs are deleted one at a time, and matching plan entries are removed after each one.
        // An exception ends the loop, and the final count covers only songs removed before it.
        if (IsBusy || songs == null || songs.Count == 0) return;
        var result = MessageBox.Show(
            $"{songs.Count} ausgewählte Lieder wirklich dauerhaft aus der Datenbank löschen?\n\nDies kann nicht rückgängig gemacht werden.",
            "Lieder löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        IsBusy = true; ProgressIndeterminate = true; ProgressText = $"{songs.Count} Lieder werden gelöscht …";
        int deleted = 0;
        try
        {
            foreach (var s in songs)
            {
                await Task.Run(() => _repo.DeleteAsync(s.Id));
                foreach (var p in Plan.Where(p => p.Song.Id == s.Id).ToList()) Plan.Remove(p);
                deleted++;
            }
        }
        catch (Exception ex) { Status = "Fehler beim Löschen: " + ex.Message; }
        finally { IsBusy = false; }

        // The selection is cleared when it was among the chosen songs; bulk mode is always left
        // afterwards.
        if (SelectedSong != null && songs.Any(s => s.Id == SelectedSong.Id)) { SelectedSong = null; Slides.Clear(); }
        MultiSelectMode = false;
        SongCount = await _repo.CountAsync();
        await RunSearchAsync();
        Status = $"{deleted} Lieder gelöscht.";
    }

    /// <summary>
    /// The edit window works on the passed song object. After OK the changes are stored in the
    /// background.
    /// </summary>
    private void EditSong(Song? song)
    {
        if (IsBusy || song == null) return;
        var win = new SongEditWindow(song) { Owner = Application.Current.MainWindow };
        if (win.ShowDialog() != true) return;
        _ = SaveSongAsync(song, $"Lied '{song.Title}' gespeichert.");
    }

    /// <summary>
    /// Stores the song, offers a cloud upload, then re-runs the search and re-selects the song by
    /// id. If it is no longer listed, for example when it is shown from the plan, the slides are
    /// rebuilt directly.
    /// </summary>
    private async Task SaveSongAsync(Song song, string okMsg)
    {
        IsBusy = true; ProgressIndeterminate = true; ProgressText = "Lied wird gespeichert …";
        try { await Task.Run(() => _repo.UpdateAsync(song)); Status = okMsg; } catch (Exception ex) { Status = "Fehler beim Speichern: " + ex.Message; }
        finally { IsBusy = false; }
        await OfferCloudSyncAsync(song);    // änderungsbasiert: nur bei Bedarf, Entscheidung bleibt beim Anwender
        int keepId = song.Id;
        await RunSearchAsync();
        // Anzeige ohne Cloud-Prüfung erneuern (vermeidet Doppelrückfragen)
        var again = SearchResults.FirstOrDefault(s => s.Id == keepId);
        if (again != null) SelectedSong = again; else BuildSlides();
    }

    /// <summary>Anwender entscheidet, ob die lokale Änderung an die Datenbank übertragen wird.</summary>
    private async Task OfferCloudSyncAsync(Song song)
    {
        // Only asked when connected. Answering No keeps the change local without marking it.
        if (Sync == null || !Sync.IsConnected) return;
        var answer = MessageBox.Show(Application.Current.MainWindow,
            "Änderung auch mit der Online-Datenbank abgleichen?\n\nOhne Internetverbindung wird die Änderung vorgemerkt und automatisch übertragen, sobald du online bist.",
            "Online-Abgleich", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;

        // The song is marked first, so if the following sync fails or the connection drops, it
        // stays pending.
        Sync.MarkSongChanged(song);
        UpdateCloudStatus();
        var msg = await RunCloudSyncAsync();
        // An empty sync result means no transfer happened, which the status reports as queued.
        Status = string.IsNullOrEmpty(msg) ? "Änderung vorgemerkt – Übertragung erfolgt beim nächsten Abgleich." : msg;
    }

    /// <summary>Beim Öffnen eines freigegebenen Liedes prüfen, ob online eine neuere Fassung liegt.</summary>
    private async Task CheckCloudForSelectedAsync(Song song)
    {
        // CheckForNewerAsync returns null when there is nothing newer. UpdatedUtc is in Unix
        // milliseconds and is shown in local time.
        if (Sync == null || !Sync.IsConnected) return;
        try
        {
            var cloud = await Sync.CheckForNewerAsync(song);
            if (cloud == null) return;
            var when = DateTimeOffset.FromUnixTimeMilliseconds(cloud.Meta.UpdatedUtc).ToLocalTime();
            var answer = MessageBox.Show(Application.Current.MainWindow,
                $"Für „{song.Title}“ liegt online eine neuere Fassung vor (Stand: {when:dd.MM.yyyy HH:mm}).\n\n" +
                "Soll die Online-Fassung übernommen werden? Die lokale Fassung wird dabei ersetzt.",
                "Neuere Fassung online", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Replacing the local song needs explicit consent; after a successful apply the
            // library is refreshed so the new text is shown.
            if (answer != MessageBoxResult.Yes) return;
            if (await Sync.ApplyCloudSongAsync(cloud))
            {
                Status = "Online-Fassung übernommen.";
                await RefreshAfterDbChangeAsync();
            }
        }
        catch { /* Abruf bleibt ohne Auswirkungen auf den lokalen Stand */ }
    }

    /// <summary>CCLI online importieren: eingebettetes Browserfenster; beim Import selbsttätig ins nächste unveröffentlichte Lied.</summary>
    private void OpenCcliOnlineImport()
    {
        // Anchors the next-uncataloged search at the displayed song and marks it visited, so the
        // browser never proposes the anchor itself.
        if (IsBusy) return;
        _ccliAnchor = _currentPlanItem?.Song ?? SelectedSong;    // Ausgangslied für sle.php?<ID>
        var term = _ccliAnchor?.Title ?? "";
        _ccliVisited.Clear();
        if (_ccliAnchor != null) _ccliVisited.Add(_ccliAnchor.Id);
        var win = new CcliWebWindow(ImportOneCcliFileAsync, term)
        {
            Owner = Application.Current.MainWindow,
            NextUncatalogedProvider = NextUncatalogedTitleAsync
        };
        // The window is non-modal, and the library refreshes when it closes to show imported
        // songs.
        win.Closed += async (_, _) => { Status = "CCLI-Online-Import beendet."; await RefreshAfterDbChangeAsync(); };
        win.Show();
        Status = "CCLI online geöffnet – Bibliothek bleibt bedienbar.";
    }

    /// <summary>Neues-Lied-Wizard öffnen: angelegtes Lied sofort in die Bibliothek.</summary>
    private void OpenAddWizard()
    {
        // The wizard stores each new song through the first callback, which also refreshes the
        // library and songbooks. The second opens the browser with a search term.
        var win = new AddSongWizard(
            async song => { await _repo.AddAsync(song); await RefreshAfterDbChangeAsync(); await RefreshSongbooksAsync(); Status = "Neues Lied angelegt: " + song.Title; },
            OpenCcliSearchTerm)
        {
            Owner = Application.Current.MainWindow
        };
        win.Show();
    }

    /// <summary>Bilder-Dialog öffnen: gesammelte Bildfolien als Plan-Baustein (Layout-/Numerierungslogik wie DailyPPT).</summary>
    private void OpenImageCollection()
    {
        var win = new ImageCollectionWindow { Owner = Application.Current.MainWindow };
        // Only a confirmed dialog that returns at least one image adds an entry.
        if (win.ShowDialog() == true && win.Result.Count > 0)
        {
            Plan.Add(WirePlanItem(new PlanItemVm(win.CollectionName, win.Result)));
            Status = "Bildfolien-Sammlung hinzugefügt (" + win.Result.Count.ToString() + " Bild(er)).";
        }
    }

    /// <summary>PowerPoint-Import öffnen und die Präsentation als Plan-Baustein übernehmen.</summary>
    private void OpenPresentationImport()
    {
        var win = new PresentationImportWindow { Owner = Application.Current.MainWindow };
        // Adds the presentation only when the dialog was confirmed and produced a result.
        if (win.ShowDialog() == true && win.Result is { } pres)
        {
            Plan.Add(WirePlanItem(new PlanItemVm(pres)));
            Status = "PowerPoint hinzugefügt: " + pres.Title + " (" + pres.SlideCount.ToString() + " Folien).";
        }
    }

    /// <summary>Ausgewählten Präsentations-Baustein aus dem Cache starten und auf dem Beamer anzeigen.</summary>
    private void StartPresentation()
    {
        // Requires a displayed presentation entry whose original file is still in the cache under
        // its file hash, and an available presentation engine; each failure only sets the status.
        var item = _currentPlanItem;
        if (item == null || !item.IsPresentation) { Status = "Kein PowerPoint-Baustein ausgewählt."; return; }
        var path = _presentations.FindOriginal(item.Presentation!.FileHash);
        if (path == null) { Status = "Präsentationsdatei nicht im Cache – bitte erneut importieren."; return; }
        var engine = PresentationEngines.Preferred();
        if (!engine.IsAvailable) { Status = "Präsentations-Engine wurde nicht gefunden (LibreOffice/PowerPoint)."; return; }

        // Any earlier show is ended first, so only one session runs at a time.
        StopPresentation();
        // Zielmonitor für die Vollbild-Darbietung
        Lanrotor.Core.Presentations.ScreenBounds? target = null;
        var mon = MonitorService.Find(_profile.TargetMonitorId);
        // With the profile's monitor connected the show is placed on its bounds; otherwise target
        // stays null.
        if (mon != null) target = new Lanrotor.Core.Presentations.ScreenBounds(mon.X, mon.Y, mon.Width, mon.Height);
        try
        {
            if (_beamer.IsLive) _beamer.Black();                          // Beamer-Inhalt zurücktreten lassen
            _pptSession = engine.StartShow(path, target, null);
            // When the show ends by itself, cleanup is marshalled to the UI thread through
            // Dispatcher.Invoke.
            _pptSession.Ended += (_, _) => Application.Current.Dispatcher.Invoke(StopPresentation);
            Status = "PowerPoint läuft – mit Weiter/Zurück steuern.";
        }
        catch (Exception ex) { Status = "PowerPoint-Start fehlgeschlagen: " + ex.Message; }
    }

    /// <summary>
    /// Calling it again is harmless. Errors while stopping are ignored, and afterwards Move steers
    /// slides again instead of the show.
    /// </summary>
    private void StopPresentation()
    {
        if (_pptSession == null) return;
        try { _pptSession.Stop(); _pptSession.Dispose(); } catch { }
        _pptSession = null;
    }

    // ---------- Audio & Video im Beamer (Medien berühren den Vollbild-Beamer nicht) ----------

    /// <summary>Stoppt Medien der vorigen Folie und stellt das übernommene Medium der neuen Folie bereit (nicht automatisch starten).</summary>
    private void HandleSlideMedia(Slide? slide, bool autoplay)
    {
        // Whatever came before is always stopped and its video hidden, so changing slides never
        // leaves old media running.
        _media.Stop();
        _beamer.HideVideo();                                // altes Videobild zurücktreten lassen

        if (slide != null && slide.HasMedia)
        {
            _currentMediaPath = slide.MediaPath;
            // BuildSlides uses MediaKind 1 for video, 2 for other media and 0 for none.
            _currentMediaIsVideo = slide.MediaKind == 1;
            _currentMediaHash = slide.MediaPresentationHash;
            _currentMediaIndex = slide.MediaSlideIndex;
            CurrentSlideHasMedia = true;
            _applyingLoopFromSlide = true;
            MediaLoop = slide.MediaLoop;                     // persistierten Wiederhol-Modus des Bausteins übernehmen
            _applyingLoopFromSlide = false;
            // Next, Previous and ActivateSlide pass autoplay true; BuildSlides only prepares the
            // medium.
            if (autoplay) PlayCurrentMedia(fromStart: true);
        }
        else
        {
            // Resetting the hash and index stops later MediaLoop changes from being stored against
            // the previous slide.
            _currentMediaPath = null;
            _currentMediaIsVideo = false;
            _currentMediaHash = null;
            _currentMediaIndex = -1;
            CurrentSlideHasMedia = false;
        }
        RaiseMediaState();
    }

    /// <summary>Eingebettetes Medium auf dem Beamer starten bzw. fortsetzen (berührt den Vollbild-Beamer nicht).</summary>
    private void PlayCurrentMedia(bool fromStart)
    {
        // Does nothing when the current slide has no medium.
        if (string.IsNullOrEmpty(_currentMediaPath)) return;
        if (_currentMediaIsVideo)
        {
            // Video is drawn in the beamer window, so it cannot play until the beamer is live;
            // audio has no such requirement.
            if (!_beamer.IsLive) { Status = "Bitte zuerst den Beamer aktivieren, um das Video zu zeigen."; return; }
            _beamer.AttachMediaIfNeeded();
            _beamer.ShowVideo();
        }
        // Aktuelles Tonausgabegerät übernehmen (Ton läuft auf dem Notebook-Lautsprecher oder am Beamer)
        try { _media.SetAudioDevice(_settings.Load().PresentationAudioDeviceId); } catch { }
        // Resume is used only when the caller did not ask for a restart and the player is paused;
        // every other case starts the file with the current loop flag.
        if (!fromStart && _media.IsPaused) _media.Resume();
        else _media.Play(_currentMediaPath, MediaLoop);
        // The player reports after Play whether playback is possible; if not, the video area is
        // hidden and the status names the missing runtime files.
        if (_media.IsUnavailable)
        {
            _beamer.HideVideo();                             // leeres Rechteck nicht einblenden
            Status = "Video-/Tonwiedergabe nicht verfügbar – die LibVLC-Dateien fehlen im Programmordner (libvlc\\win-x64).";
        }
        RaiseMediaState();
    }

    private void StopCurrentMedia()
    {
        _media.Stop();
        _beamer.HideVideo();
        RaiseMediaState();
    }

    /// <summary>
    /// Called after every media action and from the player's StateChanged event.
    /// </summary>
    private void RaiseMediaState() => MediaIsPlaying = _media.IsPlaying;

    /// <summary>Öffnet das Webfenster mit gegebenem Suchbegriff (z. B. Liednummer aus Folientitel).</summary>
    private void OpenCcliSearchTerm(string? term)
    {
        // A free search has no anchor, so the next-uncataloged search starts at the start of the
        // sorted library.
        _ccliAnchor = null; _ccliVisited.Clear();
        var win = new CcliWebWindow(ImportOneCcliFileAsync, term ?? "")
        {
            Owner = Application.Current.MainWindow,
            NextUncatalogedProvider = NextUncatalogedTitleAsync
        };
        win.Closed += async (_, _) => await RefreshAfterDbChangeAsync();
        win.Show();
    }

    /// <summary>Nächstes unveröffentlichtes (ohne CCLI-Nummer) Lied, zyklisch ab dem Anker.</summary>
    private async Task<string?> NextUncatalogedTitleAsync()
    {
        // Songs are sorted by number, with unnumbered ones last, then by title. The scan wraps
        // around once, starting after the anchor, and returns the first song without a CCLI number
        // that has not been offered yet, marking it visited.
        var all = (await _repo.GetAllAsync())
            .OrderBy(s => s.SongNumber ?? int.MaxValue).ThenBy(s => s.Title).ToList();
        if (all.Count == 0) return null;
        int start = 0;
        if (_ccliAnchor != null)
        {
            var i = all.FindIndex(s => s.Id == _ccliAnchor.Id);
            if (i >= 0) start = i + 1;
        }
        for (int k = 0; k < all.Count; k++)
        {
            // Example: 5 songs with the anchor at index 3 are checked at indices 4, 0, 1, 2, 3 in
            // that order.
            var s = all[(start + k) % all.Count];
            if (string.IsNullOrWhiteSpace(s.CcliNumber) && !_ccliVisited.Contains(s.Id))
            { _ccliVisited.Add(s.Id); return s.Title; }
        }
        return null;    // alle unveröffentlichten Lieder bereits besucht
    }

    /// <summary>Parst und importiert <i>eine</i> CCLI-Datei; fragt bei Dublette nach Aktualisieren.</summary>
    private async Task<string> ImportOneCcliFileAsync(string path)
    {
        // Always returns a message for the browser window instead of throwing; parse, prompt and
        // storage outcomes each produce their own text.
        Lanrotor.Core.Sng.SngParseResult parse;
        try { parse = _ccli.ParseFile(path); }
        catch (Exception ex) { return "Lesefehler: " + ex.Message; }

        var song = parse.Song;
        var ccli = string.IsNullOrWhiteSpace(song.CcliNumber) ? "ohne Nummer" : "CCLI " + song.CcliNumber;
        // A found duplicate switches the prompt to an update offer; No skips the file.
        var existing = await _repo.FindDuplicateAsync(song);
        var msg = existing != null
            ? $"'{song.Title}' ({ccli}) ist bereits vorhanden.\n\nMit der SongSelect-Fassung aktualisieren?"
            : $"'{song.Title}' ({ccli}) in die Datenbank aufnehmen?";
        if (MessageBox.Show(msg, "CCLI online importieren", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes)
            return "'" + song.Title + "' übersprungen.";

        string result;
        try
        {
            if (existing != null)
            {
                // The full song is loaded by id so that the copied fields overwrite a complete
                // record; the duplicate result serves as a fallback.
                var full = await _repo.GetByIdAsync(existing.Id) ?? existing;
                CopyCcliInto(full, song);                      // CCLI-Nr., Autor o. Ä.; Liederbuch/Nr. bleiben erhalten
                full.ModifiedAt = DateTime.UtcNow;
                await Task.Run(() => _repo.UpdateAsync(full));
                result = "'" + song.Title + "' aktualisiert.";
            }
            else
            {
                await Task.Run(() => _repo.AddAsync(song));
                result = "'" + song.Title + "' neu angelegt.";
            }
        }
        catch (Exception ex) { return "Fehler beim Speichern: " + ex.Message; }
        // Refreshes the count and search only after a successful store.
        SongCount = await _repo.CountAsync();
        await RunSearchAsync();
        Status = result;
        return result;
    }

    private void ShowOnBeamer()
    {
        // While the beamer is off, Show opens the beamer settings instead, which can start it.
        if (!_beamer.IsLive) { OpenBeamerSettings(); return; }
        if (SelectedSlide != null) _beamer.Show(SelectedSlide);
    }

    /// <summary>Beim Programmende alles sauber freigeben.</summary>
    public void Shutdown()
    {
        StopPresentation();
        StopCurrentMedia();
        _media.Dispose();
        _beamer.Close();
    }

    private void OnImportCcli()
    {
        // Nothing opens while busy. Several files can be chosen, and they are imported in the
        // background.
        if (IsBusy) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "CCLI-SongSelect-Datei(en) wählen",
            Filter = "CCLI-Textdateien (*.txt)|*.txt|Alle Dateien (*.*)|*.*",
            Multiselect = true
        };
        if (dlg.ShowDialog() == true)
            _ = ImportCcliFilesAsync(dlg.FileNames);
    }

    /// <summary>Öffentlicher Importpfad für Datei-Zuweisung (Ziehen/Kontextmenü).</summary>
    public void ImportCcliPaths(IEnumerable<string> paths)
    {
        // Only existing .txt paths are kept; the call is ignored while busy or when nothing is
        // left.
        var files = paths.Where(p => p.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) && File.Exists(p)).ToArray();
        if (files.Length == 0 || IsBusy) return;
        _ = ImportCcliFilesAsync(files);
    }

    // ---------- CCLI-SongSelect-Import (differenziert: neu / aktualisieren / überspringen) ----------

    /// <summary>Importiert SongSelect-Texte; fragt je Lied nach, bei bereits vorhandenen ob überschrieben werden soll.</summary>
    private async Task ImportCcliFilesAsync(IReadOnlyList<string> files)
    {
        // Each file is prompted for and counted separately, so one bad file does not stop the
        // others.
        int added = 0, updated = 0, skipped = 0, failed = 0;

        foreach (var path in files)
        {
            Lanrotor.Core.Sng.SngParseResult parse;
            // A file that cannot be parsed counts as failed and is never prompted for.
            try { parse = _ccli.ParseFile(path); }
            catch (Exception ex) { failed++; Status = "CCLI-Fehler: " + ex.Message; continue; }

            var song = parse.Song;
            var ccli = string.IsNullOrWhiteSpace(song.CcliNumber) ? "ohne Nummer" : "CCLI " + song.CcliNumber;

            var existing = await _repo.FindDuplicateAsync(song);
            bool isDuplicate = existing != null;
            var msg = isDuplicate
                ? $"'{song.Title}' ({ccli}) ist bereits vorhanden.\n\nÜberschreiben?"
                : $"'{song.Title}' ({ccli}) importieren?";
            if (MessageBox.Show(msg, "CCLI-Import", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            { skipped++; continue; }

            // IsBusy covers only the storing of one file and is cleared in finally, so the prompt
            // for the next file appears while not busy.
            IsBusy = true; ProgressIndeterminate = true; ProgressText = "Importiere '" + song.Title + "' …";
            try
            {
                if (isDuplicate)
                {
                    // Bestehenden Song mit CCLI-Fassung aktualisieren (behält ID, modifiziert)
                    var full = await _repo.GetByIdAsync(existing!.Id) ?? existing!;
                    CopyCcliInto(full, song);
                    full.ModifiedAt = DateTime.UtcNow;
                    await Task.Run(() => _repo.UpdateAsync(full));
                    updated++;
                }
                else
                {
                    await Task.Run(() => _repo.AddAsync(song));
                    added++;
                }
            }
            catch (Exception ex) { failed++; Status = "Fehler beim Speichern: " + ex.Message; }
            finally { IsBusy = false; }
        }

        // Refreshes once after all files are done; the summary box appears only when something was
        // added or updated.
        SongCount = await _repo.CountAsync();
        await RunSearchAsync();
        await RefreshSongbooksAsync();
        var summary = $"CCLI-Import: {added} neu, {updated} aktualisiert, {skipped} übersprungen" + (failed > 0 ? $", {failed} Fehler" : "") + ".";
        Status = summary;
        if (added + updated > 0)
            MessageBox.Show(summary, "CCLI-Import", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Überträgt CCLI-Fassung (Text, Melodie, Copyright, CCLI-Nr.) in einen bestehenden Song; Liederbuch/Nummer bleiben.</summary>
    private static void CopyCcliInto(Song target, Song src)
    {
        // Identity, songbook and song number are not touched here, so the existing song keeps its
        // place in the library and in plans.
        target.Title = src.Title;
        target.Author = src.Author;
        target.Copyright = src.Copyright;
        target.CcliNumber = src.CcliNumber;
        target.Comments = src.Comments;
        target.LangCount = src.LangCount;
        target.SourceFile = src.SourceFile;
        target.Blocks = src.Blocks;
    }

    /// <summary>Aktuelle Folie bearbeiten (falsch gelesene Silbentrennung/Reime, IX→1.)</summary>
    private void EditCurrentSlide()
    {
        // Only content slides that point at a block can be edited; the block is looked up by Order
        // in the displayed song.
        var slide = SelectedSlide;
        if (slide == null || slide.Kind != SlideKind.Content || slide.BlockOrder < 0) return;
        var song = _currentPlanItem?.Song ?? SelectedSong;
        var block = song?.Blocks.FirstOrDefault(b => b.Order == slide.BlockOrder);
        if (song == null || block == null) return;

        // Shows the block's lines as one text per line; the window is told whether the song has
        // two languages.
        var joined = string.Join(Environment.NewLine, block.Lines.Select(l => l.Text));
        var win = new EditSlideWindow(slide.VerseLabel ?? "Folie", joined, song.LangCount > 1)
        {
            Owner = Application.Current.MainWindow
        };
        if (win.ShowDialog() != true) return;

        // Line endings are unified, lines trimmed and blank lines dropped before the lines are
        // stored again.
        var newLines = win.ResultText.Replace("\r\n", "\n").Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        block.Lines.Clear();
        // For bilingual songs the remaining lines alternate between language 1 and 2. Example:
        // four lines get languages 1, 2, 1, 2; single-language songs always get 1.
        int lang = 1;
        foreach (var l in newLines)
        {
            block.Lines.Add(new SongLine { Text = l, Language = song.LangCount > 1 ? lang : 1 });
            if (song.LangCount > 1) lang = lang == 1 ? 2 : 1;
        }
        // Stored in the background; the block in memory has already been replaced.
        SaveEditAsync(song);
    }

    /// <summary>
    /// BuildSlides runs in finally, so the edited text appears even if storing failed, because the
    /// in-memory block was already changed.
    /// </summary>
    private async Task SaveEditAsync(Song song)
    {
        IsBusy = true; ProgressIndeterminate = true; ProgressText = "Änderung wird gespeichert …";
        try
        {
            await Task.Run(() => _repo.UpdateAsync(song));
            song.ModifiedAt = DateTime.UtcNow;
            Status = "Folientext gespeichert.";
        }
        catch (Exception ex) { Status = "Fehler beim Speichern: " + ex.Message; }
        finally { IsBusy = false; BuildSlides(); }
    }

    public string SearchText
    {
        get => _searchText;
        // Every keystroke starts a search. RunSearchAsync drops results whose search text is no
        // longer current.
        set { if (Set(ref _searchText, value)) RunSearchAsync(); }
    }

    public Song? SelectedSong
    {
        get => _selectedSong;
        set
        {
            // Re-setting the same song does nothing, so no extra slide rebuild or cloud prompt
            // occurs.
            if (!Set(ref _selectedSong, value)) return;
            if (value == null && _currentPlanItem != null) return;    // Liste neu geladen: Plan-Eintrag bleibt angezeigt
            // Picking a search result takes over the display, so the plan selection is cleared and
            // its binding notified.
            _currentPlanItem = null;          // Suche ist nun der Anzeigeinhalt (überschreibt Ablaufplan-Auswahl)
            if (_planSelection != null) { _planSelection = null; Raise("PlanSelection"); }
            BuildSlides();
            // Runs in the background and may prompt the user to take a newer server version.
            if (value != null) _ = CheckCloudForSelectedAsync(value);
        }
    }

    /// <summary>Plan-Einträge dürfen gemischt werden (Duplikate zulässig) → eigene Auswahl.</summary>
    public PlanItemVm? PlanSelection
    {
        get => _planSelection;
        set
        {
            // SelectedSong stays as it is; BuildSlides prefers the plan entry whenever one is set.
            if (Set(ref _planSelection, value))
            {
                _currentPlanItem = value;
                BuildSlides();
            }
        }
    }

    public Slide? SelectedSlide
    {
        get => _selectedSlide;
        set => Set(ref _selectedSlide, value);
    }

    public void ActivateSlide(Slide slide)
    {
        // Selecting a slide directly shows it on a live beamer and starts its medium immediately.
        SelectedSlide = slide;
        if (_beamer.IsLive) _beamer.Show(slide);
        HandleSlideMedia(slide, autoplay: true);
    }

    public int SongCount
    {
        get => _songCount;
        // CountText is raised on every assignment, even when the number did not change.
        set { Set(ref _songCount, value); Raise("CountText"); }
    }

    public string CountText => $"{SongCount} Lieder in der Datenbank";

    public string Status
    {
        get => _status;
        set => Set(ref _status, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        // NotBusy is the inverse used by bindings, so it is raised together with real changes.
        set { if (Set(ref _isBusy, value)) Raise("NotBusy"); }
    }
    public bool NotBusy => !_isBusy;

    public double Progress { get => _progress; set => Set(ref _progress, value); }
    public bool ProgressIndeterminate { get => _progressIndeterminate; set => Set(ref _progressIndeterminate, value); }
    public string ProgressText { get => _progressText; set => Set(ref _progressText, value); }

    /// <summary>
    /// Songbooks are loaded before the search so that categories and filters exist when the first
    /// results are filtered.
    /// </summary>
    private async Task InitAsync()
    {
        SongCount = await _repo.CountAsync();
        await RefreshSongbooksAsync();
        await RunSearchAsync();
        await ReloadSavedPlansAsync();
    }

    private async Task RunSearchAsync()
    {
        // Skips entirely while busy, so callers refresh after clearing IsBusy. Up to 10000 hits
        // are fetched and filtered locally.
        if (IsBusy) return;
        string text = SearchText;
        var results = await _repo.SearchAsync(text, 10000);
        // Example: a search for "He" that finishes after the user typed "Her" is discarded.
        if (text != SearchText) return;   // inzwischen weitergetippt: die neuere Suche füllt die Liste
        _allResults.Clear();
        _allResults.AddRange(results);
        ApplyFilter();
    }

    /// <summary>Anzeige = Textsuche (bereits durch RunSearchAsync) + Kategorie + ausgewählte Liederbücher.</summary>
    private void ApplyFilter()
    {
        // Selected songbook names are matched case-insensitively against trimmed song songbooks.
        var selected = new HashSet<string>(
            Songbooks.Where(f => f.IsSelected).Select(f => f.Name), StringComparer.OrdinalIgnoreCase);

        IEnumerable<Song> q = _allResults;
        if (_selectedCategory is { } cat)
        {
            // Readings are kept out of songbook categories. The CCLI category keeps songs with a
            // unique CCLI number but no songbook number.
            q = cat.Kind switch
            {
                LibraryCategoryKind.Readings => q.Where(s => s.IsReading),
                LibraryCategoryKind.Songbook => q.Where(s => !s.IsReading &&
                                                string.Equals(s.Songbook?.Trim(), cat.Book, StringComparison.OrdinalIgnoreCase)),
                LibraryCategoryKind.CcliNoNumber => q.Where(s => SongIdentity.HasUniqueCcli(s.CcliNumber, out _)
                                                && !s.SongNumber.HasValue),
                _ => q
            };
        }
        // Songbook checkboxes combine with the category; a song must pass both.
        if (selected.Count > 0)
            q = q.Where(s => s.Songbook is { } b && selected.Contains(b.Trim()));
        if (OnlyWithCcli)
            q = q.Where(s => !string.IsNullOrWhiteSpace(s.CcliNumber));
        // Rebuilding the bound collection refreshes the list; AnyFilterActive is raised because
        // checkbox changes also arrive through here.
        SearchResults.Clear();
        foreach (var s in q) SearchResults.Add(s);
        Raise("AnyFilterActive");
    }

    /// <summary>Kategorien der Bibliothek aus den vorhandenen Liedern und Liederbüchern neu aufbauen.</summary>
    private void RebuildCategories(IReadOnlyList<Song> all, IReadOnlyList<string> books)
    {
        // The categories are rebuilt from scratch. The previous choice is restored by name and
        // otherwise falls back to the first entry, "Alle Lieder".
        var keepName = _selectedCategory?.Name;     // gewählte Kategorie beibehalten, sofern noch vorhanden
        Categories.Clear();
        Categories.Add(new LibraryCategory { Name = "Alle Lieder", Kind = LibraryCategoryKind.All });
        // The readings and CCLI categories exist only when at least one song qualifies, so they
        // can disappear after deletions.
        if (all.Any(s => s.IsReading)) Categories.Add(new LibraryCategory { Name = "Wechsellesungen", Kind = LibraryCategoryKind.Readings });
        foreach (var b in books) Categories.Add(new LibraryCategory { Name = b, Kind = LibraryCategoryKind.Songbook, Book = b });
        if (all.Any(s => SongIdentity.HasUniqueCcli(s.CcliNumber, out _) && !s.SongNumber.HasValue))
            Categories.Add(new LibraryCategory { Name = "CCLI ohne Liederbuchnummer", Kind = LibraryCategoryKind.CcliNoNumber });
        _selectedCategory = Categories.FirstOrDefault(c => c.Name == keepName) ?? Categories.First();
        Raise("SelectedCategory");
    }

    public async Task RefreshSongbooksAsync()
    {
        var all = await _repo.GetAllAsync();
        // Songbook names are trimmed and merged case-insensitively, so " Gotteslob" and "gotteslob
        // " become one filter, sorted by the current culture.
        var books = all.Select(s => s.Songbook).Where(b => !string.IsNullOrWhiteSpace(b))
            .Select(b => b!.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(b => b, StringComparer.CurrentCultureIgnoreCase).ToList();
        var previouslySelected = new HashSet<string>(
            Songbooks.Where(f => f.IsSelected).Select(f => f.Name), StringComparer.OrdinalIgnoreCase);   // Auswahl erhalten
        Songbooks.Clear();
        foreach (var b in books)
        {
            // Checked songbooks stay checked across rebuilds when the name still exists.
            var f = new SongbookFilter(b) { IsSelected = previouslySelected.Contains(b) };
            f.Changed = ApplyFilter;
            Songbooks.Add(f);
        }
        RebuildCategories(all, books);
        Raise("AnyFilterActive");
    }

    // ---------- Massenbearbeitung ----------

    /// <summary>Massenbearbeitung der Bibliothek öffnen.</summary>
    public void OpenMassEdit()
    {
        // The mass-edit window gets callbacks to refresh the library, run the folder import and
        // run the missing-songs list import.
        var win = new MassEditWindow(_repo,
            async () => { await RefreshAfterDbChangeAsync(); await RefreshSongbooksAsync(); },
            async () => await ImportAsync(),
            async () => await ImportMissingSongsAsync()) { Owner = Application.Current.MainWindow };
        win.ShowDialog();
    }

    // ---------- Folien bauen ----------

    private void BuildSlides()
    {
        // Clears the old slides and media first, so every branch below starts from an empty,
        // silent state.
        Slides.Clear();
        HandleSlideMedia(null, autoplay: false);             // alte Medien stoppen / Leerstand zeigen
        // Bildfolien-Sammlung: jedes Bild eine Folie (Copyright bleibt gebunden)
        if (_currentPlanItem is { IsImageCollection: true })
        {
            foreach (var im in _currentPlanItem.Images)
                Slides.Add(new Slide
                {
                    Kind = SlideKind.Image,
                    Title = im.Name,
                    Copyright = im.Copyright,
                    ImageData = PlanImageCodec.Bytes(im)
                });

            // The whole set is handed to a live beamer; SelectedSlide only marks the first slide
            // in the control window.
            if (_beamer.IsLive)
                _beamer.SetSong(Slides);     // Header-Logo wird vom Controller aus dem Profil gesetzt
            SelectedSlide = Slides.FirstOrDefault();
            return;
        }

        // PowerPoint-Baustein: vorgerenderte Folien als Bilderstapel, Video-/Audiofolien mit mitkonvertierter Media
        if (_currentPlanItem is { IsPresentation: true } presItem)
        {
            // A presentation's media list is grouped by slide index, and only the first medium of
            // a slide is used.
            var pres = presItem.Presentation!;
            // eingebettete Medien je Folie
            var mediaBySlide = _presentations.MediaMap(pres.FileHash)
                .GroupBy(m => m.SlideIndex)
                .ToDictionary(g => g.Key, g => g.First());
            // One slide per cached thumbnail. A medium whose file cannot be found leaves the slide
            // without media.
            var paths = _presentations.ThumbnailPaths(pres.FileHash);
            for (int i = 0; i < paths.Count; i++)
            {
                string? mediaPath = null;
                int mediaKind = 0;
                bool loop = false;
                if (mediaBySlide.TryGetValue(i, out var mref))
                {
                    mediaPath = _presentations.MediaFilePath(pres.FileHash, mref.File);
                    if (mediaPath != null)
                    {
                        // Video becomes kind 1 and any other medium kind 2, matching what
                        // HandleSlideMedia checks.
                        mediaKind = mref.Kind == Lanrotor.Core.Presentations.PptMediaKind.Video ? 1 : 2;
                        loop = mref.Loop;
                    }
                }
                Slides.Add(new Slide
                {
                    Kind = SlideKind.Image,
                    Title = (pres.Title + " · Folie " + (i + 1)),
                    ImageData = File.ReadAllBytes(paths[i]),
                    MediaPath = mediaPath, MediaKind = mediaKind, MediaLoop = loop,
                    MediaSlideIndex = i, MediaPresentationHash = pres.FileHash
                });
            }
            // Without thumbnails a single cover slide explains that the file must be imported
            // again.
            if (Slides.Count == 0)
                Slides.Add(new Slide { Kind = SlideKind.Cover, Title = pres.Title,
                    Subtitle = "Präsentation nicht im lokalen Cache – bitte erneut importieren." });
            if (_beamer.IsLive)
                _beamer.SetSong(Slides);     // Header-Logo wird vom Controller aus dem Profil gesetzt
            SelectedSlide = Slides.FirstOrDefault();
            // Prepares the first slide's medium and its stored loop flag without starting
            // playback.
            HandleSlideMedia(SelectedSlide, autoplay: false);
            return;
        }

        var song = _currentPlanItem?.Song ?? SelectedSong;
        if (song == null) return;

        // For a library song SelectedOrders and ShowSecondary are absent, so the builder gets null
        // and true.
        var selected = _currentPlanItem?.SelectedOrders;           // unabhängig von der Suchauswahl
        var showSec = _currentPlanItem?.ShowSecondary ?? true;
        foreach (var s in _slideBuilder.Build(song, _profile, selected, showSec))
            Slides.Add(s);

        // Wechsellesung: immer maximale Schrift, damit auf jedem Beamer
        // (Bildschirm oder Wand) alle Teile gleich groß stehen und verwechslungssicher zu trennen sind.
        if (song.IsReading)
        {
            // Layout width comes from the monitor, else from ContentWidth when positive, else
            // 1920. Height comes from the monitor or is derived as 16:9; a width of 1280 gives
            // 720. Padding is removed on both sides, with at least 1.
            var mon = MonitorService.Find(_profile.TargetMonitorId);
            double ow = mon?.Width ?? (_profile.ContentWidth > 0 ? _profile.ContentWidth : 1920);
            double oh = mon?.Height ?? ow * 9 / 16;
            double pad = _profile.ContentPadding;
            var fam = (FontFamily)Application.Current.FindResource("FontBrand");
            ReadingScaler.Apply(Slides, Math.Max(1.0, ow - 2 * pad), Math.Max(1.0, oh - 2 * pad), fam,
                _profile.LineSpacing, _profile.FontMin, _profile.FontMax);
        }

        // Pushes the new slide set to a live beamer, as the image and presentation branches do.
        if (_beamer.IsLive)
            _beamer.SetSong(Slides);     // Header-Logo wird vom Controller aus dem Profil gesetzt
        SelectedSlide = Slides.FirstOrDefault();
    }

    /// <summary>
    /// A running slide show takes Next and Previous; otherwise the slide index is clamped. Example:
    /// with 5 slides at index 4, Next stays at 4. No selection counts as index 0, so Next goes to
    /// 1.
    /// </summary>
    private void Move(int delta)
    {
        // Läuft eine PowerPoint-Darbietung, bewegt Weiter/Zurück die Präsentation
        if (_pptSession is { IsRunning: true } p)
        {
            if (delta >= 0) p.Next(); else p.Previous();
            return;
        }
        // Sonst steuern Weiter/Zurück die Folien des aktuellen Liedes (aus Suche oder Ablaufplan)
        if (Slides.Count == 0) return;
        int i = SelectedSlide == null ? 0 : Slides.IndexOf(SelectedSlide);
        i = Math.Clamp(i + delta, 0, Slides.Count - 1);
        SelectedSlide = Slides[i];
        if (_beamer.IsLive && SelectedSlide != null)
            _beamer.Show(SelectedSlide);
        HandleSlideMedia(SelectedSlide, autoplay: true);      // Verses mit Audio/Video starten automatisch
    }

    private async Task ImportAsync()
    {
        // Ignored while busy. The chosen folder's .sng files are imported in name order.
        if (IsBusy) return;
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Ordner mit .sng-Dateien wählen" };
        if (dlg.ShowDialog() != true) return;

        // Vorhandene Lieder? Dann fragen: aktualisieren (sämtliche Felder neu eingelesen, inkl. CCLI-/Liederbuchnummer)
        DuplicateResolution mode = DuplicateResolution.Skip;
        // The update-or-skip question is asked only when the library already holds songs; Cancel
        // aborts the whole import.
        if (await _repo.CountAsync() > 0)
        {
            var ans = MessageBox.Show(
                "Vorhandene Lieder mit der importierten Fassung AKTUALISIEREN?\n\n" +
                "Ja  = vorhandene Lieder neu einlesen (empfohlen, z. B. nach Verbesserungen der Erkennung)\n" +
                "Nein = nur neue Lieder hinzufügen\n" +
                "Abbrechen = Import beenden",
                "SNG-Import", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (ans == MessageBoxResult.Cancel) return;
            mode = ans == MessageBoxResult.Yes ? DuplicateResolution.Update : DuplicateResolution.Skip;
        }

        // Dateiliste fuer Fortschritt vorab zaehlen
        var files = Directory.EnumerateFiles(dlg.FolderName, "*.sng").OrderBy(f => f).ToList();
        // The files are counted first so progress can show "done / total".
        int total = files.Count, done = 0;
        IsBusy = true; ProgressIndeterminate = false; Progress = 0;
        ProgressText = $"Import 0 / {total} …";
        // The Progress callback counts each finished file. Example: 3 of 12 gives 25 percent; 0
        // files stays at 0.
        var progress = new Progress<ImportItemResult>(_ => { done++; Progress = total > 0 ? done * 100.0 / total : 0; ProgressText = $"Import {done} / {total} …"; });
        // The importer runs on the thread pool; Progress<T> delivers its callbacks back on the UI
        // thread.
        var report = await Task.Run(() => _importer.ImportFilesAsync(files, mode, progress));
        IsBusy = false;

        // Only the first error is appended to the report text, to keep the status short.
        var firstError = report.Items.FirstOrDefault(i => i.Error != null)?.Error;
        Status = report + (firstError != null ? "  — Fehler: " + firstError : "");
        SongCount = await _repo.CountAsync();
        await RunSearchAsync();
        await RefreshSongbooksAsync();
    }

    /// <summary>
    /// Liste der in der Liste fehlenden Lieder aus einer CSV-Datei importieren.
    /// Bereits vorhandene Lieder (gleiche CCLI-Nr. oder gleiches Liederbuch-Nr.) werden NICHT überschrieben.
    /// </summary>
    private async Task ImportMissingSongsAsync()
    {
        // Reads a CSV list of song numbers and creates entries without lyrics for those not yet in
        // the library.
        if (IsBusy) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Liste fehlender Lieder wählen (CSV)",
            Filter = "CSV-Liste (*.csv)|*.csv|Alle Dateien (*.*)|*.*"
        };
        if (dlg.ShowDialog() != true) return;

        List<MissingRow> rows;
        try { rows = ParseMissingCsv(dlg.FileName); }
        catch (Exception ex) { MessageBox.Show($"Datei konnte nicht gelesen werden: {ex.Message}", "Fehlende Lieder importieren", MessageBoxButton.OK, MessageBoxImage.Error); return; }
        // An empty result shows the expected column layout instead of importing nothing silently.
        if (rows.Count == 0)
        {
            MessageBox.Show("Keine gültigen Zeilen gefunden. Erwartet werden Spalten wie: Liednummer; Titel; Liederbuch.", "Fehlende Lieder importieren", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // IsBusy stays set for the whole list and is cleared in finally, before the refresh below
        // runs.
        IsBusy = true; ProgressIndeterminate = false; Progress = 0; ProgressText = $"Prüfe 0 / {rows.Count} …";
        int added = 0, skipped = 0, errors = 0, done = 0;
        try
        {
            foreach (var r in rows)
            {
                done++;
                try
                {
                    // Bereits vorhanden? (gleiche CCLI-Nr. irrelevant hier → über Nummer+Buch prüfen)
                    var exists = await _repo.FindDuplicateAsync(new Song { Title = r.Title, SongNumber = r.Number, Songbook = r.Songbook });
                    if (exists != null) skipped++;
                    else
                    {
                        // New entries carry only list data. Example: number 12 without a title
                        // becomes "Nr. 12"; empty optional fields become null, and the marker
                        // comment plus keyword flag the missing lyrics.
                        var song = new Song
                        {
                            Title = string.IsNullOrWhiteSpace(r.Title) ? "Nr. " + r.Number : r.Title,
                            SongNumber = r.Number,
                            Songbook = r.Songbook,
                            ChurchSongId = "Nr. " + r.Number,
                            Copyright = string.IsNullOrWhiteSpace(r.Copyright) ? null : r.Copyright,
                            Author = string.IsNullOrWhiteSpace(r.Author) ? null : r.Author,
                            Melody = string.IsNullOrWhiteSpace(r.Melody) ? null : r.Melody,
                            Comments = NoLyricsMarker,
                            Keywords = "OHNE-TEXT",
                        };
                        await _repo.AddAsync(song);
                        added++;
                    }
                }
                catch { errors++; }
                Progress = done * 100.0 / rows.Count;
                ProgressText = $"Prüfe {done} / {rows.Count} …";
            }
        }
        finally { IsBusy = false; }

        // The counts are reported first; the refresh then rebuilds the library, songbooks and
        // count.
        Status = $"Fehlende Lieder: {added} neu angelegt, {skipped} bereits vorhanden (übersprungen)" + (errors > 0 ? $", {errors} Fehler" : "") + ".";
        await RefreshAfterDbChangeAsync();
        await RefreshSongbooksAsync();
        SongCount = await _repo.CountAsync();
    }

    /// <summary>Zeile der Liste fehlender Lieder (flexibel bekanntes CSV-Layout).</summary>
    private readonly record struct MissingRow(int Number, string Title, string Songbook, string? Copyright, string? Author, string? Melody);

    /// <summary>Liest die Liste fehlender Lieder aus CSV. Trennzeichen ';' oder ','; erste Zeile = Header, wenn 'Liednummer'/'Titel' vorkommt.</summary>
    private static List<MissingRow> ParseMissingCsv(string path)
    {
        // Returns an empty list for an empty file. Rows without a usable positive number are
        // skipped.
        var rows = new List<MissingRow>();
        var lines = File.ReadAllLines(path, Encoding.UTF8);
        if (lines.Length == 0) return rows;
        // The separator is taken from the first line: ';' if present, else tab, else ','.
        char sep = lines[0].Contains(';') ? ';' : lines[0].Contains('\t') ? '\t' : ',';

        // Kopfzeile mit Feldnamen → Spalten bestimmen
        var header = SplitCsv(lines[0], sep).Select(h => h.Trim().ToLowerInvariant()).ToList();
        // A column matches a name exactly or by prefix, and the first such column wins. Example:
        // header "Titel;Nr." gives title 0 and number 1; "Textdichter" counts as an author column.
        int ix(string[] names) => header.FindIndex(h => names.Any(n => h == n || h.StartsWith(n)));
        int iNr = ix(new[] { "liednummer", "nummer", "nr" });
        int iTitle = ix(new[] { "titel", "title" });
        int iBook = ix(new[] { "liederbuch", "songbook", "buch" });
        int iCr = ix(new[] { "copyright", "rechte" });
        int iAu = ix(new[] { "author", "autor", "text" });
        int iMel = ix(new[] { "melodie", "melody" });
        bool hasHeader = iNr >= 0 || iTitle >= 0;
        int start = hasHeader ? 1 : 0;
        if (!hasHeader) { iNr = 0; iTitle = 1; iBook = 2; iCr = 3; }

        for (int i = start; i < lines.Length; i++)
        {
            var raw = lines[i];
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var f = SplitCsv(raw, sep);

            // Liednummer (nur Ziffern, größer 0)
            string? nrText = Val(f, iNr);
            // Only digits are kept: "Nr. 045" becomes 45 and "12a" becomes 12. Rows without
            // digits, with 0, or with too many digits for an int are skipped.
            if (string.IsNullOrWhiteSpace(nrText) || !int.TryParse(new string(nrText.Where(char.IsDigit).ToArray()), out int nr) || nr <= 0) continue;

            string title = Val(f, iTitle) ?? "";
            // A missing or empty songbook falls back to a fixed default book name.
            string book = Val(f, iBook);
            if (string.IsNullOrWhiteSpace(book)) book = "Feiern & Loben";   // in der Liste fehlend → Standardbuch
            string? cr = Val(f, iCr), au = Val(f, iAu), me = Val(f, iMel);
            rows.Add(new MissingRow(nr, title, book, cr, au, me));
        }
        return rows;
    }

    /// <summary>CSV-Zeile beachtet Anführungszeichen (für Copyright etc.).</summary>
    private static List<string> SplitCsv(string line, char sep)
    {
        // Quote characters toggle quoting and are removed. Example: 12;"Text; mit Semikolon";Buch
        // splits into three fields, and a doubled quote yields nothing.
        var res = new List<string>(); var cur = new StringBuilder(); bool inQ = false;
        foreach (char ch in line)
        {
            if (ch == '"') { inQ = !inQ; continue; }
            if (ch == sep && !inQ) { res.Add(cur.ToString()); cur.Clear(); continue; }
            cur.Append(ch);
        }
        // The last field is always added, so an empty line yields one empty field.
        res.Add(cur.ToString());
        return res;
    }

    /// <summary>
    /// Returns null for a missing column (index -1 or beyond the row) and otherwise the trimmed
    /// field.
    /// </summary>
    internal static string? Val(IReadOnlyList<string> f, int i) => i >= 0 && i < f.Count ? f[i].Trim() : null;
}
