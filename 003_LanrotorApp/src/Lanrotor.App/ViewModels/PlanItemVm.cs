/*
 * View models for one entry in a plan, which is a song, a presentation or an image collection,
 * each shown with a title. For songs, every block becomes a VerseOption in block order, and
 * toggling one raises VersesChanged and refreshes VerseSummary. The selection is stored as a
 * comma-separated list of block orders, written through SungBlocksCsv and restored through
 * ApplySung, with null meaning all blocks are selected. Placeholder entries carry their exported
 * reference in MissingRef, which drives IsMissing and CanSearchCcli.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Lanrotor.App.Mvvm;
using Lanrotor.Core.Plans;
using Lanrotor.Domain;

namespace Lanrotor.App.ViewModels;

/// <summary>
/// Einzelne Auswahlmöglichkeit einer Strophe: laufende Nummer im Liedtext
/// plus ein ausgewählter/abgewählter Schalter.
/// </summary>
public sealed class VerseOption : ViewModelBase
{
  public int Order { get; init; }
  public string Label { get; init; } = "";
  /// <summary>Refrain, Bridge, Pre-Refrain oder Pre-Bridge.</summary>
  public bool IsChorusOrBridge { get; init; }

  /// <summary>
  /// Options start selected, so a new item includes every block until a selection is applied.
  /// </summary>
  private bool _selected = true;
  public bool IsSelected
  {
    get => _selected;
    set { if (Set(ref _selected, value)) SelectionChanged?.Invoke(); }
  }

  public event System.Action? SelectionChanged;
}

public sealed class PlanItemVm : ViewModelBase
{
  public Song Song { get; }
  public ObservableCollection<VerseOption> Verses { get; } = new();

  public List<PlanImage>? Images { get; }
  public bool IsImageCollection => Images is { Count: > 0 };
  public string ImageSummary => IsImageCollection ? $"{Images!.Count} Bild(er)" : "";

  public bool CanRename => IsPresentation || IsImageCollection;

  public bool IsTitleReadOnly => !CanRename;

  public string Title
  {
    get => Song.Title;
    set
    {
      // Only presentation and image items can be renamed; blank input keeps the old title, and a
      // presentation's own title follows the change.
      if (!CanRename) return;
      var trimmed = string.IsNullOrWhiteSpace(value) ? Song.Title : value.Trim();
      if (trimmed == Song.Title) return;
      Song.Title = trimmed;
      if (Presentation is not null) Presentation.Title = trimmed;
      Raise(nameof(Title));
    }
  }

  public string Author => Song.Author;

  public bool HasChoices => Verses.Count > 1;

  public PlanExportEntry? MissingRef { get; }
  public bool IsMissing => MissingRef is not null;

  public bool CanSearchCcli
  {
    get
    {
      // Search is offered only for missing entries whose reference has a CCLI number that
      // SongIdentity accepts as unique.
      return IsMissing && SongIdentity.HasUniqueCcli(MissingRef?.CcliNumber, out _);
    }
  }

  public bool IsMultilingual => Song.LangCount > 1;

  public int? SongNumber => Song.SongNumber;

  /// <summary>
  /// The image and presentation constructors build a placeholder Song from the name, so title
  /// binding works the same for every kind of item; a blank name falls back to a fixed default.
  /// </summary>
  public PlanItemVm(string name, List<PlanImage> images) : this(new Song { Title = string.IsNullOrWhiteSpace(name) ? "Bildfolien" : name }) { Images = images; }

  public PlanPresentation? Presentation { get; }

  public bool IsPresentation => Presentation is not null;

  public string PresentationSummary => IsPresentation ? $"{Presentation!.SlideCount} Folie(n)" : "";

  public PlanItemVm(PlanPresentation presentation) : this(new Song { Title = string.IsNullOrWhiteSpace(presentation.Title) ? "Präsentation" : presentation.Title })
  {
    Presentation = presentation;
  }

  public string VerseSummary => string.Join(", ", Verses.Where(v => v.IsSelected).Select(v => v.Label));

  private bool _isExpanded;
  public bool IsExpanded
  {
    get => _isExpanded;
    set { if (Set(ref _isExpanded, value)) Raise(nameof(VerseSummary)); }
  }

  private bool _showSecondary = true;
  public bool ShowSecondary
  {
    get => _showSecondary;
    set { if (Set(ref _showSecondary, value)) VersesChanged?.Invoke(); }
  }

  public event System.Action? VersesChanged;

  public PlanItemVm(Song placeholder, PlanExportEntry missing) : this(placeholder) { MissingRef = missing; }

  public PlanItemVm(Song song)
  {
    Song = song;
    foreach (var b in song.Blocks.OrderBy(x => x.Order))
    {
      var opt = new VerseOption { Order = b.Order, Label = LabelFor(b), IsChorusOrBridge = b.Type is BlockType.Chorus or BlockType.Bridge or BlockType.PreChorus or BlockType.PreBridge };
      opt.SelectionChanged += () => { VersesChanged?.Invoke(); Raise(nameof(VerseSummary)); };
      Verses.Add(opt);
    }
  }

  /// <summary>Nur wirklich ausgewählte Strophen-/Block-Reihenfolgen-Nummern. null bedeutet:
  /// alle Strophen sind ausgewählt.</summary>
  public ISet<int>? SelectedOrders
  {
    get
    {
      var selected = Verses.Where(v => v.IsSelected).Select(v => v.Order).ToHashSet();
      // When every option is selected, and also when there are no options at all, the set has the
      // same count as Verses and null is returned.
      return selected.Count == Verses.Count ? null : selected;
    }
  }

  /// <summary>CSV-Form von SelectedOrders; null, falls ohnehin alle ausgewählt sind.</summary>
  public string? SungBlocksCsv => SelectedOrders is { } s ? string.Join(",", s.OrderBy(x => x)) : null;

  /// <summary>Gesungenen Verlauf aus einer CSV-Liste wiederherstellen – oder alle auswählen,
  /// wenn keine Liste vorliegt.</summary>
  public void ApplySung(string? csv)
  {
    if (string.IsNullOrWhiteSpace(csv)) { foreach (var v in Verses) v.IsSelected = true; return; }
    // Example: "1, 3,x" yields {1, 3, -1}, and -1 matches no block, so blocks 1 and 3 stay
    // selected and all others are cleared. A non-blank list that matches nothing clears every
    // block.
    var wanted = csv.Split(',', System.StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => int.TryParse(s.Trim(), out var n) ? n : -1).ToHashSet();
    // Each changed option raises its own event, so restoring a selection fires VersesChanged once
    // per changed block.
    foreach (var v in Verses) v.IsSelected = wanted.Contains(v.Order);
  }

  /// <summary>
  /// Block types without a case here, including ordinary verses, are labelled by their number, as
  /// in Strophe 2, or just Strophe when they have none.
  /// </summary>
  static string LabelFor(SongBlock b) => b.Type switch
  {
    BlockType.Chorus => "Refrain",
    BlockType.Bridge => "Bridge",
    BlockType.PreBridge => "Pre-Bridge",
    BlockType.PreChorus => "Pre-Refrain",
    BlockType.Intro => "Intro",
    BlockType.Ending => "Schluss",
    BlockType.Part => "Teil",
    _ => b.Number is { } n ? $"Strophe {n}" : "Strophe"
  };
}
