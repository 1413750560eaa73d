using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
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
