/*
 * Runs a Windows notification-area controller that starts a local server, keeps it running and
 * shows its state. Main allows one tray per install directory through a named mutex. Later
 * launches send a signal to the running tray through named events, which a 2.5-second timer
 * checks. StartServer starts the compiled engine or the bundled node runtime, unless a validated
 * runtime.json shows a server is already up. Recover and a watchdog in Refresh restart the process
 * after crashes or hangs. Refresh polls the loopback health and connections routes and updates the
 * icon, tooltip, menu labels and a one-shot browser launch.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class BrainTray : ApplicationContext
{
    /// <summary>
    /// Install directory without a trailing separator. Identity hashes this exact string, so adding
    /// or removing the trailing separator would give different mutex and event names.
    /// </summary>
    readonly string root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    /// <summary>
    /// Per-user data folder that holds the logs, the restart flag files and runtime.json. It falls
    /// back to the special-folder path when APPDATA is unset.
    /// </summary>
    readonly string data = Path.Combine(Environment.GetEnvironmentVariable("APPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BELMEREL-Brain-Native");
    readonly NotifyIcon icon = new NotifyIcon();
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    readonly EventWaitHandle stopEvent, showEvent;
    readonly Icon runningIcon, stoppedIcon, attentionIcon;
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    readonly ToolStripMenuItem status = new ToolStripMenuItem("Starting…");
    readonly ToolStripMenuItem proxy = new ToolStripMenuItem("Caddy: checking…");
    readonly ToolStripMenuItem start = new ToolStripMenuItem("Start server");
    readonly ToolStripMenuItem stop = new ToolStripMenuItem("Stop server and Caddy");
    readonly ToolStripMenuItem autostart = new ToolStripMenuItem("Start with Windows");
    /// <summary>
    /// The server process this tray started. Null means none was started or it was cleared for a
    /// restart. Recover compares against this reference to tell whether a newer start has replaced
    /// the failed process.
    /// </summary>
    Process owned;
    string lastStatus;
    bool checking;
    bool closing;
    /// <summary>
    /// Set by the stop and quit actions and cleared by any start request. While it is set, the
    /// Exited handler, Recover, the watchdog and the flag-file restart all do nothing.
    /// </summary>
    bool manualStop;
    /// <summary>
    /// One-shot request to open the admin page. Refresh clears it and calls OpenAdmin on the first
    /// poll that finds the server healthy.
    /// </summary>
    bool openOnReady;
    /// <summary>
    /// Start-in-progress latch, 0 or 1, changed only through Interlocked so that two threads cannot
    /// both spawn a process.
    /// </summary>
    int starting;
    /// <summary>
    /// Admin port. The constructor replaces this default through ReadPort, and Health overwrites it
    /// whenever runtime.json validates.
    /// </summary>
    int port = 18790;
    string Engine { get { return Path.Combine(root, "belmerel-brain.exe"); } }
    string Node { get { return Path.Combine(root, "runtime", "node.exe"); } }
    string Entry { get { return Path.Combine(root, "src", "bin", "server.js"); } }
    /// <summary>
    /// True when the compiled engine executable exists; this chooses between the engine and node
    /// with the scripts under src/bin.
    /// </summary>
    bool Compiled { get { return File.Exists(Engine); } }
    [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr handle);

    /// <summary>
    /// Every menu and notice string goes through here and receives the second argument; the first
    /// argument is not used.
    /// </summary>
    string Text(string de, string en)
    {
        return en;
    }

    /// <summary>
    /// Hashes the lowercased install path with SHA-256 and keeps the first 20 upper-case hex
    /// digits, which is 10 bytes. Paths that differ only in letter case therefore share one mutex
    /// and event set.
    /// </summary>
    static string Identity(string root)
    {
        using (System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create())
            return BitConverter.ToString(hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(root.ToLowerInvariant()))).Replace("-", "").Substring(0, 20);
    }

    [STAThread]
    static void Main(string[] args)
    {
        string root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        string id = Identity(root);
        // With --stop-tray this launch only signals the running tray's stop event. If no tray for
        // this install exists, the open fails quietly and nothing happens.
        if (Array.IndexOf(args, "--stop-tray") >= 0)
        {
            try
            {
                using (EventWaitHandle stop = EventWaitHandle.OpenExisting(@"Local\BELMERELBrainTrayStop_" + id)) stop.Set();
            }
            catch (WaitHandleCannotBeOpenedException) { }
            return;
        }
        bool first;
        // The owner of the named mutex becomes the tray. Any other launch instead signals the show
        // event, so the running tray starts or opens the admin page on its next timer tick.
        using (Mutex single = new Mutex(true, @"Local\BELMERELBrainTray_" + id, out first))
        {
            if (!first)
            {
                try
                {
                    using (EventWaitHandle show = EventWaitHandle.OpenExisting(@"Local\BELMERELBrainTrayShow_" + id)) show.Set();
                }
                catch (WaitHandleCannotBeOpenedException) { }
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The admin page opens automatically once the server is ready, unless the launch
            // carries --background, which is the flag the autostart registry value adds.
            try { Application.Run(new BrainTray(id, Array.IndexOf(args, "--background") < 0)); }
            catch (Exception ex) { MessageBox.Show("BELMEREL Brain: " + ex.Message, "BELMEREL Brain", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            // Reached after the message loop ends, including after a startup exception was shown,
            // so the mutex is released by the thread that acquired it.
            single.ReleaseMutex();
        }
    }

    BrainTray(string id, bool openAdmin)
    {
        openOnReady = openAdmin;
        Directory.CreateDirectory(data);
        // Reads the port before any start, so an already running server recorded in runtime.json
        // is probed on its real port.
        port = ReadPort(root);
        // AutoReset events, so each WaitOne(0) in the timer consumes one signal and a single
        // request acts once.
        stopEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\BELMERELBrainTrayStop_" + id);
        showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\BELMERELBrainTrayShow_" + id);
        runningIcon = MakeIcon(Color.FromArgb(59, 215, 146)); stoppedIcon = MakeIcon(Color.FromArgb(233, 100, 115)); attentionIcon = MakeIcon(Color.FromArgb(242, 193, 82));
        icon.Icon = attentionIcon; icon.Text = "BELMEREL Brain"; icon.Visible = true;
        icon.DoubleClick += delegate { openOnReady = true; manualStop = false; StartServer(); };
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add(status); menu.Items.Add(proxy);
        status.Enabled = proxy.Enabled = false;
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Text("Admin-Panel öffnen", "Open administration"), null, delegate { openOnReady = true; manualStop = false; StartServer(); });
        menu.Items.Add(Text("Hilfe öffnen", "Open help"), null, delegate
        {
            string help = Path.Combine(root, "README.txt");
            if (File.Exists(help)) Process.Start(help);
            else MessageBox.Show(Text("Die mitgelieferte Hilfe fehlt. Bitte das installierte Update prüfen.", "The packaged help is missing. Check the installed update."), "BELMEREL Brain", MessageBoxButtons.OK, MessageBoxIcon.Information);
        });
        start.Text = Text("Server starten", "Start server"); start.Click += delegate { manualStop = false; StartServer(); }; menu.Items.Add(start);
        stop.Text = Text("Server && Caddy beenden", "Stop server && Caddy"); stop.Click += async delegate { manualStop = true; await StopServer(); }; menu.Items.Add(stop);
        menu.Items.Add(Text("Protokollordner öffnen", "Open log folder"), null, delegate { Process.Start("explorer.exe", Quote(Path.Combine(data, "logs"))); });
        menu.Items.Add(new ToolStripSeparator());
        autostart.Text = Text("Mit Windows starten", "Start with Windows"); autostart.Checked = IsAutostart(); autostart.Click += delegate { ToggleAutostart(); }; menu.Items.Add(autostart);
        menu.Items.Add(Text("Beenden (Server && Caddy)", "Quit (server && Caddy)"), null, async delegate { manualStop = true; if (await StopServer()) ExitThread(); });
        icon.ContextMenuStrip = menu;
        // Each tick checks stop before show, so a pending stop exits without starting anything.
        // The refresh that follows is skipped by its own guard if a previous one is still
        // awaiting.
        timer.Interval = 2500; timer.Tick += async delegate { if (stopEvent.WaitOne(0)) { ExitThread(); return; } if (showEvent.WaitOne(0)) { openOnReady = true; manualStop = false; StartServer(); } await Refresh(); };
        timer.Start(); StartServer();
    }

    /// <summary>
    /// Wraps the string in double quotes and backslash-escapes embedded quotes, for use in process
    /// arguments and the registry value.
    /// </summary>
    static string Quote(string s) { return "\"" + s.Replace("\"", "\\\"") + "\""; }

    /// <summary>
    /// Draws a 32x32 image of the app icon, or a cyan disc if the .ico file is absent. A 12-pixel
    /// status dot in the given colour goes in the lower-right corner, spanning 19 to 31.
    /// </summary>
    Icon MakeIcon(Color color)
    {
        using (Bitmap bmp = new Bitmap(32, 32))
        {
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                string ico = Path.Combine(root, "belmerel-brain.ico");
                if (File.Exists(ico)) { using (Icon app = new Icon(ico)) g.DrawIcon(app, new Rectangle(0, 0, 32, 32)); }
                else { using (SolidBrush mark = new SolidBrush(Color.FromArgb(16, 232, 237))) g.FillEllipse(mark, 2, 2, 28, 28); }
                using (SolidBrush brush = new SolidBrush(color)) g.FillEllipse(brush, 19, 19, 12, 12);
            }
            // GetHicon creates an unmanaged icon handle. The image is cloned into a managed Icon
            // so the handle can be destroyed right away.
            IntPtr h = bmp.GetHicon(); Icon icon = (Icon)Icon.FromHandle(h).Clone(); DestroyIcon(h); return icon;
        }
    }

    void OpenAdmin()
    {
        // Re-reads the port just before launching the browser, in case the server moved since the
        // last poll.
        port = ReadPort(root);
        Process.Start("http://127.0.0.1:" + port + "/");
    }

    void StartServer()
    {
        // A live owned process means nothing needs starting. A second caller during a start in
        // progress is dropped by the latch below.
        if (owned != null && !owned.HasExited) return;
        if (Interlocked.CompareExchange(ref starting, 1, 0) != 0) return;
        Task.Run(async delegate
        {
            // Tracks whether the finally block still owes the reset of the latch. The early
            // adoption path resets it itself and clears this flag.
            bool held = true;
            try
            {
                Dictionary<string, object> existing = await Health();
                // A healthy server found through a validated runtime.json is adopted instead of
                // starting a second one.
                if (existing != null) { Interlocked.Exchange(ref starting, 0); held = false; return; }
                Directory.CreateDirectory(Path.Combine(data, "logs"));
                string stdout = Path.Combine(data, "logs", "server.log");
                string stderr = Path.Combine(data, "logs", "server-error.log");
                // Before each start, a log over 20 MiB is renamed with a UTC timestamp suffix, so
                // every oversized generation is kept. WriteLog's own rotation keeps only one .1
                // file.
                foreach (string file in new[] { stdout, stderr }) if (File.Exists(file) && new FileInfo(file).Length > 20 * 1024 * 1024) File.Move(file, file + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                ProcessStartInfo info = new ProcessStartInfo(Compiled ? Engine : Node, Compiled ? "serve" : Quote(Entry))
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                // These variables are removed from the environment the child inherits, so the
                // server does not pick them up from the user's session.
                foreach (string variable in new[] { "NODE_OPTIONS", "NODE_PATH", "BELMEREL_TEST_FIXTURE_FILE" }) info.EnvironmentVariables.Remove(variable);
                Process process = new Process { StartInfo = info, EnableRaisingEvents = true };
                process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) WriteLog(stdout, e.Data); };
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) WriteLog(stderr, e.Data); };
                process.Exited += delegate
                {
                    // A restart-flag file means the server asked to be restarted. Both flags are
                    // deleted and a new process starts at once, without the crash back-off. A zero
                    // exit with no flag is left alone.
                    if (closing || manualStop) return;
                    string flag = Path.Combine(data, "belmerel-brain-restart.flag");
                    string stackFlag = Path.Combine(data, "belmerel-brain-restart-stack.flag");
                    if (File.Exists(flag) || File.Exists(stackFlag)) { try { File.Delete(flag); File.Delete(stackFlag); } catch { } owned = null; StartServer(); return; }
                    if (process.ExitCode != 0) Recover(process);
                };
                // Resets the watchdog state so the new process gets the longer first-start grace
                // period in Refresh.
                unhealthySince = 0;
                healthyOnce = false;
                // Assigned before Start, so the Exited handler and Refresh already see this
                // process as owned.
                owned = process;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                // A failed start leaves no owned process. The next Refresh then treats the server
                // as stopped, and a restart flag, if present, can trigger a new start.
                owned = null;
                WriteLog(Path.Combine(data, "logs", "server-error.log"), ex.Message);
            }
            finally { if (held) Interlocked.Exchange(ref starting, 0); }
        });
    }

    string recoveryNotice;
    long unhealthySince;
    bool healthyOnce;
    readonly object recoveryLock = new object();
    /// <summary>
    /// Times of recent unexpected exits, oldest first, used as a five-minute sliding window.
    /// </summary>
    readonly Queue<DateTime> crashes = new Queue<DateTime>();

    /// <summary>
    /// Handles a non-zero exit: it backs off exponentially and gives up once five crashes fall
    /// within five minutes. The notice it sets is shown and cleared by the next Refresh.
    /// </summary>
    void Recover(Process failed)
    {
        int wait;
        lock (recoveryLock)
        {
            DateTime now = DateTime.UtcNow;
            while (crashes.Count > 0 && (now - crashes.Peek()).TotalMinutes >= 5) crashes.Dequeue();
            if (crashes.Count >= 5)
            {
                WriteLog(Path.Combine(data, "logs", "server-error.log"), "Automatic recovery stopped after five failures within five minutes.");
                recoveryNotice = Text("Der Server konnte nicht stabil gestartet werden. Bitte das Protokoll prüfen.", "The server could not start reliably. Please check the log.");
                return;
            }
            crashes.Enqueue(now);
            // The delay doubles with each crash in the window: 1, 2, 4, 8 and 16 seconds. For
            // example, a third crash within five minutes gives 1000 * (1 << 2) = 4000 ms.
            wait = 1000 * (1 << (crashes.Count - 1));
        }
        WriteLog(Path.Combine(data, "logs", "server-error.log"), "Unexpected server exit " + failed.ExitCode + "; retry in " + wait + " ms.");
        recoveryNotice = Text("Der Server wurde unerwartet beendet und wird neu gestartet.", "The server stopped unexpectedly and is restarting.");
        Task.Run(async delegate
        {
            await Task.Delay(wait);
            // Skips the restart if the user stopped the server, the tray is closing, or another
            // start already replaced the failed process during the delay.
            if (closing || manualStop || !ReferenceEquals(owned, failed)) return;
            owned = null;
            StartServer();
        });
    }

    readonly object logLock = new object();

    /// <summary>
    /// Appends one line with a UTC round-trip timestamp. The lock serialises the stdout and stderr
    /// callbacks and the timer thread. Any I/O failure drops the line silently.
    /// </summary>
    void WriteLog(string file, string line)
    {
        lock (logLock)
        {
            try
            {
                if (File.Exists(file) && new FileInfo(file).Length > 20 * 1024 * 1024)
                {
                    // Keeps a single backup: a file over 20 MiB replaces any existing .1 copy.
                    if (File.Exists(file + ".1")) File.Delete(file + ".1");
                    File.Move(file, file + ".1");
                }
                File.AppendAllText(file, DateTime.UtcNow.ToString("o") + " " + line + Environment.NewLine);
            }
            catch { }
        }
    }

    /// <summary>
    /// The compiled engine takes the command word directly. With node, proxy-start maps to
    /// proxy-cli.js start and every other command maps to runtime-control.js stop-services with the
    /// quoted install path.
    /// </summary>
    Task RunCommand(string command)
    {
        return Task.Run(delegate
        {
            string argument = command;
            string executable = Engine;
            if (!Compiled)
            {
                executable = Node;
                argument = Quote(Path.Combine(root, "src", "bin", command == "proxy-start" ? "proxy-cli.js" : "runtime-control.js"))
                    + " " + (command == "proxy-start" ? "start" : "stop-services " + Quote(root));
            }
            using (Process process = Process.Start(new ProcessStartInfo(executable, argument) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = root }))
            {
                // A timeout after 25 s or a non-zero exit throws, and the exception surfaces to
                // whoever awaits the returned task.
                if (!process.WaitForExit(25000)) throw new Exception("BELMEREL stop timed out");
                if (process.ExitCode != 0) throw new Exception("BELMEREL command failed");
            }
        });
    }

    /// <summary>
    /// Returns false after showing the error as a balloon. The Quit entry exits only on true, so a
    /// failed stop keeps the tray open.
    /// </summary>
    async Task<bool> StopServer()
    {
        try { await RunCommand("stop-services"); await Refresh(); return true; }
        catch (Exception ex) { icon.ShowBalloonTip(5000, "BELMEREL Brain", ex.Message, ToolTipIcon.Error); return false; }
    }

    /// <summary>
    /// Returns the JSON body as a dictionary, or null on any network, timeout or parse failure.
    /// </summary>
    async Task<Dictionary<string, object>> Get(string route)
    {
        try
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + route);
            request.Proxy = null;
            request.Timeout = 1300;
            request.ReadWriteTimeout = 1300;
            Task<WebResponse> pending = request.GetResponseAsync();
            // The 1800 ms race bounds the wait on its own. A request that loses the race is
            // aborted and treated as unreachable.
            Task winner = await Task.WhenAny(pending, Task.Delay(1800));
            if (!ReferenceEquals(winner, pending)) { request.Abort(); return null; }
            using (WebResponse response = await pending)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return json.Deserialize<Dictionary<string, object>>(await reader.ReadToEndAsync());
        }
        catch { return null; }
    }

    /// <summary>
    /// Without a validated runtime.json no HTTP request is made and the result is null. Otherwise
    /// the recorded port is adopted before probing /admin/health.
    /// </summary>
    Task<Dictionary<string, object>> Health()
    {
        int adoptedPort;
        if (!OwnedPort(root, out adoptedPort)) return Task.FromResult<Dictionary<string,object>>(null);
        port = adoptedPort;
        return Get("/admin/health");
    }

    /// <summary>
    /// On any failure, port is left at 0 and the result is false.
    /// </summary>
    static bool OwnedPort(string root, out int port)
    {
        port = 0;
        try
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("APPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BELMEREL-Brain-Native", "runtime.json");
            var runtime = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            using (Process owner = Process.GetProcessById(Convert.ToInt32(runtime["pid"])))
            {
                // The runtime file counts only if its pid is alive, runs this install's engine
                // executable or bundled node runtime and the file was written no earlier than five
                // seconds before that process started, so a stale file whose pid was reused is
                // rejected. Any read, parse or access failure yields false.
                string module = owner.MainModule.FileName;
                if (owner.HasExited || !(String.Equals(module, Path.Combine(root, "belmerel-brain.exe"), StringComparison.OrdinalIgnoreCase) || String.Equals(module, Path.Combine(root, "runtime", "node.exe"), StringComparison.OrdinalIgnoreCase))
                    || File.GetLastWriteTimeUtc(path) < owner.StartTime.ToUniversalTime().AddSeconds(-5)) return false;
                int candidate = Convert.ToInt32(runtime["adminPort"]);
                // Ports below 1024 or above 65535 are rejected, the same range ReadPort accepts.
                if (candidate < 1024 || candidate > 65535) return false;
                port = candidate;
                return true;
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// runtime.json wins when it validates. Otherwise the default is overridden first by the
    /// install config and then by the per-user config. For example, install 19000 with user 80
    /// gives 19000, because 80 is out of range and ignored.
    /// </summary>
    static int ReadPort(string root)
    {
        int value;
        if (OwnedPort(root, out value)) return value;
        value = 18790;
        foreach (string path in new[] {
            Path.Combine(root, "config.json"),
            Path.Combine(Environment.GetEnvironmentVariable("APPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BELMEREL-Brain-Native", "config.json") })
        {
            try
            {
                var config = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
                if (config.ContainsKey("adminPort")) { int candidate = Convert.ToInt32(config["adminPort"]); if (candidate >= 1024 && candidate <= 65535) value = candidate; }
            }
            catch { }
        }
        return value;
    }

    async Task Refresh()
    {
        // Prevents overlapping refreshes, since the async timer handler can fire again while a
        // previous refresh is still awaiting HTTP calls.
        if (checking || closing) return;
        checking = true;
        try
        {
            // The exchange reads and clears the notice in one step, so a notice set by Recover on
            // another thread is shown once.
            string notice = Interlocked.Exchange(ref recoveryNotice, null);
            if (notice != null) icon.ShowBalloonTip(5000, "BELMEREL Brain", notice, ToolTipIcon.Warning);
            Dictionary<string, object> health = await Health();
            bool running = health != null;
            bool valid = false;
            long now = Stopwatch.GetTimestamp();
            // Watchdog timing: the first unhealthy poll records a Stopwatch timestamp, and elapsed
            // seconds are the tick difference divided by Frequency. A live owned process is killed
            // after 300 s without response if it was never healthy, or after 60 s once it has
            // been. Its Exited handler decides what happens next.
            if (running) { healthyOnce = true; unhealthySince = 0; }
            else if (!manualStop && owned != null && !owned.HasExited)
            {
                if (unhealthySince == 0) unhealthySince = now;
                if ((double)(now - unhealthySince) / Stopwatch.Frequency > (healthyOnce ? 60 : 300))
                {
                    WriteLog(Path.Combine(data, "logs", "server-error.log"), "Watchdog: owned server remained unresponsive; restarting process.");
                    try { owned.Kill(); } catch (Exception ex) { WriteLog(Path.Combine(data, "logs", "server-error.log"), ex.Message); }
                    // Restarts the timer rather than clearing it, so a process that ignores Kill
                    // is retried only after another full grace period.
                    unhealthySince = now;
                }
            }
            // The license counts as valid only when health.license is an object whose valid field
            // converts to true.
            if (running && health.ContainsKey("license") && health["license"] is Dictionary<string, object>) valid = ((Dictionary<string, object>)health["license"]).ContainsKey("valid") && Convert.ToBoolean(((Dictionary<string, object>)health["license"])["valid"]);
            // With nothing running and no owned process, a leftover restart flag still triggers a
            // start, for example after a flagged restart whose process failed to spawn.
            if (!running && !manualStop && (owned == null || owned.HasExited)) { string flag = Path.Combine(data, "belmerel-brain-restart.flag"), stackFlag = Path.Combine(data, "belmerel-brain-restart-stack.flag"); if (File.Exists(flag) || File.Exists(stackFlag)) { try { File.Delete(flag); File.Delete(stackFlag); } catch { } StartServer(); } }
            // The connections route is queried only when health answered. Caddy is shown as
            // running only if caddy.running converts to true.
            Dictionary<string, object> connections = running ? await Get("/admin/connections") : null;
            bool proxyRunning = connections != null && connections.ContainsKey("caddy") && connections["caddy"] is Dictionary<string, object> && ((Dictionary<string, object>)connections["caddy"]).ContainsKey("running") && Convert.ToBoolean(((Dictionary<string, object>)connections["caddy"])["running"]);
            bool kernelReady = running && health.ContainsKey("kernel") && health["kernel"] is Dictionary<string, object> && Convert.ToString(((Dictionary<string, object>)health["kernel"])["state"]) == "ready";
            // Kernel problems take priority over license problems in the status text.
            string state = running && !kernelReady ? Text("Verwaltung aktiv · Kernel prüfen", "Admin active · check kernel")
                : running ? (valid ? Text("Server aktiv", "Server active") : Text("Server aktiv · Lizenz prüfen", "Server active · check license"))
                : Text("Server gestoppt", "Server stopped");
            // The awaits above may overlap shutdown, and ExitThreadCore disposes the icon, so
            // nothing touches the UI once closing is set.
            if (closing) return;
            string line = state + "; Caddy=" + proxyRunning;
            // status.log gets a line only when the status text or the Caddy state changes.
            if (line != lastStatus) { lastStatus = line; Directory.CreateDirectory(Path.Combine(data, "logs")); WriteLog(Path.Combine(data, "logs", "status.log"), line); }
            icon.Text = "BELMEREL Brain – " + state;
            // The icon is green only when the server is running, licensed and its kernel is ready;
            // amber when it is running with either problem; red when it is stopped.
            icon.Icon = running ? (valid && kernelReady ? runningIcon : attentionIcon) : stoppedIcon;
            status.Text = state;
            if (running && openOnReady) { openOnReady = false; OpenAdmin(); }
            proxy.Text = "Caddy: " + (proxyRunning ? Text("aktiv", "active") : Text("gestoppt", "stopped"));
            start.Enabled = !running;
            // Stop stays available while only Caddy runs, because the stop command ends both.
            stop.Enabled = running || proxyRunning;
        }
        finally { checking = false; }
    }

    /// <summary>
    /// Autostart counts as on only if the per-user Run value equals the quoted executable path plus
    /// --background exactly; any other value reads as off.
    /// </summary>
    bool IsAutostart()
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            return key != null && Convert.ToString(key.GetValue("BELMEREL Brain")) == Quote(Application.ExecutablePath) + " --background";
    }

    void ToggleAutostart()
    {
        // CreateSubKey opens the Run key or creates it. The checkbox is then re-read from the
        // registry rather than simply flipped.
        try { using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) { if (IsAutostart()) key.DeleteValue("BELMEREL Brain", false); else key.SetValue("BELMEREL Brain", Quote(Application.ExecutablePath) + " --background"); } autostart.Checked = IsAutostart(); }
        catch (Exception ex) { icon.ShowBalloonTip(5000, "BELMEREL Brain", ex.Message, ToolTipIcon.Error); }
    }

    protected override void ExitThreadCore()
    {
        // Setting closing first makes the Exited handler, Recover and Refresh stand down. Exiting
        // through here leaves any server process running; only the Quit entry stops the services
        // first.
        closing = true; timer.Stop(); icon.Visible = false; icon.Dispose(); stopEvent.Dispose(); showEvent.Dispose();
        runningIcon.Dispose(); stoppedIcon.Dispose(); attentionIcon.Dispose(); base.ExitThreadCore();
    }
}
