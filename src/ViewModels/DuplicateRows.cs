using CleanSweep.Core.Engine;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CleanSweep.App.ViewModels;

/// <summary>
/// A duplicate group row with selection state for bulk operations.
/// </summary>
public sealed partial class DuplicateGroupRow : ObservableObject
{
    public required string Summary { get; init; }
    public required DuplicateGroup Group { get; init; }

    /// <summary>
    /// Groups start selected, so a bulk action covers every group unless the user unticks it.
    /// </summary>
    [ObservableProperty]
    private bool isSelected = true;
}

/// <summary>
/// An individual file within a duplicate group.
/// </summary>
public sealed partial class DuplicateFileDetail : ObservableObject
{
    /// <summary>
    /// Changing IsKeeper also raises PropertyChanged for Status, so a bound "Keep"/"Remove" label
    /// refreshes without Status needing its own backing field.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Status))]
    private bool isKeeper;

    public required string Path { get; init; }
    public string FileName => System.IO.Path.GetFileName(Path);
    public string Status => IsKeeper ? "Keep" : "Remove";
}
