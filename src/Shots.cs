/*
 * Renders a MainWindow off-screen at fixed sizes and writes a series of PNG files: the untouched
 * start state, then a faked finished scan built by setting the check items in App.Runner directly,
 * followed by scrolled, confirmation, sent-report, filtered and smaller-window views. Each shot
 * depends on the state left by the steps before it, so the order of mutations matters. Save lays
 * out the visual tree and renders it to a bitmap without the window being shown. After the last
 * shot, a result.txt marker is written and 0 is returned.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Mirage.Check.Checks;
using Border = System.Windows.Controls.Border;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;

namespace Mirage.Check;

/// <summary>
/// Renders the main window's states to PNG files without showing the window,
/// so that the interface can be reviewed as an image.
/// </summary>
internal static class Shots
{
    /// <summary>
    /// Invoking an empty action at Background priority blocks until the dispatcher has run all
    /// queued work of higher priority, such as data binding, layout and render, so pending updates
    /// land before the next step.
    /// </summary>
    private static void Pump() => Dispatcher.CurrentDispatcher.Invoke
        (DispatcherPriority.Background, new Action(() => { }));

    /// <summary>
    /// Renders root at w by h device-independent pixels, which at 96 DPI is also the bitmap's pixel
    /// size; File.Create overwrites any earlier file of the same name.
    /// </summary>
    private static void Save(FrameworkElement root, string path, int w, int h)
    {
        root.Measure(new Size(w, h));
        root.Arrange(new Rect(0, 0, w, h));
        root.UpdateLayout();
        // Layout runs again after pumping because bindings or templates applied during the pump
        // can invalidate it.
        Pump();
        root.UpdateLayout();
        var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(root);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    /// <summary>
    /// First throws if no item has this id, which stops the whole render.
    /// </summary>
    private static CheckItem I(string id) => App.Runner.Items.First(i => i.Id == id);

    public static int Render(string outDir)
    {
        Directory.CreateDirectory(outDir);
        var w = new MainWindow();
        var root = (FrameworkElement)w.Content;

        // Taken before any item is changed, so it shows the window's initial state.
        Save(root, Path.Combine(outDir, "01-start.png"), 1120, 760);

        // Simulate a finished scan with problems found and fixes offered.
        foreach (var it in App.Runner.Items)
            it.Set(State.Ok, "سليم.", "");
        // These calls come after the blanket Ok pass, so they replace its generic text for the
        // named items.
        I("net.reach").Set(State.Ok, "جهازك يصل إلى خادم التحديث.", "");
        I("net.cert").Set(State.Ok, "الاتصال بالخادم آمن ولا يعترضه شيء.", "");
        I("net.status").Set(State.Ok, "الخادم يعمل.", "");
        I("net.download").Set(State.Ok, "التنزيل يعمل، بسرعة نحو 4.2 ميغابايت في الثانية.", "");
        I("net.clock").Set(State.Warn, "ساعة جهازك غير مضبوطة.",
            "شغل «ضبط الوقت تلقائيا» و«ضبط المنطقة الزمنية تلقائيا» في إعدادات الوقت في ويندوز.");
        // The fix actions are stubs that finish at once with FixResult.Opened, so rendering
        // changes nothing on the machine.
        I("net.clock").Offer(new Fix("clock-settings", "فتح إعدادات الوقت", _ => Task.FromResult(FixResult.Opened), null));
        I("net.clock").Add("This PC is 7194 s ahead of the server");
        I("win.vc").Set(State.Problem, "حزمة ‎Microsoft Visual C++‎ لبرامج 32 بت غير مثبتة.",
            "تحتاجها الحماية من الغش، وبدونها لا تبدأ أو يرفض الخادم دخولك. يثبتها المشغل الحديث وحده عند «ابدأ اللعب»، وإن لم يفعل فاضغط «تثبيت الحزمة» ثم أعد تشغيل الجهاز.");
        I("win.vc").Offer(new Fix("vc-install", "تثبيت الحزمة", _ => Task.FromResult(FixResult.Opened), "x"));
        I("win.vc").Add(@"C:\Windows\SysWOW64\vcruntime140.dll: MISSING");
        I("eac.boot").Set(State.Problem, "ويندوز يعمل بوضع ترفضه الحماية من الغش: وضع الاختبار.",
            "هذا سبب رسالة «خطأ تشغيل» برقم 30007. اضغط «إعادة ويندوز إلى وضعه العادي» ثم أعد تشغيل الجهاز.");
        I("eac.boot").Offer(new Fix("boot-normal", "إعادة ويندوز إلى وضعه العادي", _ => Task.FromResult(FixResult.Opened), "x"));
        I("dir.found").Set(State.Ok, @"D:\Games\Mirage Online", "");
        I("eac.overlays").Set(State.Info, "تعمل الآن برامج تتراكب فوق الألعاب: Discord، RivaTuner",
            "هذه البرامج عادة لا تضر. إن توقفت اللعبة عند التشغيل أو أثناء اللعب فأغلقها كلها وجرب، لتعرف إن كان أحدها السبب.");
        I("win.hw").Set(State.Info, "معلومات جهازك (تذهب مع التقرير إن أرسلته).", "");

        // No scan runs here, so the summary and buttons are put into their after-scan state by
        // hand.
        w.ShowSummary();
        w.SendButton.IsEnabled = true;
        w.SaveButton.IsEnabled = true;
        w.RunButton.Content = "أعد الفحص";
        Save(root, Path.Combine(outDir, "02-results.png"), 1120, 760);

        // The same results scrolled down, so the offered fix can be reviewed.
        var vc = w.List.ItemContainerGenerator.ContainerFromItem(I("win.vc")) as FrameworkElement;
        // ContainerFromItem gives null when the row has no generated container; the scroll is then
        // skipped and this shot matches the previous one.
        vc?.BringIntoView();
        Pump();
        Save(root, Path.Combine(outDir, "03-results-scrolled.png"), 1120, 760);

        // The returned task is not awaited; only the dialog on screen matters for the shot, and it
        // is collapsed right after so later shots do not show it.
        w.AskAsync("إعادة ويندوز إلى وضعه العادي",
            "سيطلب ويندوز إذنك، ثم نوقف وضع الاختبار بأوامر ويندوز نفسه. إن كان قرصك مشفرا ببت لوكر نوقف قفله لإعادة تشغيل واحدة فقط حتى لا يطلب مفتاح الاسترداد. بعد ذلك أعد تشغيل الجهاز.",
            "متابعة", "إلغاء");
        Save(root, Path.Combine(outDir, "04-confirm.png"), 1120, 760);
        w.Dialog.Visibility = Visibility.Collapsed;

        // A fixed sample report id fills the sent-report panel.
        w.ReportId.Text = "DG-7KQ2M9XA";
        w.ReportIdPanel.Visibility = Visibility.Visible;
        w.ReportMessage.Text = "وصل التقرير. اكتب هذا الرقم لنا في ديسكورد مع وصف قصير لما يحدث.";
        Save(root, Path.Combine(outDir, "05-sent.png"), 1120, 760);

        // The filter is reset after this shot so the smaller-window shot shows the full list.
        w.SetFilter(true);
        Save(root, Path.Combine(outDir, "07-problems-only.png"), 1120, 760);
        w.SetFilter(false);

        // A smaller window.
        Save(root, Path.Combine(outDir, "06-min-size.png"), 980, 620);
        // Written last, holding ok and the local time in sortable yyyy-MM-ddTHH:mm:ss form, so its
        // presence shows that every shot was saved.
        File.WriteAllText(Path.Combine(outDir, "result.txt"), "ok " + DateTime.Now.ToString("s"));
        return 0;
    }
}
