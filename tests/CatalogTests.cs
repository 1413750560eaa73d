/*
 * Checks Catalog against packages and installed copies that Sandbox builds on disk. It covers
 * which release and action Scan picks for each product, installing from zip, exe and msi, rollback
 * when a target fails, removing plug-ins and the factory library, and the update check for the
 * center itself. After each step a test reads the state again through Sandbox.State rather than
 * reusing the state it acted on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

public class CatalogTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this empties the shared home folder before
    /// every test and gives that test a fresh package root.
    /// </summary>
    readonly string root = Sandbox.Root();

    [Fact]
    public void ScanPairsPackagesFromTheRootSubfoldersAndLibraryWithInstalledCopies()
    {
        // Three packages sit in three places: a zip at the root, one two folders down, and a
        // library archive in another subfolder; the test expects Scan to find all of them.
        Sandbox.Vst(Path.Combine(root, "Install Implosive Strike 1.2.zip"), "1.2", "Implosive Strike");
        Sandbox.Vst(Path.Combine(root, "ID VSTs", "Tape", "Implosive Tape VST3 2.0.zip"), "2.0", "Implosive Tape");
        // The library archive also carries Tape at 3.0, so Tape has two candidates, 2.0 and 3.0,
        // and the test expects the newer 3.0 to be chosen.
        Sandbox.Vst(Path.Combine(root, "ID", "Implosive VST Library.zip"), "3.0", "Implosive Hallway", "Implosive Tape");
        // Tape at 1.0 is older than its 3.0 release, which gives Update; Hallway at 3.0 equals its
        // release, which gives Reinstall.
        Sandbox.Bundle(Catalog.UserVst, "Implosive Tape", "1.0");
        Sandbox.Bundle(Catalog.UserVst, "Implosive Hallway", "3.0");
        // An empty file under the DAW executable's name is all the DAW gets here, and the test
        // expects Scan to offer Open for it.
        Directory.CreateDirectory(Catalog.DawDirectory);
        File.WriteAllText(Path.Combine(Catalog.DawDirectory, "ImplosiveDAW.exe"), "");

        Dictionary<string, ProductState> states = Catalog.Scan(root).ToDictionary(state => state.Product.Name);

        // Every product gets a state, including products with no package, such as Grain Shift and
        // the one-shots, whose Action is null.
        Assert.Equal(Catalog.Products.Length, states.Count);
        Assert.Equal("Install", states["Implosive Strike"].Action);
        // The test expects three parts, because Version(1, 2) would not be equal: its build part
        // is -1, not 0.
        Assert.Equal(new Version(1, 2, 0), states["Implosive Strike"].Release.Version);
        Assert.Equal("Update", states["Implosive Tape"].Action);
        Assert.Equal(new Version(3, 0, 0), states["Implosive Tape"].Release.Version);
        Assert.Equal("Reinstall", states["Implosive Hallway"].Action);
        Assert.True(states["Implosive Hallway"].Release.LibraryArchive);
        Assert.Equal("Open", states["Implosive DAW"].Action);
        Assert.Null(states["Implosive Grain Shift"].Action);
        Assert.Null(states["Implosive Factory One-Shots"].Action);
    }

    [Fact]
    public void ZipInstallsIntoTheUserFolderThenUpdatesThatCopy()
    {
        Sandbox.Vst(Path.Combine(root, "Implosive Strike 1.0.zip"), "1.0", "Implosive Strike");
        // For a zip, Install returns null once it is done; the exe and msi test below gets a
        // process back instead.
        Assert.Null(Catalog.Install(Sandbox.State(root, "Implosive Strike")));
        ProductState installed = Sandbox.State(root, "Implosive Strike");
        // With no copy installed yet, the only install target is the bundle in the user VST3
        // folder.
        Assert.Equal(new[] { Path.Combine(Catalog.UserVst, "Implosive Strike.vst3") }, installed.InstalledPaths);
        Assert.Equal("Reinstall", installed.Action);

        Sandbox.Vst(Path.Combine(root, "Implosive Strike 1.1.zip"), "1.1", "Implosive Strike");
        Catalog.Install(Sandbox.State(root, "Implosive Strike"));
        Assert.Equal(new Version(1, 1, 0), Sandbox.State(root, "Implosive Strike").InstalledVersion);
    }

    [Fact]
    public void AFailedTargetACopyInUseAndABadArchiveLeaveEveryCopyAsItWas()
    {
        // Two 1.0 copies of Strike are made: a real one in the user folder, and one outside every
        // plug-in root that is reached through a symbolic link made in PluginRoots[3] with ln.
        string user = Sandbox.Bundle(Catalog.UserVst, "Implosive Strike", "1.0");
        string elsewhere = Sandbox.Bundle(Path.Combine(Sandbox.Home, "elsewhere"), "Implosive Strike", "1.0");
        Directory.CreateDirectory(Catalog.PluginRoots[3]);
        System.Diagnostics.Process.Start("ln", "-s \"" + elsewhere + "\" \"" + Path.Combine(Catalog.PluginRoots[3], "Implosive Strike.vst3") + "\"").WaitForExit();
        Sandbox.Vst(Path.Combine(root, "Implosive Strike 2.0.zip"), "2.0", "Implosive Strike");

        // The user copy is swapped in first, then the linked copy is refused and the user copy rolled back.
        IOException linked = Assert.Throws<IOException>(() => Catalog.Install(Sandbox.State(root, "Implosive Strike")));
        Assert.Contains("linked path", linked.Message);
        Assert.Equal(new Version(1, 0, 0), Sandbox.State(root, "Implosive Strike").InstalledVersion);
        // Reading the binary shows that the files themselves were put back, not only the version.
        Assert.Equal("binary 1.0", File.ReadAllText(Path.Combine(user, "Contents", "x86_64-win", "Implosive Strike.vst3")));

        // Once the link is gone, only the user copy is a target, so the next failure can come from
        // it alone.
        File.Delete(Path.Combine(Catalog.PluginRoots[3], "Implosive Strike.vst3"));
        // The binary is held open with only read sharing while Install runs, and the test expects
        // the message to say the copy is in use.
        using (File.Open(Path.Combine(user, "Contents", "x86_64-win", "Implosive Strike.vst3"), FileMode.Open, FileAccess.Read, FileShare.Read))
            Assert.Contains("is in use", Assert.Throws<IOException>(() => Catalog.Install(Sandbox.State(root, "Implosive Strike"))).Message);

        // This archive has moduleinfo.json but no x86_64-win binary, so Install must refuse it and
        // leave the 1.0 copy in place.
        using (ZipArchive zip = ZipFile.Open(Path.Combine(root, "Implosive Strike 3.0.zip"), ZipArchiveMode.Create))
            Sandbox.Write(zip, "Implosive Strike.vst3/Contents/Resources/moduleinfo.json", "{\"Version\": \"3.0\"}");
        Assert.Contains("expected Windows VST3", Assert.Throws<IOException>(() => Catalog.Install(Sandbox.State(root, "Implosive Strike"))).Message);
        Assert.Equal(new Version(1, 0, 0), Sandbox.State(root, "Implosive Strike").InstalledVersion);
    }

    [Fact]
    public void AnExeInstallerRunsAndCompletesWhenItChangedTheCopiesAndAnMsiGoesToMsiexec()
    {
        string bundle = Path.Combine(Catalog.UserVst, "Implosive Strike.vst3");
        // Sandbox.Bundle makes the 2.0 bundle under Home right away. The script, started as the
        // installer, waits a second and then moves that bundle into the user folder, so the copies
        // change only after the first check below.
        Sandbox.Script(Path.Combine(root, "Install Implosive Strike 2.0.exe"),
            "cd \"" + Sandbox.Bundle(Sandbox.Home, "Implosive Strike", "2.0") + "\"/.. && sleep 1 && mkdir -p \"" + Catalog.UserVst + "\" && mv \"Implosive Strike.vst3\" \"" + Catalog.UserVst + "\"");
        ProductState state = Sandbox.State(root, "Implosive Strike");
        Assert.Equal("Install", state.Action);
        // The stamp taken before the installer starts is the baseline that VstInstallCompleted
        // compares with.
        string before = Catalog.VstInstallStamp(state.Product);

        using (var installer = Catalog.Install(state))
        {
            // While the script sleeps nothing has moved yet, so the install does not count as
            // completed.
            Assert.False(Catalog.VstInstallCompleted(state, before));
            installer.WaitForExit();
        }
        Assert.True(Catalog.VstInstallCompleted(state, before));

        // An empty .msi is enough, because only the command is checked: msiexec is looked up on
        // PATH, where Sandbox put stubs/ first.
        string msi = Path.Combine(root, "Implosive Tape 1.0.msi");
        File.WriteAllText(msi, "");
        using (var installer = Catalog.Install(Sandbox.State(root, "Implosive Tape")))
        {
            Assert.Equal("/i \"" + msi + "\"", installer.StartInfo.Arguments);
            installer.WaitForExit();
            Assert.Equal(0, installer.ExitCode);
        }
    }

    [Fact]
    public void RemoveVstMovesCopiesAsideAndAMarkerHidesTheBundledCopy()
    {
        Product guitar = Catalog.Products.Single(product => product.Name == "Implosive Guitar");
        Directory.CreateDirectory(Catalog.DawDirectory);
        File.WriteAllText(Path.Combine(Catalog.DawDirectory, "ImplosiveDAW.exe"), "");
        // With the DAW executable present, the bundle in the DAW's own VST3 folder is the only
        // installed path reported.
        string bundled = Sandbox.Bundle(Catalog.BundledVst, guitar.Name, "1.0");
        Assert.Equal(new[] { bundled }, Catalog.InstalledPaths(guitar));
        Sandbox.Bundle(Catalog.UserVst, guitar.Name, "1.1");

        Catalog.RemoveVst(guitar);

        // Afterwards no path is reported, yet the bundled folder still exists; the marker file is
        // what hides it.
        Assert.Empty(Catalog.InstalledPaths(guitar));
        Assert.True(File.Exists(Catalog.Marker(guitar)));
        Assert.True(Directory.Exists(bundled));
    }

    [Fact]
    public void TheLibraryInstallsFromItsZipWithProgressThenIsRemoved()
    {
        // version.txt gives the library its version, 3.1, and the two 4000-character samples give
        // the extraction entries to report progress over.
        using (ZipArchive zip = ZipFile.Open(Path.Combine(root, "Implosive Factory One-Shots 3.1.zip"), ZipArchiveMode.Create))
        {
            Sandbox.Write(zip, "version.txt", "3.1");
            Sandbox.Write(zip, "Kits/Kick.wav", new string('k', 4000));
            Sandbox.Write(zip, "Kits/Snare.wav", new string('s', 4000));
        }
        ProductState state = Sandbox.State(root, "Implosive Factory One-Shots");
        Assert.Equal("Install", state.Action);
        var progress = new List<int>();

        // Each reported percentage goes into the list; the test expects them in non-decreasing
        // order, with the last one at 100.
        Catalog.Install(state, progress.Add);

        Assert.Equal(100, progress.Last());
        Assert.Equal(progress.OrderBy(percent => percent), progress);
        Assert.True(File.Exists(Path.Combine(FactoryLibrary.DirectoryPath, "Kits", "Snare.wav")));
        state = Sandbox.State(root, "Implosive Factory One-Shots");
        // The library's version has two parts, unlike the plug-ins' three, and Version(3, 1) does
        // not equal Version(3, 1, 0).
        Assert.Equal(new Version(3, 1), state.InstalledVersion);
        Assert.Equal("Reinstall", state.Action);
        // RemoveVst also takes away the library, after which Scan offers Install again.
        Catalog.RemoveVst(state.Product);
        Assert.Equal("Install", Sandbox.State(root, "Implosive Factory One-Shots").Action);
    }

    [Fact]
    public void FindCenterUpdateOffersOnlyANewerInstaller()
    {
        string installer = Path.Combine(root, "Install Implosive Software Center 1.0.exe");
        // A copy of the center's own assembly stands in as the installer, named as version 1.0.
        File.Copy(typeof(Catalog).Assembly.Location, installer);

        // Version 1.0 is offered to a 0.9 center but not to a 1.0 one, so an equal version does
        // not count as an update.
        Assert.Equal(installer, Catalog.FindCenterUpdate(root, new Version(0, 9)).File);
        Assert.Null(Catalog.FindCenterUpdate(root, new Version(1, 0)));
    }
}
