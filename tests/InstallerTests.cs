/*
 * The tests drive the installer through reflection, each under its own data root: the constructor
 * sets that root with Home and Dispose deletes it. Run calls Program.Main from a given assembly
 * while a second thread closes any forms it opens, then releases and clears Program's static mtx
 * field so the next run can take the lock. Old seeds a 1.5.9 install that AssertOldInPlace checks
 * afterwards, and Launched looks in /proc for the app started from the install folder and kills
 * it. The tests expect Main to return 0 on success, 1 on failure and 2 while another holder keeps
 * the lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Runs the installer's own Program.Main in this process, with XDG_DATA_HOME (Mono's
// LocalApplicationData) pointed at a temp folder of each test's own.
public class InstallerTests : IDisposable
{
    static readonly Assembly Built = Assembly.Load("HaixianSetup");
    // The same Program.cs, built into this assembly with an incomplete payload.zip.
    static readonly Assembly Incomplete = typeof(InstallerTests).Assembly;
    /// <summary>
    /// User files an upgrade must carry over; each holds its own name, so a match shows the old
    /// copy survived.
    /// </summary>
    static readonly string[] Keep = { "config.json", "history.jsonl", "chain.log" };
    string root;
    string App { get { return Path.Combine(root, "HaixianLiveShield"); } }

    public InstallerTests()
    {
        Home(Path.GetTempPath());
    }

    public void Dispose()
    {
        // When a test turned root into a plain file, Directory.Delete throws and the file is
        // deleted instead.
        try { Directory.Delete(root, true); } catch { File.Delete(root); }
    }

    void Home(string parent)
    {
        // Format "N" gives 32 hex digits with no hyphens, so each test gets a distinct folder.
        root = Path.Combine(parent, "hxtest_" + Guid.NewGuid().ToString("N"));
        // This must be set before Run, because Main's LocalApplicationData lookup reads it; a
        // second Home call replaces both the root and the variable.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
    }

    // An install of 1.5.9 whose exe is a copy of sleep, and whose files each hold their own name.
    void Old()
    {
        Directory.CreateDirectory(App);
        // The copy of sleep takes a seconds argument and stays alive, which gives the upgrade a
        // running process to stop.
        File.Copy("/bin/sleep", Path.Combine(App, "海鲜直播盾.exe"));
        File.WriteAllText(Path.Combine(App, "version.txt"), "1.5.9");
        foreach (string f in Keep) File.WriteAllText(Path.Combine(App, f), f);
        File.WriteAllText(Path.Combine(App, "old.txt"), "old.txt");
    }

    void AssertOldInPlace()
    {
        Assert.Equal("1.5.9", File.ReadAllText(Path.Combine(App, "version.txt")));
        foreach (string f in Keep) Assert.Equal(f, File.ReadAllText(Path.Combine(App, f)));
        Assert.True(File.Exists(Path.Combine(App, "old.txt")));
        Assert.Empty(Directory.GetDirectories(root, "HaixianLiveShield.old*"));
    }

    [Fact]
    public void FreshInstallUnpacksThePayloadAndLaunchesTheApp()
    {
        Assert.Equal(0, Run(Built));
        foreach (string f in new[] { "海鲜直播盾.exe", "python312.dll", "tcl86t.dll" })
            Assert.True(new FileInfo(Path.Combine(App, f)).Length > 0, f);
        Assert.Equal("1.6.7", File.ReadAllText(Path.Combine(App, "version.txt")).Trim());
        Assert.True(Launched(App));
    }

    [Fact]
    public void CurrentInstallIsLaunchedAndNotReplaced()
    {
        Assert.Equal(0, Run(Built));
        // This ends the first launch, so the check after the second run cannot pass on that
        // process.
        Launched(App);
        File.WriteAllText(Path.Combine(App, "mine.txt"), "");
        // Compared by number, 1.6.10 is newer than the packaged 1.6.7, so the second run must
        // leave the folder and mine.txt as they are.
        File.WriteAllText(Path.Combine(App, "version.txt"), "1.6.10");
        Assert.Equal(0, Run(Built));
        Assert.True(File.Exists(Path.Combine(App, "mine.txt")));
        Assert.True(Launched(App));
    }

    [Fact]
    public void VersionsCompareByNumberInTheirOwnPosition()
    {
        Func<string, bool> current = have => (bool)Call(Built, "NewerOrSame", have, "1.6.7");
        Assert.True(current("1.6.10"));
        // A trailing zero part still counts as equal to 1.6.7.
        Assert.True(current("1.6.7.0"));
        Assert.True(current("2"));
        Assert.False(current("1.5.9"));
        // A part that is not a number makes the version count as not current.
        Assert.False(current("1.6.x"));
        // root holds no version.txt here, and whatever ReadVersion returns for that must not count
        // as current.
        string missing = (string)Call(Built, "ReadVersion", root);
        Assert.False(current(missing));
    }

    [Fact]
    public void UpgradeStopsTheAppSwapsTheFolderAndKeepsUserFiles()
    {
        Old();
        // A backup left by an earlier run must also be gone after the upgrade.
        Directory.CreateDirectory(App + ".old-earlier");
        // With the argument 30 the exe is still running when Main upgrades, so HasExited
        // afterwards shows the installer stopped it.
        Process running = Process.Start(new ProcessStartInfo(Path.Combine(App, "海鲜直播盾.exe"), "30") { UseShellExecute = false });
        Assert.Equal(0, Run(Built));
        Assert.True(running.HasExited);
        Assert.Equal("1.6.7", File.ReadAllText(Path.Combine(App, "version.txt")).Trim());
        foreach (string f in Keep) Assert.Equal(f, File.ReadAllText(Path.Combine(App, f)));
        Assert.False(File.Exists(Path.Combine(App, "old.txt")));
        Assert.Empty(Directory.GetDirectories(root, "HaixianLiveShield.old*"));
        Assert.True(Launched(App));
        // A saved file goes back over a copy that the package shipped.
        Call(Built, "BackupUserData", App);
        File.WriteAllText(Path.Combine(App, "config.json"), "{}");
        Call(Built, "RestoreUserData", App);
        Assert.Equal("config.json", File.ReadAllText(Path.Combine(App, "config.json")));
    }

    [Fact]
    public void HeldLockEndsWithTwoAndTouchesNothing()
    {
        var held = new ManualResetEvent(false);
        var done = new ManualResetEvent(false);
        var holder = new Thread(() =>
        {
            // A mutex belongs to the thread that took it, so this thread both takes it and
            // releases it, waiting on done in between.
            using (var m = new Mutex(true, @"Global\haixian_setup_lock")) { held.Set(); done.WaitOne(); m.ReleaseMutex(); }
        });
        holder.Start();
        held.WaitOne();
        try { Assert.Equal(2, Run(Built)); }
        finally { done.Set(); holder.Join(); }
        // A run that finds the lock held creates nothing, not even root.
        Assert.False(Directory.Exists(root));
    }

    [Fact]
    public void IncompletePackageLeavesTheOldInstallAndNoTempFolder()
    {
        Old();
        // Other runs may leave hxsetup_* folders, so the test compares counts before and after
        // instead of expecting zero.
        int temps = Directory.GetDirectories(Path.GetTempPath(), "hxsetup_*").Length;
        Assert.Equal(1, Run(Incomplete));
        AssertOldInPlace();
        Assert.Equal(temps, Directory.GetDirectories(Path.GetTempPath(), "hxsetup_*").Length);
    }

    [Fact]
    public void FailedMoveIntoPlaceRollsBack()
    {
        // On tmpfs, apart from the temp folder, so moving the unpacked folder in fails.
        Home("/dev/shm");
        Old();
        Assert.Equal(1, Run(Built));
        AssertOldInPlace();
    }

    [Fact]
    public void InstallFolderThatCannotBeMadeFails()
    {
        File.WriteAllText(root, "");
        Assert.Equal(1, Run(Built));
    }

    // Calls Main, closes each message box it shows, then lets go of the lock it keeps.
    static int Run(Assembly asm)
    {
        Type t = asm.GetType("Program");
        var stop = new ManualResetEvent(false);
        var closer = new Thread(() =>
        {
            // This polls every 100 ms, and Invoke runs Close on each form's own thread; errors
            // such as the form list changing mid-loop are ignored until the next tick.
            while (!stop.WaitOne(100))
                try { foreach (Form f in Application.OpenForms) f.Invoke((Action)f.Close); } catch { }
        });
        closer.Start();
        try { return (int)Call(asm, "Main", (object)new string[0]); }
        finally
        {
            stop.Set();
            closer.Join();
            // Main stores its lock in mtx on this thread; ReleaseMutex throws when the lock is not
            // owned, and that is ignored before disposing.
            FieldInfo fi = t.GetField("mtx", BindingFlags.NonPublic | BindingFlags.Static);
            var m = (Mutex)fi.GetValue(null);
            if (m != null) { try { m.ReleaseMutex(); } catch { } m.Dispose(); fi.SetValue(null, null); }
        }
    }

    // Calls one of Program's private static methods.
    static object Call(Assembly asm, string name, params object[] args)
    {
        // Exceptions from the called method arrive wrapped in TargetInvocationException.
        return asm.GetType("Program").GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }

    [DllImport("libc")] static extern int readlink(string path, byte[] buf, int size);

    // Waits up to 5 s for the app exe in dir to run with dir as its working folder, and ends it.
    static bool Launched(string dir)
    {
        bool seen = false;
        // 50 tries with 100 ms sleeps make the 5 s limit.
        for (int i = 0; i < 50 && !seen; i++, Thread.Sleep(100))
            foreach (Process p in Process.GetProcesses())
                try
                {
                    string proc = "/proc/" + p.Id;
                    if (!File.ReadAllText(proc + "/cmdline").Contains(Path.Combine(dir, "海鲜直播盾.exe"))) continue;
                    var buf = new byte[4096];
                    // readlink returns a byte count with no terminating NUL, and -1 on error,
                    // which makes GetString throw into the catch; every matching process is
                    // killed, even when its working folder differs.
                    seen |= Encoding.UTF8.GetString(buf, 0, readlink(proc + "/cwd", buf, buf.Length)) == dir;
                    p.Kill();
                }
                catch { }
        return seen;
    }
}
