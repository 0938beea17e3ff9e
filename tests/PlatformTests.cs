/*
 * Tests Platform helpers directly, without the server. It covers certificate pinning in Server,
 * the scrubbing of user folders and names from report text, reading the tail of a log as whole
 * lines, signer-name parsing, and reading a PE file's machine field. The pinning test swaps the
 * first entry of Server.ApiCertificatePins, which is shared by the whole process, and restores it
 * in finally. It relies on the single collection to keep other tests from running meanwhile.
 */
using System.Security.Cryptography.X509Certificates;
using Mirage.Check.Platform;
using Xunit;
using static Mirage.Check.Tests.StandIn;

namespace Mirage.Check.Tests;

[Collection(Everything.Name)]
public class PlatformTests
{
    // Two certificates for one key, valid 2020 to 2120 and 2020 to 2021, and the key's pin, made
    // with Python's cryptography package, so the pin is not computed by the code under test.
    const string Valid = "MIIBKDCBzqADAgECAhQeSRXVtsruRc++ns/CV6HseqTETzAKBggqhkjOPQQDAjATMREwDwYDVQQDDAhwaW4gdGVzdDAgFw0yMDAxMDEwMDAwMDBaGA8yMTIwMDEwMTAwMDAwMFowEzERMA8GA1UEAwwIcGluIHRlc3QwWTATBgcqhkjOPQIBBggqhkjOPQMBBwNCAASwEuRMzPa/26ZCRKuTFxXaxxT1q3uptM+A7gmh6LTY4f7jcd1E4hBwosuN4NpppuI/2D1Pz7umkJfh+gu386zFMAoGCCqGSM49BAMCA0kAMEYCIQDqtC7jqCJsnoOwciLigVOTBP6+PvVfL+CWbCdxKxE2wwIhAO42RQTaBG8uw/DSKl5gg+ZGp0bWWscyl0IKJMxY+6qc";
    const string Expired = "MIIBJjCBzKADAgECAhQvorocriKXFLYUyJLcLARapatYFDAKBggqhkjOPQQDAjATMREwDwYDVQQDDAhwaW4gdGVzdDAeFw0yMDAxMDEwMDAwMDBaFw0yMTAxMDEwMDAwMDBaMBMxETAPBgNVBAMMCHBpbiB0ZXN0MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEsBLkTMz2v9umQkSrkxcV2scU9at7qbTPgO4Joei02OH+43HdROIQcKLLjeDaaabiP9g9T8+7ppCX4foLt/OsxTAKBggqhkjOPQQDAgNJADBGAiEAwkFCg1vYCQHT8uIbh/wewwjNObGULmenjP4smAZPrpgCIQDbOrsp7r0gaQzsVUld+kQbKyjqEgocvxNbfq8np0AJ1w==";
    const string Pin = "sha256/wTc9IGMk7uzB8S3+jnja/k6akKBCGeZcaWuaD4gGWLA=";

    [Fact]
    public void A_pinned_key_is_trusted_only_within_its_certificates_dates()
    {
        var valid = new X509Certificate2(Convert.FromBase64String(Valid));
        var expired = new X509Certificate2(Convert.FromBase64String(Expired));
        // The pin is computed by PinOf itself but checked against a value made outside this code.
        Assert.Equal(Pin, Server.PinOf(valid));
        // The key is not in the built-in list yet, so it is not trusted.
        Assert.False(Server.IsPinned(valid));

        // pins refers to the list IsPinned consults, so assigning an entry changes the result
        // below.
        var pins = Server.ApiCertificatePins;
        var saved = pins[0];
        pins[0] = Pin;
        try
        {
            Assert.True(Server.IsPinned(valid));
            // Same key but expired: a matching pin alone is not enough, and a null certificate is
            // simply not pinned.
            Assert.False(Server.IsPinned(expired));
            Assert.False(Server.IsPinned(null));
        }
        finally { pins[0] = saved; }
    }

    [Fact]
    public void Reports_lose_the_players_folder_and_names()
    {
        // The folder after Users or Documents and Settings becomes <user> whatever it contains,
        // spaces included, and a lowercase drive letter matches too.
        Assert.Equal(@"C:\Users\<user>\AppData\Local\Mirage", Text.Scrub(@"C:\Users\Ahmad Ali\AppData\Local\Mirage"));
        Assert.Equal(@"d:\Documents and Settings\<user>\x", Text.Scrub(@"d:\Documents and Settings\old\x"));
        var user = Environment.UserName;
        // The account name is replaced only as a whole word; inside a longer word it stays.
        Assert.Equal("started by <name>.", Text.Scrub("started by " + user + "."));
        Assert.Equal(user + "kit", Text.Scrub(user + "kit"));
    }

    [Fact]
    public void A_tail_keeps_only_whole_lines()
    {
        var file = Path.Combine(Dir("tail"), "log.txt");
        File.WriteAllText(file, "first line\r\nsecond\r\nthird\r\n\r\n");

        // Trailing empty lines are skipped, so the last two lines are second and third, not third
        // and an empty line.
        Assert.Equal(new[] { "second", "third" }, Text.Tail(file, 2));
        // The last 20 bytes begin inside the first line, which is dropped rather than cut.
        Assert.Equal(new[] { "second", "third" }, Text.Tail(file, 10, 20));
        // A missing file yields an empty result rather than an exception.
        Assert.Empty(Text.Tail(file + ".none", 5));
    }

    [Fact]
    public void Signers_and_program_kinds_are_read_from_their_headers()
    {
        // A quoted CN keeps its inner comma and loses its quotes.
        Assert.Equal("Epic Games, Inc.", Native.SignerName("CN=\"Epic Games, Inc.\", O=\"Epic Games, Inc.\", L=Cary, C=US"));
        // When O is present it is returned rather than CN.
        Assert.Equal("Microsoft Corporation", Native.SignerName("CN=Microsoft Windows, O=Microsoft Corporation, L=Redmond, C=US"));
        Assert.Equal("Some Developer", Native.SignerName("CN=Some Developer, C=DE"));

        var file = Path.Combine(Dir("pe"), "x.dll");
        // Pe stores the header offset 0x40 at 0x3C, "PE" at 0x40 and the machine value
        // little-endian at 0x44.
        File.WriteAllBytes(file, Pe(0x8664));
        Assert.Equal((ushort)0x8664, Native.PeMachine(file));
        // Cutting the file to 0x44 bytes ends it just before the machine field, which gives null,
        // not an exception.
        File.WriteAllBytes(file, Pe(0x14C).Take(0x44).ToArray());
        Assert.Null(Native.PeMachine(file));
        // The text starts with MZ, but its bytes at the offset slot do not lead to a PE signature.
        File.WriteAllText(file, "MZ but not a program, and long enough to hold a header offset");
        Assert.Null(Native.PeMachine(file));
    }
}
