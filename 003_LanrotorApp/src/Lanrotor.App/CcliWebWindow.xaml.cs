/*
 * Hosts a WebView2 browser on CCLI SongSelect in one of two modes. In number mode, a CCLI number
 * is picked up from song URLs or page text and returned as ResultNumber. In import mode, downloads
 * are redirected to a temp folder and each completed .txt file is passed to ImportHandler.
 * OnLoaded creates the browser with a fixed data folder, hooks navigation, history and (in import
 * mode only) download events, clears caches, and then calls Navigate. Navigate and
 * OnNavigationCompleted share _pendingTerm and _lastSearch: a term that cannot be searched yet
 * stays pending until a later completed navigation lands on a SongSelect page, and the last search
 * is written back into the search box on result pages.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Lanrotor.Core;

namespace Lanrotor.App;

/// <summary>Browser-Auswahl für die CCLI-Liedsuche (SongSelect): aus den Suchergebnissen ein einzelnes Lied öffnen,
/// die Nummer wird erkannt bzw. kann manuell eingetragen werden. Der Zurück-Pfeil führt zur Trefferliste zurück.</summary>
public partial class CcliWebWindow : Window
{
    /// <summary>
    /// The search term from the constructor, never null. ClearCacheAndReloadAsync falls back to it
    /// when nothing is pending.
    /// </summary>
    private readonly string _term;
    private readonly bool _importMode;
    /// <summary>
    /// The last number found in a URL or the page text. OK uses it when NumberBox holds no digits.
    /// </summary>
    private string? _detectedNumber;

    /// <summary>
    /// Captures at least three digits after "/songs/" or "/ccli/", case-insensitive. For example,
    /// ".../songs/1234567/title" gives "1234567".
    /// </summary>
    private static readonly Regex CcliInUrl = new(@"/(?:songs|ccli)/(\d{3,})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Needs "CCLI", then one of the German or English label forms, then lazily skips non-digits
    /// and captures at least four digits. For example, "CCLI Song # 12345" gives "12345".
    /// </summary>
    private static readonly Regex CcliOnPage = new(@"CCLI[\s\-]*(?:Lied\-?nr\.?|Liednummer|Song\s*(?:No\.?|Number|#)?)\D*?(\d{4,})", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Die gewählte CCLI-Nummer (nicht-null bei DialogResult = true) – nur im Nummern-Modus.</summary>
    public string? ResultNumber { get; private set; }

    /// <summary>Import eines gespeicherten Downloads (CCLI-.txt) – liefert die Rückmeldung, die in der Statuszeile steht.</summary>
    public Func<string, Task<string>>? ImportHandler { get; set; }
    /// <summary>Liefert das nächste Datenbank-Lied ohne CCLI-Nummer (Suchbegriff), oder null wenn alle versorgt sind.</summary>
    public Func<Task<string?>>? NextUncatalogedProvider { get; set; }

    /// <summary>Nur-Checker-Modus: öffnet direkt die Liedsuche zum Suchbegriff.</summary>
    public CcliWebWindow(string term, string? currentNumber) : this(term, currentNumber, importMode: false) { }

    /// <summary>Import-Modus: Anmelden + Lied suchen, Download (.txt) abfangen und direkt in die App importieren.</summary>
    public CcliWebWindow(Func<string, Task<string>> importHandler, string initialTerm = "") : this(initialTerm, null, importMode: true)
    {
        ImportHandler = importHandler;
    }

    /// <summary>
    /// A null term becomes "", so later Trim and Length calls need no null checks.
    /// </summary>
    private CcliWebWindow(string term, string? currentNumber, bool importMode)
    {
        InitializeComponent();
        _term = term ?? "";
        _importMode = importMode;
        NumberBox.Text = currentNumber ?? "";
        if (!string.IsNullOrWhiteSpace(_term))
            TermLabel.Text = "Suche: " + _term;

        // Import mode hides every number control, because no number is returned there.
        if (_importMode)
        {
            Title = "CCLI online – suchen & importieren";
            NumberLabel.Visibility = Visibility.Collapsed;
            NumberBox.Visibility = Visibility.Collapsed;
            ReadButton.Visibility = Visibility.Collapsed;
            OkButton.Visibility = Visibility.Collapsed;
            CancelButton.Content = "Fertig";
        }

        Loaded += OnLoaded;
        // Does nothing until the browser exists and has history to go back to.
        BackButton.Click += (_, _) => { if (Web.CoreWebView2?.CanGoBack == true) Web.CoreWebView2.GoBack(); };
        ReloadButton.Click += async (_, _) => await ClearCacheAndReloadAsync();
        NextSongButton.Click += async (_, _) => await NextUncatalogedAsync();
        ReadButton.Click += async (_, _) => await ReadNumberFromPageAsync();
        OkButton.Click += (_, _) =>
        {
            // Digits typed into the box win over the detected number. For example, "12 34" gives
            // "1234". If the box has no digits, _detectedNumber is used, and that may still be
            // null.
            ResultNumber = Digits(NumberBox.Text) ?? _detectedNumber;
            DialogResult = true;
            Close();
        };
        CancelButton.Click += (_, _) => { if (!_importMode) DialogResult = false; Close(); };    // Import-Modus: mit Show() geöffnet, kein Dialog
    }

    /// <summary>
    /// This is an async void event handler, so every failure is caught here and shown in the status
    /// line instead of escaping to the dispatcher.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var dataFolder = AppPaths.Combine("WebView2");
            Directory.CreateDirectory(dataFolder);
            // The browser profile, including cookies and sign-in, is stored in the app's WebView2
            // folder and reused each time the window opens.
            var env = await CoreWebView2Environment.CreateAsync(null, dataFolder);
            await Web.EnsureCoreWebView2Async(env);
            // CoreWebView2 is null until EnsureCoreWebView2Async finishes, so the events can only
            // be hooked at this point.
            Web.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            Web.CoreWebView2.HistoryChanged += OnHistoryChanged;
            if (_importMode)
                Web.CoreWebView2.DownloadStarting += OnDownloadStarting;
            // Visibility is decided once here, so NextUncatalogedProvider has to be assigned
            // before the window loads.
            NextSongButton.Visibility = NextUncatalogedProvider is null ? Visibility.Collapsed : Visibility.Visible;
            await ClearWebCacheAsync();
            StatusText.Text = _importMode
                ? "Anmelden, Lied suchen, in SongSelect auf „Download“ klicken – die App importiert die Datei dann automatisch."
                : "Bitte bei SongSelect anmelden, falls noch nicht geschehen – die Titelsuche startet dann automatisch.";
            Navigate(_term);
        }
        catch (Exception ex)
        {
            StatusText.Text = "WebView2 nicht verfügbar – bitte den Microsoft-Edge-WebView2-Runtime installieren. (" + ex.Message + ")";
        }
    }

    /// <summary>
    /// Clears only cache storage, disk cache and service workers, so cookies and the sign-in
    /// survive. Any failure is ignored.
    /// </summary>
    private async Task ClearWebCacheAsync()
    {
        try
        {
            await Web.CoreWebView2.Profile.ClearBrowsingDataAsync(
                CoreWebView2BrowsingDataKinds.CacheStorage |
                CoreWebView2BrowsingDataKinds.DiskCache |
                CoreWebView2BrowsingDataKinds.ServiceWorkers);
        }
        catch { }
    }

    private async Task ClearCacheAndReloadAsync()
    {
        if (Web.CoreWebView2 is null) return;
        StatusText.Text = "Cache wird geleert und neu geladen …";
        await ClearWebCacheAsync();
        // Re-runs a term still waiting to be searched. Otherwise it uses the constructor term.
        Navigate(_pendingTerm.Length > 0 ? _pendingTerm : _term);
    }

    /// <summary>Der Ziel-Suchbegriff; die Titelsuche erfolgt nach Navigation automatisch.</summary>
    private string _pendingTerm = "";
    /// <summary>Zuletzt ausgeführte Suche (für Nachtrag, falls die Seite sie erst verzögert anzeigt).</summary>
    private string _lastSearch = "";

    /// <summary>
    /// The term is stored as pending first. If the browser does not exist yet, it stays stored
    /// until OnLoaded navigates. Away from SongSelect, or on a sign-in or profile page, only the
    /// results page is opened and the term stays pending; OnNavigationCompleted calls back here
    /// once that page loads. Example: "Amazing Grace" from the sign-in page leads first to the
    /// plain results page, then to "...?search=Amazing%20Grace".
    /// </summary>
    private void Navigate(string term)
    {
        _pendingTerm = (term ?? "").Trim();
        if (Web.CoreWebView2 is null) return;
        if (!string.IsNullOrWhiteSpace(_pendingTerm))
            TermLabel.Text = "Suche: " + _pendingTerm;
        var cur = Web.CoreWebView2.Source ?? "";
        var onSongSelect = cur.Contains("songselect.ccli.com", StringComparison.OrdinalIgnoreCase)
            && !cur.Contains("/account/signin", StringComparison.OrdinalIgnoreCase)
            && !cur.Contains("profile.ccli.com", StringComparison.OrdinalIgnoreCase);
        if (!onSongSelect)
        {
            Web.CoreWebView2.Navigate("https://songselect.ccli.com/search/results");
        }
        else
        {
            if (string.IsNullOrWhiteSpace(_pendingTerm))
            {
                _lastSearch = ""; _pendingTerm = "";
                Web.CoreWebView2.Navigate("https://songselect.ccli.com/search/results");
            }
            else
            {
                _lastSearch = _pendingTerm;
                // Clearing the pending term stops OnNavigationCompleted from starting the same
                // search again after this navigation, which would otherwise repeat without end.
                _pendingTerm = "";
                StatusText.Text = "Suche wird ausgeführt …";
                Web.CoreWebView2.Navigate("https://songselect.ccli.com/search/results?search=" + Uri.EscapeDataString(_lastSearch));
            }
        }
    }

    /// <summary>Sucht das Suchfeld und schreibt den Begriff hinein (mehrere Versuche).</summary>
    private async Task EnsureBoxAsync(string term)
    {
        if (Web.CoreWebView2 is null || string.IsNullOrWhiteSpace(term)) return;
        // Serialising the term as JSON turns it into a quoted JavaScript string literal, so quotes
        // or backslashes in a title cannot break the script.
        var lit = JsonSerializer.Serialize(term);
        // The script uses the first input matching any of the four selectors. It sets the value
        // through the native HTMLInputElement setter and fires input and change events so the
        // page's own scripts see the new value. It writes nothing if the value already matches.
        var js = "(function(t){try{var i=document.querySelector('input[type=search]')"
               + "||document.querySelector('#SearchTextInput-1')"
               + "||document.querySelector('form[name=search-form] input')"
               + "||document.querySelector('input[type=text]');"
               + "if(i&&i.value!==t){i.focus();var d=Object.getOwnPropertyDescriptor(window.HTMLInputElement.prototype,'value');d.set.call(i,t);i.dispatchEvent(new Event('input',{bubbles:true}));i.dispatchEvent(new Event('change',{bubbles:true}));}}catch(e){}return 'ok';})(" + lit + ")";
        // Up to eight attempts, 250 ms apart (about two seconds), because the results page may
        // render its search field late.
        for (var i = 0; i < 8; i++)
        {
            try { await Web.CoreWebView2.ExecuteScriptAsync(js); } catch { }
            await Task.Delay(250);
            try
            {
                var has = await Web.CoreWebView2.ExecuteScriptAsync(
                    "(function(){var i=document.querySelector('input[type=search]')||document.querySelector('#SearchTextInput-1')||document.querySelector('form[name=search-form] input')||document.querySelector('input[type=text]');return i&&i.value?'y':'n';})()");
                // ExecuteScriptAsync returns JSON, so 'y' arrives as a quoted string, and Contains
                // matches it inside the quotes. The check only tests for a non-empty value, not
                // for the exact term.
                if (has?.Contains("y") == true) break;
            }
            catch { }
        }
        // The status hint is set whether or not the term reached the box.
        StatusText.Text = _importMode
            ? "Treffer prüfen, Lied öffnen und in SongSelect auf „Download“ klicken."
            : "Treffer prüfen und Lied öffnen – die CCLI-Nummer wird dann automatisch übernommen.";
    }

    /// <summary>Lädt das nächste Datenbank-Lied ohne CCLI-Nummer vor und springt zur Suche.</summary>
    private async Task NextUncatalogedAsync()
    {
        if (NextUncatalogedProvider is null) return;
        string? next;
        // Errors from the provider are shown in the status line and stop here without navigating.
        try { next = await NextUncatalogedProvider(); }
        catch (Exception ex) { StatusText.Text = "Fehler: " + ex.Message; return; }
        if (string.IsNullOrWhiteSpace(next))
        {
            TermLabel.Text = "Keine weiteren Lieder ohne CCLI-Nummer.";
            StatusText.Text = "Es gibt kein Datenbank-Lied mehr ohne CCLI-Nummer.";
            return;
        }
        // The old number is cleared before the next song, so it cannot be returned for the new
        // one.
        _detectedNumber = null;
        NumberBox.Text = "";
        Navigate(next);
    }

    /// <summary>Blendet SongSelects Navigations-Seitenleiste aus – nur Darstellung; Ergebnisliste
    /// und Download-Funktionen bleiben unverändert.</summary>
    private async Task InjectHideNavAsync()
    {
        if (Web.CoreWebView2 is null) return;
        // The style element gets a fixed id, and the script checks for that id first, so repeated
        // injection after each navigation adds only one element.
        var js = "(function(){try{if(!document.getElementById('ssm-hide')){var s=document.createElement('style');"
            + "s.id='ssm-hide';s.textContent="
            + JsonSerializer.Serialize(":root{--nav-width:0px!important;--max-nav-width:0px!important;--mobile-nav-width:0px!important}#SiteNav{display:none!important}#MobileNavButton{display:none!important}")
            + ";(document.head||document.documentElement).appendChild(s);}}catch(e){}})()";
        try { await Web.CoreWebView2.ExecuteScriptAsync(js); } catch { }
    }

    /// <summary>Nach jedem vollständigen Laden: Seitenleiste ausblenden, Nummer erkennen und – auf einer
    /// SongSelect-Seite (außer Anmeldung) – eine ausstehende Suche starten bzw. den Suchbegriff ins Suchfeld schreiben.</summary>
    private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Works from the browser's current Source address and does not read the event arguments.
        if (Web.CoreWebView2 is null) return;
        var url = Web.CoreWebView2.Source ?? "";
        await InjectHideNavAsync();
        DetectNumber(url);
        var onSongSelect = url.Contains("songselect.ccli.com", StringComparison.OrdinalIgnoreCase)
            && !url.Contains("/account/signin", StringComparison.OrdinalIgnoreCase)
            && !url.Contains("profile.ccli.com", StringComparison.OrdinalIgnoreCase);
        // A pending term wins. Navigate runs the search, and this navigation ends here.
        if (onSongSelect && _pendingTerm.Length > 0)
        {
            Navigate(_pendingTerm);
            return;
        }
        // Zurück zur Ergebnisliste: den zuletzt gesuchten Begriff wiederherstellen.
        if (onSongSelect && _lastSearch.Length > 0
            && url.Contains("search=", StringComparison.OrdinalIgnoreCase))
        {
            await EnsureBoxAsync(_lastSearch);
        }
    }

    /// <summary>Ist die URL die eines einzelnen Liedes (…/songs/&lt;nummer&gt;/…), die Nummer daraus erkennen.</summary>
    private void OnHistoryChanged(object? sender, object e)
    {
        var url = Web.CoreWebView2?.Source ?? "";
        InjectHideNavAsync();
        DetectNumber(url);
    }

    private void DetectNumber(string url)
    {
        // In import mode no number is collected, so detection is skipped.
        if (_importMode)
            return;
        var m = CcliInUrl.Match(url);
        if (m.Success)
            SetNumber(m.Groups[1].Value);
    }

    /// <summary>
    /// Redirects every download into a fixed folder under the system temp path, keeping the
    /// suggested file name. "songselect.txt" is used when the name is empty.
    /// </summary>
    private void OnDownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "Cantivo", "ccli-online");
            Directory.CreateDirectory(dir);
            var fileName = Path.GetFileName(e.ResultFilePath);
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = "songselect.txt";
            e.ResultFilePath = Path.Combine(dir, fileName);

            var op = e.DownloadOperation;
            // StateChanged fires for several states; only Completed continues to the import.
            op.StateChanged += async (_, _) =>
            {
                if (op.State != CoreWebView2DownloadState.Completed)
                    return;
                var filePath = op.ResultFilePath;
                // Files without a .txt ending are not imported, and neither is any file when no
                // ImportHandler is set. Both cases show the same "skipped" message.
                if (string.IsNullOrWhiteSpace(filePath) || !filePath.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
                    || ImportHandler is null)
                {
                    StatusText.Text = "Heruntergeladene Datei ist kein CCLI-.txt – übersprungen.";
                    return;
                }
                StatusText.Text = "Importiere " + Path.GetFileName(filePath) + " …";
                // The string the handler returns becomes the status text.
                try { StatusText.Text = await ImportHandler(filePath); }
                catch (Exception ex) { StatusText.Text = "Importfehler: " + ex.Message; }
            };
        }
        catch (Exception ex)
        {
            StatusText.Text = "Download-Fehler: " + ex.Message;
        }
    }

    /// <summary>Versucht die CCLI-Nummer aus der aktuellen Adresse oder dem Seitentext zu lesen.</summary>
    private async Task ReadNumberFromPageAsync()
    {
        if (Web.CoreWebView2 is null) return;
        try
        {
            var url = Web.CoreWebView2.Source ?? "";
            var um = CcliInUrl.Match(url);
            // A number in the URL is taken first, and the page text is read only when the URL has
            // none.
            if (um.Success) { SetNumber(um.Groups[1].Value); return; }
            var raw = await Web.CoreWebView2.ExecuteScriptAsync("document.body ? document.body.innerText : ''");
            // The script result arrives JSON-encoded, so it is deserialised back to plain text. A
            // page without a body yields "".
            var text = JsonSerializer.Deserialize<string>(raw) ?? "";
            var m = CcliOnPage.Match(text);
            if (m.Success) { SetNumber(m.Groups[1].Value); return; }
            StatusText.Text = "Keine CCLI-Nummer erkannt – bitte ein einzelnes Lied öffnen oder Nummer manuell eintragen.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Auslesen fehlgeschlagen: " + ex.Message;
        }
    }

    private void SetNumber(string number)
    {
        // Finding the same number again changes nothing, so the status text is not rewritten on
        // every navigation.
        if (_detectedNumber == number) return;
        _detectedNumber = number;
        // A new number overwrites whatever the user typed into the box.
        NumberBox.Text = number;
        StatusText.Text = "CCLI-Nummer erkannt: " + number + " – „Nummer übernehmen“ speichert sie.";
    }

    private static string? Digits(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Keeps only digit characters. For example, "CCLI 12-345" gives "12345", while "abc" or
        // blank input gives null.
        var d = new string(s.Where(char.IsDigit).ToArray());
        return d.Length > 0 ? d : null;
    }
}
