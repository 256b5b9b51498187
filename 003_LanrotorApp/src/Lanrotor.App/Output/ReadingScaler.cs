using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Lanrotor.Domain;

namespace Lanrotor.App.Output;

/// <summary>
/// One font size for every part of a responsive reading: the largest response size at which each
/// reading slide fits the box (measured with <see cref="AutoScaler"/>); leader lines get that size / 1.35,
/// as <see cref="SlideSurface"/> draws them.
/// </summary>
public static class ReadingScaler
{
    private const double LeadRatio = 1.35;

    public static void Apply(IEnumerable<Slide> slides, double width, double height, FontFamily fontFamily,
        double lineSpacing, double min, double max)
    {
        var reading = slides.Where(s => s.Kind == SlideKind.Content && s.IsReading && s.Lines.Count > 0).ToList();
        if (reading.Count == 0) return;

        double size = max;
        foreach (var slide in reading)
        {
            // Response lines are indented like SlideSurface shows them; secondary lines follow their line.
            var shown = new List<string>();
            for (int i = 0; i < slide.Lines.Count; i++)
            {
                bool response = i < slide.LineResponse.Count && slide.LineResponse[i];
                shown.Add(response ? "     " + slide.Lines[i] : slide.Lines[i]);
                if (i < slide.Secondary.Count && !string.IsNullOrWhiteSpace(slide.Secondary[i])) shown.Add(slide.Secondary[i]);
            }
            var fit = AutoScaler.Measure(shown, width, height, fontFamily, FontWeights.Medium, min, max, lineSpacing, 1.0);
            size = Math.Min(size, fit.FontSize);
        }
        foreach (var slide in reading)
        {
            slide.ReadingRespSize = size;
            slide.ReadingLeadSize = size / LeadRatio;
        }
    }
}
