/*
 * Pairs a label with a byte count as an immutable record.
 */
namespace CleanSweep.Core.Insights;

public sealed record FolderUsageSnapshot(string Label, long Bytes);
