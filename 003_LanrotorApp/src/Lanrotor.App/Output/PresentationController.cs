/*
 * Drives the projector output: Start builds a stage Grid the size of the chosen monitor, scales it
 * into a topmost borderless window with a Viewbox, and opens it black. Show sets the stage
 * background from the profile, reveals the SlideSurface with the slide, positions its text band
 * and plays the profile's transition; Black hides the surface again. A second borderless window
 * owned by the first hosts video: AttachMediaIfNeeded binds its handle to the player before
 * ShowVideo makes it visible. Show, Black and the video methods return early until Start has run
 * or after Close has cleared the fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Lanrotor.App.Presentations;
using Lanrotor.Core.Presentations;
using Lanrotor.Domain;

namespace Lanrotor.App.Output;

/// <summary>
/// The beamer: a borderless output window on the profile's target monitor holding a
/// <see cref="SlideSurface"/>. The text band sits at <see cref="DisplayProfile.VerticalPositionPercent"/>;
/// slide changes animate the surface's text layer. Videos of presentation blocks play in a
/// second borderless window over the beamer, bound to the LibVLC player through its window handle.
/// </summary>
public sealed class PresentationController
{
    private Window? _window;
    private Window? _videoWindow;
    private Grid? _stage;
    private SlideSurface? _surface;
    private DisplayProfile? _profile;
    private MonitorInfo? _monitor;
    private IReadOnlyList<Slide> _song = Array.Empty<Slide>();

    /// <summary>Media player of presentation blocks (audio/video).</summary>
    public PresentationMediaService? Media { get; set; }

    /// <summary>
    /// False before Start and after Close, because _window is then null.
    /// </summary>
    public bool IsLive => _window is { IsVisible: true };

    /// <summary>Opens (or re-opens) the output window on the profile's target monitor.</summary>
    public void Start(DisplayProfile profile)
    {
        // Closing first lets Start run again for another profile or monitor without leaving the
        // previous windows open.
        Close();
        _profile = profile;
        var monitors = MonitorService.GetMonitors();
        // Falls back in order to the saved monitor, the first non-primary monitor, any monitor,
        // then an assumed 1920x1080 primary, so _monitor is never null after Start.
        _monitor = MonitorService.Find(profile.TargetMonitorId)
                   ?? monitors.FirstOrDefault(m => !m.IsPrimary) ?? monitors.FirstOrDefault()
                   ?? new MonitorInfo { Width = 1920, Height = 1080, IsPrimary = true };

        _surface = new SlideSurface { Profile = profile, MonitorWidth = _monitor.Width, MonitorHeight = _monitor.Height,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
        // The stage keeps the monitor's pixel size and clips; the Viewbox fills the window with
        // it, so placement maths works in monitor units.
        _stage = new Grid { Width = _monitor.Width, Height = _monitor.Height, ClipToBounds = true };
        _stage.Children.Add(_surface);
        _window = BorderlessWindow("Cantivo – Beamer");
        _window.Content = new Viewbox { Stretch = Stretch.Fill, Child = _stage };
        _window.Show();
        Black();
    }

    /// <summary>Slides of the song now in the editor; the beamer keeps showing what it shows until <see cref="Show"/>.</summary>
    public void SetSong(IEnumerable<Slide> slides) => _song = slides.ToList();

    public void Show(Slide slide)
    {
        if (_surface is null || _stage is null || _profile is null) return;
        // The background is rebuilt on every Show, so profile changes appear with the next slide.
        _stage.Background = StageBackground(_profile);
        _surface.Visibility = Visibility.Visible;
        _surface.Slide = slide;
        Place();
        Animate(_surface.AnimationTarget, _profile.TextTransition, _profile.TransitionMs);
    }

    /// <summary>Black screen: nothing but black on the beamer.</summary>
    public void Black()
    {
        if (_surface is null || _stage is null) return;
        // Hidden rather than Collapsed keeps the surface's layout slot.
        _surface.Visibility = Visibility.Hidden;
        _stage.Background = Brushes.Black;
    }

    public void Close()
    {
        HideVideo();
        _videoWindow?.Close();
        _window?.Close();
        _videoWindow = null;
        _window = null;
        _surface = null;
        _stage = null;
    }

    /// <summary>Binds the LibVLC player to the video window over the beamer.</summary>
    public void AttachMediaIfNeeded()
    {
        // Gives up when the beamer is not open, Media is null or EnsurePlayer returns null.
        if (_window is null || Media?.EnsurePlayer() is not { } player) return;
        if (_videoWindow is null)
        {
            _videoWindow = BorderlessWindow("Cantivo – Video");
            // Owned by the beamer, so it stays above it and closes with it.
            _videoWindow.Owner = _window;
        }
        // EnsureHandle creates the native window without showing it, so the player can bind before
        // ShowVideo; the handle is reassigned only when it changed, e.g. after a new Start.
        var hwnd = new WindowInteropHelper(_videoWindow).EnsureHandle();
        if (player.Hwnd != hwnd) player.Hwnd = hwnd;
    }

    public void ShowVideo()
    {
        if (_videoWindow is null || _window is null) return;
        _videoWindow.Show();
    }

    public void HideVideo() => _videoWindow?.Hide();

    private Window BorderlessWindow(string title)
    {
        var w = new Window
        {
            Title = title, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            Topmost = true, Background = Brushes.Black, WindowStartupLocation = WindowStartupLocation.Manual,
        };
        // Needs _monitor chosen by Start; the window is moved to the monitor's bounds as soon as
        // its native handle exists, before it is shown.
        var m = _monitor!;
        w.SourceInitialized += (_, _) =>
            PresentationInterop.MoveWindow(new WindowInteropHelper(w).Handle, new ScreenBounds(m.X, m.Y, m.Width, m.Height));
        return w;
    }

    /// <summary>Text band centred at VerticalPositionPercent of the monitor height (kept on screen).</summary>
    private void Place()
    {
        if (_surface is null || _monitor is null || _profile is null) return;
        // An unset (auto) Height is NaN and counts as 0.
        double h = double.IsNaN(_surface.Height) ? 0 : _surface.Height;
        // Example: 1080 high monitor, 75 percent, 200 high surface gives 810 - 100 = 710, kept
        // within 0..880; Math.Max(0, ...) stops Math.Clamp from throwing when the surface is
        // taller than the monitor.
        double top = _monitor.Height * _profile.VerticalPositionPercent / 100.0 - h / 2;
        _surface.Margin = new Thickness(0, Math.Clamp(top, 0, Math.Max(0, _monitor.Height - h)), 0, 0);
    }

    private static Brush StageBackground(DisplayProfile p)
    {
        try
        {
            // Image mode without a path falls to the colour string; an unparsable colour or
            // unreadable image gives black instead of failing Show, and OnLoad decodes the file
            // here inside the try.
            return p.BackgroundMode switch
            {
                BackgroundMode.Black => Brushes.Black,
                BackgroundMode.Image when !string.IsNullOrWhiteSpace(p.BackgroundImagePath) =>
                    new ImageBrush(BitmapFrame.Create(new Uri(p.BackgroundImagePath), BitmapCreateOptions.None, BitmapCacheOption.OnLoad)) { Stretch = Stretch.UniformToFill },
                _ => (Brush)new BrushConverter().ConvertFromString(p.BackgroundColor)!,
            };
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or System.IO.IOException) { return Brushes.Black; }
    }

    /// <summary>The transitions BeamerSettingsWindow offers: Hart, Crossfade, FadeUp, FadeDown, Slide, Zoom, Blur.</summary>
    private static void Animate(FrameworkElement target, string transition, int ms)
    {
        // Clearing the previous animation, transform and effect lets a change mid-transition start
        // clean; Hart or a zero duration just shows the text at its base opacity.
        target.BeginAnimation(UIElement.OpacityProperty, null);
        target.RenderTransform = Transform.Identity;
        target.Effect = null;
        if (ms <= 0 || transition == "Hart") return;

        var duration = new Duration(TimeSpan.FromMilliseconds(ms));
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // From's default end of 0 suits offsets and blur that settle at rest.
        DoubleAnimation From(double from, double to = 0) => new(from, to, duration) { EasingFunction = ease };

        // Every animated transition fades in; Crossfade and unknown names are only this fade.
        target.BeginAnimation(UIElement.OpacityProperty, From(0, 1));
        switch (transition)
        {
            case "FadeUp":
            case "FadeDown":
            case "Slide":
                var move = new TranslateTransform();
                target.RenderTransform = move;
                // Slide enters from the right by 8% of the text width; FadeUp rises from 40 units
                // below, FadeDown drops from 40 above.
                if (transition == "Slide") move.BeginAnimation(TranslateTransform.XProperty, From(target.ActualWidth * 0.08));
                else move.BeginAnimation(TranslateTransform.YProperty, From(transition == "FadeUp" ? 40 : -40));
                break;
            case "Zoom":
                var scale = new ScaleTransform();
                target.RenderTransform = scale;
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, From(0.92, 1));
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, From(0.92, 1));
                break;
            case "Blur":
                var blur = new BlurEffect();
                target.Effect = blur;
                blur.BeginAnimation(BlurEffect.RadiusProperty, From(20));
                break;
        }
    }
}
