/*
 * Lets the user pick a profile folder and a minimum file size, then passes both to the view
 * model's PrimaryAsync. Folder choices come from LargeFileEngine.ProfileFolders, and sizes are
 * fixed megabyte steps. Changing either picker calls ResetScan.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CleanSweep.App.Views;

public sealed partial class LargeFilesPage : Page
{
    public CleanSweep.App.ViewModels.LargeFilesViewModel ViewModel { get; } = new();

    /// <summary>
    /// Kept in the same order as FolderPicker.Items, so picker index i maps to _folders[i].
    /// </summary>
    private readonly List<(string Name, string Path)> _folders = [];

    public LargeFilesPage()
    {
        InitializeComponent();

        foreach (var f in CleanSweep.Core.Engine.LargeFileEngine.ProfileFolders())
        {
            _folders.Add(f);
            FolderPicker.Items.Add(f.Name);
        }
        if (FolderPicker.Items.Count > 0) FolderPicker.SelectedIndex = 0;

        foreach (var s in new[] { 50, 100, 250, 500, 1000 })
            SizePicker.Items.Add($"{s} MB");
        SizePicker.SelectedIndex = 2;            // default: 250 MB
    }

    private void OnFolderChanged(object sender, SelectionChangedEventArgs e) => ViewModel.ResetScan();
    private void OnSizeChanged(object sender, SelectionChangedEventArgs e) => ViewModel.ResetScan();

    private async void OnPrimaryClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // With no selection (-1), index 0 is used.
            var folderIndex = Math.Max(0, FolderPicker.SelectedIndex);
            var path = folderIndex < _folders.Count ? _folders[folderIndex].Path : "";
            int[] sizes = { 50, 100, 250, 500, 1000 };
            // Must match the labels built in the constructor: index 3 gives 500, and any other
            // index falls back to 250.
            var minMB = SizePicker.SelectedIndex is >= 0 and < 5 ? sizes[SizePicker.SelectedIndex] : 250;
            await ViewModel.PrimaryAsync(path, minMB);
        }
        catch (Exception ex) { ViewModel.Headline = "Something went wrong: " + ex.Message; }
    }

    private void OnSelectAllClick(object sender, RoutedEventArgs e)
    {
        // Unchecked and indeterminate (null) both pass false.
        ViewModel.SelectAll((sender as CheckBox)?.IsChecked == true);
    }
    private void OnSelectAllLinkClick(object sender, RoutedEventArgs e) => ViewModel.SelectAll(true);
    private void OnSelectNoneClick(object sender, RoutedEventArgs e) => ViewModel.SelectAll(false);
}
