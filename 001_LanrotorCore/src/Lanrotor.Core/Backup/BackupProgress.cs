namespace Lanrotor.Core.Backup;

/// <summary>Fortschrittsmeldung der Sicherung.</summary>
public sealed record BackupProgress(string Phase, int Done, int Total, bool Indeterminate);
