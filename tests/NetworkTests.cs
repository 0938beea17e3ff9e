using Microsoft.Win32;
using Mirage.Check.Checks;
using Xunit;
using static Mirage.Check.Tests.StandIn;

namespace Mirage.Check.Tests;

[Collection(Everything.Name)]
public class NetworkTests
{
    /// <summary>Reach, Certificate and Status against the stand-in, as a scan runs them.</summary>
    static async Task<(Context Ctx, CheckItem[] Items)> Connected()
    {
        var ctx = Ctx();
        // One fresh item per check, so each check's state is judged separately.
        var items = new[] { Item(), Item(), Item() };
        await NetworkChecks.Reach(ctx, items[0]);
        await NetworkChecks.Certificate(ctx, items[1]);
        await NetworkChecks.Status(ctx, items[2]);
        return (ctx, items);
    }

    [Fact]
    public async Task The_server_is_reached_through_its_own_certificate_and_says_it_is_up()
    {
        var (ctx, items) = await Connected();

        Assert.All(items, i => Assert.Equal(State.Ok, i.State));
        // Ours holds only if the certificate matched the pin the fixture passed in through
        // MIRAGE_CHECK_PIN.
        Assert.True(ctx.Certificate.Ours);
        Assert.True(ctx.ServerOnline);
    }

    [Fact]
    public async Task Downloads_work_and_keep_the_update_list()
    {
        var (ctx, _) = await Connected();
        var it = Item();

        await NetworkChecks.Downloads(ctx, it);

        Assert.Equal(State.Ok, it.State);
        // The version comes from the name of the fixture's patch folder. The manifest key is the
        // file name upper-cased, and the size must equal the 300,000 random bytes the fixture
        // wrote.
        Assert.Equal("7.1.0", ctx.Manifest.Version);
        Assert.Equal(new FileInfo(Launcher).Length, ctx.Manifest.Files["MIRAGE.LAUNCHER.NEW"].Size);
    }

    [Fact]
    public async Task The_clock_is_right_by_the_server_time()
    {
        var (ctx, _) = await Connected();
        var it = Item();

        await NetworkChecks.Clock(ctx, it);

        Assert.Equal(State.Ok, it.State);
        // A correct clock offers no fixes.
        Assert.Empty(it.Offered);
    }

    [Fact]
    public async Task The_clock_is_judged_at_ten_minutes_and_at_a_day()
    {
        // The bounds themselves are given exactly, and the check reads the clock a moment later,
        // which only takes the drift further past them; the values below them keep a margin.
        async Task<CheckItem> Off(TimeSpan drift)
        {
            // The server time is set behind the local clock by drift. For example, 10 minutes
            // minus 5 seconds gives Ok, exactly 10 minutes gives Warn, and exactly one day gives
            // Problem.
            var ctx = Ctx();
            ctx.ServerTimeUtc = DateTimeOffset.UtcNow - drift;
            var it = Item();
            await NetworkChecks.Clock(ctx, it);
            return it;
        }
        var second = TimeSpan.FromSeconds(5);

        Assert.Equal(State.Ok, (await Off(TimeSpan.FromMinutes(10) - second)).State);
        Assert.Equal(State.Warn, (await Off(TimeSpan.FromMinutes(10))).State);
        Assert.Equal(State.Warn, (await Off(TimeSpan.FromDays(1) - second)).State);
        var wrongDate = await Off(TimeSpan.FromDays(1));
        Assert.Equal(State.Problem, wrongDate.State);
        // The order of the offered fixes is part of the result, since the sequences are compared
        // element by element.
        Assert.Equal(new[] { "clock-settings", "clock-sync" }, wrongDate.Offered.Select(f => f.Id));
    }

    [Fact]
    public async Task The_store_window_reaches_the_store_by_its_redirect()
    {
        var it = Item();

        await NetworkChecks.Store(Ctx(), it);

        Assert.Equal(State.Ok, it.State);
    }

    [Fact]
    public async Task A_hosts_line_for_a_name_the_game_needs_is_a_problem_the_repair_disables()
    {
        // Disposing the helper restores the previous current folder; only the second line names a
        // host the check looks for.
        using var hosts = Hosts("127.0.0.1 localhost\n0.0.0.0 pritelix.com\n");
        var it = Item();

        await NetworkChecks.Dns(Ctx(), it);

        Assert.Equal(State.Problem, it.State);
        Assert.Contains(it.Offered, f => f.Id == "hosts-clean");
        Assert.Contains("hosts file line: 0.0.0.0 pritelix.com", it.Evidence);
    }

    [Fact]
    public void Cleaning_hosts_keeps_a_copy_and_comments_out_only_the_matching_lines()
    {
        const string before = "# Copyright (c) Microsoft Corp.\r\n"
            + "# 0.0.0.0 pritelix.com was here once\r\n"
            + "127.0.0.1 localhost\r\n"
            + "0.0.0.0 de.start.gamigo.com\r\n"
            + "10.1.2.3 api.epicgames.dev # blocked\r\n"
            + "192.168.0.5 nas.local";
        using var hosts = Hosts(before);
        var file = Path.Combine(hosts.Path, "drivers", "etc", "hosts");

        // The repair reports success with 0 and finds the hosts file through the current folder
        // that the helper set.
        Assert.Equal(0, Fixes.Apply("hosts-clean", ""));

        // The backup is the untouched original, including CRLF endings and the missing final
        // newline.
        Assert.Equal(before, File.ReadAllText(file + ".mirage-check.bak"));
        // Only live lines naming a matched host get a "# " prefix. Comment lines, unrelated hosts,
        // line endings and any inline comment are left as they were.
        Assert.Equal("# Copyright (c) Microsoft Corp.\r\n"
            + "# 0.0.0.0 pritelix.com was here once\r\n"
            + "127.0.0.1 localhost\r\n"
            + "# 0.0.0.0 de.start.gamigo.com\r\n"
            + "# 10.1.2.3 api.epicgames.dev # blocked\r\n"
            + "192.168.0.5 nas.local", File.ReadAllText(file));
    }

    [Fact]
    public void Hosts_lines_match_on_the_names_before_any_comment()
    {
        // Matching ignores leading spaces and letter case, and accepts names that sit below a
        // listed domain.
        Assert.True(NetworkChecks.HostsLineHits("0.0.0.0 pritelix.com"));
        Assert.True(NetworkChecks.HostsLineHits("  0.0.0.0 modules-cdn.eac-prod.on.EPICGAMES.com"));
        Assert.True(NetworkChecks.HostsLineHits("1.2.3.4 shop.gamigoserver.net"));
        // A name counts only in the part of the line before '#', so commented lines and names in
        // trailing comments do not match.
        Assert.False(NetworkChecks.HostsLineHits("# 0.0.0.0 pritelix.com"));
        Assert.False(NetworkChecks.HostsLineHits("127.0.0.1 localhost # not pritelix.com"));
        Assert.False(NetworkChecks.HostsLineHits("127.0.0.1 localhost"));
        Assert.False(NetworkChecks.HostsLineHits(""));
    }

    [Fact]
    public async Task A_proxy_in_Windows_settings_is_a_warning()
    {
        const string key = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        // Only the ProxyEnable value is set, and the finally block removes just that value, so the
        // registry shared by all tests is left as it was.
        using (var k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue("ProxyEnable", 1);
        try
        {
            var it = Item();
            await NetworkChecks.Proxy(Ctx(), it);

            Assert.Equal(State.Warn, it.State);
            Assert.Equal("proxy-settings", Assert.Single(it.Offered).Id);
        }
        finally
        {
            using var k = Registry.CurrentUser.OpenSubKey(key, true);
            k!.DeleteValue("ProxyEnable");
        }
    }

    [Fact]
    public async Task A_running_VPN_program_off_the_route_is_only_noted()
    {
        // Running copies sleep under this name and waits until a process by that name shows up, so
        // the check can find it by name.
        using var vpn = Running("wireguard");
        var it = Item();

        await NetworkChecks.Vpn(Ctx(), it);

        Assert.Equal(State.Info, it.State);
        Assert.Contains("VPN program running: wireguard", it.Evidence);
    }
}
