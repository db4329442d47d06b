// Stand-in for the BELMEREL Brain server (belmerel-brain.exe), which is not part of this repository.
// "serve" answers the admin routes that the tray reads. It stands in for the licence check too and
// always refuses (license.valid false), and it runs no Caddy. "stop-services" stops the server that
// runtime.json names.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

static class BrainServer
{
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    // Inside a bundle the AppDomain's BaseDirectory is not the exe's folder; the main module is.
    static readonly string exe = Process.GetCurrentProcess().MainModule.FileName;
    static readonly string data = Path.Combine(Environment.GetEnvironmentVariable("APPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BELMEREL-Brain-Native");
    static readonly string runtime = Path.Combine(data, "runtime.json");

    static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "serve") return Serve();
        if (args.Length == 1 && args[0] == "stop-services") return StopServices();
        Console.Error.WriteLine("Usage: belmerel-brain serve | stop-services");
        return 2;
    }

    /// <summary>
    /// The same order as the tray's ReadPort: config.json beside the exe, then the per-user one,
    /// where the later valid value overrides; 18790 by default.
    /// </summary>
    static int Port()
    {
        int port = 18790;
        foreach (string path in new[] { Path.Combine(Path.GetDirectoryName(exe), "config.json"), Path.Combine(data, "config.json") })
        {
            try
            {
                int candidate = Convert.ToInt32(json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path))["adminPort"]);
                if (candidate >= 1024 && candidate <= 65535) port = candidate;
            }
            catch { }
        }
        return port;
    }

    static int Serve()
    {
        int port = Port();
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Directory.CreateDirectory(data);
        File.WriteAllText(runtime, json.Serialize(new { pid = Process.GetCurrentProcess().Id, adminPort = port }));
        Console.WriteLine("BELMEREL Brain server stand-in listening on http://127.0.0.1:" + port + "/");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string route = context.Request.Url.AbsolutePath, type = "application/json", body;
            if (route == "/admin/health") body = json.Serialize(new { kernel = new { state = "ready" }, license = new { valid = false } });
            else if (route == "/admin/connections") body = json.Serialize(new { caddy = new { running = false } });
            else if (route == "/") { type = "text/html; charset=utf-8"; body = "<!DOCTYPE html><title>BELMEREL Brain</title><h1>BELMEREL Brain administration</h1><p>Server active on port " + port + ". No valid license.</p>"; }
            else { context.Response.StatusCode = 404; body = "{}"; }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = type;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Exits 0 when the server is stopped or none of this install runs, 1 when it could not be stopped.
    /// </summary>
    static int StopServices()
    {
        Process server;
        try
        {
            server = Process.GetProcessById(Convert.ToInt32(json.Deserialize<Dictionary<string, object>>(File.ReadAllText(runtime))["pid"]));
            if (!string.Equals(server.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase)) return 0;
        }
        catch { return 0; }
        try
        {
            // SIGKILL cannot be refused. Mono cannot wait for a process that is not its child.
            server.Kill();
            File.Delete(runtime);
            return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
    }
}
