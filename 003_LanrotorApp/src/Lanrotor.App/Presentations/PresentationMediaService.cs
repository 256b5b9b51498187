/*
 * Plays presentation audio through one lazily created LibVLC MediaPlayer shared by every call, so
 * starting a new file replaces the previous one. EnsurePlayer builds the player on first use and
 * records a failure, so later calls get null instead of retrying. The other members go through the
 * player or do nothing until it exists. Player events are funnelled through Raise into
 * StateChanged. The stored audio device is applied whenever the player is created.
 */
using LibVLCSharp.Shared;

namespace Lanrotor.App.Presentations;

/// <summary>Wiedergabe von Präsentationston im Programm (LibVLCSharp, ohne externe Programme).
/// Ein gemeinsamer Player: der nächste Titel bricht den vorigen ab; Stop/Pause unterbrechen die Musik.</summary>
public sealed class PresentationMediaService : IDisposable
{
    private LibVLC? _libvlc;
    private MediaPlayer? _player;
    private string? _audioDeviceId;
    private bool _initFailed;

    public event EventHandler? StateChanged;

    public bool IsInitialized => _player is not null;
    public bool IsPlaying => _player?.IsPlaying ?? false;
    public bool IsPaused => _player is not null && _player.State == VLCState.Paused;
    public bool CanControl => _player is not null;
    public bool IsUnavailable => _initFailed;

    /// <summary>Player (zum Anbinden des Videoelements). null = LibVLC ist auf diesem PC nicht verfügbar.</summary>
    public MediaPlayer? EnsurePlayer()
    {
        if (_player is not null) return _player;
        // After one failed initialization this instance never retries; IsUnavailable reports that
        // case.
        if (_initFailed) return null;
        try
        {
            LibVLCSharp.Shared.Core.Initialize();
            _libvlc = new LibVLC("--no-video-title-show", "--quiet");
            _player = new MediaPlayer(_libvlc);
            // All four state events go through Raise, so subscribers see a single StateChanged.
            _player.EndReached += (_, _) => Raise();
            _player.Playing += (_, _) => Raise();
            _player.Paused += (_, _) => Raise();
            _player.Stopped += (_, _) => Raise();
            ApplyDevice();
            return _player;
        }
        catch
        {
            _initFailed = true;
            return null;
        }
    }

    /// <summary>Verfügbare Audio-Ausgabegeräte: (Kennung, Beschreibung).</summary>
    public IReadOnlyList<(string Id, string Description)> AudioDevices()
    {
        try
        {
            var devs = EnsurePlayer()?.AudioOutputDeviceEnum;
            if (devs is null) return Array.Empty<(string, string)>();
            // The description falls back to the identifier, and entries without an identifier are
            // dropped.
            return devs.Select(d => (d.DeviceIdentifier ?? "", !string.IsNullOrWhiteSpace(d.Description) ? d.Description : d.DeviceIdentifier ?? ""))
                       .Where(d => !string.IsNullOrWhiteSpace(d.Item1))
                       .ToList();
        }
        catch { return Array.Empty<(string, string)>(); }
    }

    /// <summary>Audio-Ausgabegerät (wie bei Liedern). Leer = Systemvorgabe.</summary>
    public void SetAudioDevice(string deviceId)
    {
        // The id is stored even before a player exists, so creating the player applies it. An
        // empty id skips the call, so a device already set on the player stays in effect.
        _audioDeviceId = deviceId;
        ApplyDevice();
    }

    private void ApplyDevice()
    {
        if (_player is null || string.IsNullOrWhiteSpace(_audioDeviceId)) return;
        try { _player.SetOutputDevice(_audioDeviceId); } catch { }
    }

    public void Play(string filePath, bool loop = false)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return;
        var player = EnsurePlayer();
        if (player is null || _libvlc is null) return;
        try
        {
            using var media = new Media(_libvlc, filePath, FromType.FromPath);
            // This asks VLC to repeat the input 65535 times, which in practice loops the track.
            if (loop) media.AddOption(":input-repeat=65535");
            player.Play(media);
        }
        catch { }
    }

    public void Pause()
    {
        if (_player is { CanPause: true }) _player.SetPause(true);
    }

    /// <summary>Pause aufheben oder von vorn starten, wenn der Titel zu Ende ist.</summary>
    public void Resume()
    {
        if (_player is null) return;
        if (_player.State == VLCState.Paused) { _player.SetPause(false); return; }
        // When the track has ended or been stopped, Play starts the current media again from the
        // beginning.
        if (!_player.IsPlaying) _player.Play();
    }

    /// <summary>Pause ↔ Wiedergabe.</summary>
    public void TogglePlay()
    {
        if (_player is null) return;
        // The check uses IsPlaying, so a stopped or ended track goes to Resume and restarts.
        if (_player.IsPlaying) Pause(); else Resume();
    }

    public void Stop()
    {
        try { _player?.Stop(); } catch { }
    }

    /// <summary>Von vorn abspielen.</summary>
    public void Restart()
    {
        if (_player is null) return;
        // The order is stop, rewind to zero, then play again.
        try { _player.Stop(); _player.Time = 0; _player.Play(); } catch { }
    }

    private void Raise()
    {
        var app = System.Windows.Application.Current;
        // Without a WPF Application, handlers run synchronously on the calling thread. Otherwise
        // they are queued asynchronously on the UI dispatcher.
        if (app is null) { StateChanged?.Invoke(this, EventArgs.Empty); return; }
        app.Dispatcher.BeginInvoke(new Action(() => StateChanged?.Invoke(this, EventArgs.Empty)));
    }

    /// <summary>Stoppt den Ton und gibt Player und LibVLC frei.</summary>
    public void Dispose()
    {
        try { _player?.Stop(); } catch { }
        try { _player?.Dispose(); } catch { }
        try { _libvlc?.Dispose(); } catch { }
        // Clearing these fields makes IsInitialized false. Because _initFailed is untouched, a
        // later EnsurePlayer call would build a new player.
        _player = null;
        _libvlc = null;
    }
}
