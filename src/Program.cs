/*
 * Installs or upgrades the application into a folder under the user's local application data,
 * using a zip carried as a manifest resource. Main first reads the installed version.txt and, if
 * the main exe exists and that version is the same or newer than VERSION, just launches it.
 * Otherwise it takes a global named mutex, stops running copies, saves the KEEP files to temp,
 * extracts and checks the payload, swaps the old folder aside to a ".old-" name and moves the new
 * one in. It rolls back if the move fails or the exe is missing, then restores user files, tries a
 * desktop shortcut and launches. The static backupDir links BackupUserData to RestoreUserData, so
 * backup must run first.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Diagnostics;

internal static class Program
{
    /// <summary>
    /// Name of the manifest resource, and also the file name the zip is written to inside the temp
    /// folder.
    /// </summary>
    const string PAYLOAD = "payload.zip";
    const string APP_NAME = "海鲜直播盾";
    /// <summary>
    /// Version this setup carries; compared part by part with the installed version.txt.
    /// </summary>
    const string VERSION = "1.6.7";

    /// <summary>
    /// Kept in a static field so the mutex stays referenced for the whole run.
    /// </summary>
    static System.Threading.Mutex mtx;

    // 用户数据：升级时永远不覆盖，并保留
    static readonly string[] KEEP = { "config.json", "history.jsonl", "chain.log" };

    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            string localApp = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "HaixianLiveShield");
            string targetExe = Path.Combine(localApp, "海鲜直播盾.exe");

            // A missing or unreadable version.txt yields "0.0.0", which is older than VERSION, so
            // that case always reinstalls.
            string current = ReadVersion(localApp);
            // Example: installed "1.6.10" against "1.6.7" gives 10 > 7 at the third part, so the
            // existing copy is launched and nothing is installed.
            if (File.Exists(targetExe) && NewerOrSame(current, VERSION))
            {
                Launch(targetExe, localApp);
                return 0;
            }

            bool created;
            try
            {
                // When created comes back false, another process already made this name. Any
                // exception here is swallowed and setup continues without the lock.
                mtx = new System.Threading.Mutex(true, @"Global\haixian_setup_lock", out created);
                if (!created)
                {
                    MessageBox.Show("安装程序已经在运行了，请稍等它完成。",
                        APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 2;
                }
            }
            catch { /* 加锁失败不影响，继续安装 */ }

            // Taken before anything changes; it alone decides whether user data is restored later.
            bool hadOld = Directory.Exists(localApp);
            if (hadOld)
            {
                StopRunning();
                // A failed backup throws and reaches the outer catch before any folder is moved.
                BackupUserData(localApp);
            }

            // An eight-hex-character random suffix gives each run its own temp folder.
            string tmp = Path.Combine(Path.GetTempPath(),
                "hxsetup_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(tmp);
            string zipPath = Path.Combine(tmp, PAYLOAD);
            ExtractResource(PAYLOAD, zipPath);
            string stage = Path.Combine(tmp, "app");
            ZipFile.ExtractToDirectory(zipPath, stage);

            // 关键文件校验：缺任何一个都不安装，避免报错时关键DLL没了
            string[] needed = { "海鲜直播盾.exe", "python312.dll", "tcl86t.dll" };
            foreach (string nm in needed)
            {
                string f = Path.Combine(stage, nm);
                // A zero-length file counts the same as a missing one.
                if (!File.Exists(f) || new FileInfo(f).Length == 0)
                {
                    MessageBox.Show("安装包不完整（缺少 " + nm + "），请重新下载安装包。已保留旧版本。",
                        APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    try { Directory.Delete(tmp, true); } catch { }
                    return 1;
                }
            }

            // The parent must exist for the later Directory.Move on a fresh machine.
            Directory.CreateDirectory(Path.GetDirectoryName(localApp));

            // 清掉之前遗留的 .old 备份夹
            try
            {
                // Matches the folder name plus ".old" and anything after it, such as a
                // ".old-142530" left by an earlier run.
                foreach (string d in Directory.GetDirectories(Path.GetDirectoryName(localApp), Path.GetFileName(localApp) + ".old*"))
                {
                    try { Directory.Delete(d, true); } catch { }
                }
            }
            catch { }

            // Time of day as HHmmss, e.g. 14:25:30 gives ".old-142530".
            string backup = localApp + ".old-" + DateTime.Now.ToString("HHmmss");
            bool movedOld = false;
            if (Directory.Exists(localApp))
            {
                Directory.Move(localApp, backup);
                movedOld = true;
            }
            try
            {
                // Directory.Move cannot cross volumes, so a temp folder on another drive also ends
                // up in this catch.
                Directory.Move(stage, localApp);
            }
            catch (Exception mvEx)
            {
                // Any partial target is removed first so the backup can be renamed back into its
                // place.
                if (Directory.Exists(localApp)) { try { Directory.Delete(localApp, true); } catch { } }
                if (movedOld && Directory.Exists(backup)) { try { Directory.Move(backup, localApp); } catch { } }
                MessageBox.Show("安装失败：写入安装目录出错，已回滚到旧版本。\n\n原因：" + mvEx.Message,
                    APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }

            // Runs after the move so the saved user files win over any copies in the package.
            if (hadOld) RestoreUserData(localApp);
            try { Directory.Delete(tmp, true); } catch { }

            // 最终确认：主程序真的落到位了才算成功
            string exe = Path.Combine(localApp, "海鲜直播盾.exe");
            if (!File.Exists(exe))
            {
                try { if (Directory.Exists(localApp)) Directory.Delete(localApp, true); } catch { }
                if (movedOld && Directory.Exists(backup)) { try { Directory.Move(backup, localApp); } catch { } }
                MessageBox.Show("安装失败：找不到主程序，已回滚到旧版本。",
                    APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            // The old copy is deleted only after the new exe is confirmed in place.
            if (movedOld) { try { Directory.Delete(backup, true); } catch { } }

            try { CreateShortcut(exe, localApp); } catch { }
            Launch(exe, localApp);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("安装出错：\n" + ex.Message, APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Returns the i-th dot-separated number, or 0 when the part is absent or not numeric: "1.6.7"
    /// with i=2 gives 7, i=3 gives 0, and "1.6b" with i=1 gives 0.
    /// </summary>
    static int VerPart(string v, int i)
    {
        try
        {
            string[] p = (v ?? "").Trim().Split('.');
            if (i >= p.Length) return 0;
            int x; return int.TryParse(p[i], out x) ? x : 0;
        }
        catch { return 0; }
    }

    static bool NewerOrSame(string have, string want)
    {
        for (int i = 0; i < 4; i++)
        {
            int a = VerPart(have, i), b = VerPart(want, i);
            if (a > b) return true;
            if (a < b) return false;
        }
        return true;
    }

    static string ReadVersion(string dir)
    {
        try
        {
            string vf = Path.Combine(dir, "version.txt");
            if (!File.Exists(vf)) return "0.0.0";
            return File.ReadAllText(vf).Trim();
        }
        catch { return "0.0.0"; }
    }

    static void StopRunning()
    {
        // Skipping its own id keeps setup from closing itself when its process name contains
        // APP_NAME.
        int me = Process.GetCurrentProcess().Id;
        foreach (Process p in Process.GetProcesses())
        {
            try
            {
                if (p.Id == me) continue;
                // Case-insensitive substring match on the process name.
                if (p.ProcessName.IndexOf(APP_NAME, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    p.CloseMainWindow();
                    // Asks the window to close, waits up to three seconds, then kills it; errors
                    // for one process are ignored and the loop moves on.
                    if (!p.WaitForExit(3000)) p.Kill();
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Set by BackupUserData, read by RestoreUserData; null when no backup was made.
    /// </summary>
    static string backupDir;

    static void BackupUserData(string baseDir)
    {
        try
        {
            backupDir = Path.Combine(Path.GetTempPath(), "hxkeep_" +
                Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(backupDir);
            foreach (string name in KEEP)
            {
                string src = Path.Combine(baseDir, name);
                // KEEP files that do not exist are skipped.
                if (File.Exists(src)) File.Copy(src, Path.Combine(backupDir, name), true);
            }
        }
        // Without the backup the old folder would hold the only copy, so setup stops here.
        catch (Exception ex) { throw new IOException("备份用户数据失败：" + ex.Message, ex); }
    }

    static void RestoreUserData(string baseDir)
    {
        // Nothing to restore when no backup was taken or its folder is gone.
        if (backupDir == null || !Directory.Exists(backupDir)) return;
        foreach (string name in KEEP)
        {
            string src = Path.Combine(backupDir, name);
            string dst = Path.Combine(baseDir, name);
            // A saved file is always copied back, over any copy the new package shipped, so user
            // files are never overwritten by packaged defaults.
            try { if (File.Exists(src)) File.Copy(src, dst, true); }
            catch { }
        }
        try { Directory.Delete(backupDir, true); } catch { }
    }

    static void ExtractResource(string name, string outPath)
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        using (Stream s = asm.GetManifestResourceStream(name))
        {
            // GetManifestResourceStream returns null for a name that does not match a resource
            // exactly.
            if (s == null) throw new Exception("找不到资源: " + name);
            using (FileStream fs = File.Create(outPath))
                s.CopyTo(fs);
        }
    }

    static void Launch(string exe, string workDir)
    {
        ProcessStartInfo psi = new ProcessStartInfo(exe);
        psi.WorkingDirectory = workDir;
        // Shell execute starts the app as its own process, so setup can exit right after.
        psi.UseShellExecute = true;
        Process.Start(psi);
    }

    // 用 WScript.Shell COM 创建桌面快捷方式（不可用就跳过，不影响主流程）
    static void CreateShortcut(string targetExe, string workDir)
    {
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string lnk = Path.Combine(desktop, "海鲜直播盾.lnk");
        // Returns null when the ProgID is not registered, and the shortcut is skipped.
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        if (t == null) return;
        object shell = Activator.CreateInstance(t);
        // Late-bound COM calls through InvokeMember, so no interop assembly is referenced.
        object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
        Type sct = sc.GetType();
        sct.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { targetExe });
        sct.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workDir });
        // ",0" picks the first icon in the exe.
        sct.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { targetExe + ",0" });
        sct.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { APP_NAME });
        sct.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        // Releases the COM wrappers for the shortcut and the shell object.
        System.Runtime.InteropServices.Marshal.ReleaseComObject(sc);
        System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
    }
}
