/*
 * Tests the elevated helper and the system tools: ElevatedRunner delete, analyze and optimize
 * jobs, drive enumeration, SystemSlim measuring and the PC health check. RunHelper runs the
 * helper's whole path in one process. WriteJob saves the job to a file, IsElevatedInvocation reads
 * it back from a command line, Execute runs it, and the result and a ".log" of progress lines are
 * then read from beside the job file. Tests that reach Windows tools first switch TestEnv to stub
 * programs and point CLEANSWEEP_* variables at folders holding the state those programs report.
 */
using System.Text.RegularExpressions;
using CleanSweep.Core.Engine;
using CleanSweep.Core.Insights;
using CleanSweep.Core.Models;

namespace CleanSweep.Tests;

public class SystemToolsTests
{
    /// <summary>
    /// Bytes in one mebibyte, used to build drive sizes and file lengths.
    /// </summary>
    private const long MB = 1024 * 1024;

    // The app's ShellTab names (the engine can't see the app's enum).
    private static readonly string[] ShellTabs =
    [
        "Dashboard", "QuickClean", "CustomClean", "DeepClean", "LargeFiles", "Duplicates", "StorageAnalyzer", "Storage",
        "DriveOptimizer", "SystemSlim", "StartupApps", "Apps", "Uninstaller", "SoftwareUpdater", "DriverUpdater",
        "Tweaks", "HealthCheck", "HealthWizard",
    ];

    /// <summary>What the elevated helper does with a job RunAsync wrote: its result and its progress lines.</summary>
    private static (ElevatedResult Result, string[] Lines) RunHelper(ElevatedJob job)
    {
        var file = ElevatedRunner.WriteJob(job);
        // The arguments copy a start of the app with the helper switch and the job path. They must
        // be accepted, and the job is handed to Execute.
        Assert.True(ElevatedRunner.IsElevatedInvocation(["CleanSweep.exe", ElevatedRunner.Argument, file], out var read));
        ElevatedRunner.Execute(read!);
        return (ElevatedRunner.ReadResult(file)!, File.ReadAllLines(file + ".log"));
    }

    [Fact]
    public void DeleteJob_RemovesFoldersAndFiles_CountsBytes_LeavesLinkTargets()
    {
        using var env = new TestEnv();
        env.Set("SLIMTEST", env.Dir("slim"));
        env.File("slim/a/one.bin", new string('x', 1000));
        env.File("slim/a/sub/two.bin", new string('x', 500));
        env.File("slim/b.log", new string('x', 24));
        var outside = env.File("outside/keep.txt", "keep");
        // A link inside the folder being deleted points to an outside folder. Deleting must remove
        // the link but keep what it points to.
        Directory.CreateSymbolicLink(Path.Combine(env.Root, "slim/a/link"), Path.GetDirectoryName(outside)!);

        // The missing path does not make the job fail.
        var (result, lines) = RunHelper(new ElevatedJob { Op = ElevatedOp.Delete, Paths = ["%SLIMTEST%/a", "%SLIMTEST%/b.log", "%SLIMTEST%/missing"] });

        Assert.True(result.Ok);
        // 1000 + 500 + 24 = 1524 bytes. The outside file behind the link is not counted.
        Assert.Equal(1524, result.BytesFreed);
        Assert.Equal(3, result.Deleted);
        Assert.False(Directory.Exists(Path.Combine(env.Root, "slim/a")));
        Assert.False(File.Exists(Path.Combine(env.Root, "slim/b.log")));
        Assert.True(File.Exists(outside));
        Assert.NotEmpty(lines);
    }

    [Fact]
    public void ElevatedInvocation_RoundTripsTheJob_AndRejectsOrdinaryArguments()
    {
        using var env = new TestEnv();
        // Every job field must survive the trip through the file, including the unexpanded
        // %WINDIR% path.
        var file = ElevatedRunner.WriteJob(new ElevatedJob { Op = ElevatedOp.Optimize, Drive = "D", IsSsd = true, Paths = ["%WINDIR%/x"] });

        Assert.True(ElevatedRunner.IsElevatedInvocation(["app", ElevatedRunner.Argument, file], out var job));
        Assert.Equal((ElevatedOp.Optimize, "D", true), (job!.Op, job.Drive, job.IsSsd));
        Assert.Equal(["%WINDIR%/x"], job.Paths);

        // Refused: no extra arguments, a different switch, and the helper switch with no job file
        // after it.
        Assert.False(ElevatedRunner.IsElevatedInvocation(["app"], out _));
        Assert.False(ElevatedRunner.IsElevatedInvocation(["app", "--autoclean"], out _));
        Assert.False(ElevatedRunner.IsElevatedInvocation(["app", ElevatedRunner.Argument], out _));
    }

    [Fact]
    public void AnalyzeThenOptimize_ThroughTheDefragmenter_ReportFragmentationThenZero()
    {
        using var env = new TestEnv();
        env.UseStubPrograms();
        env.Set("CLEANSWEEP_DEFRAG_DIR", env.Dir("defrag"));
        env.File("defrag/C", "12");
        // Each file is named after a drive letter, and its text is the percent the stub reports
        // for that drive.
        env.File("defrag/S", "7");

        var (analyze, lines) = RunHelper(new ElevatedJob { Op = ElevatedOp.Analyze, Drive = "C" });
        Assert.True(analyze.Ok, analyze.Error);
        Assert.Equal(12, DriveService.ParseFragmentation(analyze.Output));
        // The progress lines carry the percentage as it is reported.
        Assert.Contains(lines, l => Regex.IsMatch(l, @"(\d+(?:\.\d+)?)\s*%"));

        // The report before optimising still says 12%; the figure read is the one after.
        var (optimize, _) = RunHelper(new ElevatedJob { Op = ElevatedOp.Optimize, Drive = "C" });
        // After optimising, the figure read is 0.
        Assert.Equal(0, DriveService.ParseFragmentation(optimize.Output));

        // An SSD is retrimmed, not defragmented: no figure, and its state is left alone.
        var (trim, _) = RunHelper(new ElevatedJob { Op = ElevatedOp.Optimize, Drive = "S", IsSsd = true });
        Assert.True(trim.Ok);
        Assert.Null(DriveService.ParseFragmentation(trim.Output));
        Assert.Equal("7", File.ReadAllText(Path.Combine(env.Root, "defrag/S")).Trim());

        // Drive Q has no file, so the job fails and says the drive could not be found.
        var (missing, _) = RunHelper(new ElevatedJob { Op = ElevatedOp.Analyze, Drive = "Q" });
        Assert.False(missing.Ok);
        Assert.Contains("could not be found", missing.Error);
    }

    [Fact]
    public void Enumerate_ReadsEachDrivesMediaTypeFromTheStorageQuery()
    {
        using var env = new TestEnv();
        env.UseStubPrograms();
        env.Set("CLEANSWEEP_DISKS_DIR", env.Dir("disks"));
        var drives = DriveService.Enumerate().ToList();
        Assert.NotEmpty(drives);
        // With nothing in the disks folder, every drive's media type is Unknown.
        Assert.All(drives, d => Assert.Equal("Unknown", d.MediaType));

        // partitions maps every drive letter to disk 0, and disks marks disk 0 as SSD, so the
        // first drive reads as an SSD.
        env.File("disks/partitions", string.Join("\n", drives.Select(d => d.Letter + " 0")) + "\n");
        env.File("disks/disks", "0 SSD\n");
        var ssd = DriveService.Enumerate().First();
        Assert.Equal(("SSD", true), (ssd.MediaType, ssd.IsSsd));
        // The sizes are real figures, with free space never above the total.
        Assert.True(ssd.TotalBytes > 0 && ssd.FreeBytes <= ssd.TotalBytes);
    }

    [Fact]
    public void SystemSlim_MeasuresPresentAndAbsentComponents_WithoutFollowingLinks()
    {
        using var env = new TestEnv();
        env.Set("WINDIR", env.Dir("Windows"));
        env.Set("SystemDrive", env.Dir("C"));
        env.Set("ProgramData", env.Dir("ProgramData"));
        env.File("Windows/SoftwareDistribution/Download/a/kb1.cab", new string('x', 3000));
        env.File("Windows/SoftwareDistribution/Download/kb2.cab", new string('x', 96));
        // This link under Download points back at the Windows folder. Following it would count the
        // tree again, so the expected bytes stay at 3000 + 96 = 3096.
        Directory.CreateSymbolicLink(Path.Combine(env.Root, "Windows/SoftwareDistribution/Download/link"), env.Dir("Windows"));

        var components = SystemSlimService.BuildComponents().ToList();
        // Measure fills in Present and Bytes on each component in place.
        components.ForEach(SystemSlimService.Measure);

        var present = Assert.Single(components, c => c.Present);
        Assert.Equal(3096, present.Bytes);
        Assert.Contains("%WINDIR%/SoftwareDistribution/Download", present.Paths);
        // Every other component is absent and measures 0 bytes.
        Assert.All(components.Where(c => c != present), c => Assert.Equal(0, c.Bytes));
    }

    // Needs the rules catalogue, ScanEngine, DeepScanEngine, StartupManager and ByteFormatter (other areas).
    [Fact]
    public void HealthCheck_ScoreDropsWithJunkAndANearlyFullDrive_FixTargetsArePages()
    {
        using var env = new TestEnv();
        env.UseStubPrograms();
        // The junk file is written into the Temp folder under LOCALAPPDATA as TestEnv set it.
        var local = Environment.GetEnvironmentVariable("LOCALAPPDATA")!;
        foreach (var (name, dir) in new[] { ("TEMP", "LocalAppData/Temp"), ("TMP", "LocalAppData/Temp"), ("APPDATA", "AppData"),
                     ("USERPROFILE", "User"), ("WINDIR", "Windows"), ("ProgramData", "ProgramData"), ("SystemDrive", "C") })
            env.Set(name, env.Dir(dir));
        var catalog = RuleCatalog.LoadDefault();
        // DriveSpace can be replaced. The original is kept here and put back in finally, so other
        // tests see the usual delegate.
        var space = PcHealthCheck.DriveSpace;
        try
        {
            // Returns (total, free): 50,000 of 100,000 MB free, which gives the clean baseline
            // score.
            PcHealthCheck.DriveSpace = _ => (100_000 * MB, 50_000 * MB);
            var (clean, cleanItems) = PcHealthCheck.Run(catalog);

            // 200 MB of old temporary files (sparse: no disk is filled).
            var junk = Path.Combine(local, "Temp", "old.tmp");
            using (var f = File.Create(junk)) f.SetLength(200 * MB);
            // Ten days old, so it counts as old temporary files and not recent ones.
            File.SetLastWriteTimeUtc(junk, DateTime.UtcNow.AddDays(-10));
            var (withJunk, junkItems) = PcHealthCheck.Run(catalog);
            Assert.True(withJunk < clean);
            // The junk lowers the score and shows a non-Ok item whose fix target is the QuickClean
            // page.
            Assert.Contains(junkItems, i => i.FixTarget == "QuickClean" && i.Level != HealthLevel.Ok);

            // Only 1% free: the score drops further but stays at or above 0, and the free-space
            // item becomes Bad.
            PcHealthCheck.DriveSpace = _ => (100_000 * MB, 1_000 * MB);
            var (full, fullItems) = PcHealthCheck.Run(catalog);
            Assert.True(full < withJunk && full >= 0);
            Assert.Contains(fullItems, i => i.Level == HealthLevel.Bad && i.Title.Contains("Free space"));

            // Every fix target across the three runs must be one of the app's page names.
            Assert.All(cleanItems.Concat(junkItems).Concat(fullItems).Where(i => i.FixTarget is not null),
                i => Assert.Contains(i.FixTarget, ShellTabs));
        }
        finally { PcHealthCheck.DriveSpace = space; }
    }
}
