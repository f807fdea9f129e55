/*
 * Replaces game files with downloaded ones once the game has exited, then starts the game again.
 * Main reads --pid and --dir and waits up to a minute for that process to end. It then reads
 * plan.txt from RIVER_Update and has Apply check each downloaded file's SHA-256 before moving
 * files into place, keeping backups under "old" and undoing all moves if one fails. Main writes
 * done.txt with the version on success or failed.txt with the message on failure, and in both
 * cases relaunches RIVER.exe with the plan's arg lines. The static folder fields are set once in
 * Main, before any other method reads them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

static class RiverUpdater
{
    static string gameDir;
    static string updateDir;
    static string logPath;

    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

    [STAThread]
    static int Main(string[] args)
    {
        int pid = -1;
        string dir = null;
        // The bound skips a flag given as the last argument with no value, and a repeated flag
        // keeps its last value. A pid that does not parse becomes 0, so no wait happens.
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--pid") int.TryParse(args[i + 1], out pid);
            if (args[i] == "--dir") dir = args[i + 1];
        }
        // Without --dir, the updater only shows a notice and exits without touching any file.
        if (dir == null)
        {
            MessageBox.Show("RIVER.exe 를 켜면 새 버전이 있을 때 게임이 알아서 받고, 이 프로그램이 파일을 바꿉니다.\n직접 켤 필요는 없습니다.",
                "RIVER 업데이트");
            return 0;
        }
        gameDir = Path.GetFullPath(dir);
        // A root such as "C:\" keeps its separator, since "C:" alone means the current directory
        // on that drive.
        if (gameDir.Length > 3) gameDir = gameDir.TrimEnd(Path.DirectorySeparatorChar);
        updateDir = Path.Combine(gameDir, "RIVER_Update");
        logPath = Path.Combine(updateDir, "updater-log.txt");
        Log("시작 · 게임 폴더 " + gameDir + " · 기다릴 게임 pid " + pid);

        // ReadPlan fills this list, so a failure partway through the plan restarts the game with
        // only the args read so far.
        List<string> restartArgs = new List<string>();
        try
        {
            if (pid > 0)
            {
                Process game = null;
                // GetProcessById throws ArgumentException when no such process runs, and that case
                // is treated as already exited.
                try { game = Process.GetProcessById(pid); }
                catch (ArgumentException) { }
                if (game != null && !game.WaitForExit(60000))
                    throw new UpdateError("게임이 1분 안에 꺼지지 않았습니다");
            }
            Thread.Sleep(300);
            Plan plan = ReadPlan(restartArgs);
            Apply(plan);
            // done.txt is written only after Apply returns, and the "new" folder is removed only
            // after that.
            File.WriteAllText(Path.Combine(updateDir, "done.txt"), plan.Version, Utf8);
            TryDeleteDir(Path.Combine(updateDir, "new"));
            Log("끝 · v" + plan.Version);
        }
        catch (Exception e)
        {
            // An UpdateError message is kept as is, while any other exception is prefixed with its
            // type name.
            string msg = e is UpdateError ? e.Message : e.GetType().Name + ": " + e.Message;
            Log("실패 · " + msg);
            // A failure to write failed.txt is ignored so that the restart below still runs.
            try { File.WriteAllText(Path.Combine(updateDir, "failed.txt"), msg, Utf8); }
            catch { }
        }
        Restart(restartArgs);
        return 0;
    }

    /// <summary>
    /// Reads a header line "RIVER-UPDATE 1" followed by tab-separated lines such as
    /// "put\tdata/a.dll\tAB12..." or "remove\told.dll". Unknown keys and lines with too few fields
    /// are ignored, and a later version line overrides an earlier one. Every put or remove path
    /// goes through Inside here, so a bad path fails before any file is moved.
    /// </summary>
    static Plan ReadPlan(List<string> restartArgs)
    {
        string path = Path.Combine(updateDir, "plan.txt");
        if (!File.Exists(path))
            throw new UpdateError("업데이트 목록(plan.txt)이 없습니다");
        string[] lines = File.ReadAllLines(path, Utf8);
        if (lines.Length == 0 || lines[0].Trim() != "RIVER-UPDATE 1")
            throw new UpdateError("업데이트 목록 모양이 다릅니다");

        Plan plan = new Plan();
        for (int i = 1; i < lines.Length; i++)
        {
            if (lines[i].Length == 0) continue;
            string[] parts = lines[i].Split('\t');
            if (parts[0] == "version" && parts.Length >= 2)
            {
                plan.Version = parts[1];
            }
            else if (parts[0] == "arg" && parts.Length >= 2)
            {
                restartArgs.Add(parts[1]);
            }
            else if (parts[0] == "put" && parts.Length >= 3)
            {
                Inside(parts[1]);
                // The hash is lowercased to match the lowercase hex that Sha256 returns.
                plan.Put.Add(new string[] { parts[1], parts[2].ToLowerInvariant() });
            }
            else if (parts[0] == "remove" && parts.Length >= 2)
            {
                Inside(parts[1]);
                plan.Remove.Add(parts[1]);
            }
        }
        // Version starts as "", so this fails when the plan has no version line.
        if (plan.Version.Length == 0)
            throw new UpdateError("업데이트 목록에 버전이 없습니다");
        return plan;
    }

    /// <summary>
    /// Returns the absolute destination path of a plan entry. The ".." check also rejects names
    /// that merely contain two dots, such as "a..b".
    /// </summary>
    static string Inside(string rel)
    {
        // Empty and rooted paths and paths with ".." are rejected here, and the resolved path is
        // checked again below. A path must fall under the game folder and must not fall under the
        // update folder, which holds the downloads, backups and log.
        if (rel.Length == 0 || Path.IsPathRooted(rel) || rel.Contains(".."))
            throw new UpdateError("이상한 경로: " + rel);
        string full = Path.GetFullPath(Path.Combine(gameDir, rel.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator keeps a sibling like "C:\Game2" from matching "C:\Game".
        if (!full.StartsWith(Slash(gameDir), StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(Slash(updateDir), StringComparison.OrdinalIgnoreCase))
            throw new UpdateError("게임 폴더 밖 경로: " + rel);
        return full;
    }

    /// <summary>
    /// Adds a trailing separator unless one is already there, so "C:\" stays "C:\".
    /// </summary>
    static string Slash(string dir)
    {
        return dir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? dir : dir + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Does no checking of its own. Each rel passed here has already passed Inside in ReadPlan.
    /// </summary>
    static string Under(string root, string rel)
    {
        return Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
    }

    static void Apply(Plan plan)
    {
        string newDir = Path.Combine(updateDir, "new");
        string oldDir = Path.Combine(updateDir, "old");

        // All downloads are verified before the first move, so a missing or damaged file changes
        // nothing in the game folder.
        foreach (string[] put in plan.Put)
        {
            string file = Under(newDir, put[0]);
            if (!File.Exists(file))
                throw new UpdateError("받은 파일이 없습니다: " + put[0]);
            if (Sha256(file) != put[1])
                throw new UpdateError("받은 파일이 깨졌습니다: " + put[0]);
        }

        // Each entry holds the destination, its backup path ("" when no earlier file existed) and
        // "put" or "remove". Rollback uses these entries in reverse.
        List<string[]> done = new List<string[]>();
        try
        {
            foreach (string[] put in plan.Put)
            {
                string src = Under(newDir, put[0]);
                string dst = Inside(put[0]);
                string bak = Under(oldDir, put[0]);
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                string backup = "";
                if (File.Exists(dst))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(bak));
                    // A backup left by an earlier run is deleted so that the move below does not
                    // fail on an existing file.
                    if (File.Exists(bak)) File.Delete(bak);
                    Retry(() => File.Move(dst, bak));
                    backup = bak;
                }
                // The entry is recorded before the move, so a failed move is still undone: the
                // backup is moved back into the empty destination.
                done.Add(new string[] { dst, backup, "put" });
                Retry(() => File.Move(src, dst));
                Log("바꿈 " + put[0]);
            }
            foreach (string rel in plan.Remove)
            {
                string dst = Inside(rel);
                string bak = Under(oldDir, rel);
                if (!File.Exists(dst)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(bak));
                // A backup that a put made earlier in this run holds the original, so it is kept and
                // the put's new file is deleted instead of moved over it.
                bool putBak = done.Exists(d => string.Equals(d[1], bak, StringComparison.OrdinalIgnoreCase));
                if (!putBak && File.Exists(bak)) File.Delete(bak);
                Retry(() => { if (putBak) File.Delete(dst); else File.Move(dst, bak); });
                done.Add(new string[] { dst, bak, "remove" });
                Log("뺌 " + rel);
            }
        }
        catch (Exception e)
        {
            Log("바꾸다 멈춤 · 되돌림: " + e.Message);
            // Entries are undone in reverse order. Example: a put of a.dll followed by a remove of
            // a.dll leaves the original in old. Undoing the remove moves it back. Undoing the put
            // then finds no backup, so it keeps that restored file.
            for (int i = done.Count - 1; i >= 0; i--)
            {
                string dst = done[i][0];
                string bak = done[i][1];
                try
                {
                    if (done[i][2] == "put" && File.Exists(dst))
                    {
                        // For a put, the new file is deleted only when no file existed before or
                        // the backup is still there to replace it.
                        if (bak.Length == 0 || File.Exists(bak)) File.Delete(dst);
                    }
                    if (bak.Length > 0 && File.Exists(bak) && !File.Exists(dst))
                        File.Move(bak, dst);
                }
                catch (Exception e2)
                {
                    // A failed undo step is logged and the remaining entries are still undone.
                    Log("되돌리기 실패 " + dst + ": " + e2.Message);
                }
            }
            // Rethrown as UpdateError, so Main writes failed.txt with this message.
            throw new UpdateError("파일을 바꾸지 못해서 원래대로 돌렸습니다 (" + e.Message + ")");
        }
    }

    /// <summary>
    /// Makes up to 21 attempts 300 ms apart, about six seconds in total. Only IOException and
    /// UnauthorizedAccessException are retried, and the last one is rethrown.
    /// </summary>
    static void Retry(Action act)
    {
        for (int tries = 0; ; tries++)
        {
            try
            {
                act();
                return;
            }
            catch (IOException)
            {
                if (tries >= 20) throw;
            }
            catch (UnauthorizedAccessException)
            {
                if (tries >= 20) throw;
            }
            Thread.Sleep(300);
        }
    }

    /// <summary>
    /// Returns the hash as 64 lowercase hex characters.
    /// </summary>
    static string Sha256(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream fs = File.OpenRead(path))
        {
            byte[] hash = sha.ComputeHash(fs);
            StringBuilder sb = new StringBuilder(64);
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>
    /// Starts RIVER.exe directly from the game folder. On failure it asks the user to start the
    /// game by hand.
    /// </summary>
    static void Restart(List<string> restartArgs)
    {
        try
        {
            StringBuilder line = new StringBuilder();
            foreach (string arg in restartArgs)
            {
                if (line.Length > 0) line.Append(' ');
                line.Append(Quote(arg));
            }
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(gameDir, "RIVER.exe"), line.ToString());
            info.UseShellExecute = false;
            info.WorkingDirectory = gameDir;
            Process.Start(info);
            Log("게임 다시 켬");
        }
        catch (Exception e)
        {
            Log("게임을 다시 켜지 못함: " + e.Message);
            MessageBox.Show("업데이트 뒤 게임을 다시 켜지 못했습니다. RIVER.exe 를 직접 켜 주세요.\n(" + e.Message + ")",
                "RIVER 업데이트");
        }
    }

    /// <summary>
    /// Example: my dir\ has no quote, so the second pattern doubles its final backslash, giving "my
    /// dir\\". Likewise a"b becomes "a\"b".
    /// </summary>
    static string Quote(string arg)
    {
        if (arg.Length > 0 && arg.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) return arg;
        // This follows the Windows command-line quoting rules (CommandLineToArgvW): a run of
        // backslashes before a quote is doubled and the quote is escaped, a run at the end is
        // doubled before the closing quote, and other backslashes stay. An empty argument becomes "".
        arg = Regex.Replace(arg, @"(\\*)""", @"$1$1\""");
        return "\"" + Regex.Replace(arg, @"(\\+)$", "$1$1") + "\"";
    }

    /// <summary>
    /// A folder that cannot be deleted is left in place, and the update result does not depend on
    /// it.
    /// </summary>
    static void TryDeleteDir(string dir)
    {
        try
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch { }
    }

    /// <summary>
    /// Recreates the update folder if needed. Every error is swallowed, so logging never stops an
    /// update.
    /// </summary>
    static void Log(string text)
    {
        try
        {
            if (updateDir != null && !Directory.Exists(updateDir)) Directory.CreateDirectory(updateDir);
            File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + "\r\n", Utf8);
        }
        catch { }
    }

    /// <summary>
    /// Marks errors whose message Main reports without a type name.
    /// </summary>
    sealed class UpdateError : Exception
    {
        public UpdateError(string message) : base(message) { }
    }

    sealed class Plan
    {
        public string Version = "";
        /// <summary>
        /// Each entry is a relative path and its lowercase SHA-256 hex.
        /// </summary>
        public List<string[]> Put = new List<string[]>();
        public List<string> Remove = new List<string>();
    }
}
