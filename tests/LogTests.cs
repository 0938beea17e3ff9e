/*
 * Tests LogChecks against a launcher log and Windows event-log entries that the tests write into
 * the shared fixture's folders. Launcher is run after the log file is written or removed. The test
 * then reads the resulting state, summary and evidence. WindowsCrashes is run twice on one
 * context, once as built and once with VcRuntimeOk set to false. Comparing the two runs shows that
 * crash entries tied to the game are counted and that the advice depends on the runtime result.
 */
using System.Diagnostics;
using Mirage.Check.Checks;
using Xunit;
using static Mirage.Check.Tests.StandIn;

namespace Mirage.Check.Tests;

[Collection(Everything.Name)]
public class LogTests
{
    [Fact]
    public async Task The_launcher_log_is_read_for_its_latest_error()
    {
        // Each call writes the log, or deletes it for null, and runs Launcher on a fresh item, so
        // no state from an earlier case carries over.
        async Task<CheckItem> Read(string? text)
        {
            Directory.CreateDirectory(Context.LocalMirage);
            if (text == null) File.Delete(Context.LauncherLog);
            else File.WriteAllText(Context.LauncherLog, text);
            var it = Item();
            await LogChecks.Launcher(Ctx(), it);
            return it;
        }
        try
        {
            // A missing log is only noted as Info, not raised as a warning.
            Assert.Equal(State.Info, (await Read(null)).State);
            Assert.Equal(State.Ok, (await Read("10:00 starting\n10:01 files are up to date\n")).State);
            // Two lines look like errors here, and the expected summary ends with the later one at
            // 10:02, so the latest error wins over the first.
            var failed = await Read("10:00 starting\n10:01 ERROR patch server answered 503\n"
                + "10:02 System.IO.IOException: the file is in use\n10:03 waiting\n");
            Assert.Equal(State.Warn, failed.State);
            Assert.EndsWith("10:02 System.IO.IOException: the file is in use", failed.Summary);
            // The lines after the error are kept as evidence, each indented by two spaces.
            Assert.Contains("  10:03 waiting", failed.Evidence);
        }
        finally { File.Delete(Context.LauncherLog); }
    }

    [Fact]
    public async Task Crashes_of_the_game_in_Windows_log_are_a_warning()
    {
        var game = Game();
        // Two entries belong to the game: one by its folder path, one by a process name with no
        // path. The third, outside the game folder, must be left out, which is why the evidence
        // count is 2.
        EventLog.WriteEntry("Application Error", "Faulting application name: client.exe, version: 1.0.0.0\n"
            + "Faulting application path: " + game + "/client.exe", EventLogEntryType.Error);
        EventLog.WriteEntry("Application Hang", "The program start_protected_game.exe version 1.0 stopped interacting with Windows.\n"
            + "Hang type: Quiesce", EventLogEntryType.Error);
        EventLog.WriteEntry("Application Error", "Faulting application name: notepad.exe, version: 10.0\n"
            + @"Faulting application path: C:\Windows\notepad.exe", EventLogEntryType.Error);
        var ctx = Ctx(game);

        var crashes = Item();
        await LogChecks.WindowsCrashes(ctx, crashes);
        Assert.Equal(State.Warn, crashes.State);
        Assert.Equal(2, crashes.Evidence.Count);
        // Each evidence line ends with the entry's first line, after a leading part and a space.
        Assert.Contains(crashes.Evidence, e => e.EndsWith(" Faulting application name: client.exe, version: 1.0.0.0"));
        Assert.Contains(crashes.Evidence, e => e.EndsWith(" The program start_protected_game.exe version 1.0 stopped interacting with Windows."));
        Assert.DoesNotContain("Visual C++", crashes.Advice);

        ctx.VcRuntimeOk = false;
        var noRuntime = Item();
        await LogChecks.WindowsCrashes(ctx, noRuntime);
        Assert.StartsWith("ثبت أولا الحزمة التي في نتيجة «حزمة \u200eMicrosoft Visual C++", noRuntime.Advice);
    }
}
