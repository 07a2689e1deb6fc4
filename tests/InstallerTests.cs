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
    readonly string root = Path.Combine(Path.GetTempPath(), "hxtest_" + Guid.NewGuid().ToString("N"));
    string App { get { return Path.Combine(root, "HaixianLiveShield"); } }

    public InstallerTests()
    {
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
    }

    public void Dispose()
    {
        Launched(App);
        try { Directory.Delete(root, true); } catch { }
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

    // Calls Main, closes each message box it shows, then lets go of the lock it keeps.
    static int Run(Assembly asm)
    {
        Type t = asm.GetType("Program");
        var stop = new ManualResetEvent(false);
        var closer = new Thread(() =>
        {
            while (!stop.WaitOne(100))
                try { foreach (Form f in Application.OpenForms) f.Invoke((Action)f.Close); } catch { }
        });
        closer.Start();
        try { return (int)t.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] }); }
        finally
        {
            stop.Set();
            closer.Join();
            FieldInfo fi = t.GetField("mtx", BindingFlags.NonPublic | BindingFlags.Static);
            var m = (Mutex)fi.GetValue(null);
            if (m != null) { try { m.ReleaseMutex(); } catch { } m.Dispose(); fi.SetValue(null, null); }
        }
    }

    [DllImport("libc")] static extern int readlink(string path, byte[] buf, int size);

    // Tells whether the app exe in dir runs with dir as its working folder, and ends every copy.
    static bool Launched(string dir)
    {
        bool seen = false;
        foreach (Process p in Process.GetProcesses())
            try
            {
                string proc = "/proc/" + p.Id;
                if (!File.ReadAllText(proc + "/cmdline").Contains(Path.Combine(dir, "海鲜直播盾.exe"))) continue;
                var buf = new byte[4096];
                seen |= Encoding.UTF8.GetString(buf, 0, readlink(proc + "/cwd", buf, buf.Length)) == dir;
                p.Kill();
            }
            catch { }
        return seen;
    }
}
