/*
 * Diagnostic checks for a game's Easy Anti-Cheat setup. Each check takes a Context and a
 * CheckItem, writes English detail lines through Add, sets a final state and an Arabic message
 * through Set, and may offer a Fix. The checks cover the Windows service, the protected files in
 * the game folder, code-integrity and boot options, virtual-machine markers in WMI data, the last
 * result in the anti-cheat launcher log, and running overlay processes. SetupExe and ProductId
 * find Epic's setup program and the template's product id, and OfferRepair uses both to pick a
 * fix. Every check runs synchronously and returns an already completed task; most read failures
 * are swallowed, and the default values left behind decide the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using Mirage.Check.Platform;

namespace Mirage.Check.Checks
{
    internal static class AntiCheatChecks
    {
        /// <summary>
        /// Matched case-insensitively against installed service names in Service and repeated in
        /// its detail lines.
        /// </summary>
        public const string ServiceName = "EasyAntiCheat_EOS";
        /// <summary>
        /// Appended to the Problem message in Files, after the sentence saying the launcher
        /// restores the files.
        /// </summary>
        private const string RepairHint =
            "افتح المشغل، واضغط زر الإعدادات أعلاه، ثم «فحص الملفات وإصلاحها» في أسفل الإعدادات.";

        // ----- shared helpers -------------------------------------------------

        public static string? SetupExe(Context ctx) => ctx.GameDir == null
            ? null
            : Path.Combine(ctx.GameDir, "EasyAntiCheat", "EasyAntiCheat_EOS_Setup.exe");

        /// <summary>
        /// Returns the productid from Settings.template.json only when it is exactly 32 lower-case
        /// hex digits, with any whitespace around the colon. An unknown game folder, an unreadable
        /// file, no match or an upper-case id all give null, and OfferRepair treats null as
        /// "template absent".
        /// </summary>
        public static string? ProductId(Context ctx)
        {
            // The try turns any read failure, such as a missing file or denied access, into null
            // instead of an exception.
            try
            {
                if (ctx.GameDir == null) return null;
                var txt = File.ReadAllText(Path.Combine(ctx.GameDir, "EasyAntiCheat", "Settings.template.json"));
                var m = Regex.Match(txt, "\"productid\"\\s*:\\s*\"([0-9a-f]{32})\"");
                return m.Success ? m.Groups[1].Value : null;
            }
            catch (Exception) { return null; }
        }

        // ----- service state ----------------------------------------------

        public static Task Service(Context ctx, CheckItem it)
        {
            // Stays null if enumeration throws, so a failed lookup is reported the same way as a
            // service that is not installed.
            ServiceController? svc = null;
            try
            {
                svc = ServiceController.GetServices()
                    .FirstOrDefault(s => s.ServiceName.Equals(ServiceName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception) { }
            if (svc != null)
            {
                // Disposes the controller on both return paths inside the block.
                using (svc)
                {
                    // Manual is the fallback when StartType cannot be read, so an unreadable start
                    // type counts as usable and the check reports Ok.
                    var start = ServiceStartMode.Manual;
                    try { start = svc.StartType; } catch (Exception) { }
                    it.Add($"Service {ServiceName}: {svc.Status}, start type {start}");
                    // Only a *disabled* service is a problem: it can never be launched.
                    if (start != ServiceStartMode.Disabled)
                    {
                        it.Set(State.Ok, "خدمة الحماية من الغش مثبتة وجاهزة.");
                        return Task.CompletedTask;
                    }
                    // disabled: true asks for the elevated repair, but OfferRepair still falls
                    // back to opening the launcher when the setup files are absent.
                    OfferRepair(ctx, it, disabled: true);
                    it.Set(State.Problem, "خدمة الحماية من الغش معطلة في ويندوز.",
                        "اضغط «إصلاح الحماية من الغش»: نعيد تشغيلها يدويا كما يجب ونثبتها من جديد.");
                    return Task.CompletedTask;
                }
            }
            // Reached only when no matching service was found or enumeration failed. A missing
            // service is a Warn rather than a Problem because the launcher normally installs it on
            // first play.
            it.Add($"Service {ServiceName}: not installed");
            OfferRepair(ctx, it, disabled: false);
            it.Set(State.Warn, "خدمة الحماية من الغش غير مثبتة.",
                "يثبتها المشغل عادة عند أول «ابدأ اللعب». إن ظهرت لك رسالة أن الحماية من الغش غير مثبتة فاضغط «تثبيت الحماية من الغش».");
            return Task.CompletedTask;
        }

        /// <summary>The fix that applies to a missing/disabled service: the elevated repair
        /// for a disabled one, Epic's installer for a missing one, or the launcher when
        /// Epic's setup is not in the game folder.</summary>
        private static void OfferRepair(Context ctx, CheckItem it, bool disabled)
        {
            var setup = SetupExe(ctx);
            // The launcher fallback wins whatever disabled says, so the elevated repair and the
            // installer are offered only when the setup exe exists and the template yields a valid
            // product id.
            if (setup == null || !File.Exists(setup) || ProductId(ctx) == null)
            {
                it.Add("Epic's setup or the settings template is not in the game folder");
                it.Offer(new Fix("open-launcher", "فتح المشغل", c =>
                    Task.FromResult(FolderChecks.OpenLauncher(c))));
                return;
            }
            if (disabled)
            {
                // The same key, "eac-repair", is both the fix id and the action name passed to
                // Fixes.Elevated.
                it.Offer(new Fix("eac-repair", "إصلاح الحماية من الغش", c =>
                        Fixes.Elevated(c, "eac-repair", 300_000),
                    "سيطلب ويندوز إذنك، ثم نجعل خدمة الحماية من الغش تعمل عند الحاجة ونشغل أداة تثبيتها الرسمية من إيبك."));
                return;
            }
            // Reached only for a missing service; Fixes.InstallEac is passed directly as the
            // action.
            it.Offer(new Fix("eac-install", "تثبيت الحماية من الغش", Fixes.InstallEac,
                "سنشغل أداة التثبيت الرسمية من إيبك الموجودة في مجلد اللعبة، وسيطلب ويندوز إذنك."));
        }

        // ----- game integrity ----------------------------------------------

        public static Task Files(Context ctx, CheckItem it)
        {
            // Without a game folder none of the relative paths can be resolved, so the check is
            // skipped rather than failed.
            if (ctx.GameDir == null)
            {
                it.Set(State.Skipped, "لم يفحص لأن مجلد اللعبة غير معروف.");
                return Task.CompletedTask;
            }
            var bad = new List<string>();
            // These relative strings are also the keys looked up in ctx.Manifest.Files, so a
            // manifest entry is compared only when its key is written exactly this way.
            var files = new[]
            {
                "start_protected_game.exe",
                @"EasyAntiCheat\EasyAntiCheat_EOS_Setup.exe",
                @"EasyAntiCheat\Settings.template.json",
                "EOSSDK-Win32-Shipping.dll",
            };
            foreach (var rel in files)
            {
                var p = Path.Combine(ctx.GameDir, rel);
                // A missing file is recorded and skipped; the continue keeps FileInfo and the
                // signature reads away from a path that does not exist.
                if (!File.Exists(p))
                {
                    it.Add($"{rel}: MISSING");
                    bad.Add(rel);
                    continue;
                }
                long size = new FileInfo(p).Length;
                string line = $"{rel}: {Text.N(size)} bytes";
                // Sizes are compared only when a manifest exists and lists the file. Without one,
                // only existence, signature and architecture count.
                if (ctx.Manifest != null && ctx.Manifest.Files.TryGetValue(rel, out var exp)
                    && exp.Size != size)
                {
                    line += $" (expected {Text.N(exp.Size)})";
                    bad.Add(rel);
                }
                // Only the two exe files and the EOS DLL get a signature check; the JSON template
                // is judged on existence and size alone.
                if (rel.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    || rel.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    // On failure the code is printed as eight upper-case hex digits after 0x.
                    var (valid, signer, code) = Native.Signature(p);
                    line += ", signature " + (valid ? "valid" : $"NOT valid (0x{code:X8})")
                            + " " + Native.SignerName(signer);
                    // A file can be added to bad more than once, for example for both size and
                    // signature. Only bad.Count is used, so duplicates do not change the result.
                    if (!valid) bad.Add(rel);
                    // The EOS runtime must be x86.
                    if (rel.StartsWith("EOSSDK", StringComparison.Ordinal))
                    {
                        var machine = Native.PeMachine(p);
                        line += ", " + Native.MachineName(machine);
                        // 0x014c is the PE machine value for x86 (i386). Any other value, such as
                        // a 64-bit build, marks the DLL bad.
                        if (machine != 0x014c) bad.Add(rel);
                    }
                }
                it.Add(line);
            }
            if (bad.Count == 0)
            {
                it.Set(State.Ok, "ملفات الحماية من الغش سليمة.");
                return Task.CompletedTask;
            }
            // Opening the launcher is the only fix offered here, whether files are missing,
            // resized or unsigned.
            it.Offer(new Fix("open-launcher", "فتح المشغل", c => Task.FromResult(FolderChecks.OpenLauncher(c))));
            it.Set(State.Problem, "ملفات الحماية من الغش ناقصة أو تالفة.",
                "يعيدها المشغل. " + RepairHint + " وإن عادت المشكلة فبرنامج الحماية يحذفها: انظر نتيجة «برنامج الحماية».");
            return Task.CompletedTask;
        }

        // ----- Windows boot mode / Secure Boot ------------------------------

        public static Task BootMode(Context ctx, CheckItem it)
        {
            // opts may be null when unreadable. A null value contributes no flags below, so only
            // the boot-option text can then trigger a result.
            var opts = Native.CodeIntegrityOptions();
            string sso = "";
            try
            {
                // Registry64 opens the 64-bit registry view whatever the process bitness.
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                    RegistryView.Registry64);
                using var k = baseKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control");
                // A missing key or a non-string value leaves sso empty, which is shown as
                // "(none)".
                sso = (k?.GetValue("SystemStartOptions") as string ?? "").Trim();
            }
            catch (Exception) { }
            it.Add("Code integrity options: " + (opts != null ? "0x" + opts.Value.ToString("X") : "unreadable"));
            it.Add("Boot options: " + (sso.Length > 0 ? sso : "(none)"));

            // Secure Boot is informational only.
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                    RegistryView.Registry64);
                using var k = baseKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
                var sb = k?.GetValue("UEFISecureBootEnabled");
                // A DWORD 1 gives "on", any other integer "off", and an absent or non-integer
                // value "not reported". None of them affects the outcome.
                string txt = sb is int i && i == 1 ? "on" : sb is int ? "off" : "not reported";
                it.Add("Secure Boot: " + txt);
            }
            catch (Exception) { }

            // Padded with spaces so that only whole boot options match.
            string bootOptions = " " + sso.ToUpperInvariant() + " ";
            // Example: "NOEXECUTE=OPTIN TESTSIGNING" becomes " NOEXECUTE=OPTIN TESTSIGNING ",
            // which contains " TESTSIGNING ", while a longer token that merely contains
            // TESTSIGNING would not match.
            bool testSigning = (opts != null && (opts.Value & Native.CiTestSign) != 0) || bootOptions.Contains(" TESTSIGNING ");
            // The CiEnabled test counts only when opts was read, since a null opts makes that side
            // false. DISABLE_INTEGRITY_CHECKS is matched as a plain substring, not as a whole
            // word.
            bool noIntegrity = (opts != null && (opts.Value & Native.CiEnabled) == 0) || bootOptions.Contains("DISABLE_INTEGRITY_CHECKS");
            // Kernel debugging is refused just like test mode.
            bool kernelDebug = (opts != null && (opts.Value & Native.CiDebugMode) != 0)
                               || Regex.IsMatch(bootOptions, @"\sDEBUG(\s|=)");
            // The DEBUG regex needs whitespace before it and whitespace or "=" after it, so "
            // DEBUG " and " DEBUG=..." match but " DEBUGPORT=1394" does not. bad collects Arabic
            // labels, joined with " و" in the fix text and "، " in the message.
            var bad = new List<string>();
            if (testSigning) bad.Add("وضع الاختبار");
            if (noIntegrity) bad.Add("إيقاف فحص توقيع برامج التشغيل");
            if (kernelDebug) bad.Add("تصحيح أخطاء النواة");
            if (bad.Count == 0)
            {
                it.Set(State.Ok, "ويندوز يعمل بوضعه العادي.");
                return Task.CompletedTask;
            }
            // One elevated fix covers whichever of the three conditions were found, and its
            // description names them from bad.
            it.Offer(new Fix("boot-normal", "إعادة ويندوز إلى وضعه العادي",
                    c => Fixes.Elevated(c, "boot-normal", 300_000),
                    "سيطلب ويندوز إذنك، ثم نوقف " + string.Join(" و", bad)
                    + " بأوامر ويندوز نفسه. إن كان قرصك مشفرا ببت لوكر نوقف قفله لإعادة تشغيل واحدة فقط حتى لا يطلب مفتاح الاسترداد. بعد ذلك أعد تشغيل الجهاز. إن كنت فعلت هذا الوضع عمدا لبرنامج تحتاجه فلن يعمل ذلك البرنامج حتى تعيده."));
            it.Set(State.Problem, $"ويندوز يعمل بوضع ترفضه الحماية من الغش: {string.Join("، ", bad)}.",
                "هذا سبب رسالة «خطأ تشغيل» برقم 30007. اضغط «إعادة ويندوز إلى وضعه العادي» ثم أعد تشغيل الجهاز.");
            return Task.CompletedTask;
        }

        // ----- virtual machine ----------------------------------------------

        public static Task VirtualMachine(Context ctx, CheckItem it)
        {
            // WMI failures leave these empty. Empty text contains no marker, so a failed query
            // ends in Ok.
            string make = "", model = "", bios = "";
            try
            {
                // If a query returns several rows, the last row's values overwrite the earlier
                // ones.
                using (var cs = new System.Management.ManagementObjectSearcher(
                    "SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
                foreach (System.Management.ManagementObject o in cs.Get())
                {
                    make = Convert.ToString(o["Manufacturer"]) ?? "";
                    model = Convert.ToString(o["Model"]) ?? "";
                }
                using (var b = new System.Management.ManagementObjectSearcher(
                    "SELECT Manufacturer, SMBIOSBIOSVersion FROM Win32_BIOS"))
                foreach (System.Management.ManagementObject o in b.Get())
                    bios = Convert.ToString(o["Manufacturer"]) + " " + Convert.ToString(o["SMBIOSBIOSVersion"]);
            }
            catch (Exception) { }
            it.Add($"Computer: {make} / {model}; BIOS: {bios}");
            // Markers are matched as substrings anywhere in the lower-cased text. For example, the
            // model "VMware Virtual Platform" contains "vmware".
            string all = $"{make} {model} {bios}".ToLowerInvariant();
            string[] markers = { "vmware", "virtualbox", "vbox", "qemu", "kvm", "xen", "parallels",
                "bochs", "bhyve", "innotek", "virtual machine", "hvm domu", "openstack",
                "google compute", "amazon ec2" };
            // Only whether a marker matched matters; which marker matched is never reported.
            var hit = markers.FirstOrDefault(m => all.Contains(m));
            if (hit == null)
            {
                it.Set(State.Ok, "جهازك ليس جهازا افتراضيا.");
                return Task.CompletedTask;
            }
            it.Set(State.Problem, "هذا جهاز افتراضي.",
                "الحماية من الغش لا تسمح باللعب من جهاز افتراضي («لا يمكن التشغيل على جهاز افتراضي»). العب من ويندوز مثبت على جهازك مباشرة.");
            return Task.CompletedTask;
        }

        // ----- last protected start ------------------------------------------

        public static Task LastStart(Context ctx, CheckItem it)
        {
            // EpicLogs returns the newest log first, so the detail lines list the six most recent
            // logs of any name.
            var logs = EpicLogs();
            foreach (var f in logs.Take(6))
                it.Add($"Epic log {Text.Scrub(f.FullName)} ({Text.Size(f.Length)}, {f.LastWriteTime:yyyy-MM-dd HH:mm})");
            // The newest log whose name starts with "anticheatlauncher" is the one searched for a
            // result.
            var launcherLog = logs.Where(f => f.Name.StartsWith("anticheatlauncher", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
            if (launcherLog == null)
            {
                it.Set(State.Info, "لم تبدأ اللعبة بالحماية من الغش على هذا الجهاز بعد (أو بحساب ويندوز آخر).");
                return Task.CompletedTask;
            }
            // Every matching line overwrites result, so the last "Launcher finished with" line
            // among the tail lines wins.
            var lines = Text.Tail(launcherLog.FullName, 60);
            Match? result = null;
            foreach (var ln in lines)
            {
                // Captures the numeric code and the quoted message, which may not itself contain
                // an apostrophe.
                var m = Regex.Match(ln, "Launcher finished with: (\\d+), '([^']*)'");
                if (m.Success) result = m;
            }
            if (result == null)
            {
                it.Set(State.Info, "لم نجد في سجل الحماية من الغش نتيجة تشغيل.");
                return Task.CompletedTask;
            }
            string rc = result.Groups[1].Value, msg = result.Groups[2].Value;
            it.Add($"Last result ({launcherLog.LastWriteTime:yyyy-MM-dd HH:mm}): {rc}, '{msg}'");
            // Branches are tried in order and the first hit decides. For example, a message
            // containing both "not installed" and "connection" gets the not-installed result.
            string lowered = msg.ToLowerInvariant();
            // The code is compared as text, so "301" must match exactly.
            if (rc == "301" || lowered.Contains("successfully loaded"))
                it.Set(State.Ok, "في آخر مرة بدأت الحماية من الغش مع اللعبة بنجاح.");
            else if (lowered.Contains("virtual machine"))
                it.Set(State.Problem, "رفضت الحماية من الغش التشغيل لأن الجهاز افتراضي.", "انظر نتيجة «جهاز افتراضي».");
            else if (lowered.Contains("driver signature") || lowered.Contains("kernel debugging") || lowered.Contains("test"))
                it.Set(State.Problem, "رفضت الحماية من الغش التشغيل بسبب وضع ويندوز.",
                    "انظر نتيجة «وضع تشغيل ويندوز» واضغط زر الإصلاح هناك.");
            else if (lowered.Contains("failed to execute the game process"))
            {
                // A Warn rather than a Problem, since the message treats this failure as possibly
                // transient.
                it.Set(State.Warn,
                    "في آخر مرة توقفت اللعبة لحظة تشغيلها («فشل تنفيذ عملية اللعبة»).",
                    "إن حدث هذا لكثير من اللاعبين في الوقت نفسه فالمشكلة عندنا ونعالجها، فتابع ديسكورد. وإلا: أعد تشغيل الجهاز، وأغلق برامج التسجيل والتراكب فوق الألعاب، وتأكد أن برنامج الحماية لم يحذف ملفا، ثم حاول مجددا. وإن تكرر فأرسل التقرير من الأسفل.");
            }
            else if (lowered.Contains("not installed"))
                it.Set(State.Problem, "قالت الحماية من الغش إنها غير مثبتة.", "انظر نتيجة «خدمة الحماية من الغش».");
            else if (lowered.Contains("content distribution network") || lowered.Contains("cdn") || lowered.Contains("connection"))
                it.Set(State.Problem, "لم تصل الحماية من الغش إلى خوادم إيبك.", "انظر نتيجة «خوادم الحماية من الغش».");
            else if (lowered.Contains("already running"))
                it.Set(State.Warn, "كانت لعبة أخرى بالحماية نفسها تعمل.",
                    "أغلق الألعاب الأخرى، أو أعد تشغيل الجهاز، ثم حاول مجددا.");
            else
                it.Set(State.Warn, "في آخر مرة لم تبدأ الحماية من الغش كما يجب.",
                    "أعد تشغيل الجهاز وحاول مجددا. وإن تكرر فأرسل التقرير من الأسفل لنراه.");
            // Every branch above sets a state, so each path returns with a result.
            return Task.CompletedTask;
        }

        /// <summary>Epic's anti-cheat launcher logs, from every Windows account on this PC.</summary>
        public static List<FileInfo> EpicLogs()
        {
            var roots = new List<string>();
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EasyAntiCheat"));
            // ApplicationData belongs to the account that runs this check, so every
            // profile under the system drive's Users folder is scanned as well.
            try
            {
                // The system drive comes from the system directory. For example,
                // C:\Windows\System32 gives C:\ and then C:\Users. If listing fails, only the
                // current account's folder is scanned.
                string usersDir = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory)!, "Users");
                foreach (var d in Directory.GetDirectories(usersDir))
                    roots.Add(Path.Combine(d, @"AppData\Roaming\EasyAntiCheat"));
            }
            catch (Exception) { }
            var all = new List<FileInfo>();
            // Distinct drops the current account's folder when it appears again under Users.
            foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    // Each root has its own try, so one unreadable profile does not stop the
                    // others being scanned.
                    if (Directory.Exists(root))
                        all.AddRange(new DirectoryInfo(root).EnumerateFiles("*.log", SearchOption.AllDirectories));
                }
                catch (Exception) { }
            }
            // Duplicates by full path (case-insensitive) are collapsed, then files are ordered
            // newest first by UTC write time. LastStart relies on this order.
            return all.GroupBy(f => f.FullName, StringComparer.OrdinalIgnoreCase)
                      .Select(g => g.First())
                      .OrderByDescending(f => f.LastWriteTimeUtc).ToList();
        }
        // ----- graphics overlays ----------------------------------------------

        public static Task Overlays(Context ctx, CheckItem it)
        {
            // Keys are process names without ".exe", matched case-insensitively; several keys
            // share one display name.
            var known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                {"RTSS", "RivaTuner"}, {"MSIAfterburner", "MSI Afterburner"}, {"obs64", "OBS"},
                {"obs32", "OBS"}, {"Overwolf", "Overwolf"}, {"Bandicam", "Bandicam"},
                {"bdcam", "Bandicam"}, {"fraps", "Fraps"}, {"XSplit.Core", "XSplit"},
                {"Medal", "Medal"}, {"AutoHotkey", "AutoHotkey"},
                {"AutoHotkey64", "AutoHotkey"}, {"AutoHotkeyU64", "AutoHotkey"}, {"ReShade", "ReShade"},
                {"Nahimic3", "Nahimic"}, {"NahimicService", "Nahimic"},
                {"SteelSeriesGG", "SteelSeries GG"}, {"Discord", "Discord"},
                {"GameBar", "Xbox Game Bar"}, {"NVIDIA Share", "NVIDIA Overlay"},
                {"RadeonSoftware", "AMD Software"}, {"Lightshot", "Lightshot"},
            };
            // SortedSet lists each display name once, in sorted order. For example, obs64 and
            // obs32 both appear as a single "OBS".
            var found = new SortedSet<string>();
            try
            {
                // Each Process is disposed. An exception here stops the scan but keeps the names
                // already found; if nothing was found, the check reports Ok.
                foreach (var p in System.Diagnostics.Process.GetProcesses())
                    using (p)
                        if (known.TryGetValue(p.ProcessName, out var name)) found.Add(name);
            }
            catch (Exception) { }
            if (found.Count == 0)
            {
                it.Set(State.Ok, "لا يعمل الآن برنامج معروف من برامج التراكب فوق الألعاب.");
                return Task.CompletedTask;
            }
            it.Add("Running: " + string.Join(", ", found));
            // Running overlays only produce Info, never a Problem, because they are reported as a
            // hint rather than a failure.
            it.Set(State.Info, "تعمل الآن برامج تتراكب فوق الألعاب: " + string.Join("، ", found),
                "هذه البرامج عادة لا تضر. إن توقفت اللعبة عند التشغيل أو أثناء اللعب فأغلقها كلها وجرب، لتعرف إن كان أحدها السبب.");
            return Task.CompletedTask;
        }
    }
}
