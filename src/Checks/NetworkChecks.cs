/*
 * Checks the player's network path to the update server and to the anti-cheat hosts, then turns
 * each finding into a verdict, a suggestion and, where one exists, a fix button on the given
 * CheckItem. The checks share one Context and depend on each other through it. Reach sets
 * ApiReachable, Certificate sets CertificateOurs, Status and Downloads run only when both are
 * true, and Clock needs the ServerTimeUtc that Status stores, so those five must run in that
 * order. Epic, Proxy, Vpn, Store and Dns read nothing from Context and can run at any point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Mirage.Check.Platform;

namespace Mirage.Check.Checks
{
    /// <summary>
    /// The player's connection to the update/auth server: how it looks from outside the launcher,
    /// and what is interfering with it. Every finding comes with something to try, and a plain
    /// statement of what it does — none of them needs admin rights except where said.
    /// </summary>
    static class NetworkChecks
    {
        /// <summary>
        /// Appended to every message that puts the cause on the server side, so those messages all
        /// end with the same pointer to where server status is announced.
        /// </summary>
        const string StatusHint = "تابع قناة حالة الخادم في ديسكورد عالم السراب"
                                + " لتعرف متى يعود.";

        /// <summary>
        /// Sets ctx.ApiReachable, which Certificate, Status and Downloads check before doing
        /// anything, so this must run before them.
        /// </summary>
        public static async Task Reach(Context ctx, CheckItem it)
        {
            // Uses a 10 000 ms timeout; seconds is a double only when the connection succeeded,
            // otherwise error carries the reason.
            var (seconds, error) = await Server.ConnectAsync(Server.Host, Server.ApiPort, 10000);
            if (seconds is double d)
            {
                // Only this success path sets the flag; a failed connect leaves it at whatever
                // Context already held.
                ctx.ApiReachable = true;
                it.Add("update server: connected in " + Text.Inv(d, "0.00") + " s");
                it.Set(State.Ok, "جهازك يصل إلى خادم التحديث.");
            }
            else
            {
                it.Add("update server: no connection (" + error + ")");
                // Picks between the two failure messages. True means some adapter is up but the
                // server still cannot be reached, so the advice is another network; false means
                // the PC itself is offline.
                bool nic = NetworkInterface.GetIsNetworkAvailable();
                it.Add("Windows says a network is available: " + nic);
                it.Set(State.Problem,
                    nic ? "لا يصل جهازك إلى خادم التحديث."
                        : "جهازك غير متصل بالإنترنت.",
                    nic ? "إن كانت المواقع تفتح عندك فجرب شبكة أخرى، مثل نقطة اتصال من هاتفك:"
                    + " بعض شبكات العمل والجامعات وبرامج التصفية تمنع الاتصال."
                    + " وإن لم ينجح ذلك فقد يكون الخادم متوقفا. " + StatusHint
                        : "اتصل بالإنترنت ثم أعد الفحص.");
            }
        }

        /// <summary>
        /// Compares the certificate the server presents with the expected one. An unexpected
        /// certificate means something on the PC or network is intercepting TLS.
        /// </summary>
        public static async Task Certificate(Context ctx, CheckItem it)
        {
            // Without a TCP route there is nothing to handshake with, so the item is marked
            // Skipped rather than Problem.
            if (!ctx.ApiReachable) { it.Set(State.Skipped, "لم يفحص لأن جهازك لا يصل إلى الخادم."); return; }
            var (cert, error) = await Server.PeekCertificateAsync();
            if (cert == null)
            {
                it.Add("TLS handshake failed: " + error);
                it.Set(State.Problem, "تعذر الاتصال الآمن بخادم التحديث.",
                    "برنامج حماية أو جدار حماية أو وسيط على شبكتك يقطع الاتصال الآمن."
                    + " أوقف فحص الاتصالات المشفرة في برنامج الحماية، أو جرب شبكة أخرى، ثم أعد الفحص.");
                return;
            }
            ctx.Certificate = cert;
            // CertificateOurs gates Status and Downloads: when the certificate was replaced, no
            // HTTP reply on this connection is taken as the server's own answer.
            ctx.CertificateOurs = cert.Ours;
            if (cert.Ours)
            {
                it.Add("certificate: the server's own");
                it.Set(State.Ok, "الاتصال بالخادم آمن ولا يعترضه شيء.");
            }
            else
            {
                it.Add("certificate: replaced on the way, issued by " + cert.Issuer);
                it.Set(State.Problem, "شيء على جهازك أو شبكتك يعترض الاتصال بالخادم ويستبدل شهادته.",
                    "يفعل هذا عادة فحص الاتصالات المشفرة في برنامج الحماية (فحص الويب)، أو وسيط (بروكسي)،"
                    + " أو برنامج رقابة أو تصفية. أوقف فحص الاتصالات المشفرة في برنامج الحماية"
                    + " أو أوقف الوسيط، ثم أعد الفحص.");
            }
        }

        /// <summary>
        /// Reads the server's online and maintenance flags and its clock from /api/status, storing
        /// them on ctx. Clock uses the time stored here.
        /// </summary>
        public static async Task Status(Context ctx, CheckItem it)
        {
            // Needs both an open route and the server's own certificate, which is why Reach and
            // Certificate must have run first.
            if (!ctx.ApiReachable || !ctx.CertificateOurs) { it.Set(State.Skipped, "لم يفحص لأن الاتصال بالخادم لا يعمل."); return; }
            var r = await Server.GetAsync("/api/status");
            it.Add($"GET /api/status: HTTP {r.Status} in {Text.Inv(r.Seconds, "0.00")} s{(r.Error == null ? "" : " -- " + r.Error)}");
            // A non-200 status and a body that does not parse as a JSON object both end up as null
            // and get the same server-side Problem.
            var json = r.Status == 200 ? Text.JsonObject(r.Text) : null;
            if (json == null)
            {
                it.Set(State.Problem, "خادم التحديث لا يجيب كما يجب.",
                    "المشكلة غالبا عندنا. " + StatusHint);
                return;
            }
            // Marks the reply as read. Every later branch in this method depends on these stored
            // flags.
            ctx.StatusRead = true;
            ctx.ServerOnline = Text.Bool(json, "online");
            ctx.ServerMaintenance = Text.Bool(json, "maintenance");
            // The server stamps its clock somewhere inside the round trip, so half the measured
            // time is added. A 0.4 s request moves the stamp 0.2 s later. If the field is missing
            // or unparsable, ServerTimeUtc stays unset and Clock reports Skipped.
            if (DateTimeOffset.TryParse(Text.Str(json, "serverTimeUtc"),
                                        System.Globalization.CultureInfo.InvariantCulture,
                                        System.Globalization.DateTimeStyles.AssumeUniversal, out var t))
                ctx.ServerTimeUtc = t + TimeSpan.FromSeconds(r.Seconds / 2);   // when the clock was actually read
            it.Add("online=" + ctx.ServerOnline + " maintenance=" + ctx.ServerMaintenance
                 + " build=" + Text.Str(json, "build"));
            // Maintenance wins over offline: a server in maintenance is only a Warn, even when
            // online is also false.
            if (ctx.ServerMaintenance)
                it.Set(State.Warn, "الخادم في صيانة الآن.", "المشكلة ليست في جهازك. " + StatusHint);
            else if (!ctx.ServerOnline)
                it.Set(State.Problem, "الخادم لا يعمل كما يجب الآن.",
                    "المشكلة عندنا وليست في جهازك. " + StatusHint);
            else
                it.Set(State.Ok, "الخادم يعمل.");
        }

        /// <summary>
        /// Fetches the manifest and a 1 MiB sample of a patch file, then reports throughput, rate
        /// limiting or failure. The manifest goes into ctx.Manifest when its request returns 200.
        /// </summary>
        public static async Task Downloads(Context ctx, CheckItem it)
        {
            if (!ctx.ApiReachable || !ctx.CertificateOurs) { it.Set(State.Skipped, "لم يفحص لأن الاتصال بالخادم لا يعمل."); return; }
            // Both requests get a 60 s timeout because they carry real payloads, not just a status
            // reply.
            var manifest = await Server.GetAsync("/patch/manifest.json", 60000);
            it.Add($"update list: HTTP {manifest.Status}, {Text.Size(manifest.Body.Length)} in {Text.Inv(manifest.Seconds, "0.00")} s{(manifest.Error == null ? "" : " -- " + manifest.Error)}");

            // The third argument caps the sample at 1 MiB. A 206 partial reply and a full 200
            // reply are both accepted further down.
            var speed = await Server.GetAsync("/patch/Mirage.Launcher.new", 60000, 1024 * 1024);
            // Bytes per second. It stays 0 when nothing arrived or no time was measured, so the
            // division never runs with a zero divisor. Example: 1 048 576 bytes in 2 s gives 524
            // 288 B/s.
            double bps = speed.Body.Length > 0 && speed.Seconds > 0 ? speed.Body.Length / speed.Seconds : 0;
            it.Add($"speed test: HTTP {speed.Status}, {Text.Size(speed.Body.Length)} in {Text.Inv(speed.Seconds, "0.00")} s{(bps > 0 ? ", " + Text.Size((long)bps) + "/s" : "")}{(speed.Error == null ? "" : " -- " + speed.Error)}");

            // Parsing happens before the verdict, so ctx.Manifest is filled even when the speed
            // sample later fails or is rate-limited.
            if (manifest.Status == 200) ParseManifest(ctx, manifest.Text, it);

            // A 429 on either request takes priority over every other outcome, because retrying
            // later is the whole answer.
            var limited = new[] { manifest, speed }.FirstOrDefault(x => x.Status == 429);
            if (limited != null)
            {
                // Rounds Retry-After seconds up to whole minutes, with at least 1. 90 s gives
                // (90+59)/60 = 2; 0 s gives 0, raised to 1. A value that is not an integer, such
                // as an HTTP date, falls back to 60 minutes.
                int retry = int.TryParse(limited.RetryAfter, out int s) ? Math.Max(1, (s + 59) / 60) : 60;
                it.Add("Retry-After: " + (limited.RetryAfter ?? "-"));
                it.Set(State.Warn, "التنزيل متوقف مؤقتا.",
                       $"انتظر نحو {retry} دقيقة ثم افتح المشغل من جديد."
                     + " لا تحذف شيئا من مجلد اللعبة: يكمل المشغل من حيث توقف.");
            }
            else if (manifest.Status != 200 || (speed.Status != 206 && speed.Status != 200))
                it.Set(State.Problem, "تنزيل التحديثات لا يعمل.",
                    "المشكلة غالبا عندنا. " + StatusHint);
            else
            {
                // Converts to MiB/s for display only; the slow threshold below is tested on raw
                // bytes.
                double mbps = bps / (1024 * 1024);
                // Below 100 KiB/s (102 400 B/s) counts as very slow. 1 MiB in 20 s is about 52 429
                // B/s and gets the Warn. When bps is 0 the speed is unknown, not slow, so it falls
                // to Ok without a number.
                if (bps > 0 && bps < 100 * 1024)
                    it.Set(State.Warn, "التنزيل يعمل لكنه بطيء جدا.",
                           "أغلق التنزيلات والبث على شبكتك أثناء التحديث، أو جرب شبكة أخرى.");
                else
                    it.Set(State.Ok, bps > 0 ? "التنزيل يعمل، بسرعة نحو " + Text.Inv(mbps, "0.0") + " ميغابايت في الثانية." : "التنزيل يعمل.");
            }
        }

        /// <summary>
        /// Turns the manifest JSON into a Manifest of relative path to size and SHA-256. If the
        /// top-level object or its files array cannot be read, it logs that and leaves ctx.Manifest
        /// untouched.
        /// </summary>
        static void ParseManifest(Context ctx, string json, CheckItem it)
        {
            var j = Text.JsonObject(json);
            // files must be a JSON array; any other shape, including an object, is treated as
            // unreadable.
            if (j == null || !j.TryGetValue("files", out var f) || f is not object[] files)
            { it.Add("manifest: could not be read"); return; }
            var m = new Manifest { Version = Text.Str(j, "version") ?? "" };
            // Entries that are not JSON objects are dropped silently by OfType, and entries
            // without a path are skipped just below.
            foreach (var e in files.OfType<Dictionary<string, object>>())
            {
                string path = Text.Str(e, "path");
                if (string.IsNullOrEmpty(path)) continue;
                // Forward slashes become backslashes so the keys match Windows paths. Two entries
                // with the same path keep the later one, because the indexer overwrites.
                m.Files[path.Replace('/', '\\')] = (Text.Long(e, "size"), Text.Str(e, "sha256") ?? "");
            }
            ctx.Manifest = m;
            it.Add($"update {m.Version}, {m.Files.Count} files listed");
        }

        // ------------------------------------------------------------- Easy Anti-Cheat

        // What the launcher refuses to work without: anti-cheat fetches part of itself from Epic's
        // servers on every start, so both of these have to answer.
        public static async Task Epic(Context ctx, CheckItem it)
        {
            // Both hosts must answer; reaching only one is still a Problem.
            string[] urls = { "https://modules-cdn.eac-prod.on.epicgames.com/", "https://api.epicgames.dev/" };
            int ok = 0;
            foreach (string url in urls)
            {
                var r = await Server.GetOutsideAsync(url);
                bool reached = r.Status > 0;     // any answer at all, ours or not, means the route works
                if (reached) ok++;
                it.Add(url + ": " + (reached ? "HTTP " + r.Status + " (reachable)" : "no answer -- " + r.Error));
            }
            // ok counts hosts that gave any HTTP status, so even a 404 from one of them counts as
            // reached.
            if (ok == urls.Length)
                it.Set(State.Ok, "جهازك يصل إلى خوادم الحماية من الغش.");
            else
                it.Set(State.Problem, "لا يصل جهازك إلى خوادم الحماية من الغش.",
                    "تنزل الحماية من الغش جزءا منها من خوادم إيبك عند كل تشغيل، فإن لم تصل إليها"
                    + " لا تبدأ اللعبة. تأكد أن تاريخ جهازك ووقته صحيحان، وأن برنامج الحماية أو"
                    + " الشبكة لا يمنع خوادم إيبك، أو جرب شبكة أخرى.");
        }

        /// <summary>
        /// Compares the PC's UTC clock with the server time Status stored. Under 10 minutes apart
        /// is Ok, under a day is Warn, and anything more is a Problem because TLS certificate
        /// validity checks start to fail.
        /// </summary>
        public static Task Clock(Context ctx, CheckItem it)
        {
            // The settings page is offered before the verdict, because it is exactly what opens when
            // this turns out to be wrong -- whichever it is, the player needs the same button.
            void OfferSettings()
            {
                // Opens the Windows date-and-time settings page through the shell; no elevation is
                // needed.
                it.Offer(new Fix("clock-settings", "فتح إعدادات الوقت",
                    _ => Task.FromResult(Open("ms-settings:dateandtime"))));
                // This is the one fix here that asks for elevation; it hands the "clock-sync" key
                // to Fixes.Elevated.
                it.Offer(new Fix("clock-sync", "مزامنة الساعة الآن",
                    k => Fixes.Elevated(k, "clock-sync"),
                    "سيطلب ويندوز إذنك ثم يزامن ساعة جهازك مع خادم الوقت في ويندوز."));
            }

            // The time zone line is only a detail for the log, so a failure to read it is ignored
            // and the check goes on.
            try
            {
                it.Add("Time zone: " + TimeZoneInfo.Local.Id + " (UTC"
                     + (TimeZoneInfo.Local.BaseUtcOffset >= TimeSpan.Zero ? "+" : "") + TimeZoneInfo.Local.BaseUtcOffset + ")");
            }
            catch (Exception) { }
            // ServerTimeUtc is set only when Status parsed serverTimeUtc, so without it no
            // comparison is possible.
            if (!(ctx.ServerTimeUtc is DateTimeOffset server))
            { it.Set(State.Skipped, "لم يفحص لأن الخادم لم يجب."); return Task.CompletedTask; }

            // Positive drift means this PC is ahead of the server, negative means behind; the log
            // line below shows the sign as ahead or behind.
            TimeSpan drift = DateTimeOffset.UtcNow - server;
            it.Add("This PC is " + Text.Inv(Math.Abs(drift.TotalSeconds), "0") + " s " + (drift >= TimeSpan.Zero ? "ahead of" : "behind") + " the server");
            // Duration drops the sign, so being 15 minutes ahead or 15 minutes behind lands in the
            // same band.
            var apart = drift.Duration();
            if (apart < TimeSpan.FromMinutes(10))
            {
                it.Set(State.Ok, "ساعة جهازك مضبوطة.");
                return Task.CompletedTask;
            }

            // Reached only at 10 minutes or more, so an Ok clock never shows the fix buttons.
            OfferSettings();
            // Example: 3 hours apart is under a day and gets the Warn; 3 days apart is a Problem.
            if (apart < TimeSpan.FromDays(1))
                it.Set(State.Warn, "ساعة جهازك غير مضبوطة.",
                       "شغل «ضبط الوقت تلقائيا» و«ضبط المنطقة الزمنية تلقائيا» في إعدادات الوقت في ويندوز.");
            else
                it.Set(State.Problem, "تاريخ جهازك خاطئ.",
                       "التاريخ الخاطئ يمنع الاتصالات الآمنة، ومنها اتصال الحماية من الغش."
                     + " شغل «ضبط الوقت تلقائيا» في إعدادات الوقت في ويندوز ثم أعد الفحص.");
            return Task.CompletedTask;
        }

        // ------------------------------------------------------------ proxy

        public static Task Proxy(Context ctx, CheckItem it)
        {
            // Stays false when the registry cannot be read, so an unreadable key ends as Ok after
            // the could-not-be-read line.
            bool on = false;
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
                // A missing key makes k null and falls back to 0, so no proxy is reported.
                // ProxyEnable is a DWORD, and any nonzero value means on.
                bool enable = Convert.ToInt32(k?.GetValue("ProxyEnable") ?? 0) != 0;
                string server = k?.GetValue("ProxyServer") as string;
                string script = k?.GetValue("AutoConfigURL") as string;
                it.Add("Windows proxy: " + (enable ? "ON " + server : "off")
                     + (string.IsNullOrEmpty(script) ? "" : ", auto-config script set"));
                // An auto-config script counts as a proxy even with ProxyEnable off, because
                // Windows can route through the proxy the script returns.
                on = enable || !string.IsNullOrEmpty(script);
            }
            catch (Exception) { it.Add("Windows proxy: could not be read"); }

            if (on)
            {
                it.Offer(new Fix("proxy-settings", "فتح إعدادات الوسيط", _ => Task.FromResult(Open("ms-settings:network-proxy"))));
                it.Set(State.Warn, "يوجد وسيط (بروكسي) في إعدادات ويندوز.",
                       "قد يمنع الوسيط المشغل أو يبطئه. أوقفه إن لم تكن تحتاجه، ثم أعد الفحص.");
            }
            else
                it.Set(State.Ok, "لا يوجد وسيط في إعدادات ويندوز.");
            return Task.CompletedTask;
        }

        // -------------------------------------------------------------- VPN

        /// <summary>
        /// Words in the names of virtual tunnel adapters, as used by VPN clients and soft-ethernet drivers.
        /// </summary>
        static readonly string[] VpnAdapterWords =
        {
            "vpn", "warp", "wireguard", "tap-", "openvpn", "nordlynx", "proton", "anyconnect",
            "fortinet", "forticlient", "wintun", "zerotier", "hamachi", "radmin", "windscribe",
            "surfshark", "hotspot shield", "cyberghost", "private internet access", "tunnelbear",
            "mullvad", "ipvanish", "hide.me", "psiphon", "softether", "sstp", "l2tp", "pptp", "ikev2",
        };

        /// <summary>
        /// IsVpnAdapter tests these first, so an adapter whose name matches both lists counts as
        /// not a tunnel.
        /// </summary>
        static readonly string[] NotVpnWords =        // hardware/software that is not a tunnel
        {
            "teredo", "isatap", "6to4", "ip-https", "hyper-v", "vethernet", "virtualbox", "vmware",
            "bluetooth", "loopback", "kernel debug",
        };

        // Process names of VPN programs. A running one is only reported: whether the game's traffic
        // goes through a tunnel is decided by the route to the server alone.
        static readonly string[] VpnPrograms =
        {
            "warp-svc", "cloudflare warp",
            "nordvpn", "nordvpn-service", "expressvpn", "expressvpnd", "protonvpn", "protonvpnservice",
            "protonvpn.client", "surfshark", "surfshark.service", "windscribe", "windscribeservice",
            "hsscp", "hotspotshieldvpn", "openvpn", "openvpn-gui", "openvpnserv", "wireguard",
            "tunnelbear", "cyberghost", "pia-client", "pia-service", "mullvad-vpn", "mullvad-daemon",
            "psiphon3", "psiphon-tunnel-core", "urbanvpn", "urban vpn", "betternet", "vpnui",
            "vpnagent", "forticlient", "ipvanish", "hide.me", "vyprvpn", "hamachi-2", "hamachi-2-ui",
            "radminvpn", "zerotier_desktop_ui", "zerotier-one_x64",
        };

        /// <summary>
        /// Finds the adapter Windows would use to reach the server and checks whether it is a
        /// tunnel. It also reports tunnel adapters and VPN processes that are present but not on
        /// that route. Only the route decides the Warn; the others give Info.
        /// </summary>
        public static Task Vpn(Context ctx, CheckItem it)
        {
            var vpnAdapters = new List<NetworkInterface>();
            NetworkInterface route = null;
            int? routeIndex = null;
            // Server.Host must parse as an IP literal. If it does not, or the native lookup fails,
            // routeIndex stays null and the route is reported as unknown.
            try { routeIndex = Native.BestInterfaceTo(IPAddress.Parse(Server.Host)); } catch (Exception) { }

            try
            {
                foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Adapters that are down are skipped, so an installed but disconnected VPN
                    // adapter is never listed.
                    if (n.OperationalStatus != OperationalStatus.Up) continue;
                    if (IsVpnAdapter(n)) vpnAdapters.Add(n);
                    // Matches on the IPv4 interface index only. An adapter with no IPv4 properties
                    // gives null here and can never be the route.
                    try { if (routeIndex is int i && n.GetIPProperties().GetIPv4Properties()?.Index == i) route = n; }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            it.Add("Connection to the server leaves through: "
                 + (route == null ? "unknown" : route.Description + " (" + route.NetworkInterfaceType + ")"));
            foreach (var n in vpnAdapters)
                it.Add("Active VPN / tunnel adapter: " + n.Description + " (" + n.NetworkInterfaceType + ")");

            // Case-insensitive and sorted, so several processes with the same name appear once in
            // the log.
            var procs = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var p in Process.GetProcesses())
                {
                    try
                    {
                        // Reading ProcessName can throw for a process that has exited; the inner
                        // catch skips only that one, and finally disposes every Process handle.
                        try
                        {
                            string name = p.ProcessName;
                            // The process name must equal a list entry exactly after lowercasing;
                            // a partial match is not enough.
                            if (VpnPrograms.Contains(name.ToLowerInvariant())) procs.Add(name);
                        }
                        catch (Exception) { }
                    }
                    finally { p.Dispose(); }
                }
            }
            catch (Exception) { }
            foreach (var p in procs)
                it.Add("VPN program running: " + p);

            // A route that matches no tunnel words, or an unknown route, never counts as going
            // through a VPN.
            bool through = route != null && IsVpnAdapter(route);
            if (through)
                it.Set(State.Warn, "اتصالك باللعبة يمر الآن عبر برنامج شبكة افتراضية خاصة (VPN).",
                       "أوقف برنامج VPN ثم افتح المشغل من جديد: قد يسبب انقطاع الاتصال باللعبة أو تعذر الدخول أو بطء الاستجابة."
                     + " وإن كنت تحتاجه فأخرج اللعبة والمشغل منه إن كان برنامجك يسمح بذلك.");
            else if (vpnAdapters.Count > 0 || procs.Count > 0)
                it.Set(State.Info, "على جهازك برنامج VPN، لكن اتصالك باللعبة لا يمر عبره الآن.",
                       "إن انقطع اتصالك باللعبة أو تعذر الدخول فأوقفه وجرب من جديد.");
            else
                it.Set(State.Ok, "لا يعمل على جهازك برنامج VPN.");
            return Task.CompletedTask;
        }

        // --------------------------------------------------------------- in-game store

        public static async Task Store(Context ctx, CheckItem it)
        {
            // Looks at whether the game client's built-in old store address resolves anywhere, and
            // whether the store request to the update server gets back the expected redirect.
            // Either a hosts line or any address for that old name is treated as a Problem.
            var hostsHits = new List<string>();
            // Only hosts lines that pass HostsLineHits and also name the old store's network are
            // kept. Lines about the anti-cheat hosts are left to Dns.
            try { hostsHits = File.ReadAllLines(HostsFile).Where(l => HostsLineHits(l) && l.ToLowerInvariant().Contains("gamigo")).ToList(); }
            catch (Exception) { }
            // 8 s limit; any address at all, even an unusable one, counts as a resolution and
            // leads to the first Problem branch.
            var (addrs, err, secs) = await Resolve(ClientStoreName, 8000);
            it.Add(ClientStoreName + ": " + (addrs.Length == 0 ? "no address" + (err == null ? "" : " (" + err + ")") : string.Join(", ", addrs.Take(4).Select(a => a.ToString())))
                 + " in " + Text.Inv(secs, "0.00") + " s");
            foreach (var l in hostsHits) it.Add("hosts file line: " + l.Trim());

            // PostStore uses blocking HttpWebRequest calls, so it runs on a pool thread to keep
            // this method asynchronous.
            var a = await Task.Run(() => PostStore("http://" + Server.Host + "/shop/enter", 15000));
            it.Add(("store window request: " + (a.Status > 0 ? "HTTP " + a.Status : "no answer") + " " + a.Location + " "
                    + (a.ServerName == null ? "" : "server " + a.ServerName) + " " + a.Error
                    + " in " + Text.Inv(a.Seconds, "0.00") + " s").Trim());

            // Healthy means a 301, 302 or 303 whose Location ends in /shop, case-insensitively. A
            // 200, or a redirect anywhere else, is not.
            bool redirectsOk = a.Status is >= 301 and <= 303 && (a.Location ?? "").EndsWith("/shop", StringComparison.OrdinalIgnoreCase);
            // A hosts entry or a resolvable old name outranks the redirect test, because then the
            // game client goes elsewhere before it ever reaches the update server.
            if (hostsHits.Count > 0 || addrs.Length > 0)
            {
                // Hosts lines need the elevated hosts cleanup; a DNS answer alone gets only a
                // cache flush.
                if (hostsHits.Count > 0)
                    it.Offer(new Fix("hosts-clean", "إيقاف هذه الأسطر", c => Fixes.Elevated(c, "hosts-clean"),
                        "سيطلب ويندوز إذنك ثم نحفظ نسخة من ملف hosts ونوقف فيه الأسطر التي تخص اللعبة ومواقعها فقط."));
                else
                    it.Offer(new Fix("dns-flush", "مسح ذاكرة العناوين", c => Fixes.FlushDns(c)));
                it.Set(State.Problem, "نافذة المتجر في اللعبة قد تفتح موقعا آخر غير متجر عالم السراب.",
                       hostsHits.Count > 0
                           ? "في ملف hosts أسطر تركتها نسخة لعبة من سيرفر آخر، فتذهب نافذة المتجر إلى موقع ذلك السيرفر. اضغط «إيقاف هذه الأسطر» ثم افتح اللعبة من جديد."
                           : "شبكتك ترسل عنوان المتجر القديم إلى موقع آخر. اضغط «مسح ذاكرة العناوين» ثم افتح اللعبة من جديد.");
            }
            else if (!redirectsOk && a.Status > 0)
            {
                // Reached when something answered but not with the expected redirect, which points
                // at a proxy or filter answering in the server's place.
                it.Offer(new Fix("proxy-settings", "فتح إعدادات الوسيط", _ => Task.FromResult(Open("ms-settings:network-proxy"))));
                it.Set(State.Problem, "شيء ما بين جهازك والمتجر يجيب بدلا منه.",
                       "برنامج على جهازك أو وسيط (بروكسي) في شبكتك يرد على نافذة المتجر بدلا من متجر عالم السراب."
                     + " أوقف أي وسيط أو برنامج لتسريع الإنترنت أو حمايته، أو جرب شبكة أخرى مثل نقطة اتصال من هاتفك.");
            }
            else if (!redirectsOk)
                it.Set(State.Warn, "تعذر الوصول إلى متجر اللعبة الآن.",
                       "تأكد من اتصالك بالإنترنت ثم أعد الفحص.");
            else
                it.Set(State.Ok, "نافذة المتجر في اللعبة تصل إلى متجر عالم السراب.");
        }

        /// <summary>
        /// Raw result of one store request: the status, with 0 meaning no HTTP reply, the Location
        /// and Server headers, an error text when no reply came, and the elapsed seconds.
        /// </summary>
        sealed class StoreAnswer { public int Status; public string Location, ServerName, Error; public double Seconds; }

        /// <summary>The store window's own request, sent exactly as the game client sends it.</summary>
        static StoreAnswer PostStore(string url, int timeoutMs)
        {
            // Each field keeps its default unless a response or exception fills it in, so Status 0
            // with Error set means nothing answered.
            var a = new StoreAnswer();
            var sw = Stopwatch.StartNew();
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                // One limit for both the connection and each read or write of the stream.
                req.Timeout = req.ReadWriteTimeout = timeoutMs;
                // With auto-redirect off, the redirect itself is the reply, so its Location can be
                // compared with /shop.
                req.AllowAutoRedirect = false;          // the Location header is what tells us where it leads
                req.ContentType = "application/x-www-form-urlencoded";
                req.UserAgent = "MirageCheck/" + typeof(Server).Assembly.GetName().Version;
                // A URL-encoded form with a single field, to, whose value is /shop.
                var body = Encoding.ASCII.GetBytes("to=%2Fshop");
                req.ContentLength = body.Length;
                // The request body is written and closed before GetResponse, in that order, as
                // HttpWebRequest requires for a POST.
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                using var res = (HttpWebResponse)req.GetResponse();
                a.Status = (int)res.StatusCode;
                a.Location = res.Headers["Location"];
                a.ServerName = res.Headers["Server"];
            }
            catch (WebException e) when (e.Response is HttpWebResponse r) { a.Status = (int)r.StatusCode; a.Location = r.Headers["Location"]; a.ServerName = r.Headers["Server"]; r.Dispose(); }
            catch (Exception e) { a.Error = e.GetType().Name + ": " + e.Message; }
            // Measured in every path, including failures, so a timeout shows how long it took to
            // give up.
            a.Seconds = sw.Elapsed.TotalSeconds;
            return a;
        }

        // -------------------------------------------------------------- hosts file

        /// <summary>The old store address built into the game client.</summary>
        internal const string ClientStoreName = "de.start.gamigo.com";

        /// <summary>Lines of the Windows hosts file that belong to any of ours or to gamigo's network.</summary>
        static readonly string[] HostsWords = { "pritelix", "epicgames", "eac-prod", "easyanticheat", "gamigo" };

        /// <summary>The update server's name, then anti-cheat's module host and its API.</summary>
        internal static readonly string[] DnsNames =
            { "pritelix.com", "modules-cdn.eac-prod.on.epicgames.com", "api.epicgames.dev" };

        /// <summary>A hosts file line that names one of the hosts we care about (the comment part is removed first).</summary>
        internal static bool HostsLineHits(string line)
        {
            // Trimmed first, so an indented # still marks a whole-line comment and is ignored.
            string l = line.Trim();
            if (l.Length == 0 || l.StartsWith("#", StringComparison.Ordinal)) return false;
            int hash = l.IndexOf('#');
            if (hash >= 0) l = l.Substring(0, hash);
            l = l.ToLowerInvariant();
            // A substring test, so a name that merely contains one of the words also counts.
            return HostsWords.Any(l.Contains);
        }

        /// <summary>
        /// Built from the system directory, so it follows wherever Windows is installed.
        /// </summary>
        internal static string HostsFile => Path.Combine(Environment.SystemDirectory, @"drivers\etc\hosts");

        /// <summary>
        /// Matches on description and name together, lowercased. The exclusion list is applied
        /// first, so an adapter named for both a virtual switch and a VPN counts as not a VPN.
        /// </summary>
        static bool IsVpnAdapter(NetworkInterface n)
        {
            string text = (n.Description + " " + n.Name).ToLowerInvariant();
            if (NotVpnWords.Any(text.Contains)) return false;
            return VpnAdapterWords.Any(text.Contains);
        }

        /// <summary>
        /// An address on this machine, a private network or no address at all: a public name that
        /// resolves only to these cannot be reached.
        /// </summary>
        static bool Unusable(IPAddress a)
        {
            if (IPAddress.IsLoopback(a) || a.Equals(IPAddress.Any) || a.Equals(IPAddress.IPv6Any)) return true;
            if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                return a.IsIPv6LinkLocal || a.IsIPv6SiteLocal;
            // IPv4 only from here on, since the IPv6 family already returned above.
            byte[] b = a.GetAddressBytes();
            return b[0] is 0 or 10 or 127 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
        }


        /// <summary>
        /// Gives up after <paramref name="timeoutMs"/> rather than wait for the system resolver.
        /// </summary>
        static Task<(IPAddress[] Addresses, string Error, double Seconds)> Resolve(string name, int timeoutMs)
            => Task.Run(() =>
            {
                // Times the whole lookup, so the seconds reported include any time until the
                // timeout gives up.
                var sw = Stopwatch.StartNew();
                try
                {
                    var t = System.Net.Dns.GetHostAddressesAsync(name);
                    // Wait returning false only stops waiting; the lookup itself keeps running.
                    // 8000 ms is reported as "no answer in 8 s".
                    if (!t.Wait(timeoutMs)) return (new IPAddress[0], $"no answer in {timeoutMs / 1000} s", sw.Elapsed.TotalSeconds);
                    return (t.Result, null, sw.Elapsed.TotalSeconds);
                }
                catch (Exception e) { return (new IPAddress[0], e.GetBaseException().Message, sw.Elapsed.TotalSeconds); }
            });

        /// <summary>
        /// Logs each active adapter's DNS servers and any relevant hosts lines, then resolves
        /// DnsNames in order. Names with no usable address are asked of an outside JSON resolver,
        /// which separates a local DNS fault from a name that does not exist.
        /// </summary>
        public static async Task Dns(Context ctx, CheckItem it)
        {
            // The DNS servers each active adapter uses.
            try
            {
                // Loopback and down adapters are skipped; an adapter with no DNS servers adds no
                // line.
                foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    var servers = n.GetIPProperties().DnsAddresses;
                    if (servers.Count > 0) it.Add("DNS servers of " + n.Description + ": " + string.Join(", ", servers.Select(d => d.ToString())));
                }
            }
            catch (Exception) { }

            var hostsHits = new List<string>();
            // Unlike Store, every relevant hosts line is kept here, including those for the
            // anti-cheat hosts.
            try { hostsHits = File.ReadAllLines(HostsFile).Where(HostsLineHits).ToList(); }
            catch (Exception e) { it.Add("hosts file: could not be read (" + e.GetType().Name + ")"); }
            foreach (var l in hostsHits) it.Add("hosts file line: " + l.Trim());

            // The update server, then anti-cheat's module host, then its API. One of them
            // answering is not enough if another does not.
            var bad = new List<string>();
            // Each name gets its own 8 s limit, so three stuck lookups can take about 24 s in
            // total.
            foreach (string name in DnsNames)
            {
                var (addrs, serr, secs) = await Resolve(name, 8000);
                string found = addrs.Length == 0 ? "no address" + (serr == null ? "" : " (" + serr + ")")
                                                 : string.Join(", ", addrs.Take(4).Select(a => a.ToString()));
                it.Add(name + ": " + found + " in " + Text.Inv(secs, "0.00") + " s");
                // A name counts as bad when it has no address or when every address it has is
                // private, loopback or unspecified.
                if (addrs.Length == 0 || addrs.All(Unusable)) bad.Add(name);
            }

            // What an outside resolver says for each of the ones that did not answer: it tells apart
            // a name that does not exist and a local resolver that is getting in its way.
            bool publicFinds = false;
            foreach (string name in bad)
            {
                // Queried over HTTPS with a 10 s timeout, so the answer does not pass through the
                // local resolver being tested.
                var r = await Server.GetOutsideAsync("https://dns.google/resolve?name=" + name + "&type=A", 10000);
                var dj = r.Status == 200 ? Text.JsonObject(r.Text) : null;
                // Found only for a 200 reply whose Status field is 0 and whose Answer array is not
                // empty.
                bool found = dj != null && Text.Long(dj, "Status") == 0 && dj.TryGetValue("Answer", out var an) && an is object[] arr && arr.Length > 0;
                it.Add("public resolver for " + name + ": " + (r.Status == 200 ? (found ? "found" : "not found") : "no answer" + (r.Error == null ? "" : " (" + r.Error + ")")));
                // One name found outside is enough to add the sentence blaming the local DNS
                // server to the verdict.
                publicFinds |= found;
            }

            // Hosts lines take priority over every resolution result, because they override DNS
            // for the names they list.
            if (hostsHits.Count > 0)
            {
                it.Offer(new Fix("hosts-clean", "إيقاف هذه الأسطر", c => Fixes.Elevated(c, "hosts-clean"),
                    "سيطلب ويندوز إذنك ثم نحفظ نسخة من ملف hosts ونوقف فيه الأسطر التي تخص اللعبة ومواقعها فقط."));
                it.Set(State.Problem, "ملف hosts في ويندوز يغير عناوين مواقع تحتاجها اللعبة.",
                       "وضع برنامج ما أو شخص ما أسطرا في ملف hosts تخص مواقع اللعبة أو خوادم إيبك، فلا يصل جهازك إليها كما يجب."
                     + " اضغط «إيقاف هذه الأسطر» ثم أعد الفحص.");
            }
            else if (bad.Any(n => n != DnsNames[0]))
            {
                // Anti-cheat's names are what the launcher refuses to open without: checked first,
                // before the name we own, because it is what decides whether the game starts at all.
                OfferDnsFixes(it);
                // Any bad name other than the update server's makes this a Problem. Example: bad =
                // [api.epicgames.dev] lands here, even if the update server's own name also
                // failed.
                it.Set(State.Problem, "لا يجد جهازك عناوين خوادم إيبك.",
                       (publicFinds ? "خادم أسماء المواقع (DNS) في شبكتك لا يجيب عنها كما يجب. " : "")
                     + "تحتاج الحماية من الغش هذه الخوادم عند كل تشغيل. اضغط «مسح ذاكرة العناوين» ثم أعد الفحص."
                     + " وإن بقيت المشكلة فاجعل «تعيين خادم DNS» في إعدادات الشبكة «تلقائي»، أو اختر خادما عاما مثل خادم Cloudflare أو Google،"
                     + " أو جرب شبكة أخرى مثل نقطة اتصال من هاتفك.");
            }
            else if (bad.Count > 0)
            {
                // Reached only when the update server's own name is the single bad one, which is a
                // Warn rather than a Problem.
                OfferDnsFixes(it);
                it.Set(State.Warn, "لا يجد جهازك عنوان موقع عالم السراب.",
                       (publicFinds ? "خادم أسماء المواقع (DNS) في شبكتك لا يجيب عنه كما يجب. " : "")
                     + "اضغط «مسح ذاكرة العناوين» ثم أعد الفحص. وإن بقيت المشكلة فاجعل «تعيين خادم DNS» في إعدادات الشبكة «تلقائي»،"
                     + " أو اختر خادما عاما مثل خادم Cloudflare أو Google، أو جرب شبكة أخرى مثل نقطة اتصال من هاتفك.");
            }
            else
                it.Set(State.Ok, "جهازك يجد عناوين المواقع التي تحتاجها اللعبة.");
        }

        /// <summary>The two fixes shown when a name does not resolve, whatever kind of name it is.</summary>
        static void OfferDnsFixes(CheckItem it)
        {
            // Offers the cache flush and the Windows network settings page together for either DNS
            // outcome.
            it.Offer(new Fix("dns-flush", "مسح ذاكرة العناوين", c => Fixes.FlushDns(c)));
            it.Offer(new Fix("network-settings", "فتح إعدادات الشبكة",
                _ => Task.FromResult(Open("ms-settings:network-status"))));
        }

        /// <summary>
        /// Hands a URI such as ms-settings:network-proxy to the shell and reports whether it
        /// started.
        /// </summary>
        internal static FixResult Open(string target)
        {
            // Shell execute is needed for a URI target; any failure to start returns a Failed
            // result instead of throwing into the caller.
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); return FixResult.Opened; }
            catch (Exception) { return FixResult.Failed("تعذر فتحه."); }
        }
    }
}
