/*
 * Measures disk usage for display. LoadAsync probes fixed drives on a worker thread and fills
 * Drives, then measures folders, drops empty ones, sorts them largest first and fills Folders with
 * bars scaled to the largest entry. Both collections and the headline are rebuilt on each load,
 * and IsBusy stops a second load from starting while one runs.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CleanSweep.Core.Formatting;
using CleanSweep.Core.Scanners;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CleanSweep.App.ViewModels;

/// <summary>One row in the heaviest-folders readout — plain .NET so the view can <c>x:Bind</c> it.</summary>
public sealed partial class FolderUsageRow : ObservableObject
{
    public required string Label { get; init; }
    public required string Path { get; init; }
    public required long Bytes { get; init; }
    public required string SizeText { get; init; }
    /// <summary>
    /// Ranges from 0 to 1 relative to the largest folder in the list, set in the second pass of
    /// LoadAsync.
    /// </summary>
    public required double BarFraction { get; init; }
}

/// <summary>Model for the Storage tab: per-drive space bars plus a ranked list of the heaviest well-known folders.
/// Only ever measures, never deletes.</summary>
public sealed partial class StorageViewModel : ObservableObject
{
    public ObservableCollection<DriveUsage> Drives { get; } = new();
    public ObservableCollection<FolderUsageRow> Folders { get; } = new();

    [ObservableProperty] private string headline = "How full your drives are, and what's filling them.";
    [ObservableProperty] private bool isBusy;

    public async Task LoadAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            DriveUsage[] drives;
            try { drives = await Task.Run(DiskUsageProbe.ProbeFixedDrives); }
            catch (Exception ex)
            {
                // A failed drive probe clears both lists so no earlier results stay on screen; the
                // finally block still resets IsBusy after this return.
                Drives.Clear();
                Folders.Clear();
                Headline = "Couldn't read your drives: " + ex.Message;
                return;
            }

            Drives.Clear();
            foreach (var d in drives) Drives.Add(d);

            // Measure the well-known folders, heaviest first.
            IReadOnlyList<FolderUsageRow>? rows = null;
            try
            {
                // BarFraction here holds the raw byte count; it is recalculated once the largest
                // size is known.
                rows = await Task.Run(() => FolderMeasurer.List()
                    .Items.Where(i => i.Bytes > 0)
                    .OrderByDescending(i => i.Bytes)
                    .Select(i => new FolderUsageRow
                    {
                        Label = i.Label,
                        Path = i.Path,
                        Bytes = i.Bytes,
                        SizeText = ByteFormatter.Format(i.Bytes),
                        BarFraction = i.Bytes,
                    })
                    .ToList());
            }
            catch (Exception ex) { Debug.WriteLine("[CalviRa] folder breakdown failed: " + ex.Message); }

            // If folder measurement threw, rows stays null, so Folders ends empty while the drive
            // bars still show.
            Folders.Clear();
            if (rows is not null)
            {
                // Finds the largest size first, then divides each size by it: 4 GB and 1 GB give
                // bars of 1.0 and 0.25.
                long max = 0;
                foreach (var r in rows) if (r.Bytes > max) max = r.Bytes;
                foreach (var r in rows)
                    Folders.Add(new FolderUsageRow
                    {
                        Label = r.Label,
                        Path = r.Path,
                        Bytes = r.Bytes,
                        SizeText = r.SizeText,
                        BarFraction = max > 0 ? (double)r.Bytes / max : 0,
                    });
            }

            // Totals span every probed drive; with no drives the total is zero and the generic
            // headline is used instead.
            long used = drives.Sum(d => d.Used), total = drives.Sum(d => d.Size);
            Headline = total > 0
                ? $"{ByteFormatter.Format(used)} used of {ByteFormatter.Format(total)} across {drives.Length} drive{(drives.Length == 1 ? "" : "s")}."
                : "How your drives are being used.";
        }
        finally { IsBusy = false; }
    }
}
