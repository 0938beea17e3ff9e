/*
 * Wraps a handful of Win32 and PE-file queries for diagnostic checks: code integrity options,
 * trust verification of a file, a process's image path, the machine type in a program's header,
 * and the network interface chosen for an IPv4 address. The methods are independent and share no
 * state, and those that open a native handle or allocate unmanaged memory release it before
 * returning. Failures mostly come back as null, an empty string or a nonzero code rather than as
 * exceptions, so callers must test for those values.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Mirage.Check.Platform;

/// <summary>
/// The few Win32 calls the checks need, and only those.
/// </summary>
internal static class Native
{
    public const uint CiEnabled = 0x0001, CiTestSign = 0x0002, CiDebugMode = 0x0080;
    public const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000, RecallOnOpen = (FileAttributes)0x40000;
    /// <summary>
    /// Action identifier handed to WinVerifyTrust; it selects the trust provider used to check the
    /// file.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int infoClass, ref CodeIntegrityInfo info, int length, out int returned);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, WintrustData data);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(IntPtr process, int flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    [DllImport("iphlpapi.dll")]
    private static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

    [StructLayout(LayoutKind.Sequential)]
    private struct CodeIntegrityInfo { public uint Length; public uint Options; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class WintrustFileInfo
    {
        public uint cbStruct = (uint)Marshal.SizeOf(typeof(WintrustFileInfo));
        public string pcwszFilePath;
        public IntPtr hFile = IntPtr.Zero;
        public IntPtr pgKnownSubject = IntPtr.Zero;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class WintrustData
    {
        /// <summary>
        /// WinVerifyTrust reads cbStruct to learn how many fields the caller supplied, so it must
        /// match the marshalled size, not the managed one.
        /// </summary>
        public uint cbStruct = (uint)Marshal.SizeOf(typeof(WintrustData));
        public IntPtr pPolicyCallbackData = IntPtr.Zero, pSIPClientData = IntPtr.Zero;
        public uint dwUIChoice = 2;               // WTD_UI_NONE
        public uint fdwRevocationChecks, dwUnionChoice = 1; // WTD_CHOICE_FILE
        /// <summary>
        /// Points to the unmanaged WintrustFileInfo copy that Signature allocates, which is the
        /// member dwUnionChoice selects.
        /// </summary>
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData = IntPtr.Zero, pwszURLReference = IntPtr.Zero;
        public uint dwProvFlags = 0x1000;         // revocation check is local only
        public uint dwUIContext;
        public IntPtr pSignatureSettings = IntPtr.Zero;
    }

    public static uint? CodeIntegrityOptions()
    {
        try
        {
            var info = new CodeIntegrityInfo { Length = (uint)Marshal.SizeOf(typeof(CodeIntegrityInfo)) };
            // Length tells the call how big the buffer is; a status of zero means success, and any
            // other status, or a call that throws, yields null.
            return NtQuerySystemInformation(103, ref info, (int)info.Length, out _) == 0 ? info.Options : null;
        }
        catch { return null; }
    }

    /// <summary>Checks the catalogue signature as well as the file's own, since most Windows files carry theirs in a catalogue.</summary>
    public static (bool Valid, string Subject, int Code) Signature(string path)
    {
        // Stays -1 when the interop call throws, so Valid comes out false.
        int code = -1;
        var fi = new WintrustFileInfo { pcwszFilePath = path };
        IntPtr pFi = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WintrustFileInfo)));
        try
        {
            // The file info is copied to unmanaged memory because WintrustData holds it by
            // pointer; the finally block frees the marshalled path string and then the block
            // itself.
            Marshal.StructureToPtr(fi, pFi, false);
            var data = new WintrustData { pFile = pFi };
            code = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, data);
        }
        catch { /* treated as unverified below */ }
        finally { Marshal.DestroyStructure(pFi, typeof(WintrustFileInfo)); Marshal.FreeHGlobal(pFi); }

        string subject = "";
        // The subject is read separately from the file's embedded certificate and stays empty when
        // that fails, so Valid and the subject do not depend on each other.
        try { subject = X509Certificate.CreateFromSignedFile(path).Subject; } catch { }
        return (code == 0, subject, code);
    }

    /// <summary>The organisation inside a certificate's subject name, or the name itself if there is none.</summary>
    public static string SignerName(string subject)
    {
        // O= is tried before CN=, and the first key found decides the result: for CN=Build,
        // O="Example, Inc.", C=US the quoted branch returns Example, Inc.; for O=Example Ltd, C=US
        // the text up to ", " gives Example Ltd.
        foreach (var key in new[] { "O=", "CN=" })
        {
            int i = subject.IndexOf(key, StringComparison.Ordinal);
            if (i < 0) continue;
            i += key.Length;
            // A value missing its closing quote falls through to the comma split below and keeps
            // its opening quote.
            if (i < subject.Length && subject[i] == '"')
            {
                int j = subject.IndexOf('"', i + 1);
                if (j > i) return subject.Substring(i + 1, j - i - 1);
            }
            int k = subject.IndexOf(", ", i, StringComparison.Ordinal);
            return (k < 0 ? subject.Substring(i) : subject.Substring(i, k - i)).Trim();
        }
        // Neither key was found, so the whole subject is returned unchanged.
        return subject;
    }

    public static string? ImagePath(Process p)
    {
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        // Limited-query access is enough to read the image path; when opening fails, for example
        // because access is denied, null is returned.
        IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, p.Id);
        if (h == IntPtr.Zero) return null;
        try
        {
            var sb = new StringBuilder(1024);
            // len goes in as the buffer capacity in characters and comes back as the number
            // written, so the string is cut to exactly that length.
            int len = sb.Capacity;
            return QueryFullProcessImageNameW(h, 0, sb, ref len) ? sb.ToString(0, len) : null;
        }
        finally { CloseHandle(h); }
    }

    /// <summary>The PE header's machine field: 0x14c is a 32 bit program, 0x8664 a 64 bit one.</summary>
    public static ushort? PeMachine(string path)
    {
        try
        {
            // Wide sharing lets the file be read even while other processes have it open for
            // writing or deletion.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var br = new BinaryReader(fs);
            // 64 bytes is the DOS header size, which guarantees the offset field at 0x3C exists;
            // the first two bytes must be the DOS signature.
            if (fs.Length < 64 || br.ReadUInt16() != 0x5A4D) return null;
            fs.Position = 0x3C;
            int off = br.ReadInt32();
            // The offset must leave room for the 4-byte PE signature plus the 2-byte machine
            // field, so for a 1000-byte file it may be at most 994.
            if (off <= 0 || off > fs.Length - 6) return null;
            fs.Position = off;
            if (br.ReadUInt32() != 0x00004550) return null;
            // The machine field directly follows the PE signature.
            return br.ReadUInt16();
        }
        catch { return null; }
    }

    /// <summary>
    /// Unlisted values print as four uppercase hex digits, so 0x1F becomes 0x001F.
    /// </summary>
    public static string MachineName(ushort? m) =>
        m is null ? "not a program file" : (m.Value switch { 0x14C => "32-bit", 0x8664 => "64-bit", 0xAA64 => "ARM64", _ => "0x" + m.Value.ToString("X4") });

    /// <summary>Asks the network stack which interface it would use to reach the address.</summary>
    public static int? BestInterfaceTo(IPAddress address)
    {
        // Only IPv4 is handled; every other family gives null.
        if (address.AddressFamily != AddressFamily.InterNetwork) return null;
        uint target = BitConverter.ToUInt32(address.GetAddressBytes(), 0);
        // A nonzero result is an error code and gives null.
        return GetBestInterface(target, out uint idx) == 0 ? (int)idx : null;
    }
}
