using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Empties the temporary folder that holds the per-user folders for each test, puts stubs/ on
/// PATH, and makes packages and installed copies.
/// </summary>
static class Sandbox
{
    /// <summary>tests.runsettings sets XDG_DATA_HOME and XDG_CONFIG_HOME inside this folder.</summary>
    public const string Home = "/tmp/implosive-tests";

    static Sandbox()
    {
        if (Environment.GetEnvironmentVariable("XDG_DATA_HOME") != Home + "/data") throw new InvalidOperationException("Run the tests with tests.runsettings.");
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs")) + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>Empties Home and returns a new package root inside it.</summary>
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
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(form => form.Visible).ToList())
                {
                    int index = answers.FindIndex(answer => answer.Key == form.Text);
                    if (index < 0) continue;
                    Action<Form> fill = answers[index].Value;
                    answers.RemoveAt(index);
                    fill(form);
                }
                if (done() || clock.Elapsed.TotalSeconds > 60) context.ExitThread();
            };
            timer.Start();
            // Application.Run gives back, when it returns, the context it found (the test
            // framework's), so each loop sets the windows' own again: their awaits then continue
            // on this thread, as in the program's one loop, and not on the thread pool.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Application.Run(context);
        }
        Assert.True(done(), "Timed out waiting for the window.");
    }

    static readonly List<KeyValuePair<string, Action<Form>>> answers = new List<KeyValuePair<string, Action<Form>>>();

    /// <summary>While Until runs, the next window with this title that opens is handed to fill.</summary>
    public static void Answer(string title, Action<Form> fill)
    {
        answers.Add(new KeyValuePair<string, Action<Form>>(title, fill));
    }

    /// <summary>Types each value into the field of that accessible name, then presses OK.</summary>
    public static void Fill(Form form, params string[] fields)
    {
        for (int i = 0; i < fields.Length; i += 2)
        {
            Control field = All(form).Single(control => control.AccessibleName == fields[i]);
            if (field is ComboBox) ((ComboBox)field).SelectedItem = fields[i + 1]; else field.Text = fields[i + 1];
        }
        (form.AcceptButton as Button ?? Button(form, "OK")).PerformClick();
    }

    /// <summary>Shows a window whose awaits continue on its own message loop, as under Application.Run.</summary>
    public static T Show<T>(T form) where T : Form
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        form.Show();
        return form;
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
