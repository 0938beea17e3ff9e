using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Mirage.Check.Platform;

/// <summary>
/// The one place that talks to the server. <see cref="GetAsync"/> is the API host,
/// pinned; <see cref="GetOutsideAsync"/> is for absolute URLs and is not pinned.
/// </summary>
public static class Server
{
    /// <summary>SPKI pins of the API certificate. Only the API host is pinned; other hosts
    /// get normal TLS validation. MIRAGE_CHECK_PIN adds one more, the stand-in server's.</summary>
    public static readonly string[] ApiCertificatePins = ["sha256/BxqYyTQk2abn5hho8tQgUwzEvNTbYa1hl8hPTzY6TjI=",
        .. Setting("MIRAGE_CHECK_PIN") is string pin ? new[] { pin } : []];
    /// <summary>The update server; MIRAGE_CHECK_HOST points the program at another one.</summary>
    public static readonly string Host = Setting("MIRAGE_CHECK_HOST") ?? "203.0.113.10";
    public const int ApiPort = 8443;
    public static string ApiBase => $"https://{Host}:{ApiPort}";

    /// <summary>An environment setting, or null when it is unset or empty.</summary>
    static string? Setting(string name)
        => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;

    public static string PinOf(X509Certificate cert)
    {
        using var sha = SHA256.Create();
        return "sha256/" + Convert.ToBase64String(sha.ComputeHash(Der.SubjectPublicKeyInfo(cert.GetRawCertData())));
    }

    public static bool IsPinned(X509Certificate? cert)
    {
        if (cert is null) return false;
        try
        {
            using var c = new X509Certificate2(cert);
            var now = DateTime.UtcNow;
            // A lapsed or future-dated certificate with a known pin is not accepted.
            if (now > c.NotAfter.ToUniversalTime() || now < c.NotBefore.ToUniversalTime()) return false;
            return ApiCertificatePins.Contains(PinOf(c));
        }
        catch (Exception) { return false; }
    }

    /// <summary>Pinned GET. The response carries the server's own Date header. Never throws.</summary>
    public static Task<Response> GetAsync(string path, int timeoutMs = 30_000, long rangeBytes = 0)
        => Task.Run(() => Get(ApiBase + path, timeoutMs, rangeBytes, pinned: true));

    /// <summary>Unpinned GET for a full URL.</summary>
    public static Task<Response> GetOutsideAsync(string url, int timeoutMs = 20_000, long rangeBytes = 0)
        => Task.Run(() => Get(url, timeoutMs, rangeBytes, pinned: false));

    static Response Get(string url, int timeoutMs, long rangeBytes, bool pinned)
    {
        var r = new Response();
        var sw = Stopwatch.StartNew();
        try
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "MirageCheck/" + typeof(Server).Assembly.GetName().Version;
            // With redirects followed, the request could land on another host and still be
            // accepted, so pinned requests return the 3xx instead.
            req.AllowAutoRedirect = !pinned;                       // never follow off the pinned host
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // Replaces normal chain validation entirely: a certificate passes if and only if its
            // key pin is listed and it is within its validity dates.
            if (pinned) req.ServerCertificateValidationCallback = (_, cert, _, _) => IsPinned(cert);
            // AddRange is inclusive at both ends, so rangeBytes of 1024 asks for bytes 0 to 1023.
            if (rangeBytes > 0) req.AddRange(0, rangeBytes - 1);

            using var resp = (HttpWebResponse)req.GetResponse();
            r.Status = (int)resp.StatusCode;
            r.Date = ParseDate(resp.Headers["Date"]);
            r.Body = ReadAll(resp.GetResponseStream());
        }
        catch (WebException we) when (we.Response is HttpWebResponse hr)
        {
            r.Status = (int)hr.StatusCode;
            r.RetryAfter = hr.Headers["Retry-After"];
            r.Date = ParseDate(hr.Headers["Date"]);
            try { r.Body = ReadAll(hr.GetResponseStream()); } catch { /* headers are enough */ }
            hr.Dispose();
        }
        catch (WebException we)
        {
            r.Error = we.Status + ": " + we.Message;
        }
        catch (Exception ex)
        {
            r.Error = ex.GetType().Name + ": " + ex.Message;
        }
        // Elapsed time is recorded on every path, including failures, so timeouts show how long
        // they waited.
        r.Seconds = sw.Elapsed.TotalSeconds;
        return r;
    }

    public sealed class Response
    {
        public int Status;
        public double Seconds;
        public string? Error;
        public string? RetryAfter;
        public DateTimeOffset? Date;
        public byte[] Body = [];
        public string Text => System.Text.Encoding.UTF8.GetString(Body);
    }

    /// <summary>
    /// A missing or unparseable Date header yields null, not the local time.
    /// </summary>
    static DateTimeOffset? ParseDate(string? s)
        => s is not null && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    static byte[] ReadAll(Stream s)
    {
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>TCP connect only, no TLS. Returns (seconds, error).</summary>
    public static Task<(double? Seconds, string? Error)> ConnectAsync(string host, int port, int timeoutMs = 10_000)
        => Task.Run<(double? Seconds, string? Error)>(() =>
        {
            var sw = Stopwatch.StartNew();
            try
            {
                using var tcp = new System.Net.Sockets.TcpClient();
                var iar = tcp.BeginConnect(host, port, null, null);
                // On timeout the socket is disposed without EndConnect; the error text uses whole
                // seconds, so 10 000 ms reads as 10 s.
                if (!iar.AsyncWaitHandle.WaitOne(timeoutMs)) return (null, "no answer in " + timeoutMs / 1000 + " s");
                tcp.EndConnect(iar);
                return (sw.Elapsed.TotalSeconds, null);
            }
            catch (Exception ex) { return (null, ex.Message); }
        });

    /// <summary>Fetches the TLS certificate presented by the server, with whatever validation fails allowed.</summary>
    public static Task<(CertInfo? Info, string? Error)> PeekCertificateAsync(int timeoutMs = 15_000)
        => Task.Run<(CertInfo? Info, string? Error)>(() =>
        {
            try
            {
                using var tcp = new System.Net.Sockets.TcpClient();
                var iar = tcp.BeginConnect(Host, ApiPort, null, null);
                if (!iar.AsyncWaitHandle.WaitOne(timeoutMs)) return (null, "no answer");
                tcp.EndConnect(iar);
                tcp.ReceiveTimeout = timeoutMs;
                tcp.SendTimeout = timeoutMs;
                X509Certificate2? seen = null;
                // The callback accepts any certificate so one can be inspected even when it would
                // fail validation; it is copied because the callback's instance is not guaranteed
                // to outlive the handshake.
                using var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false,
                    (_, cert, _, _) => { seen = cert is null ? null : new X509Certificate2(cert); return true; });
                ssl.AuthenticateAsClient(Host);
                if (seen is null) return (null, "no certificate");
                using var c = new X509Certificate2(seen);
                using var sha = SHA256.Create();
                return (new CertInfo
                {
                    Pin = PinOf(c),
                    Subject = c.Subject,
                    Issuer = c.Issuer,
                    NotBefore = c.NotBefore,
                    NotAfter = c.NotAfter,
                    Sha256 = BitConverter.ToString(sha.ComputeHash(c.RawData)).Replace("-", ":"),
                    Ours = ApiCertificatePins.Contains(PinOf(c)),
                }, null);
            }
            catch (Exception ex) { return (null, ex.GetType().Name + ": " + ex.Message); }
        });

    public sealed class CertInfo
    {
        public string Pin = "", Subject = "", Issuer = "", Sha256 = "";
        public DateTime NotBefore, NotAfter;
        public bool Ours;
    }
}

/// <summary>
/// The smallest slice of DER the pin needs: step over TLVs without a dependency.
/// </summary>
internal static class Der
{
    /// <summary>The SubjectPublicKeyInfo of an X.509 certificate. Layout of a certificate is
    /// SEQUENCE { SEQUENCE tbsCertificate { [version], serial, signature, issuer, validity,
    /// subject, SPKI, ... }, signatureAlgorithm, signature }, so the SPKI is the sixth element
    /// of the first inner sequence after the optional version. It is the key, not the
    /// certificate, so its pin survives a reissued certificate with the same key.</summary>
    public static byte[] SubjectPublicKeyInfo(byte[] cert)
    {
        // Walks the certificate DER without parsing it fully; a truncated or non-certificate input
        // throws, which IsPinned turns into false.
        int p = 0;
        Enter(cert, ref p);                                       // outer SEQUENCE
        Enter(cert, ref p);                                       // tbsCertificate
        // The version field is an explicit [0] tag and only present in v2/v3 certificates, so it
        // is skipped only when the tag byte is 0xA0.
        if (cert[p] == 0xA0) Skip(cert, ref p);                   // [0] version
        for (int i = 0; i < 5; i++) Skip(cert, ref p);            // serial, sigalg, issuer, validity, subject
        int start = p;
        // Copies the whole SPKI element, header included, because the pin hashes the full DER
        // encoding and not just the key bits.
        Skip(cert, ref p);
        var spki = new byte[p - start];
        Buffer.BlockCopy(cert, start, spki, 0, spki.Length);
        return spki;
    }

    /// <summary>Reads one TLV header at the cursor and returns the length of its value.</summary>
    static int Header(byte[] b, ref int p)
    {
        // Only single-byte tags are handled; the tag byte is stepped over without being checked.
        p++;                                                     // tag
        int n = b[p++];
        if (n < 0x80) return n;
        // Long form: the low seven bits count the length bytes that follow, e.g. 0x82 0x01 0x2C
        // gives a length of 300. More than four bytes would overflow an int.
        int bytes = n & 0x7F, len = 0;
        if (bytes == 0 || bytes > 4) throw new FormatException("DER length");
        while (bytes-- > 0) len = (len << 8) | b[p++];
        return len;
    }

    /// <summary>Steps into the element at the cursor by reading only its header.</summary>
    static void Enter(byte[] b, ref int p) => Header(b, ref p);

    /// <summary>Steps past the element at the cursor, not into it.</summary>
    static void Skip(byte[] b, ref int p)
    {
        var n = Header(b, ref p);
        p += n;
        if (p > b.Length) throw new FormatException("DER overrun");
    }
}
