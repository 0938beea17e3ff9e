using System.IO;
using System.Windows;
using Microsoft.Win32;
using Mirage.Check.Checks;

namespace Mirage.Check;

/// <summary>
/// The start: the main window, or with <c>--shots DIR</c> the window's states as images, or with
/// <c>--fix NAME DIR</c> one repair run with the rights the permission prompt gave.
/// </summary>
public partial class App : Application
{
    /// <summary>The one Runner that the window and Shots use.</summary>
    public static Runner Runner { get; } = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        if (args.Length >= 2 && args[0] == "--shots")
        {
            Shutdown(Shots.Render(args[1]));
            return;
        }
        // The elevated copy shows no window: it runs the repair and gives its result as exit code.
        if (args.Length >= 2 && args[0] == "--fix")
        {
            Shutdown(Fixes.Apply(args[1], args.Length > 2 ? args[2] : ""));
            return;
        }
        new MainWindow().Show();
    }

    /// <summary>
    /// The player points at the launcher itself, the one file every game folder has; its folder is
    /// scanned from the next run on and remembered for the next start.
    /// </summary>
    public static FixResult PickFolder(Context ctx)
    {
        var dialog = new OpenFileDialog
        {
            Title = "اختر ملف المشغل Mirage.Launcher.exe داخل مجلد اللعبة",
            Filter = "Mirage.Launcher.exe|Mirage.Launcher.exe",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog() != true)
            return FixResult.Failed("لم تختر ملفا، فلم يتغير شيء.");
        var dir = Path.GetDirectoryName(dialog.FileName)!;
        Runner.ChosenFolder = dir;
        ctx.Remember(dir);
        return FixResult.Done("اخترنا المجلد \u200e" + dir + "\u200f. اضغط «أعد الفحص» ليفحصه.");
    }
}
