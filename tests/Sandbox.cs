using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Points the per-user folders (XDG_DATA_HOME, XDG_CONFIG_HOME) at one temporary folder before
/// Catalog reads them, puts stubs/ on PATH, empties the folder for each test, and makes packages
/// and installed copies.
/// </summary>
static class Sandbox
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "implosive-tests-" + Guid.NewGuid().ToString("N"));

    static Sandbox()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs")) + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>Call from a test class constructor, before its test touches Catalog.</summary>
    public static string Root()
    {
        if (Directory.Exists(Home)) Directory.Delete(Home, true);
        return Directory.CreateDirectory(Path.Combine(Home, "root")).FullName;
    }

    /// <summary>A plug-in package or library archive holding each product's bundle at the version.</summary>
    public static string Vst(string path, string version, params string[] products)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (string product in products)
            {
                Write(zip, product + ".vst3/Contents/Resources/moduleinfo.json", "{\"Version\": \"" + version + "\"}");
                Write(zip, product + ".vst3/Contents/x86_64-win/" + product + ".vst3", "binary " + version);
            }
        return path;
    }

    public static void Write(ZipArchive zip, string entry, string text)
    {
        using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(text);
    }

    /// <summary>An installed folder bundle inside folder; returns its path.</summary>
    public static string Bundle(string folder, string product, string version)
    {
        string bundle = Path.Combine(folder, product + ".vst3");
        Directory.CreateDirectory(Path.Combine(bundle, "Contents", "Resources"));
        Directory.CreateDirectory(Path.Combine(bundle, "Contents", "x86_64-win"));
        File.WriteAllText(Path.Combine(bundle, "Contents", "Resources", "moduleinfo.json"), "{\"Version\": \"" + version + "\"}");
        File.WriteAllText(Path.Combine(bundle, "Contents", "x86_64-win", product + ".vst3"), "binary " + version);
        return bundle;
    }

    public static ProductState State(string root, string product, bool preferVstArchives = false)
    {
        return Array.Find(Catalog.Scan(root, preferVstArchives), state => state.Product.Name == product);
    }

    /// <summary>A shell script saved under an installer's name; Mono starts it like an exe.</summary>
    public static string Script(string path, string body)
    {
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        return path;
    }
}

/// <summary>Drives windows as a user does: pumps their messages, finds their controls.</summary>
static class Ui
{
    /// <summary>
    /// Runs a message loop, as Application.Run does for the program, until done holds, for at most
    /// a minute. (DoEvents would not return while the gallery animates.)
    /// </summary>
    public static void Until(Func<bool> done)
    {
        var context = new ApplicationContext();
        Stopwatch clock = Stopwatch.StartNew();
        using (var timer = new System.Windows.Forms.Timer { Interval = 20 })
        {
            timer.Tick += delegate { if (done() || clock.Elapsed.TotalSeconds > 60) context.ExitThread(); };
            timer.Start();
            Application.Run(context);
        }
        Assert.True(done(), "Timed out waiting for the window.");
    }

    public static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    public static IEnumerable<Control> All(Control parent)
    {
        return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
    }

    /// <summary>The visible, enabled button with this text, or null.</summary>
    public static Button Button(Control parent, string text)
    {
        return All(parent).OfType<Button>().FirstOrDefault(button => button.Text == text && button.Visible && button.Enabled);
    }

    /// <summary>The button with this text in a product's row of the main window, or null.</summary>
    public static Button Row(Form window, string product, string text)
    {
        Control[] rows = window.Controls.Find(product, true);
        return rows.Length == 0 ? null : Button(rows[0], text);
    }
}
