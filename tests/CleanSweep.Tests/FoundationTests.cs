/*
 * Tests the app's groundwork: byte formatting, settings and statistics stored in the database,
 * schedule arithmetic and wording, and publishing the scheduled task through stub programs. It
 * also checks that calls to outside programs finish on a thread whose synchronization context
 * never runs posted work, and that the license service rejects both a malformed key and a cached
 * key signed with the wrong key pair. Most tests run inside a TestEnv, so the files they create
 * land in the test's own folder.
 */
using System.Globalization;
using CleanSweep.App.Services;
using CalviRa.Licensing;
using CleanSweep.Core;
using CleanSweep.Core.Data;
using CleanSweep.Core.Engine;
using CleanSweep.Core.Formatting;
using CleanSweep.Core.Scheduling;
using CleanSweep.Core.Services;

namespace CleanSweep.Tests;

public class FoundationTests
{
    /// <summary>
    /// 1048575 is one byte under 1 MiB yet expects "1 MB", and 104805172 is about 99.95 MiB yet
    /// expects "100 MB", so values are rounded to one decimal rather than truncated.
    /// </summary>
    [Theory]
    [InlineData(0, "0 B")]
    [InlineData(1023, "1023 B")]
    [InlineData(1024, "1 KB")]
    [InlineData(1536, "1.5 KB")]
    [InlineData(1048575, "1 MB")]
    [InlineData(104805172, "100 MB")]
    [InlineData(5583457485, "5.2 GB")]
    public void Format_gives_number_and_unit_at_boundaries(long bytes, string expected)
    {
        // The invariant culture fixes '.' as the decimal point, so 1536 gives "1.5 KB" on any
        // machine.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal(expected, ByteFormatter.Format(bytes));
    }

    [Fact]
    public void Settings_survive_a_new_instance_on_the_same_file()
    {
        using var env = new TestEnv();
        // A null path stores the database at the default file under AppPaths.DataDirectory, as the
        // existence check below confirms.
        var fresh = new SettingsService(new CleanSweepDatabase(null));
        Assert.True(fresh.UseRecycleBin && fresh.ConfirmConsequentialItems && fresh.ShowToasts);
        Assert.False(fresh.AnonymousStatistics || fresh.Schedule.Enabled);
        Assert.True(File.Exists(Path.Combine(AppPaths.DataDirectory, "cleansweep.db")));

        var schedule = new ScheduleSettings(true, ScheduleTrigger.Monthly, DayOfWeek.Friday, 31, new TimeOnly(7, 45), true);
        fresh.UseRecycleBin = false;
        fresh.CloseToTray = true;
        fresh.SafeDeletion = true;
        fresh.Theme = AppTheme.Dark;
        fresh.DeepCleanPatterns = "*.tmp\n*.bak";
        fresh.UncheckedRuleIds = new HashSet<string> { "a", "b" };
        fresh.Schedule = schedule;
        // SafeDeletion is cleared on the engine directly, so the check after the second load
        // proves that loading the settings sets it back from the stored value.
        CleanEngine.SafeDeletion = false;

        var again = new SettingsService(new CleanSweepDatabase(null));
        Assert.True(CleanEngine.SafeDeletion);
        Assert.False(again.UseRecycleBin);
        Assert.True(again.CloseToTray && again.SafeDeletion);
        Assert.Equal(AppTheme.Dark, again.Theme);
        Assert.Equal("*.tmp\n*.bak", again.DeepCleanPatterns);
        Assert.True(again.UncheckedRuleIds.SetEquals(["a", "b"]));
        Assert.Equal(schedule, again.Schedule);
        // Writing the property also updates CleanEngine.SafeDeletion at once, not only when
        // settings are loaded.
        again.SafeDeletion = false;
        Assert.False(CleanEngine.SafeDeletion);
    }

    [Fact]
    public void Stats_sum_sessions_and_list_the_newest_first()
    {
        using var env = new TestEnv();
        var path = Path.Combine(env.Root, "db", "stats.db");
        var stats = new StatsService(new CleanSweepDatabase(path));
        var id = stats.RecordClean("Quick Clean", 100, 3);
        stats.Database.InsertOperations(id, [new("/a", 60, "Deleted"), new("/b", 40, "Recycled")]);
        stats.RecordClean("Deep Clean", 200, 4, 1);
        stats.RecordClean("Large Files", 300, 5, 0, true);
        stats.Database.Checkpoint();

        var again = new StatsService(new CleanSweepDatabase(path));
        // 100 + 200 + 300 = 600 bytes over three sessions. History(2) returns the two newest, with
        // the last one recorded first.
        Assert.Equal(600, again.LifetimeBytesFreed);
        Assert.Equal(3, again.LifetimeCleans);
        var history = again.History(2);
        Assert.Equal(["Large Files", "Deep Clean"], history.Select(h => h.Operation));
        Assert.True(history[0].Recycled);
        using var connection = again.Database.Open();
        using var count = connection.CreateCommand();
        count.CommandText = "SELECT COUNT(*) FROM operations WHERE session_id = $id";
        count.Parameters.AddWithValue("$id", id);
        Assert.Equal(2L, count.ExecuteScalar());
    }

    /// <summary>
    /// The current time is a Wednesday at 12:00, +02:00. A daily run at 13:00 falls later that day,
    /// and one at 11:00 falls the next day. Weekly Monday lands five days on; weekly Wednesday at
    /// 11:00 has already passed, so it moves a week on. Monthly day 31 in a 30-day month falls on
    /// its last day. Monthly day 15 at 11:00 has passed for this month, so it moves to the next.
    /// </summary>
    [Theory]
    [InlineData(ScheduleTrigger.Daily, DayOfWeek.Sunday, 1, "13:00", "2026-04-15 13:00")]
    [InlineData(ScheduleTrigger.Daily, DayOfWeek.Sunday, 1, "11:00", "2026-04-16 11:00")]
    [InlineData(ScheduleTrigger.Weekly, DayOfWeek.Monday, 1, "09:00", "2026-04-20 09:00")]
    [InlineData(ScheduleTrigger.Weekly, DayOfWeek.Wednesday, 1, "11:00", "2026-04-22 11:00")]
    [InlineData(ScheduleTrigger.Monthly, DayOfWeek.Sunday, 31, "10:00", "2026-04-30 10:00")]
    [InlineData(ScheduleTrigger.Monthly, DayOfWeek.Sunday, 15, "11:00", "2026-05-15 11:00")]
    public void Next_run_follows_the_trigger(ScheduleTrigger trigger, DayOfWeek day, int dayOfMonth, string time, string expected)
    {
        var now = new DateTimeOffset(2026, 4, 15, 12, 0, 0, TimeSpan.FromHours(2)); // a Wednesday
        var next = ScheduleCalculator.NextRun(new(true, trigger, day, dayOfMonth, TimeOnly.Parse(time), false), now);
        Assert.Equal(DateTimeOffset.Parse(expected + " +02:00", CultureInfo.InvariantCulture), next);
    }

    [Fact]
    public void Describe_tells_off_sign_in_and_the_next_run()
    {
        var now = new DateTimeOffset(2026, 4, 15, 12, 0, 0, TimeSpan.Zero);
        var daily = new ScheduleSettings(true, ScheduleTrigger.Daily, DayOfWeek.Sunday, 1, new TimeOnly(11, 0), false);
        Assert.Contains("off", ScheduleCalculator.Describe(daily with { Enabled = false }, now));
        Assert.Contains("sign in", ScheduleCalculator.Describe(daily with { Trigger = ScheduleTrigger.AtLogon }, now));
        // At 12:00 UTC the daily 11:00 run has already passed, so the next one is tomorrow.
        Assert.StartsWith("Next run: tomorrow", ScheduleCalculator.Describe(daily, now));
    }

    [Fact]
    public void Publish_creates_then_deletes_the_task()
    {
        using var env = new TestEnv();
        env.UseStubPrograms();
        var tasks = env.Dir("tasks");
        env.Set("CLEANSWEEP_SCHTASKS_DIR", tasks);
        var schedule = new ScheduleSettings(true, ScheduleTrigger.Weekly, DayOfWeek.Sunday, 1, new TimeOnly(10, 0), false);

        // Publishing an enabled schedule leaves exactly one task file, whose command is the quoted
        // program path followed by --autoclean. Publishing the same schedule disabled empties the
        // folder again.
        ServiceSchedule.Publish(schedule, "/opt/Clean Sweep/app");
        var task = File.ReadAllText(Assert.Single(Directory.GetFiles(tasks)));
        Assert.Contains("Task To Run: \"/opt/Clean Sweep/app\" --autoclean", task);
        Assert.Contains("Days: SUN", task);

        ServiceSchedule.Publish(schedule with { Enabled = false }, "/opt/Clean Sweep/app");
        Assert.Empty(Directory.GetFiles(tasks));
    }

    [Fact]
    public void Schtasks_and_PowerShell_calls_return_on_a_UI_thread()
    {
        using var env = new TestEnv();
        env.UseStubPrograms();
        env.Set("CLEANSWEEP_SCHTASKS_DIR", env.Dir("tasks"));
        env.Set("CLEANSWEEP_DISKS_DIR", env.Dir("disks"));
        var schedule = new ScheduleSettings(true, ScheduleTrigger.Daily, DayOfWeek.Sunday, 1, new TimeOnly(10, 0), false);

        // Each call must return within 20 seconds on a thread whose context drops posted work. A
        // call that waits for a continuation posted back to its own context never returns.
        Assert.True(ReturnsOnUiThread(() => ServiceSchedule.Publish(schedule, "/opt/app")), "Publish deadlocked");
        Assert.True(ReturnsOnUiThread(() => DriveService.Enumerate()), "Enumerate deadlocked");
    }

    /// <summary>Runs <paramref name="call"/> on a thread whose context, like a UI thread's, runs posted work only when the thread is free.</summary>
    private static bool ReturnsOnUiThread(Action call)
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new UiContext());
            try { call(); } catch (Exception e) { failure = e; }
        }) { IsBackground = true };
        thread.Start();
        // Join returns false after 20 seconds. The background flag lets the test process exit even
        // if the thread stays stuck.
        var returned = thread.Join(TimeSpan.FromSeconds(20));
        // A failure inside the call is rethrown on the test thread, so it fails the test instead
        // of being lost.
        if (failure != null) throw failure;
        return returned;
    }

    /// <summary>The thread is busy with the call for as long as it is under test, so posted work never gets its turn.</summary>
    private sealed class UiContext : SynchronizationContext
    {
        /// <summary>
        /// Post discards the callback, so any continuation that would resume on this context never
        /// runs.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) { }
    }

    [Fact]
    public async Task License_service_refuses_a_bad_key_and_a_tampered_cache()
    {
        using var env = new TestEnv();
        var service = new LicenseService();
        const string key = "CMPC-12345-ABCDE";
        Assert.False(await service.ValidateLicenseAsync(key));
        // The expected error is whatever the codec reports for the same key, so the test does not
        // depend on the wording.
        LicenseCodec.TryValidate(key, LicenseProduct.PcOptimizer, out _, out var error);
        Assert.Equal(error, service.LastError);
        Assert.False(service.IsLicensed);

        // A well-formed key whose signature was not made with the shipped key pair.
        using var signer = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        var forged = LicenseCodec.Encode(new(LicenseProduct.PcOptimizer, 1, 1, new(2026, 1, 2), null, 7), signer);
        // The forged key is written as the cached license file in the test's local app data, and
        // RestoreFromCache must not accept it.
        env.File("LocalAppData/CleanSweep/license.key", forged);
        service.RestoreFromCache();
        Assert.False(service.IsLicensed);
    }
}
