using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Lanrotor.App.Output;

/// <summary>Result of the font-size measurement.</summary>
public readonly record struct ScaleResult(double FontSize, bool FitsAtMinimum);

/// <summary>Choose the largest possible font-size for the text to fit within a text block.
/// Uses <see cref="FormattedText" />, i.e. the actual layout engine with wrapping.</summary>
public static class AutoScaler
{
    public static ScaleResult Measure(IReadOnlyList<string> lines,
        double boxWidth, double boxHeight,
        FontFamily fontFamily, FontWeight weight,
        double min, double max, double lineSpacing,
        double pixelsPerDip)
    {
        // With no text or a box of no positive size there is nothing to measure, so this returns
        // the minimum and reports it as fitting.
        if (lines.Count == 0 || boxWidth <= 0 || boxHeight <= 0)
            return new ScaleResult(min, true);

        // Each entry becomes a hard line break; longer entries still wrap at boxWidth.
        var text = string.Join("\n", lines);
        var typeface = new Typeface(fontFamily, FontStyles.Normal, weight, FontStretches.Normal);

        bool Fits(double size)
        {
            var ft = new FormattedText(text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface, size, Brushes.White, pixelsPerDip)
            {
                MaxTextWidth = boxWidth,
                LineHeight = size * lineSpacing
            };
            // The half-pixel allowance on width absorbs rounding in measured widths, so text
            // exactly as wide as the box is not rejected.
            return ft.Height <= boxHeight
                && ft.WidthIncludingTrailingWhitespace <= boxWidth + 0.5;
        }

        // The caller gets FitsAtMinimum = false and decides how to handle the overflow. The search
        // below relies on min fitting.
        if (!Fits(min))
            return new ScaleResult(min, false);

        // fitting is monotonic in the size — binary search for the maximum
        double lo = min, hi = max;
        // lo always holds a size that fits, and hi is never tested. With min 20 and max 80, the
        // 60-point gap halves seven times to about 0.47, so Fits runs eight times in all.
        while (hi - lo > 0.5)
        {
            var mid = (lo + hi) / 2;
            if (Fits(mid)) lo = mid; else hi = mid;
        }
        // Flooring to a whole size keeps the result at or below a size that fitted, for example
        // 47.8 becomes 47.
        return new ScaleResult(Math.Floor(lo), true);
    }

    /// <summary>Scales a title (up to <paramref name="maxLines"/> lines) to fit the title block.</summary>
    public static double MeasureTitle(string text, double boxWidth, double maxHeight,
        FontFamily fontFamily, FontWeight weight,
        double min, double max, int maxLines, double lineSpacing, double pixelsPerDip)
    {
        text = (text ?? string.Empty).Trim();
        if (text.Length == 0 || boxWidth <= 0 || maxHeight <= 0) return min;
        var typeface = new Typeface(fontFamily, FontStyles.Normal, weight, FontStretches.Normal);
        bool Fits(double size)
        {
            var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, typeface, size, Brushes.White, pixelsPerDip)
            { MaxTextWidth = boxWidth, LineHeight = size * lineSpacing };
            // The line count is estimated as height divided by line height, never below 1. A
            // height of three line heights counts as 3 lines.
            return Math.Max(1, (int)Math.Round(ft.Height / (size * lineSpacing))) <= maxLines
                   && ft.Height <= maxHeight;
        }
        // Unlike Measure, this gives no signal when even min is too large.
        if (!Fits(min)) return min;
        double lo = min, hi = max;
        while (hi - lo > 0.5)
        {
            var mid = (lo + hi) / 2;
            if (Fits(mid)) lo = mid; else hi = mid;
        }
        return Math.Floor(lo);
    }

    /// <summary>Single-line pixel width of the text at a given font size.
    /// For truncation with "…" (titles).</summary>
    public static double LineWidth(string text, double size, FontFamily fontFamily,
        FontWeight weight, double pixelsPerDip)
    {
        if (string.IsNullOrEmpty(text) || size <= 0) return 0;
        var typeface = new Typeface(fontFamily, FontStyles.Normal, weight, FontStretches.Normal);
        var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, typeface, size, Brushes.White, pixelsPerDip);
        return ft.WidthIncludingTrailingWhitespace;
    }

    /// <summary>The smallest size at which ALL slides fit — so the song uses one
    /// uniform font size and not a different one per slide.</summary>
    public static double MeasureUniform(IEnumerable<IReadOnlyList<string>> slidesLines,
        double boxWidth, double boxHeight,
        FontFamily fontFamily, FontWeight weight,
        double min, double max, double lineSpacing,
        double pixelsPerDip)
    {
        // An empty sequence of slides returns max.
        var smallest = max;
        foreach (var lines in slidesLines)
        {
            var sr = Measure(lines, boxWidth, boxHeight, fontFamily, weight,
                             min, max, lineSpacing, pixelsPerDip);
            smallest = Math.Min(smallest, sr.FontSize);
        }
        // Measure floors its result, so a fractional min can come back below min. This clamps it
        // back up.
        return Math.Max(min, smallest);
    }
}
