/*
 * Tests drive the setup wizard in this process through reflection and run the built setup
 * executable as a child process for silent installs. Private form fields are read by name with
 * Field, so renaming a field in the wizard breaks these tests without any compile error. Each test
 * makes its own folders under the temp directory, and the wizard is always started with a /D=
 * argument that presets the install folder. Wizard pages are counted from 0, and the tests step
 * them in order: 1 shows the terms, 2 the folder, 3 the running install and 4 the finish page.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SetupTests
{
    /// <summary>
    /// Looks up a non-public instance field on the runtime type and casts its value. An unknown
    /// name makes GetField return null, so the call fails with a NullReferenceException rather than
    /// a clear message.
    /// </summary>
    internal static T Field<T>(object target, string name)
    {
        return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }

    internal static string NewFolder()
    {
        // The GUID in "N" format gives 32 hex digits without hyphens, so every call gets a new
        // empty folder. The folders are never deleted.
        string folder = Path.Combine(Path.GetTempPath(), "belmerel-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    internal static BelmerelSetup OpenWizard(string folder)
    {
        // The wizard's constructor is not public, so it is created through reflection with a
        // single string[] argument holding the preset folder.
        var setup = (BelmerelSetup)Activator.CreateInstance(typeof(BelmerelSetup), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { new[] { "/D=" + folder } }, null);
        setup.Show();
        // Pumping messages once lets load and shown handlers run before the test clicks any
        // button.
        Application.DoEvents();
        return setup;
    }

    [Fact]
    public void WizardGatesTheFolderPageBehindAcceptanceAndKeepsTypedFolder()
    {
        string folder = Path.Combine(NewFolder(), "Brain");
        BelmerelSetup setup = OpenWizard(folder);
        Button next = Field<Button>(setup, "next"), back = Field<Button>(setup, "back");
        next.PerformClick();
        Assert.Equal(1, Field<int>(setup, "page"));
        Assert.Equal(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../BELMEREL-Brain-Setup/BelmerelTerms.txt")), Field<RichTextBox>(setup, "terms").Text);
        Assert.False(next.Enabled);
        // PerformClick does nothing while the button is disabled, so the page has to stay at 1.
        next.PerformClick();
        Assert.Equal(1, Field<int>(setup, "page"));
        Field<CheckBox>(setup, "agree").Checked = true;
        Assert.True(next.Enabled);
        next.PerformClick();
        TextBox destination = Field<TextBox>(setup, "destination");
        Assert.Equal(folder, destination.Text);
        destination.Text = "relative";
        // A relative path is refused, the error label is set and the wizard stays on page 2.
        next.PerformClick();
        Assert.Equal("Choose a full installation folder path.", Field<Label>(setup, "error").Text);
        // Going back and forward again must keep the text the user typed, not reset it to the /D=
        // folder.
        back.PerformClick();
        next.PerformClick();
        Assert.Equal(2, Field<int>(setup, "page"));
        Assert.Equal("relative", destination.Text);
        // Closing before the install starts records result code 1 and a cancel entry in the JSON
        // action log.
        setup.Close();
        Assert.Equal(1, Field<int>(setup, "resultCode"));
        string log = File.ReadAllText(Field<string>(setup, "logFile"));
        foreach (string action in new[] { "opened", "page-shown", "terms-accepted", "directory-rejected", "cancelled-before-commit" })
            Assert.Contains("\"action\":\"" + action + "\"", log);
    }

    [Fact]
    public void ValidateDirectoryRejectsBlankRelativeForeignAndFilePaths()
    {
        string root = NewFolder(), foreign = Path.Combine(root, "foreign"), earlier = Path.Combine(root, "earlier"), file = Path.Combine(root, "file.txt");
        Directory.CreateDirectory(foreign); File.WriteAllText(Path.Combine(foreign, "notes.txt"), "x"); File.WriteAllText(file, "x");
        Directory.CreateDirectory(earlier);
        File.WriteAllText(Path.Combine(earlier, "package.json"), "{\"name\":\"belmerel-brain\",\"version\":\"1.6.12\"}");
        File.WriteAllText(Path.Combine(earlier, "belmerel-brain.exe"), ""); File.WriteAllText(Path.Combine(earlier, "manifest.json"), "{}");
        // A whitespace-only path and a relative path both fail with the same full-path message.
        Assert.Equal("Choose a full installation folder path.", Assert.Throws<IOException>(() => BelmerelSetup.ValidateDirectory(" ")).Message);
        Assert.Equal("Choose a full installation folder path.", Assert.Throws<IOException>(() => BelmerelSetup.ValidateDirectory("Brain")).Message);
        Assert.Equal("This folder contains other files. Choose an empty folder or the existing BELMEREL Brain folder.", Assert.Throws<IOException>(() => BelmerelSetup.ValidateDirectory(foreign)).Message);
        Assert.Equal("Choose a folder, not a file.", Assert.Throws<IOException>(() => BelmerelSetup.ValidateDirectory(file)).Message);
        // A folder with the package.json, exe and manifest of an earlier install is accepted, and
        // its trailing separator is stripped from the returned path.
        Assert.Equal(earlier, BelmerelSetup.ValidateDirectory(earlier + Path.DirectorySeparatorChar));
        // A folder that does not exist yet is accepted and returned unchanged.
        Assert.Equal(Path.Combine(root, "new"), BelmerelSetup.ValidateDirectory(Path.Combine(root, "new")));
    }

    static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Uses the name of the test output folder's parent so that the tray path follows the same
    /// build layout as the tests, under the tray project's net48 folder.
    /// </summary>
    static readonly string app = Path.GetFullPath(Path.Combine(bin, "../../../../BELMEREL-Brain-Tray/bin", new DirectoryInfo(bin).Parent.Name, "net48"));

    static int RunSetup(string settings, params string[] args)
    {
        // Each argument is wrapped in quotes, because the install folder in the silent test
        // contains a space ("a b").
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "BELMEREL-Brain-Setup.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
        // The environment variables point the setup at the tray build output and make it keep its
        // settings under the test's own folder.
        start.EnvironmentVariables["BELMEREL_APP_DIR"] = app;
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = settings;
        using (Process setup = Process.Start(start)) { setup.WaitForExit(); return setup.ExitCode; }
    }

    [Fact]
    public void SilentInstallVerifiesTheAppAndExitsWithItsCodes()
    {
        string settings = NewFolder(), folder = Path.Combine(NewFolder(), "a b", "Brain");
        // A silent install that is given the expected terms digest exits with 0, installs the tray
        // exe and manifest, and records the digest in the acceptance file.
        Assert.Equal(0, RunSetup(settings, "/S", "/TERMS_SHA256=" + SetupBuild.TermsSha256, "/D=" + folder));
        Assert.True(File.Exists(Path.Combine(folder, "BELMEREL-Brain-Tray.exe")) && File.Exists(Path.Combine(folder, "manifest.json")));
        Assert.Contains(SetupBuild.TermsSha256, File.ReadAllText(Path.Combine(settings, "BELMEREL-Brain-Native", "license-terms-acceptance.json")));
        // An all-zero digest must exit with 18. The settings folder is reused here, so the earlier
        // acceptance file must not let this run pass.
        Assert.Equal(18, RunSetup(settings, "/S", "/TERMS_SHA256=" + new string('0', 64), "/D=" + Path.Combine(NewFolder(), "Brain")));
        // A relative /D= folder exits with 2.
        Assert.Equal(2, RunSetup(settings, "/S", "/TERMS_SHA256=" + SetupBuild.TermsSha256, "/D=Brain"));
    }

    [Fact]
    public void WizardInstallsAndFinishStartsTheInstalledTray()
    {
        string settings = NewFolder(), folder = Path.Combine(NewFolder(), "Brain"), runtime = Path.Combine(settings, "BELMEREL-Brain-Native", "runtime.json");
        // The wizard runs inside the test process, so these variables are set on this process
        // itself rather than on a child process.
        Environment.SetEnvironmentVariable("BELMEREL_APP_DIR", app);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", settings);
        Environment.SetEnvironmentVariable("APPDATA", settings);
        BelmerelSetup setup = OpenWizard(folder);
        Button next = Field<Button>(setup, "next");
        next.PerformClick();
        Field<CheckBox>(setup, "agree").Checked = true;
        next.PerformClick();
        next.PerformClick();
        Assert.Equal(3, Field<int>(setup, "page"));
        // Page 3 lasts as long as the install does. The test waits up to 60 seconds, pumping
        // messages, until the page changes.
        TrayTests.Until(() => Field<int>(setup, "page") != 3, 60);
        Assert.Equal(4, Field<int>(setup, "page"));
        Assert.True(File.Exists(Path.Combine(settings, "BELMEREL-Brain-Native", "license-terms-acceptance.json")));
        try
        {
            next.PerformClick();
            Assert.Equal(0, Field<int>(setup, "resultCode"));
            // The runtime file appears only when the tray started by the finish button has brought
            // its server up.
            TrayTests.Until(() => File.Exists(runtime), 30);
        }
        finally
        {
            // The finally block kills the tray by matching its installed path and stops the
            // installed services, so that no server keeps running after the test.
            Process.Start("pkill", "-f " + Path.Combine(folder, "BELMEREL-Brain-Tray.exe")).WaitForExit();
            Process.Start(Path.Combine(folder, "belmerel-brain.exe"), "stop-services").WaitForExit();
        }
    }

    [Fact]
    public void InstalledFileCheckRejectsVersionDigestEscapingPathAndLicense()
    {
        string folder = NewFolder(), license = Path.Combine(folder, "legal", "SOFTWARE-LICENSE.txt"), package = Path.Combine(folder, "package.json");
        Directory.CreateDirectory(Path.GetDirectoryName(license));
        File.Copy(Path.Combine(app, "legal", "SOFTWARE-LICENSE.txt"), license);
        File.WriteAllText(package, "{\"name\":\"belmerel-brain\",\"version\":\"1.6.12\"}");
        MethodInfo verify = typeof(BelmerelSetup).GetMethod("VerifyInstalledFiles", BindingFlags.Static | BindingFlags.NonPublic);
        // Writes a manifest listing the given entries and runs the check on it. It returns null
        // when the check passes, otherwise the inner message, because Invoke wraps any thrown
        // exception in TargetInvocationException.
        Func<string, string> check = entries =>
        {
            File.WriteAllText(Path.Combine(folder, "manifest.json"), "{\"files\":[" + entries + "]}");
            try { verify.Invoke(null, new object[] { folder }); return null; }
            catch (TargetInvocationException exception) { return exception.InnerException.Message; }
        };
        // The copied license file's SHA-256 equals SetupBuild.TermsSha256, so this entry passes.
        string license256 = "{\"path\":\"legal/SOFTWARE-LICENSE.txt\",\"sha256\":\"" + SetupBuild.TermsSha256 + "\"}";
        Assert.Null(check(license256));
        Assert.Equal("An installed file did not pass its file check.", check(license256.Replace(SetupBuild.TermsSha256, new string('0', 64))));
        // A path that climbs out of the install folder fails the check, whatever digest it gives.
        Assert.Equal("An installed file did not pass its file check.", check("{\"path\":\"../x\",\"sha256\":\"0\"}"));
        File.AppendAllText(license, " ");
        // With an empty file list the license is still compared on its own, so one added space
        // makes the check fail.
        Assert.Equal("The installed license terms do not match the accepted terms.", check(""));
        File.WriteAllText(package, "{\"name\":\"belmerel-brain\",\"version\":\"1.6.11\"}");
        // The license is still altered here, yet the version message comes back, so the version is
        // checked before the license.
        Assert.Equal("The installed version could not be confirmed.", check(""));
    }
}
