namespace Lanrotor.App.ViewModels;

/// <summary>Art einer Bibliotheks-Kategorie (links oben).</summary>
public enum LibraryCategoryKind { All, Readings, Songbook, CcliNoNumber }
