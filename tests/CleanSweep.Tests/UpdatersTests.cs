/*
 * Checks the software updater, its importance ranking, the driver updater and the installed-driver
 * list against stub programs put first on PATH, each reading tab-separated data from a temporary
 * folder named by an environment variable. Each test builds a TestEnv, whose Dispose restores the
 * variables and deletes the folder.
 */
using CleanSweep.Core.Management;

namespace CleanSweep.Tests;

public class UpdatersTests
{
    [Fact]
    public async Task SoftwareUpdater_lists_upgrades_and_current_apps_and_an_update_leaves_the_list()
    {
        using var env = new TestEnv();
        env.UseStubPrograms();
        env.Set("CLEANSWEEP_WINGET_DIR", env.Dir("winget"));
        // The long name runs past the Id column into the Version column; WeChat's Chinese characters take
        // two cells each; Acme's version is unknown, so winget leaves it out of the upgrades with a note;
        // Old Thing is known to no source.
        env.File("winget/packages.tsv", """
            Git.Git	Git	2.40.0	2.45.1
            Contoso.Suite	Contoso Desktop Suite with an Extremely Long Name	1.0	3.0
            Tencent.WeChat	微信 WeChat	3.9.12	3.9.12
            Acme.Tool	Acme Tool	Unknown	5.0
            Old.Thing	Old Thing	1.0	

            """);

        Assert.True(SoftwareUpdater.IsAvailable);
        var outdated = await SoftwareUpdater.ListAsync();
        // Only two rows are outdated: WeChat's installed and available versions match, Acme's
        // installed version is Unknown, and Old Thing has no available version.
        Assert.Equal(["Git.Git|Git|2.40.0|2.45.1", "Contoso.Suite|Contoso Desktop Suite with an Extremely Long Name|1.0|3.0"],
            outdated.Select(u => $"{u.Id}|{u.Name}|{u.Installed}|{u.Available}"));
        // Old Thing, with an empty available column, is not listed as current.
        var current = Assert.Single(await SoftwareUpdater.ListCurrentAsync());
        Assert.Equal(("Tencent.WeChat", "微信 WeChat", "3.9.12"), (current.Id, current.Name, current.Installed));

        var (ok, output) = await SoftwareUpdater.UpdateAsync(outdated[0]);
        Assert.True(ok, output);
        // The stub updates Git in its data file, so a second listing keeps only Contoso.
        Assert.Equal("Contoso.Suite", Assert.Single(await SoftwareUpdater.ListAsync()).Id);
        // An unknown id comes back as Ok false rather than an exception.
        Assert.False((await SoftwareUpdater.UpdateAsync(new AppUpdate { Id = "No.Such" })).Ok);
    }

    /// <summary>
    /// Major change gives 3, minor 2, a later part 1, an unreadable installed version 1; "1.02"
    /// against "v1.2.0" gives 0, since the leading v is dropped, parts compare as numbers and a
    /// missing part counts as zero.
    /// </summary>
    [Theory]
    [InlineData("1.9.3", "2.0.0", 3)]
    [InlineData("v1.2.3", "1.3", 2)]
    [InlineData("1.2.3", "1.2.3.1", 1)]
    [InlineData("Unknown", "5.0", 1)]
    [InlineData("1.02", "v1.2.0", 0)]
    public void Importance_grows_with_the_version_part_that_changes(string installed, string available, int expected) =>
        Assert.Equal(expected, SoftwareUpdater.Importance(new AppUpdate { Installed = installed, Available = available }));

    [Fact]
    public async Task DriverUpdater_lists_the_driver_updates_and_throws_when_the_query_fails()
    {
        using var env = new TestEnv();
        env.UseStubPrograms();
        env.Set("CLEANSWEEP_DRIVERS_DIR", env.Dir("drivers"));
        // Only Driver rows whose third column is 0 are expected: Security Update is Software and
        // Old Realtek has 1.
        env.File("drivers/updates.tsv", """
            Intel - Display - 31.0.101.5186	Driver	0	Display	Intel Corporation	2024-01-18
            Realtek - Audio	Driver	0	MEDIA	Realtek	
            Old Realtek - Audio	Driver	1	MEDIA	Realtek	2020-01-01
            Security Update	Software	0			
            """);

        var updates = await DriverUpdater.ListAsync();
        Assert.Equal(["Intel - Display - 31.0.101.5186|Display|Intel Corporation", "Realtek - Audio|MEDIA|Realtek"],
            updates.Select(d => $"{d.Title}|{d.Class}|{d.Manufacturer}"));
        // Dates come back formatted as dd MMM yyyy; an empty date stays empty.
        Assert.Equal((new DateTime(2024, 1, 18).ToString("dd MMM yyyy"), ""), (updates[0].Date, updates[1].Date));

        // A row with only two columns makes ListAsync throw.
        env.File("drivers/updates.tsv", "Intel - Display\tDriver\n");
        await Assert.ThrowsAnyAsync<Exception>(DriverUpdater.ListAsync);
    }

    [Fact]
    public void InstalledDrivers_are_read_and_grouped_by_friendly_class()
    {
        using var env = new TestEnv();
        env.UseStubPrograms();
        env.Set("CLEANSWEEP_DRIVERS_DIR", env.Dir("drivers"));
        env.File("drivers/installed.tsv", """
            Intel(R) UHD Graphics	DISPLAY	31.0.101.2111	2023-05-02
            Microsoft Basic Display Adapter	Display	10.0.22621.1	
            Realtek High Definition Audio	MEDIA	6.0.9235.1	2021-09-30
            	SYSTEM	10.0.1	2006-06-21
            Contoso Gadget	CONTOSOGADGET	1.0	2022-02-02
            """);

        var drivers = InstalledDrivers.List();
        // DISPLAY and Display share one friendly name, an unknown class keeps its raw text, and
        // the row with no device name is dropped.
        Assert.Equal(["Display adapters: Intel(R) UHD Graphics, Microsoft Basic Display Adapter", "Sound, video and game controllers: Realtek High Definition Audio", "CONTOSOGADGET: Contoso Gadget"],
            drivers.GroupBy(d => d.Class).Select(g => $"{g.Key}: {string.Join(", ", g.Select(d => d.Device))}"));
        // An empty date gives null here, not an empty string.
        Assert.Equal((new DateTime(2023, 5, 2), null), (drivers[0].Date, drivers[1].Date));
        Assert.Equal("31.0.101.2111", drivers[0].Version);
    }
}
