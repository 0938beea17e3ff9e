using System.Text.RegularExpressions;
using Mirage.Check.Checks;
using Xunit;
using static Mirage.Check.Tests.StandIn;

namespace Mirage.Check.Tests;

[Collection(Everything.Name)]
public class ScanTests
{
    static readonly string[] Order =
    {
        "net.reach", "net.cert", "net.status", "net.download", "net.dns", "net.epic", "net.clock", "net.proxy", "net.vpn", "net.store",
        "dir.found", "dir.path", "dir.launcher", "dir.complete", "dir.place", "dir.access", "dir.antivirus", "dir.dlls",
        "eac.service", "eac.files", "eac.boot", "eac.vm", "eac.last", "eac.overlays",
        "win.os", "win.vc", "win.hw",
        "log.launcher", "log.crashes",
    };

    [Fact]
    public async Task A_scan_ends_every_check_in_order_and_the_report_lists_them()
    {
        // Giving the folder directly makes dir.found Ok without its own search.
        var runner = new Runner { ChosenFolder = Game() };
        var started = new List<string>();
        // The callback records IDs as items start, so matching Order shows that the checks start
        // one after another in list order.
        await runner.RunAsync(i => started.Add(i.Id));

        Assert.Equal(Order, runner.Items.Select(i => i.Id));
        Assert.Equal(Order, started);
        // No item left Idle or Running means every check reached an end state, even one that
        // failed.
        Assert.All(runner.Items, i => Assert.NotEqual(State.Idle, i.State));
        Assert.All(runner.Items, i => Assert.NotEqual(State.Running, i.State));
        Assert.Equal(State.Ok, runner.Items.Single(i => i.Id == "dir.found").State);

        var text = Report.ToText(runner, null);
        foreach (var group in new[] { Groups.Network, Groups.Folder, Groups.AntiCheat, Groups.Windows, Groups.Logs })
            Assert.Contains("== " + group, text);
        Assert.All(runner.Items, i => Assert.Contains(i.Title, text));
    }

    [Fact]
    public async Task A_sent_report_is_kept_by_the_server_and_its_ID_returned()
    {
        // A runner that has not scanned still has all its items; one evidence line is enough to
        // make the report non-trivial.
        var runner = new Runner();
        runner.Items[0].Add("evidence for the server");
        var json = Report.ToJson(Report.Build(runner));

        var (id, error) = await Report.SendAsync(json);

        Assert.Null(error);
        Assert.Matches(new Regex("^DG-[A-Z0-9]{8}$"), id);
        // The server keeps exactly the JSON sent, named by the returned ID.
        Assert.Equal(json, File.ReadAllText(Path.Combine(Reports, id + ".json")));
    }

    [Fact]
    public void A_report_past_its_size_keeps_its_results_and_drops_the_logs()
    {
        var runner = new Runner();
        foreach (var item in runner.Items)
            for (int n = 0; n < 60; n++) item.Add(new string('x', 200));
        var report = Report.Build(runner);
        // A log section is added after Build so that ToJson has something to drop.
        report["epicLogs"] = new Dictionary<string, object?> { ["log"] = new List<string> { "line" } };

        // ToJson changes the report in place: the log section is emptied and each result's
        // evidence is cut to 20 lines, as the asserts on report show.
        var json = Report.ToJson(report);

        Assert.True(System.Text.Encoding.UTF8.GetByteCount(json) <= Report.MaxBytes);
        Assert.Empty((Dictionary<string, object?>)report["epicLogs"]!);
        Assert.All((List<Dictionary<string, object?>>)report["results"]!,
            r => Assert.Equal(20, ((List<string>)r["evidence"]!).Count));
        // The last check's result is still present after trimming.
        Assert.Contains("\"id\":\"log.crashes\"", json);
    }
}
