using Lanrotor.Domain;

namespace Lanrotor.Core.Ccli;

/// <summary>A proposed update: stamp CCLI # / copyright from a source song onto a DB song.</summary>
public sealed class CcliMatchProposal
{
    public required Song DbSong { get; init; }      // the database song to update
    public required Song Source { get; init; }      // the (possibly CCLI) source song
    public string? SourceFile { get; init; }        // CCLI file path, if imported from one
    public MatchConfidence Confidence { get; init; }

    /// <summary>What would change. Null = no change needed for that field.</summary>
    public string? NewCcli => string.IsNullOrWhiteSpace(Source.CcliNumber) ||
        string.Equals(Source.CcliNumber?.Trim(), DbSong.CcliNumber?.Trim(), StringComparison.Ordinal)
        ? null : Source.CcliNumber!.Trim();
    public string? NewCopyright => string.IsNullOrWhiteSpace(Source.Copyright) ||
        string.Equals(CcliMatcher.NormText(Source.Copyright), CcliMatcher.NormText(DbSong.Copyright), StringComparison.Ordinal)
        ? null : Source.Copyright!.Trim();
    public bool HasChange => NewCcli != null || NewCopyright != null;
}

public sealed class CcliMatchResult
{
    public List<CcliMatchProposal> Proposals { get; } = new();
    /// <summary>Source songs that matched nothing in the DB.</summary>
    public List<string> Unmatched { get; } = new();     // files (or titles) of sources with no DB match
    public List<string> Failed { get; } = new();        // files that couldn't be parsed
}

/// <summary>
/// Matches songs (from CCLI files or anywhere) to DB songs by CCLI number, then exact title, then
/// fuzzy title. Produces proposals — it never writes; the user approves in the updater.
/// </summary>
public sealed class CcliMatcher
{
    /// <param name="sources">Songs to match (e.g. all parsed from a CCLI folder).</param>
    public CcliMatchResult Match(IReadOnlyList<Song> dbSongs, IEnumerable<(Song? song, string? file)> sources)
    {
        var result = new CcliMatchResult();
        var byCcli = new Dictionary<string, Song>(StringComparer.Ordinal);
        var byTitle = new Dictionary<string, List<Song>>(StringComparer.Ordinal);
        foreach (var s in dbSongs)
        {
            // If two DB songs share a CCLI number, the later one in dbSongs wins this lookup.
            if (!string.IsNullOrWhiteSpace(s.CcliNumber)) byCcli[s.CcliNumber.Trim()] = s;
            var key = NormText(s.Title);
            if (key.Length == 0) continue;
            // Songs whose titles normalise the same are grouped in dbSongs order, so titled[0] in
            // FindMatch is the earliest of them.
            if (!byTitle.TryGetValue(key, out var list)) byTitle[key] = list = new List<Song>();
            list.Add(s);
        }

        foreach (var (src, file) in sources)
        {
            // A null song marks a source that failed to parse. With no file name as well, it is
            // dropped and counted nowhere.
            if (src is null) { if (file is not null) result.Failed.Add(file); continue; }
            var (match, confidence) = FindMatch(src, byCcli, byTitle);
            if (match is null) result.Unmatched.Add(file ?? src.Title);
            else result.Proposals.Add(new CcliMatchProposal { DbSong = match, Source = src, SourceFile = file, Confidence = confidence });
        }
        // sort: changes first, then by confidence
        result.Proposals.Sort((a, b) =>
        {
            // The reversed compare puts proposals with a change first (true sorts above false).
            // Ties then go in the enum's declared order of confidence.
            var c = b.HasChange.CompareTo(a.HasChange);
            return c != 0 ? c : a.Confidence.CompareTo(b.Confidence);
        });
        return result;
    }

    private static (Song? match, MatchConfidence confidence) FindMatch(Song src, Dictionary<string, Song> byCcli,
                                                                       Dictionary<string, List<Song>> byTitle)
    {
        if (!string.IsNullOrWhiteSpace(src.CcliNumber) && byCcli.TryGetValue(src.CcliNumber.Trim(), out var exact))
            return (exact, MatchConfidence.ByCcli);

        var norm = NormText(src.Title);
        if (norm.Length > 0 && byTitle.TryGetValue(norm, out var titled) && titled.Count > 0)
        {
            // if several titled identically, prefer one whose author also matches
            var srcAuthor = NormText(src.Author);
            if (srcAuthor.Length > 0)
            {
                // Author match is containment either way after normalising, so "smith" matches
                // "john smith".
                var byAuthor = titled.FirstOrDefault(s => NormText(s.Author).Length > 0 &&
                    (NormText(s.Author).Contains(srcAuthor) || srcAuthor.Contains(NormText(s.Author))));
                if (byAuthor != null) return (byAuthor, MatchConfidence.Exact);
            }
            // With several same-titled songs and no author match, the first is taken at Low
            // confidence.
            return (titled[0], titled.Count == 1 ? MatchConfidence.Exact : MatchConfidence.Low);
        }

        // fuzzy: substring either way
        if (norm.Length >= 4)
            foreach (var (key, list) in byTitle)
                if (key.Contains(norm) || norm.Contains(key))
                    return (list[0], MatchConfidence.Low);

        // Reached when CCLI, exact title and fuzzy search all miss. Fuzzy search needs at least 4
        // normalised characters and returns the first key found, at Low. The confidence returned
        // here is ignored because match is null.
        return (null, MatchConfidence.Low);
    }

    /// <summary>Lowercase, strip punctuation, collapse whitespace.</summary>
    public static string NormText(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        var chars = s.ToLowerInvariant().Where(c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c)).ToArray();
        // For example, "  Amazing   Grace! " becomes "amazing grace". Null, empty or whitespace
        // input gives "", which callers treat as "no key".
        return string.Join(' ', new string(chars).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }
}
