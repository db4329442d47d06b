/*
 * Tests start the tray in this process with a fresh data folder and a free loopback port. They
 * then follow its server through log files, the runtime file, menu item text and HTTP health
 * checks. Until pumps Windows Forms messages while it polls, so timer and menu handlers run while
 * a test waits. Each test ends in Close, which stops the tray's message loop and kills the server
 * process it owns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class TrayTests
{
    static int FreePort()
    {
        // Binding to port 0 makes the OS pick a free loopback port. The listener is stopped at
        // once so that the server can bind to that port later.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Points APPDATA at a new folder whose config.json names a free port.</summary>
    static string NewAppData(int port)
    {
        // Returns the data folder inside the new AppData folder, because the logs, the runtime
        // file and the flag files all live there.
        string appData = SetupTests.NewFolder(), data = Path.Combine(appData, "BELMEREL-Brain-Native");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "config.json"), "{\"adminPort\":" + port + "}");
        Environment.SetEnvironmentVariable("APPDATA", appData);
        return data;
    }

    static BrainTray StartTray()
    {
        // Creates the tray through its non-public constructor, with a new GUID string and false as
        // arguments.
        return (BrainTray)Activator.CreateInstance(typeof(BrainTray), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { Guid.NewGuid().ToString("N"), false }, null);
    }

    internal static void Until(Func<bool> condition, int seconds = 20)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            // Fails with "timed out" once the limit passes. The default limit is 20 seconds, and
            // the condition is checked every 50 ms.
            Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
            Application.DoEvents();
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// A missing or locked file reads as an empty string, so polling conditions just stay false
    /// while the server is still writing.
    /// </summary>
    static string Read(string file) { try { return File.ReadAllText(file); } catch { return ""; } }

    static bool Answers(int port)
    {
        // Healthy means the health response contains "ready". Refused connections and HTTP errors
        // count as not answering.
        try { using (var client = new WebClient()) return client.DownloadString("http://127.0.0.1:" + port + "/admin/health").Contains("ready"); }
        catch { return false; }
    }

    static void Close(BrainTray tray)
    {
        // The owned process is read before the loop exits and then killed. A process that has
        // already exited, or is null, is ignored.
        Process owned = SetupTests.Field<Process>(tray, "owned");
        tray.ExitThread();
        try { owned.Kill(); } catch { }
    }

    [Fact]
    public void StartsTheServerAndReportsItsStatus()
    {
        int port = FreePort();
        string data = NewAppData(port);
        BrainTray tray = StartTray();
        try
        {
            // Waiting on the status log rather than the menu makes sure the tray has written its
            // status out to disk.
            Until(() => Read(Path.Combine(data, "logs", "status.log")).Contains("Server active · check license; Caddy=False"));
            Assert.Contains("listening on http://127.0.0.1:" + port + "/", Read(Path.Combine(data, "logs", "server.log")));
            Assert.Equal("Server active · check license", SetupTests.Field<ToolStripMenuItem>(tray, "status").Text);
            Assert.False(SetupTests.Field<ToolStripMenuItem>(tray, "start").Enabled);
            Assert.True(SetupTests.Field<ToolStripMenuItem>(tray, "stop").Enabled);
        }
        finally { Close(tray); }
    }

    [Fact]
    public void MenuStopsStartsOnTheConfiguredPortTogglesAutostartAndQuits()
    {
        string data = NewAppData(FreePort());
        BrainTray tray = StartTray();
        ToolStripMenuItem status = SetupTests.Field<ToolStripMenuItem>(tray, "status"), start = SetupTests.Field<ToolStripMenuItem>(tray, "start");
        try
        {
            // Stop, then start after a config change, shows that the port is read again on each
            // start: the server must come back on the new port.
            Until(() => status.Text == "Server active · check license");
            SetupTests.Field<ToolStripMenuItem>(tray, "stop").PerformClick();
            Until(() => status.Text == "Server stopped" && start.Enabled);
            int moved = FreePort();
            File.WriteAllText(Path.Combine(data, "config.json"), "{\"adminPort\":" + moved + "}");
            start.PerformClick();
            Until(() => status.Text == "Server active · check license" && Answers(moved));

            ToolStripMenuItem autostart = SetupTests.Field<ToolStripMenuItem>(tray, "autostart");
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            Func<object> value = () => { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run)) return key == null ? null : key.GetValue("BELMEREL Brain"); };
            bool before = autostart.Checked;
            autostart.PerformClick();
            // Turning autostart on writes a Run value made of the quoted executable path and
            // --background, and turning it off removes that value. A second click restores the
            // state the test started with.
            Assert.Equal(before ? null : "\"" + Application.ExecutablePath + "\" --background", value());
            autostart.PerformClick();
            Assert.Equal(before, autostart.Checked);

            bool exited = false;
            tray.ThreadExit += delegate { exited = true; };
            // The last item in the context menu quits the tray. Its thread must exit and the
            // server must stop answering.
            SetupTests.Field<NotifyIcon>(tray, "icon").ContextMenuStrip.Items.Cast<ToolStripItem>().Last().PerformClick();
            Until(() => exited);
            Assert.False(Answers(moved));
        }
        finally { Close(tray); }
    }

    [Fact]
    public void RestartsAKilledServerWithBackoffUntilFiveCrashesInFiveMinutes()
    {
        string data = NewAppData(FreePort()), errors = Path.Combine(data, "logs", "server-error.log"), runtime = Path.Combine(data, "runtime.json");
        BrainTray tray = StartTray();
        try
        {
            Until(() => File.Exists(runtime));
            Process first = SetupTests.Field<Process>(tray, "owned");
            string firstRuntime = Read(runtime);
            first.Kill();
            // The first real crash is retried after 1000 ms, and a new runtime file shows that the
            // server came back.
            Until(() => Read(errors).Contains("retry in 1000 ms.") && File.Exists(runtime) && Read(runtime) != firstRuntime);

            // A restart flag turns the exit into an immediate restart that does not count as a crash.
            File.WriteAllText(Path.Combine(data, "belmerel-brain-restart.flag"), "");
            string secondRuntime = Read(runtime);
            SetupTests.Field<Process>(tray, "owned").Kill();
            Until(() => File.Exists(runtime) && Read(runtime) != secondRuntime);
            // The restart flag is deleted once it has been used, so it does not affect later
            // exits.
            Assert.False(File.Exists(Path.Combine(data, "belmerel-brain-restart.flag")));

            MethodInfo recover = typeof(BrainTray).GetMethod("Recover", BindingFlags.Instance | BindingFlags.NonPublic);
            // Five direct calls with the first, already exited process act as crashes two to six.
            // The first four log doubling waits of 2000, 4000, 8000 and 16000 ms, and the last
            // logs that recovery has stopped.
            for (int crash = 2; crash <= 6; crash++) recover.Invoke(tray, new object[] { first });
            string log = Read(errors);
            foreach (int wait in new[] { 2000, 4000, 8000, 16000 }) Assert.Contains("retry in " + wait + " ms.", log);
            Assert.Contains("Automatic recovery stopped after five failures within five minutes.", log);
        }
        finally { Close(tray); }
    }

    [Fact]
    public void ReadPortPrefersTheUserConfigOverTheInstallConfigAndTakesOnlyThisInstallsRuntimeFile()
    {
        string install = SetupTests.NewFolder(), data = NewAppData(80);
        MethodInfo readPort = typeof(BrainTray).GetMethod("ReadPort", BindingFlags.Static | BindingFlags.NonPublic);
        Func<int> port = () => (int)readPort.Invoke(null, new object[] { install });
        // With no install config, the user config's port 80 is not used and the default 18790 is
        // returned.
        Assert.Equal(18790, port());
        File.WriteAllText(Path.Combine(install, "config.json"), "{\"adminPort\":20001}");
        Assert.Equal(20001, port());
        File.WriteAllText(Path.Combine(data, "config.json"), "{\"adminPort\":20002}");
        Assert.Equal(20002, port());
        File.WriteAllText(Path.Combine(data, "config.json"), "{\"adminPort\":65536}");
        // A port of 65536 is out of range, so the port falls back to the install config's 20001.
        Assert.Equal(20001, port());
        File.WriteAllText(Path.Combine(data, "runtime.json"), "{\"pid\":" + Process.GetCurrentProcess().Id + ",\"adminPort\":20003}");
        // A runtime file naming the test process is ignored, because that process was not started
        // from this install.
        Assert.Equal(20001, port());

        // An install without the compiled engine runs its server with the bundled node runtime.
        string node = Path.Combine(install, "runtime", "node.exe");
        int live = FreePort();
        Directory.CreateDirectory(Path.GetDirectoryName(node));
        // The engine binary is copied in as node.exe, so the server runs from this install's
        // runtime folder and its runtime file becomes valid.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "belmerel-brain.exe"), node);
        File.WriteAllText(Path.Combine(install, "runtime", "config.json"), "{\"adminPort\":" + live + "}");
        using (Process server = Process.Start(new ProcessStartInfo(node, "serve") { UseShellExecute = false }))
        {
            try
            {
                Until(() => Read(Path.Combine(data, "runtime.json")).Contains("\"adminPort\":" + live));
                Assert.Equal(live, port());
            }
            finally { server.Kill(); }
        }
    }
}
