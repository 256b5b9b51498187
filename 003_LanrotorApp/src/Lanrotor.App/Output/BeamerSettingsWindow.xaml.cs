/*
 * Runs a settings dialog that edits one shared DisplayProfile in place and reports through
 * StartRequested whether the output should be shown. The constructor wires every slider to its
 * value label. OnLoaded reads the monitor list, chooses a target monitor, fills the combo boxes
 * and copies the profile into the controls. The monitor canvas draws all screens at scale, and
 * clicking a screen changes _selectedId and clamps the height slider to that screen. Resets and
 * profile switches write into _profile at once, while OnStart copies all remaining control values
 * back before closing with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Lanrotor.Core.Settings;
using Lanrotor.Domain;

namespace Lanrotor.App.Output;

/// <summary>
/// Presentation setup dialogue (PC monitor layout). Choose how the Lanrotor
/// window appears on a monitor: layout template, height, background
/// (black / colour / image) and which monitor it goes to. On Start the chosen
/// settings are written into the shared <see cref="DisplayProfile"/>.
/// </summary>
public partial class BeamerSettingsWindow : Window
{
    /// <summary>
    /// Value is what the profile stores and Label is what the combo shows. Combo indexes map
    /// straight back to this array, so its order must match the ItemsSource order.
    /// </summary>
    private static readonly (string Value, string Label)[] Templates =
    {
        ("ModernFlow", "Modern Flow"),
        ("KlarPetrol", "Klar Petrol"),
        ("KreuzShard", "Kreuz-Shard"),
        ("DiagonalBand", "Diagonal-Band"),
        ("HellMinimal", "Hell / Minimal"),
        ("FotoOverlay", "Foto-Overlay (Bild)"),
    };

    // How verse changes look.
    private static readonly (string Value, string Label)[] Transitions =
    {
        ("Hart", "Hart / Cut"),
        ("Crossfade", "Crossfade"),
        ("FadeUp", "Fade + Aufwärts"),
        ("FadeDown", "Fade + Abwärts"),
        ("Slide", "Slide seitlich"),
        ("Zoom", "Zoom"),
        ("Blur", "Blur-Blende"),
    };

    /// <summary>
    /// This is the caller's instance, changed in place, so the caller sees every edit without a
    /// copy being returned.
    /// </summary>
    private readonly DisplayProfile _profile;
    /// <summary>
    /// When null, the profile picker is never filled or wired.
    /// </summary>
    private readonly SettingsStore? _settings;
    /// <summary>
    /// Stays empty until OnLoaded, so every lookup before then finds no monitor.
    /// </summary>
    private IReadOnlyList<MonitorInfo> _monitors = Array.Empty<MonitorInfo>();
    /// <summary>
    /// Id of the highlighted monitor, or null when the profile has no target and no monitor exists.
    /// </summary>
    private string? _selectedId;

    /// <summary>True when the user chose Start (OK) rather than Cancel, so the
    /// caller knows whether to show the Lanrotor output.</summary>
    public bool StartRequested { get; private set; }

    /// <summary>
    /// Only stores state and attaches handlers; anything that needs monitors or a laid-out canvas
    /// waits for Loaded.
    /// </summary>
    public BeamerSettingsWindow(DisplayProfile profile, SettingsStore? settings = null)
    {
        // No Owner: the setup dialogue is free-standing.
        InitializeComponent();
        _profile = profile;
        _settings = settings;
        _selectedId = profile.TargetMonitorId;
        Loaded += OnLoaded;
        // A height change can open or close the black band, so the vertical-position enable state
        // is rechecked along with the label.
        HeightSlider.ValueChanged += (_, _) => { UpdateHeightLabel(); UpdateVPosState(); };
        VPosSlider.ValueChanged += (_, _) => VPosValue.Text = VPosText((int)VPosSlider.Value);
        DurationSlider.ValueChanged += (_, _) => DurationValue.Text = $"{(int)DurationSlider.Value} ms";
        BadgeSizeSlider.ValueChanged += (_, _) => { BadgeSizeValue.Text = $"{(int)BadgeSizeSlider.Value} px"; UpdateBadgePreview(); };
        BadgeMarginSlider.ValueChanged += (_, _) => { BadgeMarginValue.Text = $"{(int)BadgeMarginSlider.Value} px"; UpdateBadgePreview(); };
        BadgeHPosSlider.ValueChanged += (_, _) => { BadgeHPosValue.Text = BadgeHText((int)BadgeHPosSlider.Value); UpdateBadgePreview(); };
        TitleMaxSlider.ValueChanged += (_, _) => TitleMaxValue.Text = $"{(int)TitleMaxSlider.Value} px";
        TitleMinSlider.ValueChanged += (_, _) => TitleMinValue.Text = $"{(int)TitleMinSlider.Value} px";
        TextMaxSlider.ValueChanged += (_, _) => TextMaxValue.Text = $"{(int)TextMaxSlider.Value} px";
        TextMinSlider.ValueChanged += (_, _) => TextMinValue.Text = $"{(int)TextMinSlider.Value} px";
        BgImageButton.Click += OnPickImage;
        ResetAllButton.Click += OnResetAll;
        // StartRequested stays false on this path.
        CancelButton.Click += (_, _) => { DialogResult = false; Close(); };
        StartButton.Click += OnStart;
    }

    /// <summary>
    /// Reset a single value to its factory default (per-row "↺").
    /// </summary>
    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // The row to reset is named by the button's string Tag; any other sender or tag does
        // nothing.
        if (sender is not Button btn || btn.Tag is not string which) return;
        // The defaults object is used only as a source of values to copy into _profile.
        var d = DisplayProfile.Defaults();
        switch (which)
        {
            // Only this row's controls are reset; other edits not yet applied stay.
            case "Template": _profile.Template = d.Template; TemplateCombo.SelectedIndex = Array.FindIndex(Templates, t => t.Value == d.Template); break;
            // Setting a slider fires its ValueChanged handler, which also rewrites the value
            // label.
            case "Height": _profile.ContentHeight = d.ContentHeight; HeightSlider.Value = d.ContentHeight; break;
            case "VPos": _profile.VerticalPositionPercent = d.VerticalPositionPercent; VPosSlider.Value = d.VerticalPositionPercent; break;
            case "Background": _profile.BackgroundMode = d.BackgroundMode; _profile.BackgroundColor = d.BackgroundColor; _profile.BackgroundImagePath = d.BackgroundImagePath;
                BgColorBox.Text = d.BackgroundColor; BgColorRadio.IsChecked = d.BackgroundMode == BackgroundMode.Color;
                BgImageRadio.IsChecked = d.BackgroundMode == BackgroundMode.Image; BgBlackRadio.IsChecked = d.BackgroundMode == BackgroundMode.Black; break;
            case "Transition": _profile.TextTransition = d.TextTransition; _profile.TransitionMs = d.TransitionMs;
                TransitionCombo.SelectedIndex = Array.FindIndex(Transitions, t => t.Value == d.TextTransition); DurationSlider.Value = d.TransitionMs; break;
            case "BadgeSize": _profile.BadgeSize = d.BadgeSize; BadgeSizeSlider.Value = d.BadgeSize; break;
            case "BadgeMargin": _profile.BadgeMargin = d.BadgeMargin; BadgeMarginSlider.Value = d.BadgeMargin; break;
            case "BadgeHPos": _profile.BadgeHorizontalPercent = d.BadgeHorizontalPercent; BadgeHPosSlider.Value = d.BadgeHorizontalPercent; break;
            case "TitleMax": _profile.TitleFontMax = d.TitleFontMax; TitleMaxSlider.Value = d.TitleFontMax; break;
            case "TitleMin": _profile.TitleFontMin = d.TitleFontMin; TitleMinSlider.Value = d.TitleFontMin; break;
            case "TextMax": _profile.FontMax = d.FontMax; TextMaxSlider.Value = d.FontMax; break;
            case "TextMin": _profile.FontMin = d.FontMin; TextMinSlider.Value = d.FontMin; break;
        }
        // Runs for every known tag, including rows that affect neither the height label nor the
        // badge preview.
        UpdateHeightLabel();
        UpdateBadgePreview();
    }

    /// <summary>
    /// Reset every presentation setting (scale, position, colours, verse
    /// templates, transition, badge, fonts) to factory defaults. Profile name
    /// and target monitor are kept.
    /// </summary>
    private void OnResetAll(object sender, RoutedEventArgs e)
    {
        // Asks for confirmation first, because the whole profile is overwritten in place.
        var result = MessageBox.Show(this,
            "Alle Anzeigewerte auf die Werkseinstellungen zurücksetzen?\n\nProfilname und Zielmonitor bleiben erhalten.",
            "Alles auf Standard", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        _profile.ResetAll();
        // RefreshControlsFromProfile never touches the height slider, so it is set here
        // separately.
        HeightSlider.Value = _profile.ContentHeight;
        RefreshControlsFromProfile();
        UpdateHeightLabel();
        UpdateBadgePreview();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The list is read once, when the window loads; monitor changes after that are not seen.
        _monitors = MonitorService.GetMonitors();
        if (_selectedId == null)
            _selectedId = _monitors.FirstOrDefault(m => !m.IsPrimary)?.Id ?? _monitors.FirstOrDefault()?.Id;

        // Transition choices.
        TransitionCombo.ItemsSource = Transitions.Select(t => t.Label).ToList();

        // Verse layout templates.
        TemplateCombo.ItemsSource = Templates.Select(t => t.Label).ToList();

        // Profile picker — switching profile applies its saved settings.
        ProfileNameBox.Text = _profile.Name;
        if (_settings != null)
        {
            // Only the names are kept for the picker; full profiles are read again when one is
            // picked.
            var names = _settings.Load().Profiles.Select(p => p.Name).ToList();
            ProfileCombo.ItemsSource = names;
            // Matches case-insensitively; with no match SelectedItem is null and nothing is shown
            // as selected.
            ProfileCombo.SelectedItem = names.FirstOrDefault(n => n.Equals(_profile.Name, StringComparison.OrdinalIgnoreCase));
            // Subscribed after SelectedItem is set, so the initial selection does not fire
            // OnProfilePicked and overwrite the profile.
            ProfileCombo.SelectionChanged += OnProfilePicked;
        }

        RefreshControlsFromProfile();
        // The canvas may not be measured yet, in which case DrawMonitors falls back to a 640×220
        // size.
        DrawMonitors();
        // Sets the height slider's maximum from the selected monitor before its value, so the
        // value is not clipped to an older maximum.
        UpdateSelectionInfo(); // also runs the height-slider + VPos-enabled checks
        UpdateVPosState();
    }

    /// <summary>Sync the presentation setup controls with the profile.</summary>
    private void RefreshControlsFromProfile()
    {
        // Covers every control except the height slider, which UpdateSelectionInfo handles.
        BgColorBox.Text = _profile.BackgroundColor;
        BgColorRadio.IsChecked = _profile.BackgroundMode == BackgroundMode.Color;
        BgImageRadio.IsChecked = _profile.BackgroundMode == BackgroundMode.Image;
        BgBlackRadio.IsChecked = _profile.BackgroundMode == BackgroundMode.Black;
        VPosSlider.Value = _profile.VerticalPositionPercent;
        VPosValue.Text = VPosText((int)VPosSlider.Value);
        // Text transition and layout template.
        var ti = Array.FindIndex(Transitions, t => t.Value == _profile.TextTransition);
        // An unknown stored transition falls back to index 1 (Crossfade), and an unknown template
        // falls back to index 0.
        TransitionCombo.SelectedIndex = ti >= 0 ? ti : 1; // default: Crossfade
        var pi = Array.FindIndex(Templates, t => t.Value == _profile.Template);
        TemplateCombo.SelectedIndex = pi >= 0 ? pi : 0;
        DurationSlider.Value = _profile.TransitionMs;
        DurationValue.Text = $"{_profile.TransitionMs} ms";
        BadgeSizeSlider.Value = _profile.BadgeSize;
        BadgeSizeValue.Text = $"{(int)_profile.BadgeSize} px";
        BadgeMarginSlider.Value = _profile.BadgeMargin;
        BadgeMarginValue.Text = $"{_profile.BadgeMargin} px";
        BadgeHPosSlider.Value = _profile.BadgeHorizontalPercent;
        BadgeHPosValue.Text = BadgeHText((int)_profile.BadgeHorizontalPercent);
        TitleMaxSlider.Value = _profile.TitleFontMax;
        TitleMaxValue.Text = $"{(int)_profile.TitleFontMax} px";
        TitleMinSlider.Value = _profile.TitleFontMin;
        TitleMinValue.Text = $"{(int)_profile.TitleFontMin} px";
        TextMaxSlider.Value = _profile.FontMax;
        TextMaxValue.Text = $"{(int)_profile.FontMax} px";
        TextMinSlider.Value = _profile.FontMin;
        TextMinValue.Text = $"{(int)_profile.FontMin} px";
        UpdateBadgePreview();
    }

    /// <summary>
    /// Gives 2 or less as "links" and 98 or more as "rechts"; anything else is shown as a
    /// percentage, e.g. 40 gives "40 %".
    /// </summary>
    private static string BadgeHText(int pct) =>
        pct <= 2 ? "links" : pct >= 98 ? "rechts" : $"{pct} %";

    /// <summary>
    /// Positions the badge pill on the preview canvas from the three badge sliders, scaled down
    /// from full output size.
    /// </summary>
    private void UpdateBadgePreview()
    {
        // Preview canvas is 300 px wide representing 1920 px of output (scale factor = 300/1920).
        const double SCALE = 300.0 / 1920.0;
        double opx = BadgeSizeSlider.Value;
        double m  = BadgeMarginSlider.Value;
        double hp = BadgeHPosSlider.Value / 100.0;

        // For example, a badge size of 64 gives a 10 px number and a 6.2 px label. The floors of 6
        // and 5 keep very small sizes readable.
        BadgePreviewNum.FontSize   = Math.Max(6, opx * SCALE);
        BadgePreviewLabel.FontSize = Math.Max(5, opx * 0.62 * SCALE);

        // Measure pill width (auto-sizes to content).
        BadgePreviewPill.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double pillW = BadgePreviewPill.DesiredSize.Width;

        // Horizontal: left edge → right edge travel (canvas 300 px).
        double travelW = Math.Max(0, 300 - pillW - 2 * m * SCALE);
        double left = m * SCALE + travelW * hp;
        double top  = m * SCALE; // vertical always at the specified margin from top
        Canvas.SetLeft(BadgePreviewPill, left);
        Canvas.SetTop(BadgePreviewPill, top);
    }

    private void OnProfilePicked(object sender, SelectionChangedEventArgs e)
    {
        // Unlike the initial picker match, this lookup uses exact string equality on the name.
        if (_settings is null || ProfileCombo.SelectedItem is not string name) return;
        var p = _settings.Load().Profiles.FirstOrDefault(x => x.Name == name);
        if (p is null) return;
        // Copies into the existing instance rather than replacing it, so the caller's reference
        // picks up the loaded values. The new target monitor then drives the redraw.
        CopyInto(_profile, p);
        _selectedId = _profile.TargetMonitorId;
        ProfileNameBox.Text = _profile.Name;
        RefreshControlsFromProfile();
        DrawMonitors();
        UpdateSelectionInfo();
        UpdateVPosState();
    }

    /// <summary>
    /// Copies each setting from the second argument into the first, one property at a time. A
    /// property added to DisplayProfile is not carried over unless it is listed here.
    /// </summary>
    private static void CopyInto(DisplayProfile t, DisplayProfile s)
    {
        t.Name = s.Name;
        t.TargetMonitorId = s.TargetMonitorId;
        t.ContentHeight = s.ContentHeight;
        t.ContentWidth = s.ContentWidth;
        t.ContentPadding = s.ContentPadding;
        t.VerticalPositionPercent = s.VerticalPositionPercent;
        t.VerticalAlignment = s.VerticalAlignment;
        t.MaxLinesPerSlide = s.MaxLinesPerSlide;
        t.EmergencyMaxLines = s.EmergencyMaxLines;
        t.FontMin = s.FontMin;
        t.FontMax = s.FontMax;
        t.UniformFontPerSong = s.UniformFontPerSong;
        t.LineSpacing = s.LineSpacing;
        t.TitleFontMin = s.TitleFontMin;
        t.TitleFontMax = s.TitleFontMax;
        t.BackgroundMode = s.BackgroundMode;
        t.BackgroundColor = s.BackgroundColor;
        t.BackgroundImagePath = s.BackgroundImagePath;
        t.TextColor = s.TextColor;
        t.AccentColor = s.AccentColor;
        t.Template = s.Template;
        t.TextTransition = s.TextTransition;
        t.TransitionMs = s.TransitionMs;
        t.StageColor = s.StageColor;
        t.BadgeSize = s.BadgeSize;
        t.BadgeMargin = s.BadgeMargin;
        t.BadgeHorizontalPercent = s.BadgeHorizontalPercent;
    }

    /// <summary>
    /// Height in px: up to the selected monitor's own height, so a second
    /// monitor at another resolution can be driven fully. Vertical position is
    /// only adjustable while there is some black band left (height &lt; monitor),
    /// otherwise it would have no room to show as blank.
    /// </summary>
    private void UpdateHeightLabel()
    {
        // Null when _selectedId names no known monitor; the label then shows only the slider
        // value.
        var mon = _monitors.FirstOrDefault(x => x.Id == _selectedId);
        HeightValue.Text = mon == null
            ? $"{(int)HeightSlider.Value} px"
            : $"{(int)HeightSlider.Value} px  (Monitor {mon.Height} px)";
    }

    private void UpdateVPosState()
    {
        var mon = _monitors.FirstOrDefault(x => x.Id == _selectedId);
        // Example: on a 1080 px monitor a height of 1080 disables the slider and 1000 enables it.
        // The −1 margin treats anything within a pixel of full height as full.
        bool canPosition = mon != null && HeightSlider.Value < mon.Height - 1;
        VPosSlider.IsEnabled = canPosition;
        VPosLabel.Opacity = canPosition ? 1.0 : 0.4;
        VPosSlider.Opacity = canPosition ? 1.0 : 0.4;
    }

    /// <summary>
    /// Like BadgeHText, except that exactly 50 reads "Mitte"; e.g. 30 gives "30 %".
    /// </summary>
    private static string VPosText(int pct) =>
        pct <= 2 ? "oben" : pct >= 98 ? "unten" : pct == 50 ? "Mitte" : $"{pct} %";

    // ---------- Monitor layout canvas (all monitors, proportional) ----------

    private void DrawMonitors()
    {
        // Rebuilt from scratch on every call, because each box's highlight is fixed when the box
        // is created.
        MonitorCanvas.Children.Clear();
        if (_monitors.Count == 0) return;

        // ActualWidth and ActualHeight are 0 before layout, so fixed sizes are used until then.
        double cw = MonitorCanvas.ActualWidth > 0 ? MonitorCanvas.ActualWidth : 640;
        double ch = MonitorCanvas.ActualHeight > 0 ? MonitorCanvas.ActualHeight : 220;

        // Virtual desktop bounds across all monitors.
        int minX = _monitors.Min(m => m.X);
        int minY = _monitors.Min(m => m.Y);
        int maxX = _monitors.Max(m => m.X + m.Width);
        int maxY = _monitors.Max(m => m.Y + m.Height);
        double vw = Math.Max(1, maxX - minX);
        double vh = Math.Max(1, maxY - minY);
        const double pad = 10;
        // One scale for both axes keeps proportions. For example, two 1920×1080 screens side by
        // side on a 640×220 canvas give min(620/3840, 200/1080) ≈ 0.161, centred with offX 10 and
        // offY ≈ 22.8.
        double scale = Math.Min((cw - 2 * pad) / vw, (ch - 2 * pad) / vh);
        double offX = (cw - vw * scale) / 2.0;
        double offY = (ch - vh * scale) / 2.0;

        foreach (var m in _monitors)
        {
            double x = offX + (m.X - minX) * scale;
            double y = offY + (m.Y - minY) * scale;
            double w = m.Width * scale;
            double h = m.Height * scale;
            // The selected screen gets the teal fill and a 2 px white border; the others are drawn
            // darker with a 1 px border.
            bool selected = m.Id == _selectedId;

            var box = new Border
            {
                Width = w,
                Height = h,
                Background = new SolidColorBrush(selected ? Color.FromRgb(21, 156, 139) : Color.FromRgb(20, 73, 95)),
                BorderBrush = new SolidColorBrush(selected ? Colors.White : Color.FromRgb(30, 92, 116)),
                BorderThickness = new Thickness(selected ? 2 : 1),
                CornerRadius = new CornerRadius(8),
                Cursor = Cursors.Hand,
                Child = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        new TextBlock { Text = m.FriendlyName, Foreground = Brushes.White, FontSize = 13, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center },
                        new TextBlock { Text = m.ResolutionText + (m.IsPrimary ? " · primär" : ""), Foreground = new SolidColorBrush(Color.FromRgb(205, 217, 221)), FontSize = 11, TextAlignment = TextAlignment.Center },
                    },
                },
            };
            box.MouseLeftButtonUp += (_, _) =>
            {
                // UpdateSelectionInfo resets the slider to the profile's height, so the user's
                // slider value is saved first. It is then restored, capped to the new screen. For
                // example, 900 on a 768 px screen becomes 768.
                double height = HeightSlider.Value;   // keep a height chosen but not yet applied
                _selectedId = m.Id;
                // A redraw is needed to move the highlight to the clicked box.
                DrawMonitors();
                UpdateSelectionInfo();
                HeightSlider.Value = Math.Min(height, m.Height);
            };

            Canvas.SetLeft(box, x);
            Canvas.SetTop(box, y);
            MonitorCanvas.Children.Add(box);
        }
    }

    private void UpdateSelectionInfo()
    {
        var m = _monitors.FirstOrDefault(x => x.Id == _selectedId);
        if (m == null) return;

        SelectedInfo.Text = $"Ausgewählt: {m.FriendlyName} · {m.ResolutionText}";
        // The maximum follows the selected screen, so content can fill a screen at any resolution.
        HeightSlider.Maximum = m.Height;
        // A stored height that is too tall or below the slider minimum is replaced with the full
        // screen height; for example, 1440 on a 1080 px screen becomes 1080.
        if (_profile.ContentHeight > m.Height || _profile.ContentHeight < HeightSlider.Minimum)
            _profile.ContentHeight = m.Height; // full monitor height by default
        HeightSlider.Value = _profile.ContentHeight;
        UpdateHeightLabel();
        UpdateVPosState();
    }

    private void OnPickImage(object sender, RoutedEventArgs e)
    {
        // Only the file path is kept; the image itself is not opened here.
        var dlg = new OpenFileDialog
        {
            Title = "Hintergrundbild wählen",
            Filter = "Bilder|*.jpg;*.jpeg;*.png;*.bmp",
        };
        if (dlg.ShowDialog() == true)
        {
            // The path goes into the profile immediately, not at Start. The image radio is checked
            // so that OnStart selects image mode.
            _profile.BackgroundImagePath = dlg.FileName;
            BgImageRadio.IsChecked = true;
        }
    }

    private void OnStart(object sender, RoutedEventArgs e)
    {
        // A blank name becomes "Standard"; any other name is trimmed.
        _profile.Name = string.IsNullOrWhiteSpace(ProfileNameBox.Text) ? "Standard" : ProfileNameBox.Text.Trim();
        _profile.TargetMonitorId = _selectedId;
        _profile.ContentHeight = (int)HeightSlider.Value;
        _profile.VerticalPositionPercent = VPosSlider.Value;
        int ti = TransitionCombo.SelectedIndex;
        // The range check skips the write when nothing is selected (-1), so the stored transition
        // is kept; the template below works the same way.
        if (ti >= 0 && ti < Transitions.Length) _profile.TextTransition = Transitions[ti].Value;
        int pi = TemplateCombo.SelectedIndex;
        if (pi >= 0 && pi < Templates.Length) _profile.Template = Templates[pi].Value;
        _profile.TransitionMs = (int)DurationSlider.Value;
        _profile.BadgeSize = BadgeSizeSlider.Value;
        _profile.BadgeMargin = (int)BadgeMarginSlider.Value;
        _profile.BadgeHorizontalPercent = BadgeHPosSlider.Value;
        _profile.TitleFontMax = TitleMaxSlider.Value;
        // Each minimum is capped at its maximum; for example, a title minimum of 80 with a maximum
        // of 60 is saved as 60.
        _profile.TitleFontMin = Math.Min(TitleMinSlider.Value, TitleMaxSlider.Value);
        _profile.FontMax = TextMaxSlider.Value;
        _profile.FontMin = Math.Min(TextMinSlider.Value, TextMaxSlider.Value);
        // The colour is stored as typed, only trimmed.
        _profile.BackgroundColor = BgColorBox.Text.Trim();
        // Image takes precedence over Black, and Color is the fallback when neither of those
        // radios is checked.
        _profile.BackgroundMode = BgImageRadio.IsChecked == true
            ? BackgroundMode.Image
            : BgBlackRadio.IsChecked == true ? BackgroundMode.Black : BackgroundMode.Color;
        // Together with DialogResult true, this tells the caller to start the output; setting
        // DialogResult also ends the modal dialog.
        StartRequested = true;
        DialogResult = true;
        Close();
    }
}
