using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Mirage.Check.Platform;

namespace Mirage.Check.Checks;

/// <summary>
/// What the launcher and Windows wrote down the last times the game ran.
/// </summary>
internal static class LogChecks
{
    /// <summary>A line of the launcher's log that records an error or an exception.</summary>
    static readonly Regex ErrorLine = new(@"(?i)\berror\b|exception", RegexOptions.Compiled);

    /// <summary>The game's files as the other checks name them; a crash record names the
    /// program or library that stopped.</summary>
    static readonly string[] GameNames = { "mirage", "start_protected_game", "eossdk", "easyanticheat" };

    public static Task Launcher(Context ctx, CheckItem it)
    {
        var log = new FileInfo(Context.LauncherLog);
        if (!log.Exists)
        {
            it.Add("Launcher log: none at " + Text.Scrub(log.FullName));
            it.Set(State.Info, "لم يعمل المشغل على حساب ويندوز هذا بعد.",
                "افتح المشغل مرة، وإن بقيت المشكلة فأعد الفحص بعده.");
            return Task.CompletedTask;
        }
        var lines = Text.Tail(log.FullName, 30);
        it.Add($"Launcher log: {Text.Size(log.Length)}, last written {log.LastWriteTime:yyyy-MM-dd HH:mm}");
        foreach (var l in lines)
            it.Add("  " + l);
        // The latest error is the one the player most likely just saw.
        var error = lines.LastOrDefault(ErrorLine.IsMatch);
        if (error == null)
        {
            it.Set(State.Ok, "لم يسجل المشغل خطأ في آخر ما كتبه.");
            return Task.CompletedTask;
        }
        it.Set(State.Warn, "آخر خطأ سجله المشغل: \u200e" + error.Trim(),
            "أغلق المشغل وافتحه من جديد. وإن تكرر الخطأ نفسه فانظر النتائج أعلاه، ثم أرسل التقرير من الأسفل لنراه.");
        return Task.CompletedTask;
    }

    public static Task WindowsCrashes(Context ctx, CheckItem it)
    {
        var since = DateTime.Now.AddDays(-30);
        var dir = ctx.GameDir?.ToLowerInvariant();
        var found = new List<(DateTime At, string Line)>();
        try
        {
            using var log = new EventLog("Application");
            var entries = log.Entries;
            // Records are kept in the order they were written, so the walk goes back from the
            // newest and stops at the first one older than 30 days.
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                var e = entries[i];
                if (e.TimeGenerated < since) break;
                if (e.Source != "Application Error" && e.Source != "Application Hang") continue;
                var text = e.Message ?? "";
                var lower = text.ToLowerInvariant();
                if (!GameNames.Any(lower.Contains) && !(dir != null && lower.Contains(dir))) continue;
                found.Add((e.TimeGenerated, text.Split('\n')[0].Trim()));
            }
        }
        catch (Exception e)
        {
            it.Add("Application event log: could not be read (" + e.GetType().Name + ": " + e.Message + ")");
            it.Set(State.Skipped, "تعذرت قراءة سجل ويندوز.");
            return Task.CompletedTask;
        }
        foreach (var (at, line) in found)
            it.Add($"{at:yyyy-MM-dd HH:mm} {line}");
        if (found.Count == 0)
        {
            it.Set(State.Ok, "لم تتوقف اللعبة في آخر 30 يوما حسب سجل ويندوز.");
            return Task.CompletedTask;
        }
        // A missing runtime makes the game stop at once whatever else is tried, so it comes first.
        it.Set(State.Warn,
            $"توقفت اللعبة {Text.N(found.Count)} مرة منذ {found.Min(f => f.At):yyyy-MM-dd} حسب سجل ويندوز.",
            (ctx.VcRuntimeOk ? "" : "ثبت أولا الحزمة التي في نتيجة «حزمة \u200eMicrosoft Visual C++\u200e لبرامج 32 بت» ثم أعد تشغيل الجهاز. ")
            + "أغلق البرامج التي في نتيجة «برامج تتراكب فوق الألعاب» وجرب، وانظر نتيجة «برنامج الحماية»."
            + " وإن تكرر التوقف فأرسل التقرير من الأسفل لنراه.");
        return Task.CompletedTask;
    }
}
