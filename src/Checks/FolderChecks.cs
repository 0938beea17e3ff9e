/*
 * Runs a set of diagnostics on the installed game folder. Each check fills a CheckItem with
 * English log lines, a State with Arabic title and advice, and optional Fix actions that call back
 * into this class or into shared helpers. Found calls ctx.FindGameFolder, which sets the GameDir
 * that the other checks read; all of them except Antivirus mark themselves Skipped when it is
 * null. LauncherVersion and Complete compare the folder with the update list in ctx.Manifest,
 * Place, PathName and Access look at the drive, the path and the permissions, Antivirus reads
 * Windows Defender's records over WMI, and ForeignDlls looks for libraries that do not belong.
 * Every check does its work synchronously and returns a completed Task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Mirage.Check.Platform;

namespace Mirage.Check.Checks;

internal static class FolderChecks
{
    /// <summary>
    /// Opened in the browser by the download fixes in Found and Complete; it is public so other
    /// classes can offer the same page.
    /// </summary>
    public const string SiteDownload = "https://game-site.example/download";

    /// <summary>
    /// Arabic pointer to the launcher's file check-and-repair screen, appended to the advice in
    /// Antivirus after a Defender detection.
    /// </summary>
    const string RepairHint =
        "افتح المشغل، واضغط زر الإعدادات أعلاه، ثم «فحص الملفات وإصلاحها» في أسفل الإعدادات.";

    // The longest path of a game file below the game folder.
    const int DeepestGameFile = 89;

    // Offline together with "recall on data access": a file OneDrive keeps online only.
    const FileAttributes CloudOnly = FileAttributes.Offline | Native.RecallOnDataAccess;

    // Found: where the game folder is.
    public static Task Found(Context ctx, CheckItem it, string chosen)
    {
        // Fills GameDirCandidates, GameDir and GameDirSource, which the rest of this method reads;
        // every candidate found is logged, even though only GameDir is checked.
        ctx.FindGameFolder(chosen);

        foreach (var c in ctx.GameDirCandidates)
            it.Add("Game folder found: " + c);

        // The pick-folder fix is offered in every outcome, and its label depends on whether a
        // folder was found; it runs App.PickFolder with the context handed to the fix.
        it.Offer(new Fix("pick-folder",
            ctx.GameDir != null ? "اختيار مجلد آخر" : "اختيار مجلد اللعبة",
            c => Task.FromResult(App.PickFolder(c))));

        // With no folder, the download page is offered and the check ends as a Problem, while
        // checks that read GameDir mark themselves Skipped.
        if (ctx.GameDir == null)
        {
            it.Offer(new Fix("site-download", "تنزيل اللعبة",
                _ => Task.FromResult(NetworkChecks.Open(SiteDownload))));
            it.Set(State.Problem, "لم نجد مجلد اللعبة على جهازك.",
                "اضغط «اختيار مجلد اللعبة» واختر ملف المشغل داخل مجلد اللعبة. وإن لم تكن اللعبة عندك فنزلها من الموقع.");
            return Task.CompletedTask;
        }

        // GameDirSource tells how the folder was found and goes into the log only.
        it.Add("Using: " + ctx.GameDir + " (" + ctx.GameDirSource + ")");
        // Having found a folder is not enough: then "missing: 40,727 files" is a wrong
        // reading, because the folder is not the game at all.
        if (!File.Exists(Path.Combine(ctx.GameDir, "Mirage.Launcher.exe")))
        {
            // A folder without the launcher executable is treated as the wrong folder, where
            // Complete's missing-file counts would mean nothing; this also ends as a Problem, but
            // GameDir stays set.
            it.Offer(new Fix("site-download", "تنزيل المشغل",
                _ => Task.FromResult(NetworkChecks.Open(SiteDownload))));
            it.Set(State.Problem, "مجلد اللعبة لا يحتوي على المشغل.",
                "نزل المشغل من الموقع وضع ملفاته في مجلد اللعبة نفسه، ثم افتحه.");
            return Task.CompletedTask;
        }
        // The title is the folder path itself, and the advice stays empty unless several
        // candidates were found; GameDir is the one checked either way.
        it.Set(State.Ok, ctx.GameDir, "");
        if (ctx.GameDirCandidates.Count > 1)
            it.Advice = "وجدنا اللعبة في أكثر من مجلد. نفحص المجلد أعلاه؛ إن كنت تلعب من مجلد آخر فاضغط «اختيار مجلد آخر».";
        return Task.CompletedTask;
    }

    // LauncherVersion: hash the launcher itself.
    // The update list carries one "newest" hash for the launcher; it is compared with that.
    public static Task LauncherVersion(Context ctx, CheckItem it)
    {
        // Same launcher path as OpenLauncher; a null GameDir or a missing file makes this check
        // Skipped rather than failed.
        var launcher = ctx.GameDir == null ? null : Path.Combine(ctx.GameDir, "Mirage.Launcher.exe");
        if (launcher == null || !File.Exists(launcher))
        {
            it.Set(State.Skipped, "لم يفحص لأن المشغل غير موجود.", "");
            return Task.CompletedTask;
        }

        string hash;
        try
        {
            // Sharing ReadWrite and Delete lets the hash be taken while another process has the
            // file open for writing or deletion; the result is lowercase hex with no dashes, 64
            // characters for SHA-256.
            using (var fs = new FileStream(launcher, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            using (var sha = SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }
        catch (Exception e)
        {
            // Any read error, such as a lock that refuses even shared reading, gives a Warn with
            // the exception message in the log.
            it.Add("launcher could not be read: " + e.Message);
            it.Set(State.Warn, "تعذر قراءة ملف المشغل.", "أغلق المشغل وأعد الفحص.");
            return Task.CompletedTask;
        }

        // Only the first 12 hex characters go into the log, together with the size and the last
        // write time.
        it.Add("Launcher sha256 " + hash.Substring(0, 12) + ", " + Text.Size(new FileInfo(launcher).Length) +
               ", modified " + File.GetLastWriteTime(launcher).ToString("yyyy-MM-dd HH:mm"));

        // The launcher's entry in the update list is keyed by the name Mirage.Launcher.new, not by
        // the executable's name; with no manifest or no such entry the result is Info, not a
        // failure.
        if (ctx.Manifest == null || !ctx.Manifest.Files.TryGetValue("Mirage.Launcher.new", out var latest))
        {
            it.Set(State.Info, "لم نتمكن من مقارنة نسخة المشغل لأن قائمة التحديث لم تصل.", "");
            return Task.CompletedTask;
        }
        // Math.Min keeps Substring from throwing when the manifest's hash is shorter than 12
        // characters.
        it.Add("Newest launcher sha256 " + latest.Sha256.Substring(0, Math.Min(12, latest.Sha256.Length)) +
               " (update " + ctx.Manifest.Version + ")");

        // Case is ignored, so an uppercase hex hash in the manifest still matches; a mismatch is
        // only Info because the launcher updates itself when it is opened.
        if (string.Equals(hash, latest.Sha256, StringComparison.OrdinalIgnoreCase))
            it.Set(State.Ok, "المشغل بأحدث نسخة.", "");
        else
            it.Set(State.Info, "المشغل بنسخة أقدم، ويحدث نفسه عندما تفتحه.", "");
        return Task.CompletedTask;
    }

    // Complete: is the game folder complete.
    public static Task Complete(Context ctx, CheckItem it)
    {
        // With no known folder nothing is counted, so the check cannot report the whole game as
        // missing.
        if (ctx.GameDir == null)
        {
            it.Set(State.Skipped, "لم يفحص لأن مجلد اللعبة غير معروف.", "");
            return Task.CompletedTask;
        }
        string dir = ctx.GameDir;
        // missing counts files that are absent or cannot be examined, differ counts files whose
        // length differs from the manifest size, and totalFiles counts manifest entries other than
        // the launcher's.
        int missing = 0, differ = 0, totalFiles = 0;
        var missingSample = new List<string>();

        // The complete answer: the update list itself. A file that is in it and not
        // there is gone, and one whose size does not match is damaged. A file this
        // copy's own patch moved into MirageEffectsOff is missing on purpose, so it is
        // not counted.
        if (ctx.Manifest != null)
        {
            foreach (var f in ctx.Manifest.Files)
            {
                // LauncherVersion compares this entry with the launcher executable, so it is left
                // out of every total here.
                if (f.Key.Equals("Mirage.Launcher.new", StringComparison.OrdinalIgnoreCase))
                {
                    continue;   // the launcher is checked on its own
                }
                totalFiles++;
                // Each key is combined with the game folder to give the path where that file is
                // expected.
                var p = Path.Combine(dir, f.Key);
                try
                {
                    var fi = new FileInfo(p);
                    if (!fi.Exists)
                    {
                        // This copy's own patch turned it off. Counting it would ask a
                        // player whose copy is correct to download and repair it.
                        if (File.Exists(Path.Combine(dir, "MirageEffectsOff", f.Key)))
                        {
                            // For example, a key reseffect\a.dds that is absent from reseffect but
                            // present as MirageEffectsOff\reseffect\a.dds is skipped, so it adds
                            // to neither missing nor the sample.
                            continue;
                        }
                        missing++;
                        // Only the first 15 missing names are kept for the log, while the count
                        // itself keeps growing.
                        if (missingSample.Count < 15)
                        {
                            missingSample.Add(f.Key);
                        }
                    }
                    else if (fi.Length != f.Value.Size)
                    {
                        // Only the length is compared with the manifest size; the contents are not
                        // hashed here.
                        differ++;
                    }
                }
                catch (Exception)
                {
                    // A path that FileInfo rejects, or any other error, counts as missing but is
                    // not added to the sample.
                    missing++;
                }
            }
            it.Add($"Update list: {totalFiles} files, missing here {missing}, different size {differ}");
            foreach (var s in missingSample)
            {
                it.Add("   missing: " + s);
            }
        }
        else
        {
            // Without a manifest, missing and differ stay zero, so only the big-folder counts
            // below can lead to a finding.
            it.Add("Update list not available: only the big folders were counted");
        }

        // Which big folders are short. Independent of the update list: this is the
        // only place that notices a game that was downloaded incompletely, because
        // the launcher cannot bring back the part that was never downloaded at all.
        // A file this copy's own patch has moved out of a big folder is not missing.
        var shortFolders = new List<string>();
        foreach (var t in BigFolders)
        {
            // Files in the folder and in its mirror below MirageEffectsOff are added together, so
            // files the patch moved out still count toward the expected number.
            string folder = t.Folder, inFolder = Path.Combine(dir, folder);
            int n = 0;
            try
            {
                if (Directory.Exists(inFolder))
                {
                    // The count walks every subfolder; a big folder that is not there stays at
                    // zero and is then reported short.
                    n = Directory.EnumerateFiles(inFolder, "*", SearchOption.AllDirectories).Count();
                }
                string off = Path.Combine(dir, "MirageEffectsOff", folder);
                if (Directory.Exists(off))
                {
                    n += Directory.EnumerateFiles(off, "*", SearchOption.AllDirectories).Count();
                }
            }
            catch (Exception ex)
            {
                // A folder that cannot be read to the end is not counted, so it is not called short.
                it.Add("   folder " + folder + ": not counted (" + ex.Message + ")");
                continue;
            }
            // Each entry of BigFolders gives an expected count, and the threshold is 97 % of it
            // with the fraction cut off. reschar has 23,579, which gives 22,871.63 and is cut to
            // 22,871, so 22,870 files is short and 22,871 is not. resctrl has 4, which gives 3, so
            // only two files or fewer are short.
            bool isShort = n < (int)(t.Expected * 0.97);   // 3 % short of a complete game = damaged
            it.Add("   folder " + folder + ": " + Text.N(n) + " files (a complete game has about " +
                   Text.N(t.Expected) + ")" + (isShort ? "  <-- short" : ""));
            if (isShort)
            {
                shortFolders.Add(folder);
            }
        }
        // A short big folder takes precedence over missing update files: the result is a Problem
        // with the full download offered, and the update-file counts remain only in the log.
        if (shortFolders.Count > 0)
        {
            it.Offer(new Fix("site-download", "تنزيل اللعبة كاملة",
                _ => Task.FromResult(NetworkChecks.Open(SiteDownload))));
            it.Set(State.Problem,
                "مجلد اللعبة ناقص: تنقصه ملفات من أصل اللعبة.",
                "هذه الملفات تأتي مع تنزيل اللعبة كاملة ولا يعيدها المشغل. يحدث هذا عادة عندما لا يكتمل التنزيل أو فك الضغط. نزل اللعبة كاملة من الموقع، وفك ضغطها كاملة في مجلد جديد، ثم ضع المشغل فيه وافتحه.");
            return Task.CompletedTask;
        }

        // missing and differ are added for the number shown, so 3 missing and 2 of a different
        // size make 5; this is a Warn because opening the launcher restores them.
        if (missing > 0 || differ > 0)
        {
            // Opening the launcher brings the missing update files back.
            it.Offer(new Fix("open-launcher", "فتح المشغل",
                c => Task.FromResult(OpenLauncher(c))));
            it.Set(State.Warn,
                "تنقص المجلد ملفات تحديث (" + Text.N(missing + differ) + " ملف).",
                "يعيدها المشغل وحده عندما تفتحه. إن بقيت ناقصة بعد فتحه: افتح المشغل، واضغط زر الإعدادات أعلاه، ثم «فحص الملفات وإصلاحها» في أسفل الإعدادات.");
            return Task.CompletedTask;
        }

        // Without a manifest only the big-folder counts were checked, and the title says so.
        it.Set(State.Ok, ctx.Manifest != null ? "كل ملفات اللعبة موجودة."
                                              : "مجلدات اللعبة الكبيرة كاملة.", "");
        return Task.CompletedTask;
    }

    // ---- repair tools ----
    internal static FixResult OpenLauncher(Context ctx)
    {
        // Used by the open-launcher fixes in Complete and Antivirus; it reads the context handed
        // to the fix when the fix runs, not the state at the time it was offered.
        var launcher = ctx.GameDir == null ? null : Path.Combine(ctx.GameDir, "Mirage.Launcher.exe");
        if (launcher == null || !File.Exists(launcher))
        {
            return FixResult.Failed("المشغل غير موجود في مجلد اللعبة.");
        }
        // UseShellExecute starts the executable through the shell, and any failure to start
        // becomes a Failed result that advises starting it by hand.
        try
        {
            // Start it where it lives, with the game folder as its working directory.
            Process.Start(new ProcessStartInfo(launcher) { UseShellExecute = true, WorkingDirectory = ctx.GameDir! });
            return FixResult.Done("فتحنا المشغل.");
        }
        catch (Exception)
        {
            return FixResult.Failed("لم يفتح المشغل. افتحه بنفسك من مجلد اللعبة.");
        }
    }

    // Place: where the game folder sits. Free space and kind of drive, OneDrive,
    // and Windows' controlled folder access.
    public static Task Place(Context ctx, CheckItem it)
    {
        if (ctx.GameDir == null)
        {
            it.Set(State.Skipped, "لم يفحص لأن مجلد اللعبة غير معروف.", "");
            return Task.CompletedTask;
        }
        string dir = ctx.GameDir;
        // The findings come from three independent parts, and each part catches its own errors, so
        // one failing probe does not stop the others.
        var problems = new List<(State S, string title, string body)>();

        // ---- free space and kind of drive ----
        try
        {
            // DriveInfo is built from the path's root; an exception from the constructor or from
            // reading the drive's properties drops both the space and the drive-type findings,
            // with no log line.
            var drive = new DriveInfo(Path.GetPathRoot(dir)!);
            it.Add(string.Format("Free space on {0}: {1} ({2}, {3})",
                drive.Name, Text.Size(drive.AvailableFreeSpace), drive.DriveFormat, drive.DriveType));
            // A path that starts with two backslashes counts as a network location, whatever
            // DriveType says.
            if (drive.DriveType == DriveType.Network || dir.StartsWith(@"\\", StringComparison.Ordinal))
            {
                problems.Add((State.Problem, "مجلد اللعبة على قرص شبكة.",
                    "الحماية من الغش لا تشغل اللعبة من قرص شبكة. انقل مجلد اللعبة إلى قرص في جهازك."));
            }
            // 3L << 30 is 3 GiB, or 3,221,225,472 bytes; the L keeps the shift in 64-bit
            // arithmetic.
            if (drive.AvailableFreeSpace < 3L << 30)
            {
                // An update that runs out of disk in the middle leaves a half-replaced folder.
                problems.Add((State.Problem, "المساحة الفارغة قليلة (" + Text.Size(drive.AvailableFreeSpace) + ").",
                    "وفر 3 غيغابايت على الأقل في هذا القرص ليتمكن المشغل من التحديث."));
            }
        }
        catch (Exception)
        {
        }

        // ---- OneDrive ----
        string[] onedrive = { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" };
        // Each of the three environment variables that is set is taken as a OneDrive root, and the
        // game folder is inside OneDrive when its path starts with any of them, ignoring case.
        if (onedrive.Select(Environment.GetEnvironmentVariable).Where(p => !string.IsNullOrEmpty(p)).Any(p => dir.StartsWith(p!, StringComparison.OrdinalIgnoreCase)))
        {
            it.Add("The game folder is inside OneDrive");
            // Only the first 400 files in ressystem are looked at for online-only ones.
            int files = 0;
            try
            {
                // Only the top level of ressystem is listed, with no subfolders and at most 400
                // files; if ressystem is missing the listing throws and the count stays at zero.
                foreach (string f in Directory.EnumerateFiles(Path.Combine(dir, "ressystem")).Take(400))
                {
                    // The test is nonzero when any bit of CloudOnly is set, so a file with either
                    // attribute is counted.
                    if ((File.GetAttributes(f) & CloudOnly) != 0)
                    {
                        files++;
                    }
                }
            }
            catch (Exception)
            {
            }
            if (files > 0)
            {
                it.Add(string.Format("{0} files in ressystem are online-only (not on this PC)", files));
            }
            // Being inside OneDrive is always a finding: a Warn on its own, and a Problem once
            // online-only files have been seen.
            problems.Add((files > 0 ? State.Problem : State.Warn, "مجلد اللعبة داخل ون درايف.",
                "ون درايف قد يرفع ملفات اللعبة ويتركها على الإنترنت فقط، أو يقفلها أثناء التحديث. انقل مجلد اللعبة كاملا إلى مكان خارج ون درايف، مثل C:\\Games، ثم افتح المشغل منه."));
        }

        // ---- Controlled folder access ----
        try
        {
            // A null value means neither registry value was found and is logged as unknown; a
            // value other than 0, 1 or 2 is logged as its number.
            int? cfa = ReadCfa();
            it.Add("Controlled folder access: " + (cfa == 0 ? "off" : cfa == 1 ? "ON" : cfa == 2 ? "audit only" : cfa?.ToString() ?? "unknown"));
            // Only the enabled state, 1, can lead to a finding; audit mode is logged and nothing
            // more.
            if (cfa == 1)
            {
                // The protected list holds the account's own folders; a game inside
                // one of them cannot be updated.
                var folders = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                    Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                    Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                    Environment.GetFolderPath(Environment.SpecialFolder.Favorites),
                };
                // Paths that come back empty are left out, because an empty prefix would match
                // every path; the match itself is a case-insensitive prefix test.
                var hit = folders.Where(p => p.Length > 0 && dir.StartsWith(p, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (hit.Any())
                {
                    problems.Add((State.Problem,
                        "حماية المجلدات في ويندوز تمنع التحديث في مكان اللعبة.",
                        "«الوصول المتحكم به إلى المجلدات» يعمل، ومجلد اللعبة على سطح المكتب أو في المستندات. انقل مجلد اللعبة كاملا إلى مكان مثل C:\\Games ثم افتح المشغل منه."));
                }
            }
        }
        catch (Exception)
        {
        }

        if (problems.Count == 0)
        {
            it.Set(State.Ok, "مكان المجلد مناسب، والمساحة كافية.", "");
            return Task.CompletedTask;
        }
        // List every finding: a lower one the player fixes first must not hide a higher
        // one. The most serious finding leads.
        var worst = problems.OrderByDescending(p => p.S).First();
        // OrderByDescending on the State value puts the highest state first, and because the sort
        // is stable the earliest-added of equal findings leads. With one finding the body is its
        // advice alone; with several, each line is a bullet with title and advice.
        it.Set(worst.S, worst.title, string.Join("\n", problems.Select(p => problems.Count > 1 ? "• " + p.title + " " + p.body : p.body)));

        return Task.CompletedTask;
    }

    // Arabic, Arabic Supplement, Arabic Extended-A, Arabic Presentation Forms.
    // A foreign character is one outside printable ASCII.
    static bool IsArabic(char c) =>
        (c >= '\u0600' && c <= '\u06FF') ||
        (c >= '\u0750' && c <= '\u077F') || (c >= '\u08A0' && c <= '\u08FF') ||
        (c >= '\uFB50' && c <= '\uFDFF') || (c >= '\uFE70' && c <= '\uFEFF');
    /// <summary>
    /// Any character below space or above tilde counts, so a tab or an accented Latin letter is
    /// flagged just like an Arabic one.
    /// </summary>
    static bool NotEnglish(char c) => c < ' ' || c > '~';

    /// <summary>
    /// Two findings are possible, non-English characters and path length, and both can be reported
    /// together; the note about the user folder is used only when neither is found.
    /// </summary>
    public static Task PathName(Context ctx, CheckItem it)
    {
        if (ctx.GameDir == null)
        {
            it.Set(State.Skipped, "لم يفحص لأن مجلد اللعبة غير معروف.", "");
            return Task.CompletedTask;
        }
        string dir = ctx.GameDir;
        var problems = new List<(State S, string title, string body)>();

        // Every character of the full path is tested, so a non-English name in any folder above
        // the game folder is found too.
        var foreign = dir.Where(NotEnglish).ToList();
        // IsArabic only decides which of two titles is shown; any foreign character, Arabic or
        // not, leads to the same Problem.
        bool arabic = foreign.Any(IsArabic);
        var enc = Encoding.Default;
        // The path makes a round trip through the default Encoding, and a character that cannot be
        // encoded comes back changed, so the strings differ. This result goes into the log only;
        // no finding depends on it.
        bool fits = enc.GetString(enc.GetBytes(dir)) == dir;
        it.Add(string.Format("Game folder path: {0} characters, {1} not English (Arabic: {2})",
            dir.Length, foreign.Count, arabic ? "yes" : "no"));
        it.Add(string.Format("Code page for non-Unicode programs: {0}; the path {1} be written in it",
            enc.CodePage, fits ? "can" : "can NOT"));
        if (foreign.Count > 0)
        {
            problems.Add((State.Problem,
                arabic ? "مسار مجلد اللعبة فيه حروف عربية." : "مسار مجلد اللعبة فيه حروف أو رموز غير إنجليزية.",
                "اللعبة برنامج قديم قد لا يفتح ملفاته من مجلد في اسمه، أو في اسم أي مجلد فوقه، حروف غير إنجليزية. انقل مجلد اللعبة كاملا إلى مكان كل أسمائه بحروف إنجليزية وقصير، مثل C:\\Games\\Mirage، ثم افتح المشغل من المكان الجديد. لا تغير أسماء الملفات داخل المجلد."));
        }

        // The deepest file is the larger of DeepestGameFile, 89, and the longest manifest key;
        // DefaultIfEmpty covers an empty manifest and ?? 0 a missing one, both leaving 89.
        int longest = Math.Max(DeepestGameFile, ctx.Manifest?.Files.Keys.Select(k => k.Length).DefaultIfEmpty(0).Max() ?? 0);
        // The 1 is the separating backslash. For C:\Games\Mirage, 15 characters long, the result
        // is 15 + 1 + 89 = 105; a folder path of 170 characters reaches 260 and is a Problem,
        // while one of 150 reaches 240 and is a Warn.
        int longestPath = dir.Length + 1 + longest;
        it.Add(string.Format("Longest game file path: {0} characters (Windows' limit 260)", longestPath));
        if (longestPath >= 260)
        {
            problems.Add((State.Problem, "مسار مجلد اللعبة طويل جدا.",
                "بعض ملفات اللعبة لن تفتح لأن مسارها يتجاوز حد ويندوز. انقل مجلد اللعبة كاملا إلى مكان كل أسمائه بحروف إنجليزية وقصير، مثل C:\\Games\\Mirage، ثم افتح المشغل من المكان الجديد. لا تغير أسماء الملفات داخل المجلد."));
        }
        else if (longestPath >= 240)
        {
            problems.Add((State.Warn, "مسار مجلد اللعبة طويل.",
                "يقترب مسار بعض ملفات اللعبة من حد ويندوز. انقل مجلد اللعبة كاملا إلى مكان كل أسمائه بحروف إنجليزية وقصير، مثل C:\\Games\\Mirage، ثم افتح المشغل من المكان الجديد. لا تغير أسماء الملفات داخل المجلد."));
        }

        // Letters that are not English in the Windows user folder (AppData, Temp) are only worth a note.
        bool home = false;
        // The local application data folder and the temp path are checked for any non-English
        // character; home only leads to an Info result when the game path itself gave no finding.
        foreach (var p in new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Path.GetTempPath() })
            home |= p.Any(NotEnglish);
        it.Add("Windows user folder has letters that are not English: " + (home ? "yes" : "no"));

        if (problems.Count > 0)
        {
            // The fix opens GameDir as it is when the fix runs, and falls back to the path checked
            // here.
            it.Offer(new Fix("open-folder", "فتح مجلد اللعبة", c => Task.FromResult(NetworkChecks.Open(c.GameDir ?? dir))));
            // List every finding: a lower one the player repairs first must not hide
            // a higher one. The most serious finding leads.
            var worst = problems.OrderByDescending(p => p.S).First();
            it.Set(worst.S, worst.title, string.Join("\n", problems.Select(p => problems.Count > 1 ? "• " + p.title + " " + p.body : p.body)));
        }
        else if (home)
        {
            it.Set(State.Info, "مسار مجلد اللعبة سليم، واسم مجلد مستخدم ويندوز فيه حروف غير إنجليزية.",
                   "لا يمنع هذا اللعب عادة. إن بقيت مشكلة بعد كل الإصلاحات فجرب اللعب من حساب ويندوز اسمه بحروف إنجليزية.");
        }
        else
        {
            it.Set(State.Ok, "مسار مجلد اللعبة بحروف إنجليزية وطوله مناسب.", "");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns empty text on success; otherwise it returns the stage that failed with the exception
    /// type, such as write: UnauthorizedAccessException, or the read-back mismatch text. Access
    /// relies on that ending to tell access refusals from other failures.
    /// </summary>
    static string WriteReadDelete(string dir)
    {
        // A fresh name of eight hex digits keeps the probe from clashing with a game file or with
        // an earlier probe.
        var probe = Path.Combine(dir, ".mirage-check-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        var data = new byte[4096];
        // Random content lets the read-back comparison catch a file that comes back with other
        // bytes, not just one that cannot be read.
        new Random().NextBytes(data);
        // stage is moved on before each step, so the catch reports where the work stopped.
        string stage = "write";
        try
        {
            File.WriteAllBytes(probe, data);
            stage = "read back";
            if (!File.ReadAllBytes(probe).SequenceEqual(data))
            {
                return "read back: different bytes";
            }
            stage = "delete";
            File.Delete(probe);
            return "";
        }
        catch (Exception e)
        {
            return stage + ": " + e.GetType().Name;
        }
        finally
        {
            // A probe left behind is removed whatever happened, and errors here are ignored so
            // they cannot replace the result already returned.
            try { if (File.Exists(probe)) { File.Delete(probe); } } catch (Exception) { }
        }
    }

    // A bounded walk, so a folder with millions of files does not stall.
    static IEnumerable<string> WalkFiles(string root, int maxFiles, TimeSpan maxTime, List<string> unreadableDirs)
    {
        // The body runs lazily, so the stopwatch starts on the first MoveNext; the caller's own
        // work between items also uses up the time limit.
        var sw = Stopwatch.StartNew();
        // An explicit stack gives a depth-first walk without recursion, and the subfolder pushed
        // last is visited first.
        var stack = new Stack<string>();
        stack.Push(root);
        int n = 0;
        // The time and file limits are tested only before each folder, so a folder that was
        // started in time still yields all its files after the time runs out; the file limit is
        // tested again for each file.
        while (stack.Count > 0 && n < maxFiles && sw.Elapsed < maxTime)
        {
            var d = stack.Pop();
            string[] files, dirs;
            try
            {
                files = Directory.GetFiles(d);
                dirs = Directory.GetDirectories(d);
            }
            catch (Exception e)
            {
                // An unreadable folder is reported, not passed over silently.
                unreadableDirs.Add(d.Substring(root.Length).TrimStart('\\') + " (" + e.GetType().Name + ")");
                // The entry is the path relative to root plus the exception type; the root itself
                // gives an empty relative path.
                continue;
            }
            foreach (var f in files)
            {
                // Testing n++ >= maxFiles yields exactly maxFiles files: with 120,000, reaching
                // the 120,001st file ends the walk.
                if (n++ >= maxFiles)
                {
                    yield break;
                }
                yield return f;
            }
            foreach (var sub in dirs)
            {
                // Do not descend into OneDrive/symlink loops.
                try { if ((new DirectoryInfo(sub).Attributes & FileAttributes.ReparsePoint) != 0) { continue; } } catch (Exception) { continue; }
                // A subfolder whose attributes cannot be read is skipped like a reparse point
                // instead of being pushed.
                stack.Push(sub);
            }
        }
    }

    // Access: can it actually write and read.
    public static Task Access(Context ctx, CheckItem it)
    {
        if (ctx.GameDir == null)
        {
            it.Set(State.Skipped, "لم يفحص لأن مجلد اللعبة غير معروف.", "");
            return Task.CompletedTask;
        }
        string dir = ctx.GameDir;
        var problems = new List<(State S, string title, string body)>();
        // A prefix test against both Program Files folders, ignoring case; an empty path from
        // GetFolderPath is excluded so it cannot match everything.
        bool protectedByPF = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath).Any(p => p.Length > 0 && dir.StartsWith(p, StringComparison.OrdinalIgnoreCase));

        if (protectedByPF) { it.Add("The game folder is inside Program Files"); }

        // ---- a write-probe per folder the game writes into ----
        // Probe the game folder and each folder the update writes into, so a player can
        // be shown exactly which part is locked. A folder that is not there is skipped.
        var writeFails = new List<string>();              // which parts refused a write
        // It starts true and stays true when nothing fails, and it only matters together with
        // writeFails.
        bool refusedSafely = true;                        // every refusal was an access-denied one
        // The empty entry marks the game folder itself, which is always probed; each
        // UpdatedFolders entry is probed only when it exists.
        foreach (var sub in new[] { "" }.Concat(UpdatedFolders))
        {
            var d = sub.Length == 0 ? dir : Path.Combine(dir, sub);
            if (sub.Length > 0 && !Directory.Exists(d))
            {
                continue;
            }
            var r = WriteReadDelete(d);
            string where = sub.Length == 0 ? "game folder" : sub;
            it.Add("Write + read back + delete in " + where + ": " + (r.Length == 0 ? "OK" : "FAILED (" + r + ")"));
            if (r.Length != 0)
            {
                writeFails.Add(where);
                // refusedSafely stays true only while every failure text ends with
                // UnauthorizedAccessException; one other failure, such as an IOException or a
                // read-back mismatch, makes it false.
                refusedSafely &= r.EndsWith("UnauthorizedAccessException", StringComparison.Ordinal);
            }
        }
        // A game under Program Files where every probe was denied access is only logged; the same
        // refusals anywhere else, or any other kind of failure inside Program Files, give a
        // Problem. The title adds the subfolder wording when more than one place failed or when
        // the only failure was a subfolder.
        if (writeFails.Count > 0 && !(protectedByPF && refusedSafely))
        {
            // Program Files refusing the probe is the design of that folder; the launcher
            // runs as administrator there. Anywhere else a refusal is a real failure.
            problems.Add((State.Problem, "لا يمكن الكتابة في مجلد اللعبة" + (writeFails.Count > 1 || writeFails[0] != "game folder" ? " وبعض مجلداته" : "") + ".",
                "صلاحيات المجلد أو برنامج الحماية تمنع المشغل من تحديث اللعبة."));
        }
        else if (writeFails.Count > 0)
        {
            it.Add("Refused inside Program Files: normal for this check, the launcher itself runs as administrator");
        }

        // ---- read a good part of what is already in it ----
        var unread = new List<string>();
        int scanned = 0, opened = 0, openFailed = 0, readOnly = 0;
        var openBad = new List<string>();
        var roSample = new List<string>();
        var buf = new byte[4096];
        // The walk stops at 120,000 files or 30 seconds, and WalkFiles adds the folders it cannot
        // list to unread as it goes, so unread is complete only after the loop.
        foreach (var f in WalkFiles(dir, 120_000, TimeSpan.FromSeconds(30), unread))
        {
            scanned++;
            try
            {
                // Every scanned file is tested for the read-only attribute; a file whose
                // attributes cannot be read is passed over.
                if ((File.GetAttributes(f) & FileAttributes.ReadOnly) != 0)
                {
                    readOnly++;
                    if (roSample.Count < 5)
                    {
                        roSample.Add(f.Substring(dir.Length).TrimStart('\\'));
                    }
                }
            }
            catch (Exception)
            {
            }
            // Only every 50th file is opened, starting with the first (scanned 1, 51, 101 and so
            // on), up to 600 files; the 600th opened is scanned file 29,951, and files after that
            // are only tested for read-only.
            if (scanned % 50 != 1 || opened >= 600)
            {
                continue;
            }
            opened++;
            try
            {
                using var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // Reading up to 4096 bytes into the shared buffer shows the file can be opened and
                // read; the number of bytes read is not used.
                s.Read(buf, 0, buf.Length);
            }
            catch (Exception ex)
            {
                openFailed++;
                if (openBad.Count < 5)
                {
                    openBad.Add(f.Substring(dir.Length).TrimStart('\\') + " (" + ex.GetType().Name + ")");
                }
            }
        }
        it.Add(string.Format("Files in the game folder: {0} looked at, {1} opened and read: {2} could not be read",
            scanned, opened, openFailed));
        foreach (var s in openBad)
        {
            it.Add("  could not read: " + s);
        }
        foreach (var s in unread.Take(5))
        {
            it.Add("  could not open folder: " + s);
        }
        it.Add(string.Format("Read-only files: {0}", readOnly));
        foreach (var s in roSample)
        {
            it.Add("  read-only: " + s);
        }
        // A file that would not open and a folder that would not list lead to the same single
        // Problem; the details are in the log lines above.
        if (openFailed > 0 || unread.Count > 0)
        {
            problems.Add((State.Problem, "تعذرت قراءة بعض ملفات اللعبة أو مجلداتها.",
                "لا تعمل اللعبة إن لم تستطع قراءة ملفاتها."));
        }
        if (readOnly > 0)
        {
            // The updater cannot overwrite a read-only file.
            problems.Add((State.Problem, $"بعض ملفات اللعبة للقراءة فقط ({readOnly}).",
                "لا يستطيع المشغل تحديث ملف للقراءة فقط، فتبقى اللعبة قديمة أو ناقصة."));
        }

        // ---- the launcher's own folder, under the Windows user folder ----
        string lm = Context.LocalMirage;
        // Context.LocalMirage is created first; a creation error is reported as create: with the
        // exception type, and otherwise the same probe used for the game folder runs there.
        string lmErr = "";
        try { Directory.CreateDirectory(lm); lmErr = WriteReadDelete(lm); }
        catch (Exception e) { lmErr = "create: " + e.GetType().Name; }
        it.Add("Write + read back + delete in the launcher's folder in the Windows user folder: " + (lmErr.Length == 0 ? "OK" : "FAILED (" + lmErr + ")"));
        if (lmErr.Length > 0)
        {
            problems.Add((State.Problem, "لا يمكن الكتابة في مجلد المشغل داخل مجلد مستخدم ويندوز.",
                "يحفظ المشغل هناك إعداداته وسجله. أوقف «الوصول المتحكم به إلى المجلدات» أو برنامج الحماية الذي يمنع ذلك، ثم أعد الفحص."));
        }

        if (problems.Count == 0)
        {
            it.Set(State.Ok, "القراءة والكتابة في مجلد اللعبة تعملان.", "");
            return Task.CompletedTask;
        }
        // The folder-access repair is offered only for the findings it can change.
        bool offerAccess = (writeFails.Count > 0 && !(protectedByPF && refusedSafely))
            || (openFailed > 0 || unread.Count > 0) || readOnly > 0;
        // offerAccess repeats the conditions of the write, read and read-only findings, so a
        // failure in the launcher's own folder alone does not offer this fix.
        if (offerAccess)
        {
            // The fix runs through Fixes.Elevated under the name folder-access, with 900,000
            // passed through as given; the third text is the explanation shown with the fix.
            it.Offer(new Fix("folder-access", "إصلاح صلاحيات مجلد اللعبة",
                c => Fixes.Elevated(c, "folder-access", 900_000),
                "سيطلب ويندوز إذنك ثم نزيل علامة «للقراءة فقط» عن ملفات اللعبة ونعطي حسابات هذا الجهاز صلاحية التعديل في مجلد اللعبة وحده. قد يستغرق دقيقة أو أكثر."));
        }
        // List every finding; the most serious one leads.
        var worst = problems.OrderByDescending(p => p.S).First();
        // Same worst-first report as in Place, with the repair hint added only when the fix was
        // offered.
        it.Set(worst.S, worst.title, string.Join("\n", problems.Select(p => problems.Count > 1 ? "• " + p.title + " " + p.body : p.body))
            + (offerAccess ? "\nاضغط «إصلاح صلاحيات مجلد اللعبة» ثم أعد الفحص. وإن بقيت المشكلة فقد يكون برنامج الحماية هو المانع، أو انقل مجلد اللعبة كاملا إلى مكان مثل C:\\Games ثم افتح المشغل منه." : ""));

        return Task.CompletedTask;
    }

    // Controlled folder access: the value, or null.
    static int? ReadCfa()
    {
        // The policy key is read before the local settings key, and the first one that holds an
        // integer EnableControlledFolderAccess wins; the 64-bit view is opened explicitly so a
        // 32-bit process reads the same keys.
        foreach (var key in new[]
        {
            @"SOFTWARE\Policies\Microsoft\Windows Defender\Windows Defender Exploit Guard\Controlled Folder Access",
            @"SOFTWARE\Microsoft\Windows Defender\Windows Defender Exploit Guard\Controlled Folder Access",
        })
        {
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(key);
            // A missing key gives null through ?., and a value of another type fails the pattern;
            // either way the next key is tried.
            if (k?.GetValue("EnableControlledFolderAccess") is int v)
            {
                return v;
            }
        }
        return null;
    }

    // Antivirus: Windows Defender's own record of what it did to our files.
    public static Task Antivirus(Context ctx, CheckItem it)
    {
        // The antivirus products Windows knows about.
        var installed = new List<string>();
        try
        {
            // Security Center lists the registered antivirus products; any WMI error leaves the
            // list empty, which the log line reports as none.
            using var s = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName FROM AntiVirusProduct");
            foreach (ManagementObject o in s.Get())
            {
                // Convert.ToString turns a missing display name into empty text rather than null.
                installed.Add(Convert.ToString(o["displayName"]));
            }
        }
        catch (Exception)
        {
        }
        it.Add("Antivirus products: " + (installed.Count > 0 ? string.Join(", ", installed.Distinct()) : "none reported (or Windows Server)"));

        var hits = new List<string>();
        // Lowercase name fragments are matched against each detection's resource paths, together
        // with the lowercased game folder path.
        var names = new[] { "mirage", "eossdk", "start_protected_game", "easyanticheat" };
        var gl = ctx.GameDir?.ToLowerInvariant();
        try
        {
            // Threat names come from a separate class and are joined to detections by ThreatID; a
            // repeated ID keeps the last name read.
            var threatName = new Dictionary<string, string>();
            using (var s = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender",
                    "SELECT ThreatID, ThreatName FROM MSFT_MpThreat"))
            {
                foreach (ManagementObject o in s.Get())
                {
                    threatName[Convert.ToString(o["ThreatID"])!] = Convert.ToString(o["ThreatName"])!;
                }
            }
            using var d = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender",
                "SELECT ThreatID, Resources, InitialDetectionTime, ActionSuccess FROM MSFT_MpThreatDetection");
            foreach (ManagementObject o in d.Get())
            {
                // Resources may be null or may contain null entries; both become empty text, so
                // the joining and matching below cannot fail on them.
                var res = (o["Resources"] as string[] ?? Array.Empty<string>()).Select(r => r ?? "").ToList();
                var blob = string.Join(" ", res).ToLowerInvariant();
                // Both sides are lowercase, so the ordinal Contains ignores case in effect; a
                // detection that names none of the fragments and lies outside the game folder is
                // skipped.
                if (!names.Any(blob.Contains) && !(gl != null && blob.Contains(gl)))
                {
                    continue;
                }
                // An unknown ThreatID leaves the name null, which prints as nothing.
                threatName.TryGetValue(Convert.ToString(o["ThreatID"])!, out var tn);
                string when = Convert.ToString(o["InitialDetectionTime"])!;
                // InitialDetectionTime is a DMTF datetime string; if the conversion fails, the raw
                // text is kept.
                try { when = ManagementDateTimeConverter.ToDateTime(when).ToString("yyyy-MM-dd HH:mm"); }
                catch (Exception) { }
                // Each hit shows at most three resource paths.
                hits.Add(when + "  " + tn + "  " + string.Join("; ", res.Take(3)));
            }
        }
        catch (Exception e)
        {
            // A WMI failure at any point keeps the hits already gathered, so they are still
            // reported below.
            it.Add("Defender detections: could not be read (" + e.GetType().Name + ")");
        }

        // Only the first eight detections are logged, but any hit at all makes the result a
        // Problem.
        foreach (var h in hits.Take(8))
        {
            it.Add("Defender detection: " + h);
        }
        if (hits.Count > 0)
        {
            // The exclusion fix is offered only when the game folder is known; the open-launcher
            // fix is offered regardless, and OpenLauncher returns Failed by itself when there is
            // no folder.
            if (ctx.GameDir != null)
            {
                it.Offer(new Fix("defender-exclude", "إضافة مجلد اللعبة إلى استثناءات ويندوز ديفندر",
                    c => Fixes.Elevated(c, "defender-exclude", 300_000),
                    "سيطلب ويندوز إذنك ثم نضيف مجلد اللعبة إلى استثناءات ويندوز ديفندر، فلا يحذف ملفات اللعبة بعد ذلك. نضيف هذا المجلد وحده."));
            }
            it.Offer(new Fix("open-launcher", "فتح المشغل", c => Task.FromResult(OpenLauncher(c))));
            it.Set(State.Problem,
                "حذف ويندوز ديفندر ملفا من ملفات اللعبة أو منعه.",
                "ملفات اللعبة سليمة، لكن ويندوز ديفندر يشتبه أحيانا في ملف لعبة جديد لا يعرفه. أضف مجلد اللعبة إلى استثناءاته، ثم افتح المشغل ليعيد الملف. " + RepairHint);
        }
        else
        {
            // Knowing a program besides Defender is installed does not mean it removed anything; "another program may be removing files" is harmful when it is untrue.
            var other = installed.Distinct().Where(n => n.IndexOf("Defender", StringComparison.OrdinalIgnoreCase) < 0).ToList();
            // Products whose names contain Defender are dropped, and any other product leads only
            // to Info, with no claim that it removed files.
            if (other.Count > 0)
            {
                it.Set(State.Info, "برنامج الحماية على جهازك: " + string.Join("، ", other),
                    "إن اختفى ملف من مجلد اللعبة أو لم تبدأ اللعبة فأضف مجلد اللعبة إلى استثناءات هذا البرنامج.");
            }
            else
            {
                it.Set(State.Ok, "لم يحذف ويندوز ديفندر شيئا من ملفات اللعبة.", "");
            }
        }
        return Task.CompletedTask;
    }

    // ForeignDlls: libraries in the game folder that do not belong there. 64-bit
    // libraries, and, when the update list is known, .asi mods and the names of
    // well-known add-on libraries that are not files of the game.
    public static Task ForeignDlls(Context ctx, CheckItem it)
    {
        if (ctx.GameDir == null)
        {
            it.Set(State.Skipped, "لم يفحص لأن مجلد اللعبة غير معروف.", "");
            return Task.CompletedTask;
        }
        var bad = new List<string>();
        try
        {
            // Only the top level of the game folder is searched, not its subfolders.
            foreach (var f in Directory.EnumerateFiles(ctx.GameDir, "*.dll"))
            {
                // PeMachine reads the machine field from the library's header; 0x8664 and 0xAA64
                // are the standard PE values for x64 and ARM64.
                var machine = Native.PeMachine(f);
                it.Add(Path.GetFileName(f) + ": " + Native.MachineName(machine) + ", " + Text.Size(new FileInfo(f).Length));
                if (machine == 0x8664 || machine == 0xAA64)   // amd64, arm64
                {
                    bad.Add(Path.GetFileName(f));
                }
            }
            // The second pass needs the manifest to know which names are the game's own; without
            // it only the 64-bit test applies.
            if (ctx.Manifest != null)
            {
                foreach (var f in Directory.EnumerateFiles(ctx.GameDir, "*.dll")
                                  .Concat(Directory.EnumerateFiles(ctx.GameDir, "*.asi")))
                {
                    string n = Path.GetFileName(f);
                    // A name is flagged when it is not already in bad, is not a manifest key, and
                    // is either an .asi file or a member of AddOnNames, which ignores case;
                    // d3d9.dll missing from the manifest is flagged, while an unknown other.dll is
                    // not.
                    if (!bad.Contains(n) && !ctx.Manifest.Files.ContainsKey(n) &&
                        (n.EndsWith(".asi", StringComparison.OrdinalIgnoreCase) || AddOnNames.Contains(n)))
                    {
                        bad.Add(n);
                        it.Add(n + ": not a file of the game");
                    }
                }
            }
        }
        catch (Exception) { }
        // An error in either pass ends the search silently but keeps the names already in bad, so
        // a partial list can still be reported.
        if (bad.Count == 0)
        {
            it.Set(State.Ok, "ملفات المكتبات في مجلد اللعبة كلها تناسب اللعبة.", "");
            return Task.CompletedTask;
        }
        // The fix captures this list, so it moves the names found in this run.
        it.Offer(new Fix("dlls-move", "نقل هذه الملفات جانبا",
            c => Task.FromResult(MoveDlls(c, bad)),
            "سننقل هذه الملفات إلى مجلد اسمه MirageCheck-moved داخل مجلد اللعبة. لا نحذف شيئا، وتستطيع إعادتها بنفسك."));
        it.Set(State.Problem, "في مجلد اللعبة ملفات مكتبات لا تناسبها: " + string.Join("، ", bad),
            "هذه الملفات ليست من ملفات اللعبة: بعضها لبرامج 64 بت تمنع الحماية من الغش من التشغيل، وبعضها إضافات من برامج أو نسخ لعبة أخرى تغير اللعبة (مثل نافذة المتجر). انقلها من مجلد اللعبة، ثم افتح المشغل.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Moves each named file from the game folder into MirageCheck-moved and creates that folder if
    /// needed; a file already there under the same name is deleted first, so a repeated move
    /// replaces it. The first failure ends the loop and returns Failed, and files moved before it
    /// stay moved.
    /// </summary>
    internal static FixResult MoveDlls(Context ctx, List<string> names)
    {
        if (ctx.GameDir == null)
        {
            return FixResult.Failed("مجلد اللعبة غير معروف.");
        }
        try
        {
            var dest = Path.Combine(ctx.GameDir, "MirageCheck-moved");
            Directory.CreateDirectory(dest);
            foreach (var n in names)
            {
                var src = Path.Combine(ctx.GameDir, n);
                var to = Path.Combine(dest, n);
                if (File.Exists(to)) { File.Delete(to); }
                File.Move(src, to);
            }
            return FixResult.Done("نقلناها إلى مجلد MirageCheck-moved.");
        }
        catch (Exception)
        {
            return FixResult.Failed("تعذر نقلها: أغلق المشغل واللعبة وحاول من جديد.");
        }
    }

    // The big folders and about how many files a complete game has in each.
    static readonly (string Folder, int Expected)[] BigFolders =
    {
        ("reschar", 23_579), ("resmap", 4_998), ("resmenu", 5_744), ("resitem", 4_339),
        ("ressound", 3_514), ("reseffect", 1_786), ("ressystem", 1_158), ("ressyspvp", 1_153),
        ("shader", 27), ("LuaScript", 10), ("miles", 9), ("resctrl", 4),
    };

    /// <summary>
    /// The subfolders Access probes for writing, each only when it exists; every one of them is
    /// also listed in BigFolders.
    /// </summary>
    static readonly string[] UpdatedFolders = { "ressystem", "ressyspvp", "resmenu", "reschar", "resmap", "resitem", "reseffect", "ressound" };
    // Files a renderer or an injector leaves next to the game.
    static readonly HashSet<string> AddOnNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "d3d8.dll", "d3d9.dll", "d3d10.dll", "d3d11.dll", "dxgi.dll", "ddraw.dll",
        "dinput.dll", "dinput8.dll", "dsound.dll", "winmm.dll", "version.dll", "wininet.dll", "winhttp.dll",
        "opengl32.dll", "msimg32.dll", "xinput1_3.dll", "dbghelp.dll", "msacm32.dll",
    };
}
