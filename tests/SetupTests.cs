using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SetupTests
{
    internal static T Field<T>(object target, string name)
    {
        return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }

    internal static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "belmerel-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    internal static BelmerelSetup OpenWizard(string folder)
    {
        var setup = (BelmerelSetup)Activator.CreateInstance(typeof(BelmerelSetup), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { new[] { "/D=" + folder } }, null);
        setup.Show();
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
        Assert.Equal(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../001_part/BelmerelTerms.txt")), Field<RichTextBox>(setup, "terms").Text);
        Assert.False(next.Enabled);
        next.PerformClick();
        Assert.Equal(1, Field<int>(setup, "page"));
        Field<CheckBox>(setup, "agree").Checked = true;
        Assert.True(next.Enabled);
        next.PerformClick();
        TextBox destination = Field<TextBox>(setup, "destination");
        Assert.Equal(folder, destination.Text);
        destination.Text = "relative";
        next.PerformClick();
        Assert.Equal("Choose a full installation folder path.", Field<Label>(setup, "error").Text);
        back.PerformClick();
        next.PerformClick();
        Assert.Equal(2, Field<int>(setup, "page"));
        Assert.Equal("relative", destination.Text);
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
        Assert.Equal("Choose a full installation folder path.", Assert.Throws<IOException>(() => BelmerelSetup.ValidateDirectory(" ")).Message);
        Assert.Equal("Choose a full installation folder path.", Assert.Throws<IOException>(() => BelmerelSetup.ValidateDirectory("Brain")).Message);
        Assert.Equal("This folder contains other files. Choose an empty folder or the existing BELMEREL Brain folder.", Assert.Throws<IOException>(() => BelmerelSetup.ValidateDirectory(foreign)).Message);
        Assert.Equal("Choose a folder, not a file.", Assert.Throws<IOException>(() => BelmerelSetup.ValidateDirectory(file)).Message);
        Assert.Equal(earlier, BelmerelSetup.ValidateDirectory(earlier + Path.DirectorySeparatorChar));
        Assert.Equal(Path.Combine(root, "new"), BelmerelSetup.ValidateDirectory(Path.Combine(root, "new")));
    }
}
