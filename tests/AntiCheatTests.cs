using Microsoft.Win32;
using Mirage.Check.Checks;
using Xunit;
using static Mirage.Check.Tests.StandIn;

namespace Mirage.Check.Tests;

/// <summary>
/// Every test class joins one collection, so xunit runs them one at a time; they write to the same
/// registry keys, local folders and files.
/// </summary>
[Collection(Everything.Name)]
public class AntiCheatTests
{
    [Fact]
    public async Task Missing_anti_cheat_files_are_a_problem_the_launcher_repairs()
    {
        var it = Item();

        await AntiCheatChecks.Files(Ctx(Game("start_protected_game.exe")), it);

        Assert.Equal(State.Problem, it.State);
        Assert.Contains(@"EasyAntiCheat\Settings.template.json: MISSING", it.Evidence);
        Assert.Equal("open-launcher", Assert.Single(it.Offered).Id);
    }

    [Fact]
    public async Task Test_signing_in_the_boot_options_is_a_problem()
    {
        const string key = @"SYSTEM\CurrentControlSet\Control";
        // The 64-bit view is opened explicitly, so a 32-bit test process writes to the native key
        // and not to a redirected one.
        using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(key))
            k.SetValue("SystemStartOptions", " NOEXECUTE=OPTIN  TESTSIGNING");
        try
        {
            var it = Item();
            await AntiCheatChecks.BootMode(Ctx(), it);

            Assert.Equal(State.Problem, it.State);
            Assert.Contains("وضع الاختبار", it.Summary);
            Assert.Equal("boot-normal", Assert.Single(it.Offered).Id);
        }
        finally
        {
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(key, true);
            // The value is removed even when an assertion fails, so no later test sees test
            // signing switched on.
            k!.DeleteValue("SystemStartOptions");
        }
    }

    [Fact]
    public async Task The_last_result_in_Epics_log_decides()
    {
        var log = Path.Combine(Dir("config", "EasyAntiCheat", "game"), "anticheatlauncher.log");
        async Task<CheckItem> After(string line)
        {
            // The earlier failure stays in the file, so only the later line can decide the result.
            File.WriteAllText(log, "[2026.12.01-10.00.00] Launcher finished with: 30005, 'Failed to connect'\n" + line + "\n");
            var it = Item();
            await AntiCheatChecks.LastStart(Ctx(), it);
            return it;
        }
        try
        {
            Assert.Equal(State.Ok, (await After("[2026.12.02-10.00.00] Launcher finished with: 301, 'Game process started'")).State);
            // This uses the same code as the earlier failure; only the message marks it as a
            // virtual machine.
            var vm = await After("[2026.12.02-10.00.00] Launcher finished with: 30005, 'Cannot run under a virtual machine'");
            Assert.Equal(State.Problem, vm.State);
            Assert.Contains("افتراضي", vm.Summary);
        }
        finally { File.Delete(log); }
    }

    [Fact]
    public async Task A_running_overlay_is_named()
    {
        using var overlay = Running("fraps");
        var it = Item();

        await AntiCheatChecks.Overlays(Ctx(), it);

        Assert.Equal(State.Info, it.State);
        Assert.Contains("Fraps", it.Summary);
    }

    [Fact]
    public async Task A_missing_32_bit_runtime_is_a_problem_with_its_installer()
    {
        var ctx = Ctx(Game());
        var it = Item();

        await WindowsChecks.VcRuntime(ctx, it);

        Assert.Equal(State.Problem, it.State);
        Assert.Equal("vc-install", Assert.Single(it.Offered).Id);
        // The result is kept on the context for later checks; the crash advice reads it.
        Assert.False(ctx.VcRuntimeOk);
    }
}
