// Stand-in for BELMEREL Brain's elevated installation package, which is not part of this repository.
// Run as "/S /TERMS_SHA256=<digest> /D=<folder>", it copies the app folder named by the environment
// variable BELMEREL_APP_DIR into <folder> and writes manifest.json there, listing every installed file
// with its SHA-256. /D= comes last, unquoted, and its folder may hold spaces.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

static class InstallWorker
{
    static string HashFile(string file)
    {
        using (SHA256 hash = SHA256.Create())
        using (FileStream stream = File.OpenRead(file))
            return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    static int Main(string[] args)
    {
        string app = Environment.GetEnvironmentVariable("BELMEREL_APP_DIR");
        int folderAt = Array.FindIndex(args, a => a.StartsWith("/D=", StringComparison.OrdinalIgnoreCase));
        string terms = args.Select(a => a.StartsWith("/TERMS_SHA256=", StringComparison.OrdinalIgnoreCase) ? a.Substring(14) : null).FirstOrDefault(a => a != null);
        if (string.IsNullOrEmpty(app) || !Directory.Exists(app) || folderAt < 0) { Console.Error.WriteLine("Usage: BELMEREL_APP_DIR=<app folder> /S /TERMS_SHA256=<digest> /D=<folder>"); return 2; }
        app = Path.GetFullPath(app).TrimEnd(Path.DirectorySeparatorChar);
        if (terms != HashFile(Path.Combine(app, "legal", "SOFTWARE-LICENSE.txt"))) { Console.Error.WriteLine("The terms digest does not match this package."); return 3; }
        string target = string.Join(" ", args.Skip(folderAt)).Substring(3);
        var files = new System.Collections.Generic.List<object>();
        foreach (string file in Directory.GetFiles(app, "*", SearchOption.AllDirectories))
        {
            string path = file.Substring(app.Length + 1), installed = Path.Combine(target, path);
            Directory.CreateDirectory(Path.GetDirectoryName(installed));
            File.Copy(file, installed, true);
            files.Add(new { path = path.Replace(Path.DirectorySeparatorChar, '/'), sha256 = HashFile(installed) });
        }
        File.WriteAllText(Path.Combine(target, "manifest.json"), new JavaScriptSerializer().Serialize(new { files }));
        return 0;
    }
}
