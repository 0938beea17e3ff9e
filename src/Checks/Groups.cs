namespace Mirage.Check.Checks;

/// <summary>Group names — they head the sections of the report.</summary>
public static class Groups
{
    /// <summary>
    /// The Arabic text is used as the heading in the report and as the key that groups consecutive
    /// items.
    /// </summary>
    public const string Network = "الاتصال بالخادم";
    public const string Folder = "مجلد اللعبة";
    public const string AntiCheat = "الحماية من الغش";
    public const string Windows = "ويندوز ومكوناته";
    public const string Logs = "آخر ما سجله المشغل";
}
