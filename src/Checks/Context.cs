/*
 * Gathers what one check run has observed and works out where the game folder is. FindGameFolder
 * tries its clues in a fixed order and passes each one to AddCandidate. AddCandidate normalizes
 * the path, keeps it only if IsGameFolder accepts it, drops case-insensitive duplicates, and sets
 * GameDir from the first folder it accepts. Search runs only when no clue produced a candidate,
 * and walks common locations breadth-first within shared time and count limits. Remember writes
 * the chosen folder to a file that the next FindGameFolder reads back as its second clue; the
 * remaining fields hold no logic here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mirage.Check.Platform;
using static Mirage.Check.Platform.Server;

namespace Mirage.Check.Checks
{
    /// <summary>この回の点検で集めた観測。診断は観測から組み立てるので、何が分かって何が分からないかを明示できる。</summary>
    public sealed class Context
    {
        /// <summary>
        /// Stays null until AddCandidate or Search accepts a folder, and FindGameFolder sets it
        /// back to null at the start of each call.
        /// </summary>
        public string GameDir;
        /// <summary>GameDir はどう見つけたか（開いた/覚えている/隣/起動中/ショートカット/検索）。</summary>
        public string GameDirSource = "";
        /// <summary>検出した全候補（見つかった順、重複なし）。多いとき「どれを見るか」を出すのに使う。</summary>
        public readonly List<string> GameDirCandidates = new List<string>();

        /// <summary>VC++ 再頒布可能パッケージが入っているか。</summary>
        public bool VcRuntimeOk = true;

        public bool ApiReachable;
        public bool CertificateOurs;
        public CertInfo Certificate;

        public bool StatusRead;
        public bool ServerOnline;
        public bool ServerMaintenance;
        public DateTimeOffset? ServerTimeUtc;

        public Manifest Manifest;

        /// <summary>ランチャーと同じ置き場。</summary>
        public static string LocalMirage => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mirage");
        public static string LauncherLog => Path.Combine(LocalMirage, "launcher.log");
        static string RememberedFolderFile => Path.Combine(LocalMirage, "check-folder.txt");

        /// <summary>見つかったゲーム場所を覚える。</summary>
        public void Remember(string dir)
        {
            // Remembering is best effort, so any failure is ignored; the directory is created
            // first because WriteAllText does not create missing folders.
            try
            {
                Directory.CreateDirectory(LocalMirage);
                File.WriteAllText(RememberedFolderFile, dir);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// ゲームのフォルダを特定する。
        ///
        /// 手がかりを見つかった順にすべて候補として持つ。最初に見つかったものを GameDir にする。
        /// 診断を出すのはその先の発表の仕事であって、探すことの仕事ではない。
        /// 手がかりから何も見つからなければ、探す。
        /// </summary>
        public void FindGameFolder(string chosen)
        {
            // Clearing both means GameDir comes from the first candidate accepted during this
            // call, not from an earlier one.
            GameDirCandidates.Clear();
            GameDir = null;

            // 1) 明示して渡された場所（最も強い手がかり）
            AddCandidate(chosen, "chosen");

            // 2) 前回覚えた場所
            try
            {
                // The file text is passed on unchanged, because AddCandidate trims whitespace and
                // quotes itself.
                if (File.Exists(RememberedFolderFile))
                    AddCandidate(File.ReadAllText(RememberedFolderFile), "remembered");
            }
            catch (Exception) { }

            // 3) この App と同じフォルダ＝配布の置き方どおり
            AddCandidate(AppDomain.CurrentDomain.BaseDirectory, "next to this program");

            // 4) 起動中のランチャーの位置
            try
            {
                // The whole enumeration is inside one try, so a process that cannot be inspected
                // ends this clue without stopping the shortcut clue; a null image path is skipped.
                foreach (var p in Process.GetProcessesByName("Mirage.Launcher"))
                {
                    var path = Native.ImagePath(p);
                    if (path != null) AddCandidate(Path.GetDirectoryName(path), "running launcher");
                }
            }
            catch (Exception) { }

            // 5) デスクトップのショートカット（Mirage.Launcher.exe を指すもの）
            foreach (var sf in new[] {
                Environment.SpecialFolder.DesktopDirectory,
                Environment.SpecialFolder.CommonDesktopDirectory })
            {
                // Each desktop folder has its own try, so a failure on the user desktop still lets
                // the common desktop be scanned.
                try
                {
                    var folder = Environment.GetFolderPath(sf);
                    if (!Directory.Exists(folder)) continue;
                    // Only the first 80 shortcuts are resolved, because each one needs its own COM
                    // object.
                    foreach (var lnk in Directory.GetFiles(folder, "*.lnk").Take(80))
                    {
                        var target = ShortcutTarget(lnk);
                        if (target == null) continue;
                        // A shortcut counts only if its target file name is the launcher, compared
                        // case-insensitively; the target's folder becomes the candidate.
                        if (Path.GetFileName(target).Equals("Mirage.Launcher.exe", StringComparison.OrdinalIgnoreCase))
                            AddCandidate(Path.GetDirectoryName(target), "desktop shortcut");
                    }
                }
                catch (Exception) { }
            }

            // Clues that were found but failed IsGameFolder add nothing, so in that case the
            // search still runs.
            if (GameDirCandidates.Count == 0)
                Search();
        }

        /// <summary>
        /// どこにあるか分からないとき、探す。
        /// デスクトップ・書類・ダウンロード・各固定ドライブの直下とその下の決まった場所を、
        /// 時間と個数の上限の中で深さ 3 まで見る。
        /// </summary>
        void Search()
        {
            var roots = new List<string>();
            foreach (var sf in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Personal })
            {
                try { roots.Add(Environment.GetFolderPath(sf)); } catch (Exception) { }
            }
            // If USERPROFILE is unset this becomes the relative path "Downloads", which
            // Directory.Exists resolves against the current directory.
            try { roots.Add(Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE") ?? "", "Downloads")); }
            catch (Exception) { }
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    var root = d.RootDirectory.FullName;
                    roots.Add(root);
                    foreach (var sub in new[] { "Games", "Program Files", "Program Files (x86)" })
                        roots.Add(Path.Combine(root, sub));
                }
                catch (Exception) { }
            }

            // Names are matched against a single folder name, ignoring case, at any depth.
            var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Windows", "$Recycle.Bin", "System Volume Information", "ProgramData", "Recovery",
              "PerfLogs", "Config.Msi", "AppData", "node_modules", "WindowsApps", "Microsoft", "Common Files" };

            // Both limits are shared by all roots: 6000 dequeued directories in total, and 25
            // seconds.
            int budget = 6000; const double maxSec = 25;
            var sw = Stopwatch.StartNew();

            // Distinct removes roots listed twice, and Where drops ones that do not exist, such as
            // a drive with no Games folder.
            foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists))
            {
                var q = new Queue<(string Dir, int Depth)>();
                q.Enqueue((root, 0));
                // Each root gets its own queue. Once the budget or the time runs out, every later
                // root ends before it examines anything.
                while (q.Count > 0 && budget-- > 0 && sw.Elapsed.TotalSeconds < maxSec)
                {
                    var (dir, depth) = q.Dequeue();
                    try
                    {
                        if (File.Exists(Path.Combine(dir, "Mirage.Launcher.exe")))
                        {
                            // The count taken here tells whether this folder was newly added; a
                            // folder that is already listed falls through and is descended into.
                            int before = GameDirCandidates.Count;
                            if (IsGameFolder(dir) && !GameDirCandidates.Contains(dir, StringComparer.OrdinalIgnoreCase))
                            {
                                GameDirCandidates.Add(dir.TrimEnd('\\'));
                                if (GameDir == null) { GameDir = dir.TrimEnd('\\'); GameDirSource = "search"; }
                            }
                            // A newly added game folder ends this branch, so folders nested under
                            // it are not searched.
                            if (GameDirCandidates.Count > before) continue;     // これ自体は中へ潜らない
                        }
                        // Roots are at depth 0, so directories up to three levels below a root are
                        // checked for the launcher, but nothing deeper is queued.
                        if (depth >= 3) continue;
                        foreach (var sub in Directory.GetDirectories(dir))
                        {
                            var name = Path.GetFileName(sub);
                            if (skip.Contains(name) || name.StartsWith(".", StringComparison.Ordinal)) continue;
                            // Junctions and symbolic links are not followed, so the walk cannot
                            // loop or wander outside its root.
                            if ((new DirectoryInfo(sub).Attributes & FileAttributes.ReparsePoint) != 0) continue;
                            q.Enqueue((sub, depth + 1));
                        }
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>ショートカット（.lnk）の向き先。COM（WScript.Shell）だけで読む。</summary>
        public static string ShortcutTarget(string lnk)
        {
            // Both variables are declared outside the try so that finally can release whichever
            // objects were created.
            object shell = null, sc = null;
            try
            {
                // An unregistered ProgID gives null here, which makes the shortcut unreadable
                // rather than an error.
                var t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return null;
                shell = Activator.CreateInstance(t);
                // The call is late-bound through reflection; CreateShortcut with an existing .lnk
                // path loads it, and nothing is saved back.
                sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                // A TargetPath that is not a string comes back as null.
                return sc?.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, sc, null) as string;
            }
            catch (Exception) { return null; }
            finally
            {
                // Releasing the objects in finally frees them on every exit path, including after
                // exceptions.
                if (sc != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sc);
                if (shell != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
        }

        void AddCandidate(string dir, string source)
        {
            if (string.IsNullOrWhiteSpace(dir)) return;
            // For example, the input ` "C:\Games\Mirage\" ` is trimmed of spaces, then of quotes,
            // then made absolute, then stripped of its trailing backslash, giving C:\Games\Mirage.
            // A path that GetFullPath rejects is dropped.
            try { dir = Path.GetFullPath(dir.Trim().Trim('"')).TrimEnd('\\'); }
            catch (Exception) { return; }
            if (!IsGameFolder(dir)) return;
            // The comparison ignores case so that the same Windows folder spelled differently is
            // kept only once.
            if (GameDirCandidates.Any(c => string.Equals(c, dir, StringComparison.OrdinalIgnoreCase))) return;
            GameDirCandidates.Add(dir);
            // Only the first accepted candidate sets GameDir and records the label of the clue
            // that found it.
            if (GameDir == null) { GameDir = dir; GameDirSource = source; }
        }

        /// <summary>ゲームフォルダらしいか。</summary>
        public static bool IsGameFolder(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return false;
            try
            {
                // A folder qualifies if it holds the launcher executable, or if both the ressystem
                // and reschar subfolders are present without it.
                return File.Exists(Path.Combine(dir, "Mirage.Launcher.exe"))
                    || (Directory.Exists(Path.Combine(dir, "ressystem")) && Directory.Exists(Path.Combine(dir, "reschar")));
            }
            catch (Exception) { return false; }
        }
    }
}
