/*
 * Checks the Windows side of the machine: the OS version, the 32-bit Visual C++ runtime and a
 * hardware inventory. Each check gathers facts from WMI, the registry, file version data and PATH,
 * records them as evidence lines, and then sets exactly one state. Errors while gathering are
 * swallowed, so a check still reports with whatever it collected. VcRuntime also sets
 * ctx.VcRuntimeOk to false and offers an install repair when it treats the runtime as missing.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Mirage.Check.Platform;

namespace Mirage.Check.Checks;

internal static class WindowsChecks
{
    public static Task Os(Context ctx, CheckItem it)
    {
        // ProductName lies on Windows 11, so take the build number.
        string caption = "", version = "", build = "";
        try
        {
            using var s = new System.Management.ManagementObjectSearcher(
                "SELECT Caption, Version, BuildNumber FROM Win32_OperatingSystem");
            // If WMI returns several objects, the values from the last one are kept.
            foreach (System.Management.ManagementObject o in s.Get())
            {
                caption = Convert.ToString(o["Caption"]) ?? "";
                version = Convert.ToString(o["Version"]) ?? "";
                build = Convert.ToString(o["BuildNumber"]) ?? "";
            }
        }
        catch (Exception) { }
        var display = "";
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            display = Convert.ToString(key?.GetValue("DisplayVersion") ?? key?.GetValue("ReleaseId") ?? "") ?? "";
            // UBR extends the build number. Example: build "19045" with UBR 3803 becomes
            // "19045.3803", which the evidence line shows in full.
            if (key?.GetValue("UBR") is int ubr) build += "." + ubr;
        }
        catch (Exception) { }
        it.Add($"{caption} {display} (version {version}, build {build}), "
            + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"));
        try { it.Add("Language: " + System.Globalization.CultureInfo.CurrentUICulture.Name); }
        catch (Exception) { }

        // Only the part before the first dot is compared, so "19045.3803" gives 19045. An empty or
        // unparseable build gives 0.
        int.TryParse(build.Split('.')[0], out var n);
        // A 32-bit OS is a Problem whatever its build. A build of 0 skips both range tests and
        // lands on Ok. Example: 19045 is Ok and is labelled Windows 10, 22631 is labelled Windows
        // 11, and a caption containing "Server" overrides both labels.
        if (!Environment.Is64BitOperatingSystem)
            it.Set(State.Problem, "نسخة ويندوز 32 بت.",
                "اللعبة والمشغل يحتاجان ويندوز 10 أو 11 بنسخة 64 بت.");
        else if (n > 0 && n < 10240)
            it.Set(State.Problem, "نسخة ويندوز قديمة.",
                "اللعبة تحتاج ويندوز 10 أو 11.");
        else if (n > 0 && n < 19041)
            it.Set(State.Warn, "نسخة ويندوز 10 قديمة.",
                "حدث ويندوز من «تحديث ويندوز» ثم أعد الفحص: الحماية من الغش تحتاج تحديثات ويندوز الحديثة.");
        else
            it.Set(State.Ok, caption.IndexOf("Server", StringComparison.OrdinalIgnoreCase) >= 0
                ? "ويندوز سيرفر، بنسخة 64 بت."
                : n >= 22000 ? "ويندوز 11، بنسخة 64 بت." : "ويندوز 10، بنسخة 64 بت.");
        return Task.CompletedTask;
    }

    public static readonly string[] VcFiles = { "vcruntime140.dll", "msvcp140.dll" };

    /// <summary>32-bit process: the 32-bit system folder (SysWOW64) on 64-bit Windows.</summary>
    public static string System32Bit
        => Environment.Is64BitOperatingSystem
            ? Environment.GetFolderPath(Environment.SpecialFolder.SystemX86)
            : Environment.SystemDirectory;

    /// <summary>
    /// Returns one of three results: null when the file is absent, 0.0 when its version data cannot
    /// be read, otherwise the four-part file version. VcRuntime counts both null and major version
    /// 0 as missing.
    /// </summary>
    public static Version? FileVer(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var info = FileVersionInfo.GetVersionInfo(path);
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }
        catch (Exception) { return new Version(0, 0); }
    }

    public static Task VcRuntime(Context ctx, CheckItem it)
    {
        // The 32-bit runtime is what a 32-bit game needs.
        var dir = System32Bit;
        // Both DLLs are looked up in the 32-bit system folder, which on 64-bit Windows is
        // SysWOW64.
        var files = VcFiles.Select(f => (Name: f, Version: FileVer(Path.Combine(dir, f)))).ToList();
        foreach (var (f, v) in files)
            it.Add($"{Text.Scrub(Path.Combine(dir, f))}: " + (v is null ? "MISSING" : v.ToString()));
        try
        {
            // The 32-bit registry view is used because the x86 runtime registers its entry there.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                .OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86");
            it.Add("Registry (x86 runtime): " + (key is null ? "no entry"
                : "Installed=" + key.GetValue("Installed") + " Version=" + key.GetValue("Version")));
        }
        catch (Exception) { }

        // Another program's copy on PATH.
        var strays = new List<string>();
        try
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Machine and user PATH are joined, split, expanded and de-duplicated
            // case-insensitively. The system directory and the 32-bit folder are skipped because
            // those copies were already reported above.
            foreach (var dirEntry in string.Join(";", Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine),
                Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User))
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => Environment.ExpandEnvironmentVariables(x.Trim()))
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (dirEntry.Length == 0 || dirEntry.Equals(Environment.SystemDirectory, StringComparison.OrdinalIgnoreCase)
                    || dirEntry.Equals(dir, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var f in VcFiles)
                {
                    var p = Path.Combine(dirEntry, f);
                    // Each stray copy is labelled with the architecture Native reads from its PE
                    // header.
                    if (File.Exists(p)) strays.Add(Text.Scrub(p) + " (" + Native.MachineName(Native.PeMachine(p)) + ")");
                }
            }
        }
        catch (Exception) { }
        foreach (var s in strays) it.Add("Copy on PATH: " + s);

        // The installer bundled with the game is only looked for when a game folder is known.
        var installer = ctx.GameDir is null ? null : Path.Combine(ctx.GameDir, "redist", "vc_redist.x86.exe");
        var installerVer = installer is null ? null : FileVer(installer);
        if (installerVer is not null) it.Add("Installer in the game folder: version " + installerVer);
        var missing = files.Any(f => f.Version is null || f.Version.Major == 0);
        // The lowest version among the DLLs found is used, or 0.0 if none was found. Example:
        // vcruntime 14.38 and msvcp 14.36 give 14.36, and an installer at 14.40 then leads to the
        // "update" branch.
        var have = files.Where(f => f.Version is not null).Select(f => f.Version!).DefaultIfEmpty(new Version(0, 0)).Min();
        // A missing runtime takes precedence over the older-than-bundled case. Only this branch
        // marks the context as not having the runtime.
        if (missing)
        {
            ctx.VcRuntimeOk = false;
            it.Offer(new Fix("vc-install", "تثبيت الحزمة", Fixes.InstallVc,
                "سنشغل مثبت مايكروسوفت الرسمي (من مجلد اللعبة، أو ننزله من موقع مايكروسوفت)، وسيطلب ويندوز إذنك."));
            it.Set(State.Problem, "حزمة \u200eMicrosoft Visual C++\u200e لبرامج 32 بت غير مثبتة.",
                "تحتاجها الحماية من الغش، وبدونها لا تبدأ اللعبة. يثبتها المشغل وحده عند «ابدأ اللعب»، وإن لم يفعل فاضغط «تثبيت الحزمة» ثم أعد تشغيل الجهاز.");
        }
        else if (installerVer is not null && installerVer.Major > 0 && have < installerVer)
        {
            it.Offer(new Fix("vc-install", "تحديث الحزمة", Fixes.InstallVc,
                "سنشغل مثبت مايكروسوفت الرسمي من مجلد اللعبة، وسيطلب ويندوز إذنك."));
            it.Set(State.Info, "حزمة \u200eMicrosoft Visual C++\u200e لبرامج 32 بت مثبتة بنسخة أقدم من التي تأتي مع اللعبة.",
                "تعمل اللعبة بها عادة. إن لم تبدأ الحماية من الغش فاضغط «تحديث الحزمة».");
        }
        else it.Set(State.Ok, "حزمة \u200eMicrosoft Visual C++\u200e لبرامج 32 بت مثبتة.");
        return Task.CompletedTask;
    }

    public static Task Hardware(Context ctx, CheckItem it)
    {
        try
        {
            using var cpu = new System.Management.ManagementObjectSearcher("SELECT Name, NumberOfLogicalProcessors FROM Win32_Processor");
            foreach (System.Management.ManagementObject o in cpu.Get())
                it.Add("CPU: " + Convert.ToString(o["Name"])?.Trim() + " (" + o["NumberOfLogicalProcessors"] + " threads)");
            using var ram = new System.Management.ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
            foreach (System.Management.ManagementObject o in ram.Get())
                it.Add("RAM: " + Text.Size(Convert.ToInt64(o["TotalPhysicalMemory"])));
            using var gpu = new System.Management.ManagementObjectSearcher("SELECT Name, DriverVersion, DriverDate FROM Win32_VideoController");
            foreach (System.Management.ManagementObject o in gpu.Get())
            {
                // DriverDate is a WMI datetime string. It is shortened to yyyy-MM-dd when it
                // converts, otherwise the raw string is shown.
                var date = Convert.ToString(o["DriverDate"]);
                try { date = System.Management.ManagementDateTimeConverter.ToDateTime(date).ToString("yyyy-MM-dd"); }
                catch (Exception) { }
                it.Add("GPU: " + o["Name"] + ", driver " + o["DriverVersion"] + " (" + date + ")");
            }
        }
        catch (Exception) { }
        // One try holds all three WMI queries, so a failing query ends the list there and keeps the
        // lines before it. The result is always Info, because hardware never decides a problem.
        it.Set(State.Info, "معلومات جهازك (تذهب مع التقرير إن أرسلته).");
        return Task.CompletedTask;
    }
}
