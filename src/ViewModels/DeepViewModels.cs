/*
 * Row models for a deep-cleanup screen: drive rows wrap a DriveEntry with derived size text and
 * used fraction, file rows carry fixed file details, and each exposes a generated,
 * change-notifying checkbox.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CleanSweep.Core.Engine;
using CleanSweep.Core.Formatting;

namespace CleanSweep.App.ViewModels;

/// <summary>A deep-cleanup drive; status/fragmentation surfaced.</summary>
public sealed partial class DriveRow : ObservableObject
{
    /// <summary>
    /// Name, TotalText, FreeText and UsedFraction are computed from Entry on each read and raise no
    /// change notifications of their own.
    /// </summary>
    public required DriveEntry Entry { get; init; }
    [ObservableProperty] private bool isChecked;
    [ObservableProperty] private string mediaType = "Unknown";
    [ObservableProperty] private string fragText = "—";
    [ObservableProperty] private string status = "Not analyzed";

    public string Name => Entry.Name;
    public string TotalText => ByteFormatter.Format(Entry.TotalBytes);
    public string FreeText => ByteFormatter.Format(Entry.FreeBytes);
    /// <summary>
    /// A zero-size drive yields 0, avoiding division by zero; for example, 100 total and 25 free
    /// bytes give 0.75.
    /// </summary>
    public double UsedFraction => Entry.TotalBytes == 0 ? 0 : 1.0 - (double)Entry.FreeBytes / Entry.TotalBytes;
    [ObservableProperty] private double? fragmentation;
}

/// <summary>A flat, checkbox-ready file row.</summary>
public sealed partial class DeepFileRow : ObservableObject
{
    [ObservableProperty] private bool isChecked;
    public required string Name { get; init; }
    public required string Path { get; init; }
    public required long Bytes { get; init; }
    /// <summary>
    /// Supplied by the caller, not derived from Bytes, so both must be set consistently.
    /// </summary>
    public required string SizeText { get; init; }
    public required string Accessed { get; init; }
    public required string Type { get; init; }
}
