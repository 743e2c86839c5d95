/*
 * Scans chosen locations for duplicate files and lets the user pick which copy in each group to
 * keep before removing the others. The constructor fills the Location, Size, Keep and type
 * pickers. The scan button builds scan options from the Location, Size and Hidden choices and
 * hands them to the view model. The view model's groups then drive the group list and the per-type
 * counts. A shared _loading flag silences the selection handlers while the code itself changes
 * picker items or indexes, so those changes neither apply filters nor reopen the folder dialog.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CleanSweep.App.ViewModels;
using CleanSweep.Core.Engine;
using CleanSweep.Core.Formatting;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace CleanSweep.App.Views;

/// <summary>Finds byte-for-byte identical copies so the user can keep one and remove the rest.</summary>
public sealed partial class DuplicatesPage : Page
{
    /// <summary>Index of the "All drives" entry in the Location picker.</summary>
    private const int LocationAllDrives = 1; // items 2.. are the individual drives

    public DuplicatesViewModel ViewModel { get; } = new();

    /// <summary>Size thresholds as (label, minimum bytes). The order follows the Size picker.</summary>
    private static readonly (string Label, long Bytes)[] MinSizes =
    [
        ("100 KB", 100L * 1024),
        ("1 MB", 1L * 1024 * 1024),
        ("5 MB", 5L * 1024 * 1024),
        ("10 MB", 10L * 1024 * 1024),
        ("50 MB", 50L * 1024 * 1024),
    ];

    /// <summary>The type tabs; a null kind shows every file type.</summary>
    private static readonly (string Label, DuplicateKind? Kind)[] Kinds =
    [
        ("All file types", null),
        ("Images", DuplicateKind.Image),
        ("Videos", DuplicateKind.Video),
        ("Audio", DuplicateKind.Audio),
        ("Documents", DuplicateKind.Document),
        ("Compressed", DuplicateKind.Archive),
        ("Other", DuplicateKind.Other),
    ];

    /// <summary>
    /// Drive roots in the same order as their "Drive" entries, which start at Location index 2, so
    /// that index minus 2 maps back to a root.
    /// </summary>
    private readonly List<string> _driveRoots = [];
    /// <summary>The picked folders, in the order of their entries in the Location picker.</summary>
    private readonly List<string> _pickedFolders = [];
    /// <summary>
    /// The last Location index that is not the chooser entry; it is restored when the folder dialog
    /// is cancelled or fails.
    /// </summary>
    private int _lastLocation;
    /// <summary>
    /// Starts true so the selection events raised while the constructor fills the pickers are
    /// ignored.
    /// </summary>
    private bool _loading = true;

    public DuplicatesPage()
    {
        InitializeComponent();

        LocationPicker.Items.Add("Personal folders");
        LocationPicker.Items.Add("All drives");
        foreach (var root in DuplicateFinderEngine.FixedDriveRoots())
        {
            _driveRoots.Add(root);
            LocationPicker.Items.Add("Drive " + root);
        }
        // The chooser entry is kept last, because OnLocationChanged recognises it by index Count -
        // 1.
        LocationPicker.Items.Add("Choose a folder...");
        LocationPicker.SelectedIndex = 0;

        foreach (var (label, _) in MinSizes)
            SizePicker.Items.Add(label);
        // Index 2 selects the 5 MB threshold by default.
        SizePicker.SelectedIndex = 2;

        KeepPicker.Items.Add("Shortest path");
        KeepPicker.Items.Add("Oldest file");
        KeepPicker.Items.Add("Newest file");
        // OnKeepChanged casts the selected index straight to KeepRule, so these entries are
        // matched to the rule by position.
        KeepPicker.SelectedIndex = 0;

        RefreshKindList();
        _loading = false;
    }

    /// <summary>Rebuilds the type list with the current counts, keeping the selection.</summary>
    private void RefreshKindList()
    {
        // SelectedIndex is -1 before the first fill, and Math.Max turns that into 0.
        var selected = Math.Max(0, KindPicker.SelectedIndex);
        // The previous flag is saved and restored so a call made while the constructor is loading
        // does not clear the flag early, and the Clear and re-select below do not reach
        // OnKindChanged.
        var wasLoading = _loading;
        _loading = true;
        KindPicker.Items.Clear();
        foreach (var (label, kind) in Kinds)
            KindPicker.Items.Add($"{label} ({ViewModel.CountOf(kind)})");
        KindPicker.SelectedIndex = selected;
        _loading = wasLoading;
    }

    private async void OnLocationChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading)
            return;
        var index = LocationPicker.SelectedIndex;
        if (index < 0)
            return;
        // Any entry except the last is a plain location and only needs remembering.
        if (index != LocationPicker.Items.Count - 1)
        {
            _lastLocation = index;
            return;
        }

        try
        {
            var picker = new FolderPicker();
            picker.FileTypeFilter.Add("*");
            // A desktop window has to own the FolderPicker, so the picker is tied to the main
            // window's handle when there is one.
            if (App.Main != null)
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.Main));

            var folder = await picker.PickSingleFolderAsync();
            // The flag is set first because replacing an item and changing the selection below
            // raise this handler again.
            _loading = true;
            if (folder == null)
            {
                LocationPicker.SelectedIndex = _lastLocation;
            }
            else
            {
                // For example, with two drives the first picked folder replaces the chooser at
                // index 4 and a new chooser moves to index 5, so ChosenRoots maps 4 - 2 - 2 = 0 to
                // _pickedFolders[0].
                _pickedFolders.Add(folder.Path);
                LocationPicker.Items[index] = "Folder " + folder.Path;
                LocationPicker.Items.Add("Choose a folder...");
                LocationPicker.SelectedIndex = index;
                _lastLocation = index;
            }
            _loading = false;
        }
        catch (Exception ex)
        {
            _loading = true;
            LocationPicker.SelectedIndex = _lastLocation;
            _loading = false;
            await ShowMessage("Could not open the folder picker: " + ex.Message);
        }
    }

    private void OnKindChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || KindPicker.SelectedIndex < 0)
            return;
        // KindPicker entries are built from Kinds in order, so the selected index picks the
        // matching kind.
        ViewModel.SetKindFilter(Kinds[KindPicker.SelectedIndex].Kind);
        SelectShownGroup();
    }

    /// <summary>
    /// Selects the group whose files the view model shows after a scan or a filter (the first), so a
    /// Keep click on it is honoured; no group is selected when none is left.
    /// </summary>
    private void SelectShownGroup() => GroupList.SelectedIndex = ViewModel.Groups.Count > 0 ? 0 : -1;

    private void OnKeepChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading)
            return;
        // A selection of -1 falls back to the first rule.
        ViewModel.ApplyKeepRule((KeepRule)Math.Max(0, KeepPicker.SelectedIndex));
    }

    /// <summary>The roots to scan; null means the personal folders.</summary>
    private IReadOnlyList<string>? ChosenRoots()
    {
        var index = LocationPicker.SelectedIndex;
        if (index == LocationAllDrives)
            return DuplicateFinderEngine.FixedDriveRoots();
        // With two drives, index 2 maps to _driveRoots[0] and index 3 to _driveRoots[1].
        if (index >= 2 && index - 2 < _driveRoots.Count)
            return [_driveRoots[index - 2]];
        var folderIndex = index - 2 - _driveRoots.Count;
        if (folderIndex >= 0 && folderIndex < _pickedFolders.Count)
            return [_pickedFolders[folderIndex]];
        // Null is returned for index 0 and also for the "Choose a folder..." entry.
        return null;
    }

    private async void OnScanClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clamping keeps a missing selection (-1) or an out-of-range index inside MinSizes.
            var minBytes = MinSizes[Math.Clamp(SizePicker.SelectedIndex, 0, MinSizes.Length - 1)].Bytes;
            var options = new DuplicateScanOptions
            {
                Roots = ChosenRoots(),
                MinBytes = minBytes,
                IncludeHidden = HiddenBox.IsChecked.GetValueOrDefault(),
                IncludeSystem = false,
            };
            await ViewModel.ScanAsync(options);
            SelectShownGroup();

            // The tab is reset to "All file types" silently, and RefreshKindList then rewrites the
            // labels with the new counts.
            _loading = true;
            KindPicker.SelectedIndex = 0;
            _loading = false;
            RefreshKindList();
        }
        catch (Exception ex)
        {
            await ShowMessage("Could not finish scanning: " + ex.Message);
        }
    }

    private async void OnRemoveClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The plan gives the number of groups, the number of files to delete and the total
            // bytes those files hold.
            var (groups, files, bytes) = ViewModel.GetRemovalPlan();
            if (files == 0)
            {
                await ShowMessage("Select at least one duplicate group with files to remove.");
                return;
            }

            var dialog = new ContentDialog
            {
                Title = "Remove duplicate files",
                Content = $"Remove {files:N0} duplicate file(s) from {groups:N0} group(s)?\n\n" +
                          $"Up to {ByteFormatter.Format(bytes)} will be freed.\n\n" +
                          "The copy marked Keep in each group is preserved. Other identical copies are deleted.",
                PrimaryButtonText = "Remove duplicates",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot,
            };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                return;

            var (ok, message) = await ViewModel.RemoveDuplicatesAsync();
            // A failure that comes with an empty message shows no dialog.
            if (!ok && message.Length > 0)
                await ShowMessage(message);
        }
        catch (Exception ex)
        {
            await ShowMessage("Could not finish removing duplicates: " + ex.Message);
        }
    }

    private void OnGroupSelected(object sender, SelectionChangedEventArgs e)
    {
        // SelectedItem is null when SelectShownGroup clears the selection, and then nothing is
        // shown.
        if (GroupList.SelectedItem is DuplicateGroupRow row)
        {
            ViewModel.SetSelectedGroup(row);
            ViewModel.ShowGroup(row);
        }
    }

    private void OnKeeperChecked(object sender, RoutedEventArgs e)
    {
        // Only a radio button carrying a file in its Tag and becoming checked counts, so unchecks
        // and other senders are ignored.
        if (sender is not RadioButton { Tag: DuplicateFileDetail file } button || button.IsChecked != true)
            return;
        // The keeper applies to the group selected in GroupList, which is why SelectShownGroup
        // selects the shown group after a scan or a filter.
        if (GroupList.SelectedItem is not DuplicateGroupRow row)
            return;
        ViewModel.SetKeeper(row, file.Path);
    }

    private async Task ShowMessage(string text)
    {
        // The page's XamlRoot is required for the dialog to appear over this page.
        var dialog = new ContentDialog
        {
            Title = "Duplicates",
            Content = text,
            CloseButtonText = "OK",
            XamlRoot = XamlRoot,
        };
        await dialog.ShowAsync();
    }
}
