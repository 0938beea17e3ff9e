using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Mirage.Check.Platform;

namespace Mirage.Check.Checks;

/// <summary>
/// The repairs that change Windows or the game folder. Each does what its confirm text told the
/// player, with Windows' own commands, and nothing more.
/// </summary>
internal static class Fixes
{
    /// <summary>Microsoft's own x86 runtime installer, for a game folder without its copy.</summary>
    const string VcDownload = "https://aka.ms/vs/17/release/vc_redist.x86.exe";

    const string Restart = "أعد تشغيل الجهاز لتكتمل.";

    /// <summary>What the player reads when the repair of that name worked.</summary>
    static readonly Dictionary<string, string> DoneText = new()
    {
        ["clock-sync"] = "زامنا ساعة جهازك. أعد الفحص.",
        ["hosts-clean"] = "أوقفنا الأسطر، وحفظنا نسخة من ملف hosts بجانبه. أعد الفحص.",
        ["folder-access"] = "أصلحنا صلاحيات مجلد اللعبة. أعد الفحص.",
        ["defender-exclude"] = "أضفنا مجلد اللعبة إلى استثناءات ويندوز ديفندر. افتح المشغل ليعيد الملفات.",
        ["eac-repair"] = "أصلحنا الحماية من الغش. أعد الفحص.",
        ["boot-normal"] = "أعدنا ويندوز إلى وضعه العادي. " + Restart,
    };

    /// <summary>
    /// Runs the repair in this same program through the Windows permission prompt, as
    /// <c>MirageCheck.exe --fix NAME "GAMEDIR"</c>, and turns its exit code into the result.
    /// </summary>
    public static Task<FixResult> Elevated(Context ctx, string name, int timeoutMs = 120_000)
        => Task.Run(() => RunAs(System.Reflection.Assembly.GetEntryAssembly()!.Location,
            $"--fix {name} \"{ctx.GameDir}\"", timeoutMs, DoneText[name]));

    /// <summary>The <c>--fix NAME DIR</c> mode, already elevated: 0 when the repair worked.</summary>
    public static int Apply(string name, string gameDir)
    {
        var ctx = new Context { GameDir = gameDir.Length > 0 ? gameDir : null };
        switch (name)
        {
            case "clock-sync":
                // "net start" answers an error when the service already runs; the resync decides.
                Tool("net", "start w32time");
                return Tool("w32tm", "/resync /force");
            case "hosts-clean":
                try { CleanHosts(NetworkChecks.HostsFile); return 0; }
                catch (Exception) { return 1; }
            case "folder-access":
                if (ctx.GameDir == null) return 1;
                // S-1-5-32-545 is this computer's Users group, named by its number so that it works
                // in every language of Windows; (OI)(CI) hands the right down to what is inside.
                return FirstFailure(Tool("attrib", $"-R \"{gameDir}\\*\" /S"),
                    Tool("icacls", $"\"{gameDir}\" /grant *S-1-5-32-545:(OI)(CI)M /T /C /Q"));
            case "defender-exclude":
                if (ctx.GameDir == null) return 1;
                return Tool(@"WindowsPowerShell\v1.0\powershell", "-NoProfile -NonInteractive -Command "
                    + $"\"Add-MpPreference -ExclusionPath '{gameDir.Replace("'", "''")}'\"");
            case "eac-repair":
                var setup = AntiCheatChecks.SetupExe(ctx);
                var product = AntiCheatChecks.ProductId(ctx);
                if (setup == null || product == null) return 1;
                return FirstFailure(Tool("sc", $"config {AntiCheatChecks.ServiceName} start= demand"),
                    Wait(setup, "install " + product));
            case "boot-normal":
                var drive = Path.GetPathRoot(Environment.SystemDirectory)!.TrimEnd('\\');
                // With BitLocker on, changed boot options make the next start ask for the recovery
                // key, so its protection is suspended for one restart first, or nothing is changed.
                if (Tool("manage-bde", $"-status {drive} -ProtectionAsErrorLevel") == 0
                    && Tool("manage-bde", $"-protectors -disable {drive} -RebootCount 1") != 0) return 1;
                return FirstFailure(Tool("bcdedit", "/set testsigning off"),
                    Tool("bcdedit", "/set nointegritychecks off"), Tool("bcdedit", "/debug off"));
            default:
                return 2;
        }
    }

    /// <summary>Every step has run; the exit code of the first that failed, or 0.</summary>
    static int FirstFailure(params int[] codes) => codes.FirstOrDefault(c => c != 0);

    /// <summary>
    /// Keeps a copy of the hosts file beside it, then turns into comments exactly the lines that
    /// <see cref="NetworkChecks.HostsLineHits"/> names; every other line stays as it was.
    /// </summary>
    static void CleanHosts(string path)
    {
        // Latin-1 maps every byte to one character and back, so the lines left alone are written
        // back byte for byte, whatever the file's encoding.
        var latin1 = Encoding.GetEncoding(28591);
        var text = latin1.GetString(File.ReadAllBytes(path));
        File.Copy(path, path + ".mirage-check.bak", true);
        // Each piece keeps its own line ending, so the file's line endings stay as they were.
        var lines = Regex.Split(text, "(?<=\n)");
        File.WriteAllBytes(path, latin1.GetBytes(string.Concat(
            lines.Select(l => NetworkChecks.HostsLineHits(l) ? "# " + l : l))));
    }

    public static Task<FixResult> FlushDns(Context ctx)
        => Task.Run(() => Tool("ipconfig", "/flushdns") == 0
            ? FixResult.Done("مسحنا ذاكرة العناوين. أعد الفحص.")
            : FixResult.Failed("تعذر مسح ذاكرة العناوين."));

    public static Task<FixResult> InstallEac(Context ctx)
        => Task.Run(() =>
        {
            var setup = AntiCheatChecks.SetupExe(ctx);
            var product = AntiCheatChecks.ProductId(ctx);
            if (setup == null || !File.Exists(setup) || product == null)
                return FixResult.Failed("أداة تثبيت الحماية من الغش ليست في مجلد اللعبة. افتح المشغل ليعيدها.");
            return RunAs(setup, "install " + product, 300_000, "ثبتنا الحماية من الغش. أعد الفحص.");
        });

    public static async Task<FixResult> InstallVc(Context ctx)
    {
        var installer = ctx.GameDir is null ? null : Path.Combine(ctx.GameDir, "redist", "vc_redist.x86.exe");
        if (installer is null || !File.Exists(installer))
        {
            var r = await Server.GetOutsideAsync(VcDownload, 300_000);
            if (r.Status != 200 || r.Body.Length == 0)
                return FixResult.Failed("تعذر تنزيل المثبت من موقع مايكروسوفت. تأكد من اتصالك بالإنترنت وحاول مجددا.");
            installer = Path.Combine(Path.GetTempPath(), "vc_redist.x86.exe");
            try { File.WriteAllBytes(installer, r.Body); }
            catch (Exception) { return FixResult.Failed("تعذر حفظ المثبت على جهازك."); }
        }
        return await Task.Run(() => RunAs(installer, "/install /passive /norestart", 600_000, "ثبتنا الحزمة."));
    }

    /// <summary>Starts a program through the Windows permission prompt and waits for it.</summary>
    static FixResult RunAs(string file, string args, int timeoutMs, string done)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true, Verb = "runas" })!;
            if (!p.WaitForExit(timeoutMs))
                return FixResult.Failed("لم ينته الإصلاح في الوقت المتوقع. أعد تشغيل الجهاز ثم أعد الفحص.");
            return p.ExitCode switch
            {
                0 => FixResult.Done(done),
                // Windows Installer's codes for "done, restart needed" and "done, restarting".
                3010 or 1641 => FixResult.Done(done + " " + Restart),
                _ => FixResult.Failed($"لم ينجح الإصلاح (الرمز {p.ExitCode})."),
            };
        }
        // 1223 is ERROR_CANCELLED: the player said no to the permission prompt.
        catch (Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            return FixResult.Failed("لم توافق على طلب إذن ويندوز، فلم نغير شيئا.");
        }
        catch (Exception)
        {
            return FixResult.Failed("تعذر تشغيل الإصلاح.");
        }
    }

    /// <summary>
    /// A program in Windows' own folder. A 32-bit process on 64-bit Windows is shown SysWOW64 in
    /// place of System32, where bcdedit and manage-bde are missing; Sysnative is the real one.
    /// </summary>
    static int Tool(string name, string args)
        => Wait(Path.Combine(Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Sysnative")
            : Environment.SystemDirectory, name + ".exe"), args);

    /// <summary>Runs a program with no window and waits; -1 when it could not be started.</summary>
    static int Wait(string file, string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true })!;
            p.WaitForExit();
            return p.ExitCode;
        }
        catch (Exception) { return -1; }
    }
}
