namespace Lanrotor.Domain;

/// <summary>
/// Mutable display settings. Sizes marked as pixels refer to a 1080p canvas.
/// </summary>
public sealed class DisplayProfile
{
    public string Name { get; set; } = "Standard";
    public string? TargetMonitorId { get; set; }

    /// <summary>Max. Höhe des Inhaltsblocks in Pixeln (1080p-Basis), darin wird der Text zentriert.</summary>
    public int ContentHeight { get; set; } = 420;
    public int ContentWidth { get; set; } = 0; // Breite der Textbox in Canvas-Pixeln; 0 = volle Breite (minus Padding)
    public int ContentPadding { get; set; } = 64; // horizontaler Innenabstand in Pixeln (1080p-Basis)
    public ContentVerticalAlignment VerticalAlignment { get; set; } = ContentVerticalAlignment.Center;

    /// <summary>Vertikale Mitte des Textblocks in Prozent der Bildhoehe (0 = oben, 100 = unten).</summary>
    public double VerticalPositionPercent { get; set; } = 80;
    public int MaxLinesPerSlide { get; set; } = 5;
    public int EmergencyMaxLines { get; set; } = 6;
    public double FontMin { get; set; } = 28;
    public double FontMax { get; set; } = 96;
    public double TitleFontMin { get; set; } = 60;
    public double TitleFontMax { get; set; } = 112;
    public bool UniformFontPerSong { get; set; } = true;
    public double LineSpacing { get; set; } = 1.25;

    /// <summary>
    /// BackgroundColor and StageColor start with the same default value.
    /// </summary>
    public BackgroundMode BackgroundMode { get; set; } = BackgroundMode.Color;
    public string BackgroundColor { get; set; } = "#0E3A4E";
    public string? BackgroundImagePath { get; set; }
    public string StageColor { get; set; } = "#0E3A4E";

    public double BadgeSize { get; set; } = 30;
    public int BadgeMargin { get; set; } = 14;
    /// <summary>Horizontale Position der Nummernmarke in Prozent der Bildbreite
    /// (0 = ganz links, 100 = ganz rechts).</summary>
    public double BadgeHorizontalPercent { get; set; }
    public string TextColor { get; set; } = "#FFFFFF";
    public string AccentColor { get; set; } = "#159C8B";
    public string Template { get; set; } = "ModernFlow";
    public string TextTransition { get; set; } = "Hart"; // Hart, Crossfade, FadeUp, FadeDown, Slide, Zoom, Blur
    /// <summary>
    /// Defaults to 0.
    /// </summary>
    public int TransitionMs { get; set; }

    /// <summary>
    /// Returns a new instance on every call, so callers may change the result freely.
    /// </summary>
    public static DisplayProfile Defaults() => new();

    /// <summary>Setzt alle Werte auf den Standard zurück, ohne die Referenz zu tauschen.</summary>
    public void ResetAll()
    {
        // Copies every setting except Name and TargetMonitorId. A new property must be added here
        // too, or ResetAll leaves it unchanged.
        var d = Defaults();
        ContentHeight = d.ContentHeight;
        ContentWidth = d.ContentWidth;
        ContentPadding = d.ContentPadding;
        VerticalAlignment = d.VerticalAlignment;
        VerticalPositionPercent = d.VerticalPositionPercent;
        MaxLinesPerSlide = d.MaxLinesPerSlide;
        EmergencyMaxLines = d.EmergencyMaxLines;
        FontMin = d.FontMin;
        FontMax = d.FontMax;
        TitleFontMin = d.TitleFontMin;
        TitleFontMax = d.TitleFontMax;
        UniformFontPerSong = d.UniformFontPerSong;
        LineSpacing = d.LineSpacing;
        BackgroundMode = d.BackgroundMode;
        BackgroundColor = d.BackgroundColor;
        BackgroundImagePath = d.BackgroundImagePath;
        StageColor = d.StageColor;
        BadgeSize = d.BadgeSize;
        BadgeMargin = d.BadgeMargin;
        BadgeHorizontalPercent = d.BadgeHorizontalPercent;
        TextColor = d.TextColor;
        AccentColor = d.AccentColor;
        Template = d.Template;
        TextTransition = d.TextTransition;
        TransitionMs = d.TransitionMs;
    }
}
