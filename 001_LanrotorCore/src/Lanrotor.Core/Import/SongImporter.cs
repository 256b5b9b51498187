/*
 * Imports song files one after another: each is parsed, checked for text blocks, looked up as a
 * duplicate and then added, skipped or used to update the existing song. Every file yields exactly
 * one ImportItemResult, which goes into the report and to the progress callback. Errors are
 * recorded per file, so one bad file does not stop the batch.
 */
using Lanrotor.Core.Backup;
using Lanrotor.Core.Repositories;
using Lanrotor.Core.Sng;
using Lanrotor.Domain;

namespace Lanrotor.Core.Import;

/// <summary>Ergebnis je importierter Datei.</summary>
public sealed record ImportItemResult(string File, ImportOutcome Outcome, string? Title, string? Error,
    IReadOnlyList<ImportWarning> Warnings);

/// <summary>Bericht eines Ordner-Imports.</summary>
public sealed class ImportReport
{
    public List<ImportItemResult> Items { get; } = new();

    /// <summary>
    /// Counts with a linear scan over all items, once for each outcome queried.
    /// </summary>
    public int Count(ImportOutcome outcome) => Items.Count(i => i.Outcome == outcome);

    public override string ToString() =>
        $"SNG-Import: {Count(ImportOutcome.Added)} neu, {Count(ImportOutcome.Updated)} aktualisiert, "
        + $"{Count(ImportOutcome.Skipped)} übersprungen, {Count(ImportOutcome.Failed)} fehlgeschlagen (von {Items.Count}).";
}

/// <summary>Importiert SongBeamer-Dateien in die Liedbibliothek; Dubletten nach <see cref="DuplicateResolution"/>.</summary>
public sealed class SongImporter
{
    private readonly ISongRepository _repo;
    private readonly SngParser _parser;

    public SongImporter(ISongRepository repo, SngParser parser)
    {
        _repo = repo;
        _parser = parser;
    }

    public async Task<ImportReport> ImportFilesAsync(IEnumerable<string> files, DuplicateResolution mode,
        IProgress<ImportItemResult>? progress = null, CancellationToken ct = default)
    {
        var report = new ImportReport();
        foreach (var file in files)
        {
            // Cancellation is checked between files and throws, so the partial report is lost. A
            // cancellation inside a repository call is caught below and recorded as Failed.
            ct.ThrowIfCancellationRequested();
            var item = await ImportFileAsync(file, mode, ct);
            report.Items.Add(item);
            progress?.Report(item);
        }
        return report;
    }

    private async Task<ImportItemResult> ImportFileAsync(string file, DuplicateResolution mode, CancellationToken ct)
    {
        SngParseResult parse;
        // Any exception from parsing, including file access errors, yields Failed with no title
        // and no warnings.
        try { parse = _parser.ParseFile(file); }
        catch (Exception ex) { return new ImportItemResult(file, ImportOutcome.Failed, null, ex.Message, Array.Empty<ImportWarning>()); }

        var song = parse.Song;
        // A song without blocks is not stored. Its error text is the parse warnings joined with
        // spaces.
        if (song.Blocks.Count == 0)
            return new ImportItemResult(file, ImportOutcome.Failed, song.Title,
                string.Join(" ", parse.Warnings.Select(w => w.Message)), parse.Warnings);
        try
        {
            var existing = await _repo.FindDuplicateAsync(song, ct);
            // Without a duplicate the song is added whatever the mode is.
            if (existing is null || mode == DuplicateResolution.AddAnyway)
            {
                await _repo.AddAsync(song, ct);
                return new ImportItemResult(file, ImportOutcome.Added, song.Title, null, parse.Warnings);
            }
            if (mode == DuplicateResolution.Skip)
                return new ImportItemResult(file, ImportOutcome.Skipped, song.Title, null, parse.Warnings);

            // Aktualisieren: alle Felder neu einlesen, die Id bleibt.
            var target = await _repo.GetByIdAsync(existing.Id, ct) ?? existing;
            // The parsed song goes through the backup DTO mapping so that its fields land on the
            // target while the target keeps its Id.
            BackupModels.ApplyDtoTo(target, BackupModels.ToDto(song));
            await _repo.UpdateAsync(target, ct);
            return new ImportItemResult(file, ImportOutcome.Updated, song.Title, null, parse.Warnings);
        }
        catch (Exception ex) { return new ImportItemResult(file, ImportOutcome.Failed, song.Title, ex.Message, parse.Warnings); }
    }
}
