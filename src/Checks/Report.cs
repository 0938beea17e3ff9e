/*
 * Builds the support report from a Runner's results and delivers it as JSON, as plain text, as a
 * network post or as a saved file. Build turns each check item into its state, scrubbed summary
 * and up to 60 evidence lines, and adds up to four Epic log tails and the launcher log tail.
 * ToJson serializes that dictionary, and if it is too large it trims the dictionary in place and
 * serializes it again. ToText walks the same items directly. SendAsync posts the JSON and returns
 * either the issued report ID or a short error, and SaveToDesktop writes the text report to a
 * local file.
 */
using System.IO;
using Mirage.Check.Platform;

namespace Mirage.Check.Checks;

/// <summary>
/// The report for support: a transcript of the checks, not a screenshot.
/// </summary>
internal static class Report
{
    /// <summary>
    /// The limit is counted in UTF-8 bytes, not characters: 192 * 1024 = 196,608 bytes. Arabic
    /// letters take two bytes each in UTF-8, so Arabic text reaches the limit in fewer characters
    /// than ASCII does.
    /// </summary>
    public const int MaxBytes = 192 * 1024;

    /// <summary>
    /// ToString(3) gives a three-part version such as 1.4.2, and the null-forgiving operator
    /// assumes the assembly carries a version.
    /// </summary>
    public static string Version
        => typeof(Report).Assembly.GetName().Version!.ToString(3);

    static string StateKey(State s) => s.ToString().ToLowerInvariant();

    public static Dictionary<string, object?> Build(Runner runner)
    {
        var ctx = runner.Context;
        var results = runner.Items.Select(i => new Dictionary<string, object?>
        {
            ["id"] = i.Id,
            ["state"] = StateKey(i.State),
            ["summary"] = Text.Scrub(i.Summary),
            ["evidence"] = i.Evidence.Take(60).Select(Text.Scrub).ToList(),
        }).ToList();

        var logs = new Dictionary<string, object?>();
        // Only the first eight files returned are looked at, and at most four of them are kept.
        // Anti-cheat launcher logs keep their last 60 lines and any other log keeps 25.
        foreach (var f in AntiCheatChecks.EpicLogs().Take(8))
        {
            // The key is the name plus the write time to the minute, so two files with the same
            // name written in the same minute collide and only the first one is kept.
            var key = $"{Text.Scrub(f.Name)} {f.LastWriteTime.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)}";
            if (logs.ContainsKey(key)) continue;
            logs[key] = Text.Tail(f.FullName, f.Name.StartsWith("anticheatlauncher",
                StringComparison.OrdinalIgnoreCase) ? 60 : 25).Select(Text.Scrub).ToList();
            if (logs.Count >= 4) break;
        }

        return new Dictionary<string, object?>
        {
            ["kind"] = "mirage-check",
            ["app"] = Version,
            ["createdUtc"] = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            ["localTime"] = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture),
            ["gameDir"] = ctx.GameDir is null ? null : Text.Scrub(ctx.GameDir),
            ["gameDirSource"] = ctx.GameDirSource,
            ["update"] = ctx.Manifest?.Version,
            ["results"] = results,
            ["fixes"] = runner.FixLog.Select(f =>
                $"{f.At:HH:mm:ss} {f.Id} {(f.Ok ? "ok" : "failed")} {f.Summary}").ToList(),
            ["epicLogs"] = logs,
            ["launcherLog"] = Text.Tail(Context.LauncherLog, 80).Select(Text.Scrub).ToList(),
        };
    }

    /// <summary>
    /// The casts below only hold for a dictionary shaped by Build. On the trimming path the
    /// caller's dictionary is changed, and the second serialization is returned whatever its size.
    /// </summary>
    public static string ToJson(Dictionary<string, object?> report)
    {
        var json = Text.Json().Serialize(report);
        if (System.Text.Encoding.UTF8.GetByteCount(json) <= MaxBytes) return json;

        // Too big: drop the raw logs first — the result lines stay.
        report["launcherLog"] = ((List<string>)report["launcherLog"]!).Skip(40).ToList();
        // Example: an 80-line launcher log loses its first 40 entries, every Epic log goes, and
        // each item keeps at most 20 of its up to 60 evidence lines.
        report["epicLogs"] = new Dictionary<string, object?>();
        foreach (var g in (List<Dictionary<string, object?>>)report["results"]!)
            g["evidence"] = ((List<string>)g["evidence"]!).Take(20).ToList();
        return Text.Json().Serialize(report);
    }

    public static string ToText(Runner runner, string? id)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("تقرير فحص وإصلاح عالم السراب");
        sb.AppendLine($"Mirage check report {Version}" + (id is null ? "" : $"  {id}")
            + "  " + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture));
        var ctx = runner.Context;
        sb.AppendLine($"Game folder: {(ctx.GameDir is null ? "(not found)" : Text.Scrub(ctx.GameDir))}"
            + $"   update {ctx.Manifest?.Version ?? "-"}");
        sb.AppendLine();
        string? group = null;
        foreach (var it in runner.Items)
        {
            // A heading is printed whenever the group differs from the previous item's group, so
            // each group gets one heading only while Runner keeps a group's items next to each
            // other.
            if (it.Group != group) { group = it.Group; sb.AppendLine($"== {group}"); }
            sb.AppendLine($"[{it.State.ToString().ToUpperInvariant()}] {it.Title}: {Text.Scrub(it.Summary)}");
            foreach (var e in it.Evidence.Take(60))
                sb.AppendLine($"      {Text.Scrub(e)}");
        }
        if (runner.FixLog.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("== repairs");
            foreach (var f in runner.FixLog)
                sb.AppendLine($"{f.At:HH:mm:ss} {f.Id} {(f.Ok ? "ok" : "failed")} {f.Summary}");
        }
        return sb.ToString();
    }

    /// <summary>Sends the report; a report with no ID is reported as a failure.</summary>
    public static Task<(string? ReportId, string? Error)> SendAsync(string json)
        => Task.Run<(string? ReportId, string? Error)>(() =>
        {
            try
            {
                // The certificate callback replaces normal validation: the connection is accepted
                // exactly when Server.IsPinned accepts the certificate.
                var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(
                    Server.ApiBase + "/api/support/report");
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                request.Timeout = 30000;
                request.ReadWriteTimeout = 30000;
                request.UserAgent = "MirageCheck/" + Version;
                request.AllowAutoRedirect = false;
                request.ServerCertificateValidationCallback = (_, cert, _, _)
                    => Server.IsPinned(cert);
                var body = System.Text.Encoding.UTF8.GetBytes(json);
                request.ContentLength = body.Length;
                using (var s = request.GetRequestStream()) s.Write(body, 0, body.Length);
                using var resp = (System.Net.HttpWebResponse)request.GetResponse();
                using var reader = new StreamReader(resp.GetResponseStream()!,
                    System.Text.Encoding.UTF8);
                // Example: the body "ID DG-123456" yields the report ID "DG-123456", and any other
                // body becomes the error "unexpected answer".
                var text = reader.ReadToEnd().Trim();
                // "ID DG-XXXXXX" — the ID the support system issued.
                return text.StartsWith("ID DG-", StringComparison.Ordinal)
                    ? (text.Substring(3), null)
                    : (null, "unexpected answer");
            }
            catch (System.Net.WebException ex) when (ex.Response is System.Net.HttpWebResponse r)
            {
                // An HTTP error status arrives as a WebException that carries the response. Only
                // the numeric code is kept, for example "HTTP 500", and the response is disposed.
                var code = (int)r.StatusCode;
                r.Dispose();
                return (null, $"HTTP {code}");
            }
            catch (Exception ex) { return (null, ex.GetType().Name); }
        });

    /// <summary>Desktop first, then the temp folder.</summary>
    public static string? SaveToDesktop(string text)
    {
        // Each candidate is tried in order. A missing folder or a failed write moves on to the
        // next one, and null means neither worked.
        var candidates = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Path.GetTempPath(),
        };
        foreach (var dir in candidates)
        {
            try
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                // The file name is fixed, so a new report overwrites the previous one in the same
                // folder.
                var file = Path.Combine(dir, "mirage-check-report.txt");
                // UTF-8 with a BOM: Notepad and the server both read it right.
                File.WriteAllText(file, text, new System.Text.UTF8Encoding(true));
                return file;
            }
            catch (Exception) { }
        }
        return null;
    }
}
