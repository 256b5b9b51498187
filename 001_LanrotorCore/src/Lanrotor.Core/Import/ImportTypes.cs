/*
 * Choices for handling a duplicate during import, and each item's outcome.
 */
namespace Lanrotor.Core.Import;

public enum DuplicateResolution { Skip, Update, AddAnyway }

public enum ImportOutcome { Added, Updated, Skipped, Failed }
