using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Mirage.Check.Checks;

namespace Mirage.Check;

/// <summary>
/// The one window: the checks in Runner's order under their group headings, a repair button for
/// each finding, and the report to save or send.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>The view over Runner's own items: it groups them and filters them.</summary>
    readonly ICollectionView _view;

    /// <summary>The ID support gave the last report sent, written into the saved report too.</summary>
    string? _reportId;

    TaskCompletionSource<bool>? _answer;

    public MainWindow()
    {
        InitializeComponent();
        _view = CollectionViewSource.GetDefaultView(App.Runner.Items);
        _view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(CheckItem.Group)));
        List.ItemsSource = _view;
    }

    async void OnRun(object sender, RoutedEventArgs e)
    {
        RunButton.IsEnabled = SendButton.IsEnabled = SaveButton.IsEnabled = false;
        SummaryText.Text = "نفحص الآن…";
        _reportId = null;
        ReportIdPanel.Visibility = Visibility.Collapsed;
        // The row being checked is scrolled into view, so the list is seen to fill.
        await App.Runner.RunAsync(item =>
            (List.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement)?.BringIntoView());
        if (App.Runner.Context.GameDir is string dir)
            App.Runner.Context.Remember(dir);
        RunButton.Content = "أعد الفحص";
        ShowSummary();
        RunButton.IsEnabled = SendButton.IsEnabled = SaveButton.IsEnabled = true;
    }

    /// <summary>How many problems and warnings the run found; the filter is applied anew too,
    /// since the states it reads have changed.</summary>
    public void ShowSummary()
    {
        int problems = App.Runner.Items.Count(i => i.State == State.Problem);
        int warnings = App.Runner.Items.Count(i => i.State == State.Warn);
        SummaryText.Text = problems + warnings == 0
            ? "لم نجد مشكلة. إن كانت اللعبة لا تعمل بعد فأرسل التقرير إلينا."
            : $"المشاكل: {problems}، والتنبيهات: {warnings}. ابدأ بالمشاكل، ولكل منها زر إصلاح أو خطوات.";
        _view.Refresh();
    }

    void OnFilter(object sender, RoutedEventArgs e) => SetFilter(ProblemsOnly.IsChecked == true);

    /// <summary>Only the items with a problem or a warning, or all of them.</summary>
    public void SetFilter(bool problemsOnly)
    {
        ProblemsOnly.IsChecked = problemsOnly;
        _view.Filter = problemsOnly
            ? o => o is CheckItem { State: State.Problem or State.Warn }
            : null;
    }

    async void OnFix(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        if (button.DataContext is not Fix fix) return;
        var item = App.Runner.Items.First(i => i.Offered.Contains(fix));
        if (fix.Confirm != null && !await AskAsync(fix.Title, fix.Confirm, "متابعة", "إلغاء")) return;
        button.IsEnabled = false;
        item.FixMessage = "نعمل على ذلك…";
        FixResult result;
        // A repair that throws is shown as failed, like one that says so itself.
        try { result = await fix.Run(App.Runner.Context); }
        catch (Exception) { result = FixResult.Failed("تعذر الإصلاح."); }
        button.IsEnabled = true;
        item.FixMessage = result.Message;
        App.Runner.FixLog.Add((fix.Id, result.Ok, result.Message, DateTime.Now));
    }

    void OnSave(object sender, RoutedEventArgs e)
    {
        var file = Report.SaveToDesktop(Report.ToText(App.Runner, _reportId));
        ReportMessage.Text = file != null
            ? "حفظنا التقرير في \u200e" + file
            : "تعذر حفظ التقرير.";
    }

    async void OnSend(object sender, RoutedEventArgs e)
    {
        SendButton.IsEnabled = false;
        ReportMessage.Text = "نرسل التقرير…";
        // Building reads the logs from disk, so it is kept off the window's thread.
        var json = await Task.Run(() => Report.ToJson(Report.Build(App.Runner)));
        var (id, error) = await Report.SendAsync(json);
        SendButton.IsEnabled = true;
        if (id != null)
        {
            _reportId = id;
            ReportId.Text = id;
            ReportIdPanel.Visibility = Visibility.Visible;
            ReportMessage.Text = "وصل التقرير. اكتب هذا الرقم لنا في ديسكورد مع وصف قصير لما يحدث.";
        }
        else
            ReportMessage.Text = "لم يصل التقرير (\u200e" + error + "\u200f). اضغط «حفظ التقرير» وأرسل الملف لنا في ديسكورد.";
    }

    /// <summary>Asks in the window itself, over the list; true when the player chose yes.</summary>
    public Task<bool> AskAsync(string title, string text, string yes, string no)
    {
        DialogTitle.Text = title;
        DialogText.Text = text;
        DialogYes.Content = yes;
        DialogNo.Content = no;
        Dialog.Visibility = Visibility.Visible;
        _answer = new TaskCompletionSource<bool>();
        return _answer.Task;
    }

    void OnDialogYes(object sender, RoutedEventArgs e) => Answer(true);
    void OnDialogNo(object sender, RoutedEventArgs e) => Answer(false);

    void Answer(bool yes)
    {
        Dialog.Visibility = Visibility.Collapsed;
        _answer?.TrySetResult(yes);
    }
}
