/*
 * Tests the rules catalogue and the engines built on it. RuleCatalog.LoadDefault supplies
 * categories and rules. ScanEngine.Scan turns one rule into a finding with files, items and bytes,
 * and CleanEngine.Clean deletes what those findings list, so each cleaning test scans first.
 * BrowserGuard links rules to a browser and its running process, and CookieCleaner keeps the
 * cookies of trusted sites. Environment variables such as TEMP, APPDATA and USERPROFILE are
 * pointed at folders of a TestEnv, so rule targets resolve there.
 */
using CleanSweep.Core.Engine;
using CleanSweep.Core.Models;
using Microsoft.Data.Sqlite;

namespace CleanSweep.Tests;

public class RulesTests
{
    [Fact]
    public void ShippedCatalogue_Loads_AndEveryRuleHasItsCategory()
    {
        var catalog = RuleCatalog.LoadDefault();
        var ids = catalog.Categories.Select(c => c.Id).ToHashSet();
        // These three browser categories must be among those loaded. Every rule must name a
        // category that exists.
        Assert.Subset(ids, new HashSet<string> { "browser-cache", "browser-traces", "cookies" });
        Assert.All(catalog.Rules, r => Assert.Contains(r.CategoryId, ids));
        // Rule ids are unique when the distinct count equals the total.
        Assert.Equal(catalog.Rules.Count(), catalog.Rules.Select(r => r.Id).Distinct().Count());
        // Every browser rule belongs to a browser, one instance per browser.
        Assert.All(catalog.Rules.Where(r => r.CategoryId is "browser-cache" or "browser-traces" or "cookies"),
            r => Assert.NotNull(BrowserGuard.ForRule(r)));
        // Rules of one browser share a single guard instance.
        Assert.Same(BrowserGuard.ForRule(catalog.Rules.Single(r => r.Id == "chrome-cache")),
            BrowserGuard.ForRule(catalog.Rules.Single(r => r.Id == "chrome-cookies")));
        // A rule that is not for a browser has no guard.
        Assert.Null(BrowserGuard.ForRule(catalog.Rules.Single(r => r.Id == "user-temp")));
    }

    [Fact]
    public async Task BrowserGuard_FindsTheRunningBrowserOfTheRules_AndCloses()
    {
        using var env = new TestEnv();
        // A process named as the browser's: a copy of sleep called "opera".
        var opera = Path.Combine(env.Dir("bin"), "opera");
        File.Copy("/bin/sleep", opera);
        File.SetUnixFileMode(opera, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var process = System.Diagnostics.Process.Start(opera, "60");
        // user-temp has no browser and chrome is not running, so only opera is expected, listed
        // once although two opera rules ask for it.
        var rules = RuleCatalog.LoadDefault().Rules.Where(r => r.Id is "chrome-cache" or "opera-cache" or "opera-cookies" or "user-temp");

        var running = BrowserGuard.Running(rules);

        Assert.Equal(["opera"], running.Select(b => b.Key));
        // CloseAsync, given 200 ms, reports true once the process has exited.
        Assert.True(await BrowserGuard.CloseAsync(running[0], TimeSpan.FromMilliseconds(200)));
        Assert.True(process.HasExited);
        Assert.Empty(BrowserGuard.Running(rules));
    }

    [Fact]
    public void Scan_FindsTheRulesFiles_NotAProtectedFolderBeside()
    {
        using var env = new TestEnv();
        env.Set("USERPROFILE", env.Dir("home"));
        env.File("home/junk/a.tmp", "12345");
        env.File("home/junk/b/c.tmp", "123");
        env.File("home/Documents/keep.tmp");
        var rule = new CleanRule { Id = "t", Targets = ["%USERPROFILE%", "%USERPROFILE%/Documents/*.tmp"] };

        var finding = ScanEngine.Scan(rule, default);

        Assert.Equal(["a.tmp", "c.tmp"], finding.Files.Select(f => Path.GetFileName(f.Path)).Order());
        // 5 bytes in a.tmp plus 3 bytes in c.tmp gives 8.
        Assert.Equal(8, finding.TotalBytes);
        // A token that is already cancelled makes Scan throw instead of returning a partial
        // finding.
        Assert.Throws<OperationCanceledException>(() => ScanEngine.Scan(rule, new CancellationToken(true)));
    }

    [Fact]
    public void Clean_RemovesWhatTheScanFound_SkipsAFileHeldOpen_LogsEach()
    {
        using var env = new TestEnv();
        env.Set("TEMP", env.Dir("Temp"));
        env.File("Temp/a.tmp", "1234");
        env.File("Temp/sub/b.tmp", "12");
        var held = env.File("Temp/held.tmp", "123");
        // The Chrome cache file is in "Profile 1", not Default, so the rule must also cover extra
        // profiles.
        env.File("LocalAppData/Google/Chrome/User Data/Profile 1/Cache/Cache_Data/f_1", "123456");
        var work = RuleCatalog.LoadDefault().Rules.Where(r => r.Id is "user-temp" or "chrome-cache")
            .Select(r => (r, ScanEngine.Scan(r, default))).ToList();
        // user-temp finds the three Temp files and chrome-cache finds the one cache file.
        Assert.Equal([3, 1], work.Select(w => w.Item2.Files.Count));

        CleanResult result;
        using (File.OpenRead(held)) result = CleanEngine.Clean(work);   // another program has it open

        // Three of the four files are deleted, 4 + 2 + 6 = 12 bytes, and the held file is skipped.
        // The log has one entry per file.
        Assert.Equal((3, 12L, 1), (result.Deleted, result.BytesFreed, result.Skipped));
        Assert.Equal(4, result.Log.Count);
        Assert.Equal("Skipped", result.Log.Single(e => e.Path == held).Outcome);
        // Only the held file is left: the emptied sub folder is removed along with its file.
        Assert.Equal([held], Directory.GetFileSystemEntries(Path.Combine(env.Root, "Temp")));
        // The Cache folder is emptied completely, Cache_Data included.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(env.Root, "LocalAppData/Google/Chrome/User Data/Profile 1/Cache")));
    }

    [Fact]
    public void DeleteFiles_ToTheRecycleBin_MovesInsteadOfDeleting()
    {
        using var env = new TestEnv();
        var bin = Path.Combine(env.Root, "bin");
        env.Set("CLEANSWEEP_RECYCLE_BIN", bin);
        var file = env.File("big.iso", "data");

        // With moveToRecycleBin set, the file is moved into the CLEANSWEEP_RECYCLE_BIN folder. It
        // keeps its .iso extension and contents, and its 4 bytes still count as freed.
        var result = CleanEngine.DeleteFiles([file], moveToRecycleBin: true, default);

        Assert.False(File.Exists(file));
        Assert.Equal(("Recycled", 4L), (Assert.Single(result.Log).Outcome, result.BytesFreed));
        Assert.Equal("data", File.ReadAllText(Assert.Single(Directory.GetFiles(bin, "*.iso"))));
    }

    [Theory]
    [InlineData("chrome-cookies", "LocalAppData/Google/Chrome/User Data/Default/Network/Cookies", "cookies", "host_key")]
    [InlineData("firefox-cookies", "AppData/Mozilla/Firefox/Profiles/x.default/cookies.sqlite", "moz_cookies", "host")]
    public void CookieStore_KeepsTheTrustedSiteAndItsSubdomains(string ruleId, string store, string table, string column)
    {
        using var env = new TestEnv();
        env.Set("APPDATA", env.Dir("AppData"));
        var path = Path.Combine(env.Root, store);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Only the first two hosts belong to example.com. notexample.com and example.com.evil.io
        // merely contain the text, and they must be deleted along with the tracker.
        string[] hosts = [".example.com", "mail.example.com", "notexample.com", ".tracker.net", "example.com.evil.io"];
        using (var db = Open(path))
        {
            Sql(db, $"CREATE TABLE {table} ({column} TEXT, name TEXT)");
            foreach (var host in hosts) Sql(db, $"INSERT INTO {table} VALUES ($h, 'id')", host);
        }
        // The trust list is saved before the scan so that the scan already leaves trusted cookies
        // out.
        CookieCleaner.SaveTrusted(["example.com"]);
        var rule = RuleCatalog.LoadDefault().Rules.Single(r => r.Id == ruleId);

        var finding = ScanEngine.Scan(rule, default);
        // The 3 items are the untrusted rows out of 5.
        Assert.Equal(3, finding.ItemCount);
        Assert.Equal(3, CleanEngine.Clean([(rule, finding)]).Deleted);

        using var after = Open(path);
        using var cmd = after.CreateCommand();
        cmd.CommandText = $"SELECT {column} FROM {table} ORDER BY 1";
        using var reader = cmd.ExecuteReader();
        var kept = new List<string>();
        while (reader.Read()) kept.Add(reader.GetString(0));
        // ORDER BY 1 sorts ".example.com" before "mail.example.com", which matches the order of
        // the first two hosts.
        Assert.Equal(hosts[..2], kept);
    }

    [Theory]
    [InlineData("https://www.Example.com/path", "example.com")]
    [InlineData("Mail.Example.co.uk:8080", "mail.example.co.uk")]
    [InlineData("not a site", "")]
    [InlineData("localhost", "")]
    public void Normalize_GivesTheSite_OrEmpty(string input, string site) => Assert.Equal(site, CookieCleaner.Normalize(input));

    private static SqliteConnection Open(string path)
    {
        // Pooling=False closes the file when the connection is disposed, so nothing stays open
        // while the cleaner works on the database.
        var db = new SqliteConnection($"Data Source={path};Pooling=False");
        db.Open();
        return db;
    }

    private static void Sql(SqliteConnection db, string sql, string? host = null)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        // Only the host value is bound, as $h. Table and column names come from the test's own
        // data and are put into the text directly.
        if (host is not null) cmd.Parameters.AddWithValue("$h", host);
        cmd.ExecuteNonQuery();
    }
}
