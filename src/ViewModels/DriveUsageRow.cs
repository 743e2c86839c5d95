/*
 * Read-only display data for one drive; IsLow is true at 90 percent used or more, so 89.9 is not
 * low.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CleanSweep.App.ViewModels;

/// <summary>One row in Dashboard's "Drive usage" list.</summary>
public sealed class DriveUsageRow
{
    public required string Name { get; init; }
    public required string Detail { get; init; }
    public required string Free { get; init; }
    public required double Percent { get; init; }
    public bool IsLow => Percent >= 90;
}
