/*
 * One songbook in a filter list, with a selection flag that calls the Changed callback whenever
 * the flag actually changes.
 */
using Lanrotor.App.Mvvm;

namespace Lanrotor.App.ViewModels;

/// <summary>Ein wählbares Liederbuch für die Filterliste.</summary>
public sealed class SongbookFilter : ViewModelBase
{
  private bool _isSelected;

  public string Name { get; }
  public System.Action? Changed { get; set; }

  public SongbookFilter(string name) => Name = name;

  public bool IsSelected
  {
    get => _isSelected;
    set { if (Set(ref _isSelected, value)) Changed?.Invoke(); }
  }
}
