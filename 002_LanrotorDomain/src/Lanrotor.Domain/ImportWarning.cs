/*
 * Describes one problem found while importing a song: a WarningKind plus free text, which ToString
 * prints as "[Kind] Message".
 */
namespace Lanrotor.Domain;

public enum WarningKind
{
    MissingTitle, TitleFromFilename, EncodingFallback, EmptyBody, UnknownBlockMarker, LongBlock, NoBlocks, MissingMetadata,
}

public sealed class ImportWarning
{
    public WarningKind Kind { get; init; }
    public string Message { get; init; } = string.Empty;

    public ImportWarning(WarningKind kind, string message)
    {
        Kind = kind;
        Message = message;
    }

    public override string ToString() => $"[{Kind}] {Message}";
}
