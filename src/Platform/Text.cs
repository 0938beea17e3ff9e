/*
 * Masks user-identifying text, formats sizes and numbers in the invariant culture, parses JSON
 * into dictionaries read through lenient typed getters, and reads the tail of a file that may
 * still be open for writing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Mirage.Check.Platform;

internal static class Text
{
    /// <summary>
    /// Group 1 keeps the drive and profile root, so only the folder name after it, up to the next
    /// slash, quote or line break, is replaced.
    /// </summary>
    static readonly Regex UserPath = new(@"(?i)([A-Z]:\\(?:Users|Documents and Settings)\\)[^\\/\r\n""']+", RegexOptions.Compiled);

    /// <summary>Masks user profile folders and the current user and machine names.</summary>
    public static string Scrub(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        string r = UserPath.Replace(s, "$1<user>");
        // Names shorter than three characters are left alone, and the lookarounds stop a match
        // inside a longer word, so "bob" is not masked within "bobby".
        foreach (var name in new[] { Environment.UserName, Environment.MachineName })
            if (!string.IsNullOrEmpty(name) && name.Length >= 3)
                r = Regex.Replace(r, @"(?<![\p{L}\p{N}])" + Regex.Escape(name) + @"(?![\p{L}\p{N}])", "<name>", RegexOptions.IgnoreCase);
        return r;
    }

    /// <summary>
    /// Example: 1,500,000 bytes is at least 1,048,576, so it shows as "1.4 MB"; anything under 1 MB
    /// shows as whole KB.
    /// </summary>
    public static string Size(long bytes)
        => bytes >= 1 << 30 ? (bytes / 1073741824d).ToString("0.0", CultureInfo.InvariantCulture) + " GB"
         : bytes >= 1 << 20 ? (bytes / 1048576d).ToString("0.0", CultureInfo.InvariantCulture) + " MB"
         :                    (bytes / 1024d).ToString("0", CultureInfo.InvariantCulture) + " KB";

    public static string N(long n) => n.ToString("#,0", CultureInfo.InvariantCulture);
    public static string Inv(double d, string fmt = "0.0") => d.ToString(fmt, CultureInfo.InvariantCulture);

    public static JavaScriptSerializer Json() => new() { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };

    public static Dictionary<string, object?>? JsonObject(string text)
    {
        // Null comes back both for malformed JSON and for valid JSON whose top level is not an
        // object, such as an array.
        try { return Json().DeserializeObject(text) as Dictionary<string, object?>; }
        catch { return null; }
    }

    public static string? Str(this Dictionary<string, object?> d, string key)
        => d.TryGetValue(key, out var v) && v is not null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// A missing key, a null, or a value that is not integer text all give -1.
    /// </summary>
    public static long Long(this Dictionary<string, object?> d, string key)
        => d.TryGetValue(key, out var v) && v is not null && long.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : -1;

    /// <summary>
    /// Only a real boolean true counts; the string "true" gives false.
    /// </summary>
    public static bool Bool(this Dictionary<string, object?> d, string key)
        => d.TryGetValue(key, out var v) && v is bool b && b;

    /// <summary>Last complete lines of a file, read through a share that tolerates the writer.</summary>
    public static List<string> Tail(string path, int lines, long maxBytes = 1_048_576)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            long start = fs.Length - maxBytes; if (start < 0) start = 0;
            fs.Position = start;
            using var reader = new StreamReader(fs);
            var all = reader.ReadToEnd().Replace("\r\n", "\n").Split('\n').ToList();
            // Reading from mid-file likely starts inside a line, so the first fragment is dropped.
            if (start > 0 && all.Count > 0) all.RemoveAt(0);
            while (all.Count > 0 && all[all.Count - 1].Length == 0) all.RemoveAt(all.Count - 1);
            return all.Skip(Math.Max(0, all.Count - lines)).ToList();
        }
        catch { return new(); }
    }
}
