/*
 * Counts of one sync run, with a message that ToString returns unchanged.
 */
namespace Lanrotor.Core.Cloud;

public sealed record SyncReport(int Uploaded, int Downloaded, int Failed, string Message)
{
    public override string ToString() => Message;
}
