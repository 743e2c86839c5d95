using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CleanSweep.App.Services;
using CleanSweep.Core.Engine;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace CleanSweep.App.ViewModels;

/// <summary>Per-drive analyze/optimize view model with a cluster map. The map is laid out from the drive's used
/// fraction and fragmentation (free / fragments / system / MFT / folders / files), revealed by a sweeping beam while
/// the elevated worker runs. Optimize gates on the licence.</summary>
public sealed partial class DriveOptimizerViewModel : ObservableObject
{
    private readonly DispatcherQueue? _dispatcher = DispatcherQueue.GetForCurrentThread();
    /// <summary>
    /// The grid is 64 by 18, so Total is 1152 cells, and every per-cell loop and array below uses
    /// this size.
    /// </summary>
    private const int Cols = 64, Rows = 18, Total = Cols * Rows;

    // Map palette: 0 free, 1 fragment, 2 system, 3 MFT, 4 folder, 5 file.
    private static readonly Color FreeC = Color.FromArgb(255, 58, 75, 99);
    private static readonly Color FragC = Color.FromArgb(255, 255, 107, 107);
    private static readonly Color SysC = Color.FromArgb(255, 242, 182, 61);
    private static readonly Color MftC = Color.FromArgb(255, 151, 117, 250);
    private static readonly Color FolderC = Color.FromArgb(255, 11, 91, 211);
    private static readonly Color FileC = Color.FromArgb(255, 61, 220, 132);
    private static readonly Color BeamC = Color.FromArgb(255, 255, 255, 255);    // white reveal beam

    public ObservableCollection<DriveRow> Drives { get; } = new();
    public ObservableCollection<SolidColorBrush> MapCells { get; } = new();
    [ObservableProperty] private bool isBusy, hasMap;
    [ObservableProperty] private string mapCaption = "Analyze a drive to draw the cluster map.";
    [ObservableProperty] private double progress;
    [ObservableProperty] private int folderCount, fileCount;

    // Final per-cell class (0 free, 1 fragment, 2 system, 3 MFT, 4 folder, 5 file).
    private int[] _finalClass = System.Array.Empty<int>();

    private DispatcherTimer? _timer;
    private double _realPercent;
    private bool _jobDone;

    public void Load()
    {
        Drives.Clear();
        foreach (var e in DriveService.Enumerate())
            Drives.Add(new DriveRow { Entry = e, IsChecked = e.Letter.Equals("C", StringComparison.OrdinalIgnoreCase), MediaType = e.MediaType });
    }

    public async Task AnalyzeAsync() => await RunAsync(false);

    public async Task OptimizeAsync()
    {
        if (!await LicenseGate.EnsureLicensedAsync(null))
        {
            foreach (var r in Drives.Where(x => x.IsChecked)) r.Status = "License needed";
            return;
        }
        await RunAsync(true);
    }

    private async Task RunAsync(bool optimize)
    {
        var drive = Drives.FirstOrDefault(d => d.IsChecked);
        // Only the first checked drive is processed. A run that is already in progress blocks any
        // new one.
        if (drive is null || IsBusy) return;
        IsBusy = true;
        var verb = optimize ? (drive.Entry.IsSsd ? "Trimming" : "Optimizing") : "Analyzing";
        BuildBaseMap(drive);
        StartAnimation(verb, optimize);
        // This reset must happen before the await. A leftover true from the previous run would
        // otherwise send the first tick straight to 100.
        _realPercent = 0; _jobDone = false;
        drive.Status = verb + "…";
        var result = await ElevatedRunner.RunAsync(new ElevatedJob
        {
            Op = optimize ? ElevatedOp.Optimize : ElevatedOp.Analyze,
            Drive = drive.Entry.Letter,
            IsSsd = drive.Entry.IsSsd,
        }, line => Post(() => OnProgressLine(line)));
        _jobDone = true;
        // A null result is reported as missing administrator rights. The animation is stopped before
        // the busy flag is released.
        if (result is null) { StopAnimation(); drive.Status = "Needs administrator"; MapCaption = "Administrator permission is required."; IsBusy = false; return; }
        var pct = DriveService.ParseFragmentation(result.Output);
        if (pct is not null) { drive.Fragmentation = pct; drive.FragText = $"{pct:0.##}%"; }
        drive.Status = optimize
            ? (drive.Entry.IsSsd ? "Trimmed" : "Optimized")
            : (drive.Entry.IsSsd ? "Analyzed (SSD)" : "Analyzed");
        await FinishAnimationAsync(drive, optimize);
        IsBusy = false;
    }

    /// <summary>Extract a percentage from the worker's progress lines. Non-matching lines are ignored.</summary>
    private void OnProgressLine(string line)
    {
        var m = Regex.Match(line, @"(\d+(?:\.\d+)?)\s*%");
        // Max keeps the reported progress from going backwards when lines arrive out of order.
        // The worker prints a dot as the decimal mark whatever the user's locale.
        if (m.Success && double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v))
            _realPercent = System.Math.Max(_realPercent, System.Math.Clamp(v, 0d, 100d));
    }

    // ---------- the animated cluster map ----------

    /// <summary>Lays out the map from the drive's used fraction and fragmentation: fragments scattered red,
    /// system cells first, then MFT, folders and files.</summary>
    private void BuildBaseMap(DriveRow d)
    {
        // The brushes are created once and only recoloured afterwards, so the bound collection
        // keeps the same items.
        if (MapCells.Count == 0) for (var i = 0; i < Total; i++) MapCells.Add(new SolidColorBrush(FreeC));
        var used = System.Math.Clamp(d.UsedFraction, 0d, 1d);
        var usedCount = (int)System.Math.Round(Total * used);
        // With no measured value, fragmentation defaults to 6% and is held within 2–60%. At 50%
        // used, 576 cells are used and 35 of them are fragments.
        var frag = System.Math.Clamp((d.Fragmentation ?? 6) / 100.0, 0.02, 0.6);
        var fragCount = (int)System.Math.Round(usedCount * frag);

        _finalClass = new int[Total];
        // Continuing the 576-cell example, there are 14 system cells, 4 MFT cells and up to 144
        // folder cells.
        var sys = System.Math.Max(6, usedCount / 40);
        var mft = System.Math.Max(3, usedCount / 120);
        var idx = usedCount / 4;
        var placedUsed = 0;
        for (var i = 0; i < Total; i++)
        {
            int cls;
            if (placedUsed < usedCount)
            {
                // Used cells fill from index 0 onward. Fragments win every seventh slot, even
                // inside the system run, so each later class only gets the leftover slots.
                if (i % 7 == 0 && fragCount > 0) { cls = 1; fragCount--; }
                else if (i < sys) cls = 2;
                else if (i % 53 == 0 && mft > 0) { cls = 3; mft--; }
                else if (i % 3 == 0 && idx > 0) { cls = 4; idx--; }
                else cls = 5;
                placedUsed++;
            }
            else cls = 0;
            _finalClass[i] = cls;
            MapCells[i].Color = ColorFor(cls); // pristine = fragmented red, scattered
        }

        // These counts are scaled from cells, not measured. Integer division comes first, so 576
        // cells give 6480 folders and 15840 files.
        FolderCount = usedCount / 4 * 45;
        FileCount = usedCount / 2 * 55;
        HasMap = true;
    }

    private static Color ColorFor(int cls) => cls switch
    {
        1 => FragC, 2 => SysC, 3 => MftC, 4 => FolderC, 5 => FileC, _ => FreeC,
    };

    private void StartAnimation(string verb, bool optimize)
    {
        StopAnimation();
        Progress = 0;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        _timer.Tick += (_, _) =>
        {
            // While the worker runs, the bar creeps 1.1 per 60 ms tick up to 96, taking about 5.2
            // s, and jumps ahead when a higher real percentage arrives. It stays capped at 97
            // until the job completes.
            double next = _jobDone ? 100 : System.Math.Max(_realPercent, System.Math.Min(96, Progress + 1.1));
            Progress = System.Math.Min(next, _jobDone ? 100 : 97);
            var d = Drives.FirstOrDefault(x => x.IsChecked);
            MapCaption = d is null ? "" : $"{d.Name} — {verb} {Progress:0.0}%";
            if (d is not null) d.Status = $"{verb} {Progress:0.0}%";
            AnimateCells(Progress / 100d, optimize);
        };
        _timer.Start();
    }

    /// <summary>Reveals cells up to the current fraction behind a white beam; when optimizing, fragments are
    /// shown as consolidated file cells.</summary>
    private void AnimateCells(double fraction, bool optimize)
    {
        var revealed = (int)(Total * System.Math.Clamp(fraction, 0, 1));
        const int beam = 24;
        for (var i = 0; i < Total; i++)
        {
            if (i <= revealed)
            {
                // The last 24 revealed cells show the white beam. Cells past the reveal point keep
                // their base-map colour.
                MapCells[i].Color = (i > revealed - beam) ? BeamC : ColorFor(optimize && _finalClass[i] == 1 ? 5 : _finalClass[i]);
            }
        }
    }

    private async Task FinishAnimationAsync(DriveRow d, bool optimize)
    {
        while (Progress < 100)
        {
            Progress = System.Math.Min(100, Progress + 3);
            AnimateCells(Progress / 100d, optimize);
            await Task.Delay(16);
        }
        StopAnimation();
        // A final repaint clears the beam, and fragments are shown as files after an optimize.
        for (var i = 0; i < Total; i++) MapCells[i].Color = ColorFor(optimize && _finalClass[i] == 1 ? 5 : _finalClass[i]);
        MapCaption = d.Name + " — " + (d.Fragmentation.HasValue ? d.FragText + " fragmented" : "done");
    }

    private void StopAnimation() { _timer?.Stop(); _timer = null; }

    /// <summary>
    /// This runs inline when there is no dispatcher or when already on the UI thread. Otherwise it
    /// queues the action to the UI thread.
    /// </summary>
    private void Post(Action a) { if (_dispatcher is null || _dispatcher.HasThreadAccess) a(); else _dispatcher.TryEnqueue(() => a()); }
}
