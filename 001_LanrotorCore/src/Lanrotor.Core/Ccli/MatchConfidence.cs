/*
 * Four match confidence levels, from ByCcli through Exact and High to Low.
 */
namespace Lanrotor.Core.Ccli;

public enum MatchConfidence { ByCcli, Exact, High, Low }
