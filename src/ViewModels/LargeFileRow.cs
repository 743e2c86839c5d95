/*
 * Carries one file's details as required init-only values, plus a selection flag that can change
 * later.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CleanSweep.App.ViewModels;

/// <summary>Row for Large Files review — checkbox + path.</summary>
public sealed partial class LargeFileRow : ObservableObject
{
    public required string Name { get; init; }

    public required string Path { get; init; }

    public required long Bytes { get; init; }

    public required string SizeText { get; init; }

    public required string Modified { get; init; }

    /// <summary>
    /// The toolkit generates a notifying IsChecked property from this field, so bound checkboxes
    /// stay in sync; each row starts checked.
    /// </summary>
    [ObservableProperty]
    private bool isChecked = true;
}
