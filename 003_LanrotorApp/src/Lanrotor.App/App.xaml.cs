/*
 * Wires up the application at startup: data folder, license, cloud connection, SQLite-backed
 * repositories, sync, importer, settings, view model and main window. The order matters. A license
 * dialog may appear before MainWindow is assigned, and the update coordinator exists only after
 * the window is shown. Follow-up work is queued on the dispatcher at ApplicationIdle: an initial
 * cloud refresh when connected, the license hint, and a direct CCLI import of .txt start
 * arguments. The update check runs once after the main window first renders, after a short delay.
 * License, Cloud and Sync are exposed as static properties for other code.
 */
using System;
using Lanrotor.App.Services;
using Lanrotor.App.ViewModels;
using Lanrotor.Core.Cloud;
using Lanrotor.Core.Import;
using Lanrotor.Core.Settings;
using Lanrotor.Data;
using Lanrotor.Licensing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace Lanrotor.App
{
    public partial class App : Application
    {
        /// <summary>
        /// Disposed in OnExit.
        /// </summary>
        private readonly AppUpdateService _updateService = new();
        /// <summary>
        /// Null until the main window has been shown; the ContentRendered handler checks for this.
        /// </summary>
        private AppUpdateCoordinator? _updateCoordinator;

        /// <summary>
        /// Assigned at the start of OnStartup; reading it earlier yields null despite the
        /// non-nullable type.
        /// </summary>
        public static LicenseManager License { get; private set; } = null!;

        /// <summary>Cloud-Verbindung.</summary>
        public static CloudConnectionService? Cloud { get; private set; }

        /// <summary>Synchronisations-Dienst zum Cloud-Speicher.</summary>
        public static CloudSyncService? Sync { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            string root = Lanrotor.Core.AppPaths.Root;
            // Creates the folder if missing, before the license manager, database and settings use
            // paths inside it.
            Directory.CreateDirectory(root);

            License = new LicenseManager(root);
            // Must follow the License assignment, because TryActivateFromInstallFolder reads
            // License.Current.
            TryActivateFromInstallFolder();
            var firebase = new FirebaseRestClient();
            Cloud = new CloudConnectionService(firebase, root);

            var factory = new LanrotorDbContextFactory(Path.Combine(root, "lanrotor.db"));
            // One context instance is shared by the song and plan repositories and, through them,
            // by sync and the importer.
            LanrotorDbContext db = factory.Create();
            var repo = new SongRepository(db);
            var planRepo = new PlanRepository(db);
            Sync = new CloudSyncService(firebase, Cloud, repo, new CloudStateStore(root), planRepo,
                new FirebaseStorageClient(), new ImageCache(root),
                new Lanrotor.App.Presentations.PresentationBlobStore());
            var importer = new SongImporter(repo, new Lanrotor.Core.Sng.SngParser());
            var settings = new SettingsStore(Path.Combine(root, "settings.json"));

            var vm = new LiedmasterViewModel(repo, importer, planRepo, settings)
            {
                License = License,
                Cloud = Cloud,
                Sync = Sync,
            };

            var window = new MainWindow { DataContext = vm };
            // Erst jetzt ist das Hauptfenster bekannt (ein Lizenzdialog davor darf das Programm nicht beenden).
            MainWindow = window;
            // Set only now, so closing the main window ends the application while any earlier
            // dialog could not.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Lets the view model do its own cleanup when the main window closes.
            window.Closed += (_, _) => vm.Shutdown();
            window.Show();
            _updateCoordinator = new AppUpdateCoordinator(_updateService, settings);

            // The handler unsubscribes itself, so the update check starts only on the first
            // render.
            window.ContentRendered += OnMainWindowContentRendered;

            vm.UpdateCloudStatus();

            // The connection state is checked once here; connecting later does not trigger this
            // automatic refresh.
            if (Cloud.IsConnected)
            {
                // Automatisch einmal synchronisieren.
                // Wie „☁ Abgleichen“: Abgleich, Status, Bibliothek und gespeicherte Pläne.
                window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => vm.CloudRefreshCommand.Execute(null)));
            }

            // Lizenzhinweis beim Start.
            window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => ShowLicenseStartupHint(window));

            // Startargumente: .txt-Dateien → direkter CCLI-Import.
            string[] txtArgs = e.Args
                .Where(a => a.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // Arguments are matched case-insensitively by extension, so "LIED.TXT" is imported;
            // any other argument is ignored.
            if (txtArgs.Length > 0)
                window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => vm.ImportCcliPaths(txtArgs));
        }

        /// <summary>
        /// Aktiviert eine mitgelieferte Lizenzdatei neben der EXE, solange noch keine Lizenz aktiv ist.
        /// </summary>
        private static void TryActivateFromInstallFolder()
        {
            // An already licensed installation never looks for a bundled file.
            if (License.Current.IsLicensed) return;
            try
            {
                // Only the first *.prxlic file found next to the executable is used.
                string? file = Directory
                    .EnumerateFiles(AppContext.BaseDirectory, "*.prxlic")
                    .FirstOrDefault();
                if (file is null) return;
                // The dialog result is ignored; later code reads License.Current to see whether
                // activation worked.
                new ActivationWindow(License, file).ShowDialog();
            }
            catch { /* Ordner nicht lesbar – Start fortsetzen */ }
        }

        /// <summary>Prüft nach dem Anzeigen des Hauptfensters, ob eine neuere Version verfügbar ist.</summary>
        private async void OnMainWindowContentRendered(object? sender, EventArgs e)
        {
            if (sender is not Window window) return;

            // Unsubscribes before the first await, so a second ContentRendered cannot start
            // another check.
            window.ContentRendered -= OnMainWindowContentRendered;

            try
            {
                // Waits 1.2 seconds after the first render before the update check begins.
                await System.Threading.Tasks.Task.Delay(1200);

                if (_updateCoordinator is not null)
                    await _updateCoordinator.CheckAfterStartupAsync(window);
            }
            catch
            {
                // Updateprüfung darf den Programmstart nie blockieren.
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _updateService.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// Shows at most one message box, chosen by license state; every other state shows nothing.
        /// </summary>
        private static void ShowLicenseStartupHint(Window owner)
        {
            var st = License.Current;
            switch (st.State)
            {
                // Warns only for a valid, non-lifetime license that has a known day count of 30 or
                // fewer. Math.Max clamps a negative count, so days = -2 is shown as 0 days.
                case LicenseState.Valid when st.Type != LicenseType.Lifetime &&
                    st.DaysUntilExpiry is { } days && days <= 30:
                    MessageBox.Show(owner,
                        $"Ihre Cantivo-Lizenz läuft am {st.ExpiresUtc!.Value.ToLocalTime():dd.MM.yyyy} aus " +
                        $"(in {Math.Max(0, days)} Tagen).\n\nBitte rechtzeitig verlängern.",
                        "Lizenz läuft bald ab", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                // Shows both the original expiry and the end of the grace period taken from
                // EffectiveEndUtc.
                case LicenseState.SupporterGrace:
                    MessageBox.Show(owner,
                        $"Ihr Unterstützerpaket ist am {st.ExpiresUtc!.Value.ToLocalTime():dd.MM.yyyy} abgelaufen.\n" +
                        $"Kulanzzeit noch bis {st.EffectiveEndUtc!.Value.ToLocalTime():dd.MM.yyyy}.\n\n" +
                        "Alle Funktionen bleiben kostenlos nutzbar. Ein eigener Hinweistext wird nach der " +
                        "Kulanzzeit wieder durch den Standardhinweis ersetzt. Danke für deine Unterstützung – gern verlängern.",
                        "Unterstützerpaket abgelaufen", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                case LicenseState.SupporterExpired:
                    MessageBox.Show(owner,
                        "Dein Unterstützerpaket ist abgelaufen. Cantivo bleibt vollständig und kostenlos nutzbar.\n\n" +
                        "Ein eigener Hinweistext wird wieder durch den Standardhinweis „RalveNia · Liedmaster“ ersetzt. " +
                        "Du kannst jederzeit in den Einstellungen ein neues Paket aktivieren.",
                        "Unterstützerpaket abgelaufen", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
            }
        }
    }
}
