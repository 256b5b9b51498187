/*
 * Runs the update check after startup once per instance. It asks the update service for a newer
 * release and records the check time. It skips the prompt when the user deferred this version
 * within the last 24 hours, and otherwise shows a modal dialog. Installing shuts the application
 * down, while deferring stores the version and a 24-hour deadline. Any failure ends the check
 * silently.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Lanrotor.App.Views;
using Lanrotor.Core.Settings;
using Lanrotor.Core.Updates;

namespace Lanrotor.App.Services;

public sealed class AppUpdateCoordinator
{
  private readonly IAppUpdateService _service;
  private readonly SettingsStore _settings;
  private bool _alreadyChecked;

  public AppUpdateCoordinator(IAppUpdateService service, SettingsStore settings)
  {
    _service = service;
    _settings = settings;
  }

  public async Task CheckAfterStartupAsync(Window owner)
  {
    // The flag is set before the first await, so a second call made during the check also returns
    // at once.
    if (_alreadyChecked) return;
    _alreadyChecked = true;

    UpdateManifest? manifest;
    try { manifest = await _service.CheckForUpdateAsync(); }
    catch { return; }
    if (manifest is null) return;

    AppSettings settings;
    try { settings = _settings.Load(); }
    catch { return; }

    settings.LastUpdateCheckUtc = DateTimeOffset.UtcNow;
    if (IsDeferred(settings, manifest.Version))
    {
      TrySave(settings);
      return;
    }

    TrySave(settings);

    var window = new UpdateAvailableWindow(manifest, _service)
    {
      Owner = owner
    };

    var result = window.ShowDialog();
    if (window.InstallerStarted && result == true)
    {
      settings.DeferredUpdateVersion = null;
      settings.DeferredUpdateUntilUtc = null;
      TrySave(settings);
      Application.Current.Shutdown();
      return;
    }

    if (window.Deferred)
    {
      settings.DeferredUpdateVersion = manifest.Version;
      settings.DeferredUpdateUntilUtc = DateTimeOffset.UtcNow.AddHours(24);
      TrySave(settings);
    }
  }

  private static bool IsDeferred(AppSettings settings, string version)
  {
    if (string.IsNullOrWhiteSpace(settings.DeferredUpdateVersion)) return false;
    if (settings.DeferredUpdateUntilUtc is not { } until) return false;
    if (DateTimeOffset.UtcNow >= until) return false;

    if (!AppVersion.TryParse(version, out var incoming)) return false;
    if (!AppVersion.TryParse(settings.DeferredUpdateVersion, out var deferred)) return false;
    // A release newer than the deferred one breaks through the deferral, while the same or an
    // older version stays hidden until the deadline.
    return incoming <= deferred;
  }

  private void TrySave(AppSettings settings)
  {
    try { _settings.Save(settings); }
    catch { /* Speicherfehler dürfen den Start nicht blockieren. */ }
  }
}
