/*
 * Draws one presentation slide as a WPF Border from a Slide and a DisplayProfile. Changing any of
 * the five dependency properties calls Render. Render does nothing until both Slide and Profile
 * are set; then it sizes the surface, collapses the decorations and takes one of three paths:
 * image slides go to RenderImage, cover slides fill the cover grid, and all other slides build one
 * text run per line and position the badge pill. The constructor builds every element once as
 * overlaid layers of a single Grid. After that Render only switches visibility and restyles, so
 * each path must collapse or overwrite whatever an earlier slide left visible. The text-bearing
 * elements share _textLayer, which is exposed as AnimationTarget.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Lanrotor.Domain;

namespace Lanrotor.App.Output;

/// <summary>
/// Renders a Slide + DisplayProfile: template-styled decorations, a title
/// cover, lines that auto-fit the content area, an optional number/label
/// badge, or a full-bleed presented image.
/// </summary>
public sealed class SlideSurface : Border
{
    /// <summary>
    /// Every property here registers OnChanged, so each single assignment re-renders at once.
    /// Setting Slide before Profile renders nothing, because Render returns early until both are
    /// non-null.
    /// </summary>
    public static readonly DependencyProperty SlideProperty = DependencyProperty.Register(
        nameof(Slide), typeof(Slide), typeof(SlideSurface), new PropertyMetadata(null, OnChanged));
    public static readonly DependencyProperty ProfileProperty = DependencyProperty.Register(
        nameof(Profile), typeof(DisplayProfile), typeof(SlideSurface), new PropertyMetadata(null, OnChanged));
    public static readonly DependencyProperty FixedFontProperty = DependencyProperty.Register(
        nameof(FixedFont), typeof(double), typeof(SlideSurface), new PropertyMetadata(0d, OnChanged));

    /// <summary>Real monitor pixel size, used to size reading and image slides.</summary>
    public static readonly DependencyProperty MonitorWidthProperty = DependencyProperty.Register(
        nameof(MonitorWidth), typeof(int), typeof(SlideSurface), new PropertyMetadata(0, OnChanged));
    /// <summary>
    /// Zero means the height is unknown. Reading and image slides then take a 16:9 height derived
    /// from the width.
    /// </summary>
    public static readonly DependencyProperty MonitorHeightProperty = DependencyProperty.Register(
        nameof(MonitorHeight), typeof(int), typeof(SlideSurface), new PropertyMetadata(0, OnChanged));

    public Slide? Slide { get => (Slide?)GetValue(SlideProperty); set => SetValue(SlideProperty, value); }
    public DisplayProfile? Profile { get => (DisplayProfile?)GetValue(ProfileProperty); set => SetValue(ProfileProperty, value); }
    public double FixedFont { get => (double)GetValue(FixedFontProperty); set => SetValue(FixedFontProperty, value); }
    public int MonitorWidth { get => (int)GetValue(MonitorWidthProperty); set => SetValue(MonitorWidthProperty, value); }
    public int MonitorHeight { get => (int)GetValue(MonitorHeightProperty); set => SetValue(MonitorHeightProperty, value); }

    /// <summary>
    /// Each registered property names SlideSurface as its owner, so the cast matches the object the
    /// callback is invoked on.
    /// </summary>
    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((SlideSurface)d).Render();

    /// <summary>
    /// Holds every layer stacked at full size. Children added later draw on top, so the order in
    /// which the constructor adds them is the z-order.
    /// </summary>
    private readonly Grid _root;
    /// <summary>
    /// Groups the body, the cover grid and the badge pill so one transform can move them together
    /// while the decorations stay still.
    /// </summary>
    private readonly Grid _textLayer;
    /// <summary>
    /// Used only by the FotoOverlay template, together with _photoDim as a scrim above it.
    /// </summary>
    private readonly Image _photo;
    private readonly Border _photoDim;
    /// <summary>
    /// Decoration borders are shared by all templates. Show sets their size, placement, rotation
    /// and opacity for the current template, and Render collapses them all before each pass.
    /// </summary>
    private readonly Border _shard, _wedge, _wedge2, _band, _accentLine, _progressTrack, _progressFill;
    private readonly Image _slideImage;
    private readonly Border _imgCopyrightHost;
    private readonly TextBlock _imgCopyright;
    /// <summary>
    /// The pill is the verse badge on content slides and also the number badge on white-stage
    /// covers. Because the cover path overwrites its padding, radius, border and child styling, the
    /// content path sets all of these again.
    /// </summary>
    private readonly Border _pill;
    private readonly StackPanel _pillTop;
    private readonly TextBlock _num, _label;
    private readonly TextBlock _slideTitle;
    private readonly TextBlock _body;
    /// <summary>Title slide = a vertically centred cover (number badge + bold
    /// title + accent underline, subtitle pill and copyright zone below), shown
    /// instead of the body block.</summary>
    private readonly Grid _coverGrid;
    /// <summary>
    /// Children stack in this order: spaced number, title, accent underline, subtitle chip.
    /// </summary>
    private readonly StackPanel _coverContent;
    private readonly TextBlock _coverNum, _coverTitle;
    private readonly Border _titleUnderline, _coverSubChip;
    private readonly TextBlock _coverSub;
    private readonly Border _copyrightZone;
    private readonly TextBlock _copyright;

    /// <summary>The element that gets animated: the text layer only. The template
    /// decorations (corner shard, wedge, band, bar) are background art that
    /// stays fixed.</summary>
    public FrameworkElement AnimationTarget => _textLayer;

    /// <summary>
    /// Builds the whole visual tree once. Later renders never add or remove children, only change
    /// properties.
    /// </summary>
    public SlideSurface()
    {
        // Decorations use negative margins and rotations that reach past the edges, and clipping
        // trims them to the slide rectangle.
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        // _root is a set of overlaid full-size layers.
        _root = new Grid();

        _textLayer = new Grid();

        _photo = new Image { Visibility = Visibility.Collapsed, Stretch = Stretch.UniformToFill };
        // The scrim has alpha 0x80, about half opacity, so the photo still shows through.
        _photoDim = new Border { Visibility = Visibility.Collapsed, Background = new SolidColorBrush(Color.FromArgb(0x80, 0x08, 0x1E, 0x28)) };

        _shard = new Border();
        _wedge = new Border();
        _wedge2 = new Border();
        _band = new Border();
        _accentLine = new Border();
        // Sets default top-left anchoring and hides the decorations. Show replaces the alignment
        // whenever a template uses one of them.
        foreach (var d in new[] { _shard, _wedge, _wedge2, _band, _accentLine })
        {
            d.HorizontalAlignment = HorizontalAlignment.Left;
            d.VerticalAlignment = VerticalAlignment.Top;
            d.Visibility = Visibility.Collapsed;
        }

        _progressTrack = new Border();
        _progressFill = new Border();

        // NoWrap keeps each source line on one visual line; width is fitted per run in Render
        // instead. BlockLineHeight makes the fixed LineHeight apply even when runs in the block
        // have different sizes.
        _body = new TextBlock { FontWeight = FontWeights.Medium, TextWrapping = TextWrapping.NoWrap,
            TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, LineStackingStrategy = LineStackingStrategy.BlockLineHeight };

        // The radius is far larger than any pill height, so the ends draw fully rounded. The
        // content path sets the radius again for the non-white templates.
        _pill = new Border { CornerRadius = new CornerRadius(400), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        _num = new TextBlock { FontWeight = FontWeights.Bold };
        _label = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        // Trimming only takes effect once Render gives the title a MaxWidth.
        _slideTitle = new TextBlock { FontWeight = FontWeights.Medium, HorizontalAlignment = HorizontalAlignment.Right, TextTrimming = TextTrimming.CharacterEllipsis };
        _pillTop = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        _pillTop.Children.Add(_num);
        _pillTop.Children.Add(_label);
        var pillContent = new StackPanel();
        pillContent.Children.Add(_pillTop);
        pillContent.Children.Add(_slideTitle);
        _pill.Child = pillContent;

        // Title-slide cover: title block centred in the upper row, copyright
        // zone bottom-anchored in the lower row. Lives in _textLayer so the
        // animation plays on it.
        _coverGrid = new Grid();
        _coverGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _coverGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _coverContent = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        _coverNum = new TextBlock { FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center };
        _coverTitle = new TextBlock { FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
        _titleUnderline = new Border { HorizontalAlignment = HorizontalAlignment.Center, CornerRadius = new CornerRadius(6) };
        _coverSub = new TextBlock { FontWeight = FontWeights.SemiBold };
        _coverSubChip = new Border { HorizontalAlignment = HorizontalAlignment.Center, Child = _coverSub };
        _coverContent.Children.Add(_coverNum);
        _coverContent.Children.Add(_coverTitle);
        _coverContent.Children.Add(_titleUnderline);
        _coverContent.Children.Add(_coverSubChip);
        Grid.SetRow(_coverContent, 0);
        _copyright = new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
        _copyrightZone = new Border { VerticalAlignment = VerticalAlignment.Bottom, Child = _copyright };
        Grid.SetRow(_copyrightZone, 1);
        _coverGrid.Children.Add(_coverContent);
        _coverGrid.Children.Add(_copyrightZone);

        // Reading progress bar (collapsed by default; shown by templates that
        // carry one).
        _progressTrack.VerticalAlignment = _progressFill.VerticalAlignment = VerticalAlignment.Top;
        _progressTrack.Visibility = _progressFill.Visibility = Visibility.Collapsed;

        // Layer order: photo behind decorations/text; the number pill on top of
        // the decorations but under the presented image.
        _root.Children.Add(_photo);
        _root.Children.Add(_photoDim);
        _root.Children.Add(_band);
        _root.Children.Add(_wedge);
        _root.Children.Add(_wedge2);
        _root.Children.Add(_shard);
        _root.Children.Add(_accentLine);
        _root.Children.Add(_progressTrack);
        _root.Children.Add(_progressFill);
        // A centred origin makes scale or rotate transforms on the text layer pivot on the middle
        // of the slide.
        _textLayer.RenderTransformOrigin = new Point(0.5, 0.5);
        _textLayer.Children.Add(_body);
        _textLayer.Children.Add(_coverGrid);
        _textLayer.Children.Add(_pill);
        _root.Children.Add(_textLayer);

        // Presented image slide (full-bleed). Highest layer so it replaces text.
        _slideImage = new Image { Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, Stretch = Stretch.Uniform };
        _imgCopyright = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Right };
        _imgCopyrightHost = new Border { Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Child = _imgCopyright };
        _root.Children.Add(_slideImage);
        _root.Children.Add(_imgCopyrightHost);

        Child = _root;
    }

    /// <summary>
    /// Parses a colour string with BrushConverter. Any exception, including one from the cast when
    /// the result is not a SolidColorBrush, gives opaque black instead, so a bad profile colour
    /// never stops a render.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
    {
        try { return (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!; }
        catch { return new SolidColorBrush(Colors.Black); }
    }

    /// <summary>Hex color with an explicit alpha.</summary>
    private static SolidColorBrush Tint(string hex, byte alpha)
    {
        // Keeps the RGB of the parsed colour and replaces its alpha. For example, Tint("#FFFFFF",
        // 31) is white at 31/255, about 12% opacity.
        var c = Brush(hex).Color;
        return new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
    }

    // Tracked text for the cover badge — WPF has no letter-spacing, so
    // interleave hair spaces.
    private static string Spaced(string s) => string.Join('\u200A', s.ToCharArray());

    /// <summary>The app's FontBrand resource, with a safe fallback if the
    /// resource isn't present.</summary>
    private FontFamily BrandFont =>
        Application.Current?.TryFindResource("FontBrand") as FontFamily ?? new FontFamily("Segoe UI");

    /// <summary>
    /// Rebuilds the whole appearance from Slide and Profile. It is called on every property change,
    /// so it must reset every element that an earlier slide of another kind may have shown.
    /// </summary>
    private void Render()
    {
        var p = Profile;
        var slide = Slide;
        // With either input missing, whatever was rendered last stays on screen unchanged.
        if (p is null || slide is null) return;

        // Reading and image slides take the real monitor size; all others the
        // profile's content size.
        double rw, rh;
        // Reading and image slides use the monitor size. With MonitorWidth, MonitorHeight and
        // ContentWidth all 0, the size becomes 1920 by 1920*9/16 = 1080.
        if ((slide.Kind == SlideKind.Content && slide.IsReading) || slide.Kind == SlideKind.Image)
        {
            rw = MonitorWidth > 0 ? MonitorWidth : (p.ContentWidth > 0 ? p.ContentWidth : 1920);
            rh = MonitorHeight > 0 ? MonitorHeight : rw * 9.0 / 16.0;
        }
        else
        {
            // Other slides are at least 120 high. If ContentHeight is 90 and no width is known, rh
            // = 120 and rw = 120*16/9 ≈ 213.3.
            rh = Math.Max(120, p.ContentHeight);
            rw = p.ContentWidth > 0 ? p.ContentWidth : (MonitorWidth > 0 ? MonitorWidth : rh * 16.0 / 9.0);
        }
        // Sets an explicit size that every proportional measure below derives from, such as
        // rh*0.036 for the cover number.
        Width = rw;
        Height = rh;

        // KlarPetrol is the default template.
        var tpl = p.Template ?? "KlarPetrol";
        // Template names are compared exactly. A null Template counts as KlarPetrol, and an
        // unknown name gets KlarPetrol's decoration through the default switch branch.
        bool isHell = tpl == "HellMinimal";
        bool isFlow = tpl == "ModernFlow";
        bool whiteStage = isHell || isFlow;
        // The badge counts as left when its position is below 50%. This also picks the side for
        // the shard on white-stage templates and the opposite side for the progress bar.
        bool leftBadge = p.BadgeHorizontalPercent < 50;
        bool leftAlignBody = tpl == "KreuzShard" || tpl == "FotoOverlay";

        var accent = Brush(p.AccentColor);
        // HellMinimal ignores the profile's StageColor and uses a fixed light stage with dark
        // text.
        Background = isHell ? Brush("#F4F6F7") : Brush(p.StageColor);
        var textBrush = isHell ? Brush("#12333F") : Brushes.White;
        double pad = p.ContentPadding;
        // Both sizes are floored at 1, so MaxWidth and the font divisions stay positive when the
        // padding is larger than half the surface.
        double areaW = Math.Max(1, rw - 2 * pad);
        double areaH = Math.Max(1, rh - 2 * pad);

        var deco = new[] { _shard, _wedge, _wedge2, _band, _accentLine };
        // Decorations, the progress bar and the photo are hidden before branching, so image slides
        // and templates without them show none left over from earlier.
        foreach (var d in deco) d.Visibility = Visibility.Collapsed;

        _progressTrack.Visibility = _progressFill.Visibility = Visibility.Collapsed;

        _photo.Visibility = Visibility.Collapsed;
        _photoDim.Visibility = Visibility.Collapsed;

        // Image slide: the whole surface is the picture (full-bleed), centred +
        // uniform.
        if (slide.Kind == SlideKind.Image)
        {
            // Returns before the text layer is restored. RenderImage collapses the text layer, and
            // the visibility resets at 244 bring it back for the next text slide.
            RenderImage(slide, rw, rh);
            return;
        }

        _textLayer.Visibility = Visibility.Visible;
        _slideImage.Visibility = Visibility.Collapsed;
        _imgCopyrightHost.Visibility = Visibility.Collapsed;

        // Photo background (FotoOverlay): the image fills the surface, with a
        // darkening scrim so the text stays legible.
        bool hasPhoto = tpl == "FotoOverlay"
            && !string.IsNullOrWhiteSpace(p.BackgroundImagePath)
            && File.Exists(p.BackgroundImagePath);
        if (hasPhoto)
        {
            try
            {
                // OnLoad reads the whole file during creation. A relative path makes the Uri
                // constructor throw, which the catch also absorbs, leaving the plain stage colour.
                _photo.Source = BitmapFrame.Create(new Uri(p.BackgroundImagePath!), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);   // load fully, do not lock the file
                _photo.Visibility = Visibility.Visible;
                _photoDim.Visibility = Visibility.Visible;
            }
            catch { /* unreadable image -> keep solid stage color */ }
        }

        // Each template gets its fixed decoration. The Show arguments are fill, width, height,
        // alignments, margin, corner radius, rotation in degrees and opacity.
        switch (tpl)
        {
            case "KreuzShard":
                // The main wedge is 62% by 95% of the surface, pushed 6% past the right edge and
                // 12% past the bottom, and tilted -8°. Clipping cuts off the overhang.
                Show(_wedge, accent, rw * 0.62, rh * 0.95, HorizontalAlignment.Right, VerticalAlignment.Bottom, new Thickness(0, 0, -rw * 0.06, -rh * 0.12), 52, -8, 0.92);
                Show(_wedge2, Tint("#FFFFFF", 31), rw * 0.16, rh * 1.1, HorizontalAlignment.Right, VerticalAlignment.Center, new Thickness(0, 0, rw * 0.30, 0), 44, -8, 1.0);
                break;
            case "DiagonalBand":
                Show(_band, accent, rw * 1.25, rh * 0.34, HorizontalAlignment.Center, VerticalAlignment.Bottom, new Thickness(0, 0, 0, rh * 0.10), 46, -6, 0.95);
                break;
            case "FotoOverlay":
                Show(_wedge, Tint(p.AccentColor, 0xD8), rw * 1.2, rh * 0.5, HorizontalAlignment.Left, VerticalAlignment.Bottom, new Thickness(-rw * 0.10, 0, 0, -rh * 0.14), 48, -5, 1.0);
                break;
            case "HellMinimal":
            case "ModernFlow":
                // Soft shard in the bottom corner on the badge's side.
                Show(_shard, Tint(p.AccentColor, (byte)(isHell ? 26 : 34)), rh * 0.72, rh * 0.72,
                    leftBadge ? HorizontalAlignment.Left : HorizontalAlignment.Right, VerticalAlignment.Bottom,
                    leftBadge ? new Thickness(-rh * 0.26, 0, 0, -rh * 0.26) : new Thickness(0, 0, -rh * 0.26, -rh * 0.26), 0, 14, 1.0);
                break;
            default: // KlarPetrol
                // A faint square with 34%-of-height sides in the top-left, offset 12% past both
                // edges, with rounded corners at 9% of the height and opacity 0.16.
                Show(_shard, accent, rh * 0.34, rh * 0.34, HorizontalAlignment.Left, VerticalAlignment.Top, new Thickness(-rh * 0.12, -rh * 0.12, 0, 0), rh * 0.09, 0, 0.16);
                break;
        }

        // Reading progress bar on white-stage templates, on the side opposite
        // the badge; chorus slides show a full gold fill.
        if (whiteStage && slide.Kind == SlideKind.Content)
        {
            // The bar goes on the side opposite the badge, so the two never overlap.
            bool barLeft = !leftBadge;
            // Width is 0.7% of the slide, at least 4 units: 1920 wide gives 13.44.
            double barW = Math.Max(4.0, rw * 0.007);
            double barTop = rh * 0.16;
            double barH = rh * 0.68;
            double barInset = pad * 0.75;
            var anchor = barLeft ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            var barMargin = barLeft
                ? new Thickness(barInset, barTop, 0, 0)
                : new Thickness(0, barTop, barInset, 0);

            _progressTrack.Visibility = Visibility.Visible;
            _progressTrack.HorizontalAlignment = anchor;
            _progressTrack.Width = barW;
            _progressTrack.Height = barH;
            _progressTrack.Margin = barMargin;
            _progressTrack.CornerRadius = new CornerRadius(barW / 2.0);
            _progressTrack.Background = isHell ? Tint("#0E3A4E", 30) : Tint(p.AccentColor, 42);

            // Progress is clamped to 3%–100% so even the first slide shows a visible fill. Chorus
            // slides always fill completely. At 1080 high the bar is 734.4, and Progress 0 gives a
            // fill height of 0.03*734.4 ≈ 22.0.
            double pct = slide.IsChorusFill ? 1.0 : Math.Clamp(slide.Progress, 0.03, 1.0);
            var progressBrush = isHell ? Brush("#B8860B") : Brush("#CBB449");
            _progressFill.Visibility = Visibility.Visible;
            _progressFill.HorizontalAlignment = anchor;
            _progressFill.Width = barW;
            // The fill shares the track's top margin, so it grows downward from the top of the
            // track. Its height is never below its width, so a tiny value still draws as a round
            // dot.
            _progressFill.Height = Math.Max(barW, barH * pct);
            _progressFill.Margin = barMargin;
            _progressFill.CornerRadius = new CornerRadius(barW / 2.0);
            // Chorus slides use the fixed progressBrush at full opacity. Other slides use the
            // accent colour, slightly translucent.
            _progressFill.Background = slide.IsChorusFill ? progressBrush : accent;
            _progressFill.Opacity = slide.IsChorusFill ? 1.0 : (isHell ? 0.95 : 0.9);
        }

        var family = BrandFont;
        double min = p.FontMin, max = p.FontMax;

        // ----- Title slide (cover) ---------------------------------------
        // Number badge, bold title with accent underline, a subtitle chip and
        // a bottom copyright zone.
        if (slide.Kind == SlideKind.Cover)
        {
            // The cover hides the body and the content badge. The badge may be shown again below
            // only as the white-stage number badge.
            _body.Visibility = Visibility.Collapsed;
            _pill.Visibility = Visibility.Collapsed;
            _coverGrid.Visibility = Visibility.Visible;
            _coverGrid.Margin = new Thickness(pad, pad, pad, 0);

            bool hasBadge = !string.IsNullOrWhiteSpace(slide.SongNumberText);
            _coverNum.Visibility = hasBadge ? Visibility.Visible : Visibility.Collapsed;
            _coverNum.FontFamily = family;
            // A null number becomes an empty string, so Spaced and ToUpperInvariant still run. For
            // example, "12" becomes "1", hair space, "2".
            _coverNum.Text = Spaced((slide.SongNumberText ?? "").ToUpperInvariant());
            _coverNum.Foreground = accent;
            // 3.6% of the height with a floor of 20: at 1080 high that is 38.88.
            double nfont = Math.Max(20, rh * 0.036);
            _coverNum.FontSize = nfont;
            _coverNum.Margin = new Thickness(0, 0, 0, rh * 0.02);

            // White-stage templates show the number as a colored badge top-right.
            if (whiteStage && hasBadge)
            {
                _coverNum.Visibility = Visibility.Collapsed;
                // BadgeSize 40 gives 46. BadgeSize 0 at 1080 high gives 54. The floor of 22
                // applies either way.
                double bfont = Math.Max(22, p.BadgeSize > 0 ? p.BadgeSize * 1.15 : rh * 0.05);
                _num.FontFamily = family;
                _num.Text = slide.SongNumberText ?? "";
                _num.Foreground = Brushes.White;
                _num.FontSize = bfont;
                _num.FontWeight = FontWeights.Bold;
                _num.Margin = new Thickness(0);
                // Clears the verse label and hides the song title, so the pill holds only the
                // centred number. The content path later sets all of these again.
                _label.Text = "";
                _slideTitle.Visibility = Visibility.Collapsed;
                _pillTop.HorizontalAlignment = HorizontalAlignment.Center;
                _pill.Visibility = Visibility.Visible;
                _pill.Background = accent;
                _pill.BorderThickness = new Thickness(0);
                _pill.CornerRadius = new CornerRadius(bfont * 0.55);
                _pill.Padding = new Thickness(bfont * 0.7, bfont * 0.28, bfont * 0.7, bfont * 0.36);
                _pill.HorizontalAlignment = HorizontalAlignment.Right;
                _pill.VerticalAlignment = VerticalAlignment.Top;
                _pill.Margin = new Thickness(0, pad, pad, 0);
            }

            // Subtitle chip.
            bool hasSub = !string.IsNullOrWhiteSpace(slide.Subtitle);
            _coverSubChip.Visibility = hasSub ? Visibility.Visible : Visibility.Collapsed;
            _coverSub.FontFamily = family;
            _coverSub.Text = slide.Subtitle ?? "";
            // 4.6% of the height with a floor of 22: 1080 gives 49.68. The chip's padding and
            // radius scale from this value.
            double subFont = Math.Max(22, rh * 0.046);
            _coverSub.FontSize = subFont;
            _coverSub.Foreground = Brushes.White;
            _coverSubChip.Background = accent;
            _coverSubChip.CornerRadius = new CornerRadius(subFont * 0.9);
            _coverSubChip.Padding = new Thickness(subFont * 0.95, subFont * 0.34, subFont * 0.95, subFont * 0.42);
            _coverSubChip.Margin = new Thickness(0, rh * 0.045, 0, 0);

            // Copyright in the bottom zone (never covers the title).
            bool hasCopy = !string.IsNullOrWhiteSpace(slide.Copyright);
            _copyrightZone.Visibility = hasCopy ? Visibility.Visible : Visibility.Collapsed;
            _copyright.FontFamily = family;
            _copyright.Text = slide.Copyright ?? "";
            _copyright.Foreground = Brush(isHell ? "#5F7681" : (isFlow ? "#A9C4CB" : "#7C97A0"));
            _copyright.FontSize = whiteStage ? Math.Max(16, rh * 0.026) : Math.Max(12, rh * 0.019);
            _copyright.MaxWidth = areaW;
            _copyrightZone.Padding = new Thickness(pad, pad * 0.4, pad, pad * 0.5);

            // Reserve room for the measured copyright + subtitle before sizing
            // the title, so a two-line copyright is never clipped.
            _copyrightZone.Measure(new Size(rw, double.PositiveInfinity));
            double copyH = hasCopy ? _copyrightZone.DesiredSize.Height : 0;
            // Two 3% gaps plus room for the inline number (non-white-stage only) and the subtitle
            // chip. At 1080 high, non-white-stage with a subtitle: 32.4 + 58.32 + 109.3 + 32.4 ≈
            // 232.4.
            double reserved = rh * 0.03 + (whiteStage ? 0 : (nfont * 1.5)) + (hasSub ? subFont * 2.2 : 0) + rh * 0.03;
            double titleMin = p.TitleFontMin, titleMax = p.TitleFontMax;
            // For example, rh 1080, copyH 80, pad 60 and reserved 232.4 give 1080 − 80 − 120 −
            // 232.4 = 647.6. Never less than titleMin.
            double titleBudget = Math.Max(titleMin, rh - copyH - 2 * pad - reserved);

            _coverTitle.FontFamily = family;
            _coverTitle.Foreground = textBrush;
            _coverTitle.Text = slide.Title ?? "";
            _coverTitle.MaxWidth = areaW;
            // AutoScaler.MeasureTitle gets the title, area width, height budget, font, bold weight
            // and the profile's title font range. The three trailing arguments are passed as they
            // stand.
            double titleFont = AutoScaler.MeasureTitle(slide.Title ?? "", areaW, titleBudget, family, FontWeights.Bold, titleMin, titleMax, 2, 1.04, 1.0);
            _coverTitle.FontSize = titleFont;

            _titleUnderline.Visibility = Visibility.Visible;
            _titleUnderline.Background = accent;
            // The underline is at least 4 high and at most half the area wide. A 100-size title
            // gives 9 by 260.
            _titleUnderline.Height = Math.Max(4, titleFont * 0.09);
            _titleUnderline.Width = Math.Min(areaW * 0.5, titleFont * 2.6);
            _titleUnderline.Margin = new Thickness(0, titleFont * 0.22, 0, 0);
            // Returns before the body and badge code. _num and _pill settings from the cover badge
            // stay until the next content render overwrites them.
            return;
        }

        _coverGrid.Visibility = Visibility.Collapsed;
        _body.Visibility = Visibility.Visible;
        _body.FontFamily = family;
        _body.Foreground = textBrush;

        // Some templates render the body flush left; the others stay centered.
        _body.TextAlignment = leftAlignBody ? TextAlignment.Left : TextAlignment.Center;
        // Left-aligned bodies get side padding as a margin. Centred bodies need none, because
        // MaxWidth already limits them to the area.
        _body.HorizontalAlignment = leftAlignBody ? HorizontalAlignment.Left : HorizontalAlignment.Center;
        _body.Margin = leftAlignBody ? new Thickness(pad, 0, pad, 0) : new Thickness(0);

        _body.MaxWidth = areaW;

        // Line (+secondary, +response) sequence.
        var seq = new List<(string text, bool italic, bool response)>();
        // Builds one entry per line, followed by its secondary line when that is non-blank. Both
        // index checks let LineResponse and Secondary be shorter than Lines. Response flags apply
        // only to reading slides.
        for (int i = 0; i < slide.Lines.Count; i++)
        {
            bool resp = slide.IsReading && i < slide.LineResponse.Count && slide.LineResponse[i];
            seq.Add((slide.Lines[i], false, resp));
            string? sec = i < slide.Secondary.Count ? slide.Secondary[i] : null;
            if (!string.IsNullOrWhiteSpace(sec)) seq.Add((sec, true, false));
        }

        // Readings are always flush left.
        if (slide.IsReading)
        {
            // Overrides the template's alignment choice made just above.
            _body.TextAlignment = TextAlignment.Left;
            _body.HorizontalAlignment = HorizontalAlignment.Left;
            _body.Margin = new Thickness(pad, 0, pad, 0);
        }

        // Base font: readings may carry explicit response/lead sizes; otherwise
        // the lines share the content height, clamped to the profile's range.
        double minFont = slide.IsReading ? Math.Max(min, rh * 0.03) : min;
        double maxFont = slide.IsReading ? Math.Max(max, rh * 0.15) : max;
        // For readings, the range widens to a floor of at least 3% and a ceiling of at least 15%
        // of the height, so long passages still scale with the screen.
        double respSize, leadSize;
        // Explicit response and lead sizes on a reading replace the computed ones. A missing lead
        // size is the response size divided by 1.35.
        if (slide.IsReading && slide.ReadingRespSize > 0)
        {
            respSize = slide.ReadingRespSize;
            leadSize = slide.ReadingLeadSize > 0 ? slide.ReadingLeadSize : respSize / 1.35;
        }
        else if (slide.IsReading)
        {
            // With areaH 960, 8 entries and LineSpacing 1.2, this gives 960/9.6 = 100 before
            // clamping, and a lead size of 100/1.35 ≈ 74.07.
            respSize = Math.Clamp(areaH / (Math.Max(1, seq.Count) * p.LineSpacing), minFont, maxFont);
            leadSize = respSize / 1.35;
        }
        else
        {
            // Non-reading slides use one size for all primary lines. Secondaries are scaled to 60%
            // inside the loop.
            respSize = Math.Clamp(areaH / (Math.Max(1, seq.Count) * p.LineSpacing), min, max);
            leadSize = respSize;
        }
        double baseFont = respSize;
        // A fixed line pitch set from the unshrunk size, together with BlockLineHeight, keeps rows
        // evenly spaced even when single runs are fitted smaller.
        _body.LineHeight = baseFont * p.LineSpacing;
        var secondaryBrush = isHell ? Brush("#2C7A6E") : accent;

        // One run per line; a line wider than the area shrinks on its own,
        // down to its floor size.
        _body.Inlines.Clear();
        bool first = true;
        foreach (var (text, italic, response) in seq)
        {
            // A LineBreak goes between runs only, never before the first one.
            if (!first) _body.Inlines.Add(new LineBreak());
            first = false;
            // Response lines are indented with five spaces. The padded text is what gets measured
            // for fitting.
            string shown = response ? "     " + text : text;
            double fontSize, floorSize;
            if (slide.IsReading)
            {
                // Reading lines use only the response flag: response lines get respSize, and every
                // other line, secondaries included, gets the lead size.
                fontSize = response ? respSize : leadSize;
                floorSize = response ? minFont : minFont / 1.35;
            }
            else
            {
                fontSize = italic ? baseFont * 0.6 : baseFont;
                floorSize = min * (italic ? 0.6 : 1.0);
            }
            // AutoScaler.LineWidth measures the shown text at the chosen size and weight.
            // Secondaries are measured at Normal weight to match their italic rendering.
            double lineW = AutoScaler.LineWidth(shown, fontSize, family, italic ? FontWeights.Normal : FontWeights.Medium, 1.0);
            // Shrinks in proportion to the overflow. Size 100 at width 2400 in an 1800 area
            // becomes 75. If the ratio would fall below the floor, the floor wins, and the line
            // may stay wider than the area.
            double fitted = lineW > areaW ? Math.Max(floorSize, fontSize * areaW / lineW) : fontSize;
            var run = new Run(shown) { FontSize = fitted };
            // Secondary lines and reading responses share the secondary colour and italic style.
            if (italic || response)
            {
                run.Foreground = secondaryBrush;
                run.FontStyle = FontStyles.Italic;
            }
            _body.Inlines.Add(run);
        }

        // Number badge + verse label.
        bool hasNumberBadge = !string.IsNullOrWhiteSpace(slide.NumberBadge) || !string.IsNullOrWhiteSpace(slide.VerseLabel);
        // The pill shows when either a number or a verse label is present, and is always anchored
        // top-left so the margin below can place it.
        _pill.Visibility = hasNumberBadge ? Visibility.Visible : Visibility.Collapsed;
        _pill.HorizontalAlignment = HorizontalAlignment.Left;
        _pill.VerticalAlignment = VerticalAlignment.Top;

        _num.FontFamily = family; _label.FontFamily = family;
        _num.FontWeight = FontWeights.Bold;
        _num.Text = slide.NumberBadge ?? "";
        _num.FontSize = p.BadgeSize;
        // The gap after the number applies only when a number exists, so a label alone is not
        // pushed right.
        _num.Margin = new Thickness(0, 0, string.IsNullOrEmpty(slide.NumberBadge) ? 0 : p.BadgeSize * 0.22, 0);

        _label.Text = slide.VerseLabel ?? ""; _label.FontSize = p.BadgeSize * 0.62;

        // The white-stage templates draw a bordered, tinted pill with rounded ends at half the
        // badge size. The others draw a faint white pill with no border.
        if (isHell)
        {
            _pill.Background = Tint(p.AccentColor, 24);
            _pill.BorderBrush = accent;
            _pill.BorderThickness = new Thickness(Math.Max(1.5, p.BadgeSize * 0.05));
            _pill.CornerRadius = new CornerRadius(p.BadgeSize * 0.5);
            _num.Foreground = accent;
            _label.Foreground = Brush("#12333F");
            _label.FontWeight = FontWeights.Bold;
        }
        else if (isFlow)
        {
            _pill.Background = Tint(p.AccentColor, 38);
            _pill.BorderBrush = accent;
            _pill.BorderThickness = new Thickness(Math.Max(1.5, p.BadgeSize * 0.05));
            _pill.CornerRadius = new CornerRadius(p.BadgeSize * 0.5);
            _num.Foreground = accent;
            _label.Foreground = Brushes.White;
            _label.FontWeight = FontWeights.Bold;
        }
        else
        {
            _pill.Background = Tint("#FFFFFF", 34);
            _pill.BorderThickness = new Thickness(0);
            // Restores full round ends in case a white-stage cover set a smaller radius earlier.
            _pill.CornerRadius = new CornerRadius(400);
            _num.Foreground = accent;
            _label.Foreground = textBrush;
            _label.FontWeight = FontWeights.SemiBold;
        }

        // The song title sits inside the badge pill on its own line, so the
        // number + verse label never wrap.
        _pillTop.HorizontalAlignment = leftBadge ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        // The song title sits below the number and label within the pill and follows the badge
        // side for alignment.
        _slideTitle.FontFamily = family;
        bool hasTitle = !string.IsNullOrWhiteSpace(slide.SongTitle);
        _slideTitle.Visibility = hasTitle ? Visibility.Visible : Visibility.Collapsed;
        _slideTitle.Text = slide.SongTitle ?? "";
        _slideTitle.FontSize = p.BadgeSize * 0.42;
        _slideTitle.Foreground = isHell ? Brush("#4A6A74") : new SolidColorBrush(Color.FromArgb(192, 255, 255, 255));
        // Half the surface width caps the title, and anything longer is trimmed instead of
        // widening the pill.
        _slideTitle.MaxWidth = rw * 0.5; // single line; trims with "…" when too long
        _slideTitle.Margin = new Thickness(0, p.BadgeSize * 0.12, 0, 0);
        _slideTitle.HorizontalAlignment = leftBadge ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        _slideTitle.TextAlignment = leftBadge ? TextAlignment.Left : TextAlignment.Right;

        // BadgeHorizontalPercent (0–100): left→right across the surface, inside
        // the badge margin — the measured pill width keeps it fully on-screen.
        _pill.Padding = new Thickness(p.BadgeSize * 0.34, p.BadgeSize * 0.16, p.BadgeSize * 0.34, p.BadgeSize * 0.16);
        // Measures the pill's natural size with unlimited space so its DesiredSize width can be
        // used for placement.
        _pill.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double pillW = _pill.DesiredSize.Width;
        double left0 = p.BadgeMargin;
        double maxW = Math.Max(0, rw - pillW - 2 * p.BadgeMargin);
        double t = Math.Clamp(p.BadgeHorizontalPercent, 0, 100) / 100.0;
        // rw 1920, pillW 300 and BadgeMargin 40 give maxW 1540. At 50% the pill's left edge is at
        // 810. At 100% it is at 1580, so its right edge lands at 1880, one margin from the edge.
        double left = left0 + maxW * t;
        _pill.Margin = new Thickness(left, p.BadgeMargin, 0, 0);
    }

    /// <summary>Render a presented image as a full-bleed, centred, uniform-fit
    /// slide on a black stage, with an optional copyright caption.</summary>
    private void RenderImage(Slide slide, double renderW, double renderH)
    {
        // Image slides ignore the template, and the picture sits on a black stage.
        Background = Brushes.Black;
        _textLayer.Visibility = Visibility.Collapsed;
        _slideImage.Visibility = Visibility.Visible;
        // A null result from LoadImage leaves an empty black slide, with only the caption if one
        // is set.
        _slideImage.Source = LoadImage(slide.ImageData);

        // Bottom-right caption (image copyright).
        bool hasCopy = !string.IsNullOrWhiteSpace(slide.Copyright);
        _imgCopyrightHost.Visibility = hasCopy ? Visibility.Visible : Visibility.Collapsed;
        if (hasCopy)
        {
            // 2% of the height with a floor of 12: at 1080 high, 21.6. The caption's padding and
            // radius scale from it.
            double fs = Math.Max(12, renderH * 0.020);
            _imgCopyright.FontFamily = BrandFont;
            _imgCopyright.Text = slide.Copyright ?? "";
            _imgCopyright.FontSize = fs;
            // Captions wrap at 60% of the width and stay anchored bottom-right.
            _imgCopyright.MaxWidth = renderW * 0.6;
            _imgCopyrightHost.Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)); // rgba(0,0,0,.5)
            _imgCopyrightHost.CornerRadius = new CornerRadius(fs * 0.4);
            _imgCopyrightHost.Padding = new Thickness(fs * 0.7, fs * 0.32, fs * 0.7, fs * 0.4);
            _imgCopyrightHost.Margin = new Thickness(0, 0, renderW * 0.02, renderH * 0.03);
        }
    }

    /// <summary>Decode presented-image bytes into a frozen BitmapImage, loaded
    /// fully up front; null when there is no data or it can't be decoded.</summary>
    private static ImageSource? LoadImage(byte[]? data)
    {
        // Missing or empty data yields null without trying to decode.
        if (data is null || data.Length == 0) return null;
        try
        {
            var bmp = new BitmapImage();
            // OnLoad makes EndInit read the whole stream, so disposing the MemoryStream afterwards
            // does not affect the bitmap. Freeze makes it read-only and usable from other threads.
            // Any decode failure returns null through the catch.
            using (var ms = new MemoryStream(data))
            {
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// Makes a decoration visible and sets its full geometry. The centre origin makes the rotation
    /// pivot on the shape's middle, and angle 0 clears a rotation left by another template.
    /// </summary>
    private static void Show(Border b, Brush fill, double w, double h, HorizontalAlignment ha, VerticalAlignment va, Thickness margin, double radius, double angle, double opacity)
    {
        b.Visibility = Visibility.Visible;
        b.Background = fill;
        b.Width = w; b.Height = h;
        b.HorizontalAlignment = ha; b.VerticalAlignment = va;
        b.Margin = margin;
        b.CornerRadius = new CornerRadius(radius);
        b.Opacity = opacity;
        b.RenderTransformOrigin = new Point(0.5, 0.5);
        b.RenderTransform = angle == 0 ? null : new RotateTransform(angle);
    }
}
