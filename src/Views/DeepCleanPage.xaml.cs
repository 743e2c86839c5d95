/*
 * Lists the machine's ready fixed drives in a picker, offering one combined entry for all of them
 * and one entry per drive. The clicked choice's root paths are passed to the view model's
 * PrimaryAsync. The select-all checkbox and the select-all and select-none links all call the view
 * model's SelectAll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CleanSweep.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CleanSweep.App.Views
{
    public sealed partial class DeepCleanPage : AdaptivePage
    {
        public DeepCleanViewModel ViewModel { get; } = new DeepCleanViewModel();

        /// <summary>
        /// Each entry's position matches its item in DrivePicker, so a picker index can look up its
        /// roots directly; entry 0 holds every drive.
        /// </summary>
        private readonly List<(string Title, List<string> Roots)> _driveChoices = new List<(string Title, List<string> Roots)>();

        public DeepCleanPage()
        {
            InitializeComponent();
            ShellAdapt.Attach(this);
            PopulateDrives();
        }

        private void PopulateDrives()
        {
            List<DriveInfo> drives = DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                .ToList();
            // With no drives the picker stays empty and unselected, so a click later sends an
            // empty root list.
            if (drives.Count == 0)
            {
                return;
            }

            List<string> roots = drives.Select(d => d.Name).ToList();
            // For C:\ and D:\ the combined title is "Local Disk (C:; D:\)".
            _driveChoices.Add(("Local Disk (" + string.Join("; ", roots.Select(r => r.TrimEnd('\\'))) + "\\)", roots));

            foreach (DriveInfo drive in drives)
            {
                // A drive labelled "Data" at D:\ shows as "Data (D:\)".
                _driveChoices.Add((Label(drive) + " (" + drive.Name.TrimEnd('\\') + "\\)", new List<string> { drive.Name }));
            }

            foreach ((string Title, List<string> Roots) choice in _driveChoices)
            {
                DrivePicker.Items.Add(choice.Title);
            }
            DrivePicker.SelectedIndex = 0;
        }

        private static string Label(DriveInfo drive)
        {
            if (!string.IsNullOrWhiteSpace(drive.VolumeLabel))
            {
                return drive.VolumeLabel;
            }
            return "Local Disk";
        }

        private async void OnPrimaryClick(object sender, RoutedEventArgs e)
        {
            // An unselected picker reports -1, which is clamped to 0; an index past the list
            // yields no roots.
            int index = Math.Max(0, DrivePicker.SelectedIndex);
            List<string> roots = index < _driveChoices.Count ? _driveChoices[index].Roots : new List<string>();
            await ViewModel.PrimaryAsync(roots);
        }

        private void OnSelectAllClick(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) checkbox state counts as unchecked.
            ViewModel.SelectAll(sender is CheckBox box && box.IsChecked == true);
        }

        private void OnSelectAllLinkClick(object sender, RoutedEventArgs e)
        {
            ViewModel.SelectAll(true);
        }

        private void OnSelectNoneClick(object sender, RoutedEventArgs e)
        {
            ViewModel.SelectAll(false);
        }
    }
}
