/*
 * Tests the file-finding engines against throwaway folders from TestEnv: deep-scan patterns, the
 * large-file threshold and cap, duplicate grouping and keeper choice, folder sizing, and an
 * auto-clean run through the settings and stats services. Environment variables set through env
 * point the profile, Windows and temp folders into the test root, so each engine looks only at
 * files made here. Sized gives a file an exact length without writing content, so size tests need
 * only byte counts.
 */
using CleanSweep.Core.Data;
using CleanSweep.Core.Engine;
using CleanSweep.Core.Models;
using CleanSweep.Core.Scheduling;
using CleanSweep.Core.Services;

namespace CleanSweep.Tests;

public class FileToolsTests
{
    /// <summary>
    /// Gathers every hit the engine reports through its callback into a list and drops progress
    /// reports.
    /// </summary>
    private static List<DeepHit> DeepScan(string root, IReadOnlyList<string> patterns)
    {
        var hits = new List<DeepHit>();
        DeepScanEngine.Scan([root], patterns, 0, hits.Add, _ => { }, CancellationToken.None);
        return hits;
    }

    [Fact]
    public void DeepClean_FindsPatternFiles_ButNotInProtectedOrWindowsFolders()
    {
        using var env = new TestEnv();
        // USERPROFILE and WINDIR are moved inside the test root, so the copy under Documents and
        // the copy under the Windows folder must both be skipped.
        env.Set("USERPROFILE", env.Dir("profile"));
        env.Set("WINDIR", env.Dir("win"));
        var tmp = env.File("data/a.tmp");
        var bak = env.File("data/deep/b.bak");
        env.File("data/keep.txt");
        env.File("profile/Documents/c.tmp");
        env.File("win/d.tmp");

        // Sorting by path puts data/a.tmp before data/deep/b.bak, which fixes the order the
        // asserts below expect.
        var hits = DeepScan(env.Root, DeepScanEngine.DefaultPatterns).OrderBy(h => h.Path).ToList();

        Assert.Equal([tmp, bak], hits.Select(h => h.Path));
        Assert.Equal(["Temporary file", "Backup file"], hits.Select(h => h.Type));
        Assert.All(hits, h => Assert.NotEqual(DateTime.MinValue, h.AccessedUtc));
    }

    [Fact]
    public void DeepClean_ScansWithThePatternsTypedInSettings()
    {
        using var env = new TestEnv();
        var foo = env.File("x.foo");
        env.File("y.tmp");

        // The Settings text box separates lines with '\r'.
        Assert.Equal([foo], DeepScan(env.Root, DeepScanEngine.ParsePatterns("*.FOO\r\r  ")).Select(h => h.Path));
        // Input that leaves no pattern after trimming returns the default list object itself, not
        // a copy.
        Assert.Same(DeepScanEngine.DefaultPatterns, DeepScanEngine.ParsePatterns(" \r\n"));
    }

    [Fact]
    public void LargeFiles_HonoursThresholdAndCap()
    {
        using var env = new TestEnv();
        // 2 << 20 is 2 MiB, above the 1 << 20 threshold, while the small file is one byte under
        // it, so only the three big files qualify.
        var big = Enumerable.Range(0, 3).Select(i => Sized(env.File($"f/big{i}.bin"), 2 << 20)).ToHashSet();
        Sized(env.File("f/small.bin"), (1 << 20) - 1);

        List<string> Scan(int max)
        {
            var hits = new List<string>();
            LargeFileEngine.Scan(env.Root, 1 << 20, h => hits.Add(h.Path), _ => { }, CancellationToken.None, max);
            return hits;
        }

        Assert.True(big.SetEquals(Scan(10)));
        // A cap of 2 stops after two hits even though three files qualify.
        Assert.Equal(2, Scan(2).Count);
    }

    [Fact]
    public void Duplicates_GroupsIdenticalContentOnly_AndLeavesHiddenOutUnlessAsked()
    {
        using var env = new TestEnv();
        string[] copies = [env.File("a/p.jpg", "same content"), env.File("b/q.jpg", "same content"), env.File("c/d/r.jpg", "same content")];
        env.File("a/other.jpg", "diff content");
        // The hidden file holds the same content, so it joins the group only when IncludeHidden is
        // set, which makes four paths.
        File.SetAttributes(env.File("c/.hidden.jpg", "same content"), FileAttributes.Hidden);

        List<DuplicateGroup> Scan(bool hidden) => DuplicateFinderEngine.Scan(
            new DuplicateScanOptions { Roots = [env.Root], IncludeHidden = hidden }, _ => { }, CancellationToken.None).ToList();

        var group = Assert.Single(Scan(false));
        Assert.Equal(copies.Order(), group.Paths.Order());
        // Size is one copy's length: "same content" is 12 bytes. Wasted is 12 times the two extra
        // copies, which is 24.
        Assert.Equal(12, group.Size);
        Assert.Equal(24, group.Wasted);
        Assert.Equal(DuplicateKind.Image, group.Kind);
        Assert.Equal(8, group.HashShort.Length);
        Assert.Equal(4, Assert.Single(Scan(true)).Paths.Count);
    }

    [Theory]
    [InlineData(KeepRule.ShortestPath, "a.txt")]
    [InlineData(KeepRule.Oldest, "old/b.txt")]
    [InlineData(KeepRule.Newest, "new/longer/c.txt")]
    public void Duplicates_KeepRulePicksTheRightCopy(KeepRule rule, string expected)
    {
        using var env = new TestEnv();
        // Each file gets a different last-write year. a.txt has the shortest path, old/b.txt the
        // oldest time and new/longer/c.txt the newest, so each rule must pick a different file.
        var paths = new[] { ("new/longer/c.txt", 2020), ("a.txt", 2010), ("old/b.txt", 1990) }.Select(f =>
        {
            var path = env.File(f.Item1);
            File.SetLastWriteTimeUtc(path, new DateTime(f.Item2, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            return path;
        }).ToList();
        Assert.Equal(Path.Combine(env.Root, expected), DuplicateFinderEngine.PickKeeper(paths, rule));
    }

    [Fact]
    public void Storage_SizesFoldersLargestFirst()
    {
        using var env = new TestEnv();
        Sized(env.File("small/x"), 100);
        Sized(env.File("big/y"), 300);
        Sized(env.File("big/sub/z"), 200);

        // The missing Gone target is left out of the result, and Big includes its subfolder: 300 +
        // 200 = 500.
        var usage = StorageAnalyzerEngine.Analyze(
            [("Small", env.Dir("small")), ("Big", env.Dir("big")), ("Gone", Path.Combine(env.Root, "gone"))], _ => { }, CancellationToken.None);

        Assert.Equal([("Big", 500L), ("Small", 100L)], usage.Select(u => (u.Label, u.Bytes)));
    }

    [Fact]
    public void Storage_DefaultTargets_SumToWhatIsOnDisk_WithTempInsideLocalAppData()
    {
        using var env = new TestEnv();
        env.Set("USERPROFILE", env.Dir("profile"));
        // Off Windows, local and roaming app data come from these; Temp lies in local app data as on Windows.
        env.Set("XDG_DATA_HOME", env.Dir("profile/AppData/Local"));
        env.Set("XDG_CONFIG_HOME", env.Dir("profile/AppData/Roaming"));
        // Temp lies inside local app data, so counting it as its own target could count c twice. A
        // total of 100 + 200 + 400 + 800 = 1500 shows every byte is counted once.
        env.Set("TMPDIR", env.Dir("profile/AppData/Local/Temp"));
        Sized(env.File("profile/Downloads/a"), 100);
        Sized(env.File("profile/AppData/Local/b"), 200);
        Sized(env.File("profile/AppData/Local/Temp/c"), 400);
        Sized(env.File("profile/AppData/Roaming/d"), 800);

        var usage = StorageAnalyzerEngine.Analyze(StorageAnalyzerEngine.DefaultTargets(), _ => { }, CancellationToken.None);

        Assert.Equal(1500, usage.Sum(u => u.Bytes));
    }

    [Fact]
    public void AutoClean_CleansOnlyCheckedRules_AndRecordsOneSessionPerRun()
    {
        using var env = new TestEnv();
        // Every folder variable is moved into the test root, so rules that read them look only
        // inside it.
        foreach (var v in new[] { "TEMP", "TMP", "APPDATA", "USERPROFILE", "WINDIR", "PROGRAMDATA", "SystemDrive" }) env.Set(v, env.Dir(v));
        var junk = env.File("TEMP/junk.tmp");
        File.SetLastWriteTimeUtc(junk, new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        var catalog = RuleCatalog.LoadDefault();
        var db = new CleanSweepDatabase(null);
        var settings = new SettingsService(db);
        var stats = new StatsService(db);
        settings.Schedule = settings.Schedule with { IncludeDeepClean = false };
        // First the test finds which present rules' scans turn up the junk file. Unchecking
        // exactly those rules must then leave the file in place.
        var junkRules = catalog.Rules.Where(r => r.IsPresent() && ScanEngine.Scan(r, default).Files.Any(f => f.Path == junk))
            .Select(r => r.Id).ToHashSet();
        Assert.NotEmpty(junkRules);

        settings.UncheckedRuleIds = junkRules;
        AutoCleanRunner.Run(catalog, settings, stats);
        Assert.True(File.Exists(junk));

        settings.UncheckedRuleIds = new HashSet<string>();
        var result = AutoCleanRunner.Run(catalog, settings, stats);
        Assert.False(File.Exists(junk));
        Assert.True(result.BytesFreed > 0);
        Assert.NotEmpty(result.Message);
        // Both runs add an AutoClean session, including the first one, which deleted nothing.
        Assert.Equal(2, stats.History(10).Count(h => h.Operation == "AutoClean"));
    }

    private static string Sized(string path, long bytes)
    {
        // SetLength fixes the file at exactly that many bytes, whatever it held before.
        using (var s = File.OpenWrite(path)) s.SetLength(bytes);
        return path;
    }
}
