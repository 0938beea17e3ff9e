/*
 * Holds the fixed, ordered list of checks, each a CheckItem paired with the function that fills it
 * in, and runs them one after another. Each run creates a fresh Context that every check of that
 * run shares, so a value one check stores in it is visible to the checks after it. Report reads
 * Items, Context and FixLog once a run is done, and FixLog collects repair outcomes separately
 * from the checks.
 */
namespace Mirage.Check.Checks;

/// <summary>
/// What is checked, in the order the checks run and the report lists them.
/// </summary>
public sealed class Runner
{
    /// <summary>
    /// The order of this list is both the run order and the order in which the report lists the
    /// items.
    /// </summary>
    readonly List<(CheckItem Item, Func<Context, CheckItem, Task> Run)> _all = new();

    public Context Context { get; private set; } = new();

    /// <summary>
    /// A new list is built on every call, but it holds the same CheckItem objects, so their state
    /// changes stay visible through it.
    /// </summary>
    public IReadOnlyList<CheckItem> Items
        => _all.Select(a => a.Item).ToList();

    /// <summary>The folder the user chose, when the launcher did not say.</summary>
    public string? ChosenFolder { get; set; }

    public bool Running { get; private set; }
    public DateTime? FinishedAt { get; private set; }

    /// <summary>Every repair click, for the report (<c>Report.fixes</c>).</summary>
    public List<(string Id, bool Ok, string Summary, DateTime At)> FixLog { get; } = new();

    /// <summary>
    /// Items of one group are added next to each other, which Report.ToText needs so that each
    /// group heading is printed once.
    /// </summary>
    public Runner()
    {
        Add("net.reach", Groups.Network, "الوصول إلى خادم التحديث", NetworkChecks.Reach);
        Add("net.cert", Groups.Network, "أمان الاتصال بالخادم", NetworkChecks.Certificate);
        Add("net.status", Groups.Network, "حالة الخادم", NetworkChecks.Status);
        Add("net.download", Groups.Network, "تنزيل التحديثات", NetworkChecks.Downloads);
        Add("net.dns", Groups.Network, "عناوين المواقع (DNS)", NetworkChecks.Dns);
        Add("net.epic", Groups.Network, "خوادم الحماية من الغش", NetworkChecks.Epic);
        Add("net.clock", Groups.Network, "ساعة الجهاز وتاريخه", NetworkChecks.Clock);
        Add("net.proxy", Groups.Network, "الوسيط (البروكسي)", NetworkChecks.Proxy);
        Add("net.vpn", Groups.Network, "برامج VPN", NetworkChecks.Vpn);
        Add("net.store", Groups.Network, "متجر اللعبة", NetworkChecks.Store);

        // The lambda reads ChosenFolder when the check runs, not when it is added, so a folder
        // chosen after construction is still used.
        Add("dir.found", Groups.Folder, "مجلد اللعبة",
            (c, i) => FolderChecks.Found(c, i, ChosenFolder));
        Add("dir.path", Groups.Folder, "اسم مسار المجلد وطوله", FolderChecks.PathName);
        Add("dir.launcher", Groups.Folder, "نسخة المشغل", FolderChecks.LauncherVersion);
        Add("dir.complete", Groups.Folder, "اكتمال ملفات اللعبة", FolderChecks.Complete);
        Add("dir.place", Groups.Folder, "مكان المجلد والمساحة", FolderChecks.Place);
        Add("dir.access", Groups.Folder, "القراءة والكتابة في مجلد اللعبة", FolderChecks.Access);
        Add("dir.antivirus", Groups.Folder, "برنامج الحماية", FolderChecks.Antivirus);
        Add("dir.dlls", Groups.Folder, "ملفات المكتبات في مجلد اللعبة", FolderChecks.ForeignDlls);

        Add("eac.service", Groups.AntiCheat, "خدمة الحماية من الغش", AntiCheatChecks.Service);
        Add("eac.files", Groups.AntiCheat, "ملفات الحماية من الغش", AntiCheatChecks.Files);
        Add("eac.boot", Groups.AntiCheat, "وضع تشغيل ويندوز", AntiCheatChecks.BootMode);
        Add("eac.vm", Groups.AntiCheat, "جهاز افتراضي", AntiCheatChecks.VirtualMachine);
        Add("eac.last", Groups.AntiCheat, "آخر تشغيل للحماية من الغش", AntiCheatChecks.LastStart);
        Add("eac.overlays", Groups.AntiCheat, "برامج تتراكب فوق الألعاب", AntiCheatChecks.Overlays);

        Add("win.os", Groups.Windows, "نسخة ويندوز", WindowsChecks.Os);
        Add("win.vc", Groups.Windows, "حزمة \u200eMicrosoft Visual C++\u200e لبرامج 32 بت", WindowsChecks.VcRuntime);
        Add("win.hw", Groups.Windows, "معلومات الجهاز", WindowsChecks.Hardware);

        Add("log.launcher", Groups.Logs, "سجل المشغل", LogChecks.Launcher);
        Add("log.crashes", Groups.Logs, "توقف اللعبة في سجل ويندوز", LogChecks.WindowsCrashes);
    }

    void Add(string id, string group, string title,
        Func<Context, CheckItem, Task> run)
        => _all.Add((new CheckItem(id, group, title), run));

    /// <summary>Runs every check in order. Progress is raised per item so the
    /// list fills as the checks complete.</summary>
    public async Task RunAsync(Action<CheckItem>? started = null)
    {
        // A call made while a run is in progress returns at once without waiting for that run.
        if (Running) return;
        Running = true;
        try
        {
            // Every item is reset before any check starts, so no result from the previous run
            // stays on screen while the new run fills the list.
            Context = new Context();
            foreach (var (item, _) in _all) item.Reset();
            foreach (var (item, run) in _all)
            {
                item.State = State.Running;
                started?.Invoke(item);
                var ctx = Context;
                // Task.Run moves each check off the calling thread, including checks that do all
                // their work synchronously and return a completed task.
                try { await Task.Run(() => run(ctx, item)); }
                catch (Exception ex)
                {
                    // A check that throws keeps the exception type and message as evidence and is
                    // marked Skipped, and the loop continues with the next check.
                    item.Add("check failed: " + ex.GetType().Name + ": " + ex.Message);
                    item.Set(State.Skipped, "تعذر إجراء هذا الفحص.");
                }
                // A check that finished without setting any state is marked Skipped instead of
                // being left as Running.
                if (item.State == State.Running) item.State = State.Skipped;
            }
            // FinishedAt is only updated when the whole list has run.
            FinishedAt = DateTime.Now;
        }
        finally { Running = false; }
    }
}
