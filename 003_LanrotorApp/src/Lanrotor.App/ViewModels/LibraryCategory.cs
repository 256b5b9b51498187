namespace Lanrotor.App.ViewModels;

/// <summary>
/// One left-side library category: a copyright tag, an imported gesangbuch
/// (drilldown), or a custom tag/folder the user created themselves.
/// </summary>
public sealed class LibraryCategory
{
    /// <summary>
    /// Defaults to empty so ToString never yields null when Name is unset.
    /// </summary>
    public string Name { get; init; } = "";
    public LibraryCategoryKind Kind { get; init; }
    /// <summary>For <see cref="LibraryCategoryKind.Songbook"/>: the gesangbuch to drill down into.</summary>
    public string? Book { get; init; }

    /// <summary>
    /// Items shown through ToString, such as in a plain list, display the category name.
    /// </summary>
    public override string ToString() => Name;
}
