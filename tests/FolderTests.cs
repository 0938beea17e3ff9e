using System.Diagnostics;
using Mirage.Check.Checks;
using Xunit;
using static Mirage.Check.Tests.StandIn;

namespace Mirage.Check.Tests;

[Collection(Everything.Name)]
public class FolderTests
{
    /// <summary>
    /// A null passes straight through to mean that no folder was chosen.
    /// </summary>
    static async Task<(Context Ctx, CheckItem It)> Found(string? chosen)
    {
        var ctx = Ctx();
        var it = Item();
        await FolderChecks.Found(ctx, it, chosen!);
        return (ctx, it);
    }

    [Fact]
    public async Task The_game_folder_is_the_chosen_one_then_the_remembered_one()
    {
        var chosen = Game();
        var remembered = Game();
        // The remembered folder is kept in check-folder.txt, which the finally block deletes so
        // that no other test picks it up.
        Ctx().Remember(remembered);
        try
        {
            var (ctx, it) = await Found(chosen);
            Assert.Equal(State.Ok, it.State);
            Assert.Equal((chosen, "chosen"), (ctx.GameDir, ctx.GameDirSource));
            // Both the chosen and the remembered folder count as candidates, and the chosen one
            // wins.
            Assert.Equal(2, ctx.GameDirCandidates.Count);

            (ctx, it) = await Found(null);
            Assert.Equal((remembered, "remembered"), (ctx.GameDir, ctx.GameDirSource));
        }
        finally { File.Delete(Path.Combine(Context.LocalMirage, "check-folder.txt")); }
    }

    [Fact]
    public async Task No_game_folder_or_one_without_the_launcher_is_a_problem()
    {
        // With nothing chosen and nothing remembered, no folder is set and the offers come in this
        // order.
        var (ctx, it) = await Found(null);
        Assert.Null(ctx.GameDir);
        Assert.Equal(State.Problem, it.State);
        Assert.Equal(new[] { "pick-folder", "site-download" }, it.Offered.Select(f => f.Id));

        var noLauncher = Dir("games", "no-launcher", "game");
        // The resource folders make it look like a game folder, so it is taken, but it has no
        // launcher, so it is still a problem.
        Directory.CreateDirectory(Path.Combine(noLauncher, "ressystem"));
        Directory.CreateDirectory(Path.Combine(noLauncher, "reschar"));
        (ctx, it) = await Found(noLauncher);
        Assert.Equal(noLauncher, ctx.GameDir);
        Assert.Equal(State.Problem, it.State);
        Assert.Contains(it.Offered, f => f.Id == "site-download");
    }

    [Fact]
    public void Candidates_lose_their_quotes_and_count_once_whatever_their_case()
    {
        var top = Dir("games", "case");
        var game = Path.Combine(top, "Game");
        foreach (var dir in new[] { game, Path.Combine(top, "GAME") })
        {
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "Mirage.Launcher.exe"), new byte[0]);
        }
        var ctx = Ctx();
        // The remembered path is padded with spaces and quotes and differs from the chosen one
        // only in case. The file system keeps two folders, but the check must count them as one.
        ctx.Remember(" \"" + Path.Combine(top, "GAME") + "\" ");
        try
        {
            ctx.FindGameFolder("\"" + game + "\"");

            // Only the chosen spelling survives, without its quotes.
            Assert.Equal(new[] { game }, ctx.GameDirCandidates);
            Assert.Equal("chosen", ctx.GameDirSource);
        }
        finally { File.Delete(Path.Combine(Context.LocalMirage, "check-folder.txt")); }
    }

    [Fact]
    public async Task Arabic_letters_or_a_path_near_the_limit_are_found_in_the_folder_name()
    {
        var arabic = Item();
        await FolderChecks.PathName(Ctx("/games/عالم السراب"), arabic);
        Assert.Equal(State.Problem, arabic.State);
        Assert.Contains(arabic.Offered, f => f.Id == "open-folder");

        // 150 characters, one separator and the deepest game file's 89 make 240.
        var deep = Item();
        await FolderChecks.PathName(Ctx("/" + new string('g', 149)), deep);
        Assert.Equal(State.Warn, deep.State);
    }

    [Fact]
    public async Task The_launcher_is_compared_with_the_one_in_the_update_list()
    {
        var ctx = Ctx(Game());
        // These are the flags that Reach and Certificate set. Setting them here lets Downloads
        // fill the update list that LauncherVersion compares against.
        ctx.ApiReachable = ctx.CertificateOurs = true;
        await NetworkChecks.Downloads(ctx, Item());

        // The launcher file itself is copied in, so it matches the list's entry; other content
        // makes it differ, and that is only Info.
        File.Copy(Launcher, Path.Combine(ctx.GameDir, "Mirage.Launcher.exe"), true);
        var newest = Item();
        await FolderChecks.LauncherVersion(ctx, newest);
        Assert.Equal(State.Ok, newest.State);

        File.WriteAllText(Path.Combine(ctx.GameDir, "Mirage.Launcher.exe"), "older");
        var older = Item();
        await FolderChecks.LauncherVersion(ctx, older);
        Assert.Equal(State.Info, older.State);
    }

    [Fact]
    public async Task Missing_update_files_are_a_warning_and_a_short_big_folder_a_problem()
    {
        // The effects file exists only under MirageEffectsOff, yet the count below finds just one
        // file missing, so a copy there counts as present.
        var dir = Game("MirageEffectsOff/resmenu/fx.dds");
        // Each folder gets exactly this many files, so every count is met until reschar is thinned
        // below.
        foreach (var (folder, count) in new[]
        {
            ("reschar", 23_579), ("resmap", 4_998), ("resmenu", 5_744), ("resitem", 4_339),
            ("ressound", 3_514), ("reseffect", 1_786), ("ressystem", 1_158), ("ressyspvp", 1_153),
            ("shader", 27), ("LuaScript", 10), ("miles", 9), ("resctrl", 4),
        })
        {
            // Mono's IOMAP searches the folder at each new file, so bash makes them all at once.
            var info = new ProcessStartInfo("bash", $"-c \"touch {{0..{count - 1}}}.dat\"")
            { WorkingDirectory = Directory.CreateDirectory(Path.Combine(dir, folder)).FullName, UseShellExecute = false };
            using var touch = Process.Start(info)!;
            // Files are counted only after touch has finished.
            touch.WaitForExit();
        }
        var ctx = Ctx(dir);
        ctx.Manifest = new Manifest { Version = "7.1.0" };
        // 0.dat exists with the listed size 0, and gone.dat is never made. That gives 1 missing
        // and 0 of a different size.
        ctx.Manifest.Files[@"ressystem\0.dat"] = (0, "");
        ctx.Manifest.Files[@"ressystem\gone.dat"] = (10, "");
        ctx.Manifest.Files[@"resmenu\fx.dds"] = (10, "");

        var missing = Item();
        await FolderChecks.Complete(ctx, missing);
        Assert.Equal(State.Warn, missing.State);
        Assert.Contains("Update list: 3 files, missing here 1, different size 0", missing.Evidence);
        Assert.Equal("open-launcher", Assert.Single(missing.Offered).Id);

        // 97 % of 23,579 is 22,871.6: one file fewer than 22,871 is short.
        for (int n = 22_870; n < 23_579; n++) File.Delete(Path.Combine(dir, "reschar", n + ".dat"));
        var shortFolder = Item();
        await FolderChecks.Complete(ctx, shortFolder);
        Assert.Equal(State.Problem, shortFolder.State);
        // A short folder asks for a full download, not a launcher update.
        Assert.Equal("site-download", Assert.Single(shortFolder.Offered).Id);
    }

    [Fact]
    public async Task A_writable_game_folder_passes_every_probe()
    {
        var it = Item();

        // The file makes ressystem exist, so the second probe has a folder to write in.
        await FolderChecks.Access(Ctx(Game("ressystem/a.dat")), it);

        Assert.Equal(State.Ok, it.State);
        Assert.Contains("Write + read back + delete in game folder: OK", it.Evidence);
        Assert.Contains("Write + read back + delete in ressystem: OK", it.Evidence);
    }

    [Fact]
    public async Task A_64_bit_library_is_a_problem_and_its_repair_moves_it_aside()
    {
        var ctx = Ctx(Game());
        // PE machine 0x14C (x86) belongs in the folder; 0x8664 (x64) is the foreign one.
        File.WriteAllBytes(Path.Combine(ctx.GameDir, "d3dx9_43.dll"), Pe(0x14C));
        File.WriteAllBytes(Path.Combine(ctx.GameDir, "overlay64.dll"), Pe(0x8664));
        var it = Item();

        await FolderChecks.ForeignDlls(ctx, it);
        Assert.Equal(State.Problem, it.State);
        var result = await Assert.Single(it.Offered).Run(ctx);

        Assert.True(result.Ok);
        // The repair moves the file into MirageCheck-moved instead of deleting it and leaves the
        // 32-bit one in place.
        Assert.True(File.Exists(Path.Combine(ctx.GameDir, "MirageCheck-moved", "overlay64.dll")));
        Assert.True(File.Exists(Path.Combine(ctx.GameDir, "d3dx9_43.dll")));
    }
}
