/*
 * Drives the main SoftwareCenter window over a fresh package root. Its rows must match Scan's
 * actions, and clicks on row buttons install packages, report errors, start the DAW and update a
 * shared copy. The tests also cover the gallery and Update all VSTs from end to end.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class WindowTests : IDisposable
{
    readonly string root = Sandbox.Root();
    SoftwareCenter window;

    SoftwareCenter Open()
    {
        // Shows the window with its own synchronization context, then pumps messages until it is
        // visible.
        window = Ui.Show(new SoftwareCenter(root));
        Ui.Until(() => window.Visible);
        return window;
    }

    public void Dispose()
    {
        // Waits until Refresh is usable, so no action started by a click is still running when the
        // window is disposed.
        if (window == null) return;
        Ui.Until(() => Ui.Button(window, "Refresh") != null);
        window.Dispose();
    }

    [Fact]
    public void TheWindowListsEveryProductWithTheActionScanGives()
    {
        Sandbox.Vst(Path.Combine(root, "Implosive Strike 1.0.zip"), "1.0", "Implosive Strike");
        Open();
        foreach (ProductState state in Catalog.Scan(root))
        {
            Assert.Single(window.Controls.Find(state.Product.Name, true));
            // A row holds a button for its action exactly when Scan gives one; for a null action
            // the search looks for empty text and is expected to find no button.
            Assert.Equal(state.Action != null, Ui.Row(window, state.Product.Name, state.Action ?? "") != null);
        }
        Assert.NotNull(Ui.Row(window, "Implosive Strike", "Install"));
    }

    [Fact]
    public void ClickingInstallInstallsAZipAndTheRowThenReadsReinstall()
    {
        Sandbox.Vst(Path.Combine(root, "Implosive Strike 1.0.zip"), "1.0", "Implosive Strike");
        Open();
        Ui.Row(window, "Implosive Strike", "Install").PerformClick();
        Ui.Until(() => Ui.Row(window, "Implosive Strike", "Reinstall") != null);
        Assert.True(Directory.Exists(Path.Combine(Catalog.UserVst, "Implosive Strike.vst3")));
        Assert.NotNull(Ui.Row(window, "Implosive Strike", "Remove"));
    }

    [Fact]
    public void AnActionsErrorIsShownAndTheWindowStays()
    {
        // The archive has no x86_64-win binary, so the install fails the same way as in the
        // catalog tests.
        using (var zip = System.IO.Compression.ZipFile.Open(Path.Combine(root, "Implosive Strike 1.0.zip"), System.IO.Compression.ZipArchiveMode.Create))
            Sandbox.Write(zip, "Implosive Strike.vst3/Contents/Resources/moduleinfo.json", "{\"Version\": \"1.0\"}");
        Open();
        Ui.Row(window, "Implosive Strike", "Install").PerformClick();
        Ui.Until(() => Ui.Field<Label>(window, "status").Text.Contains("expected Windows VST3"));
        Assert.True(window.Visible);
        // After the error the row still offers Install, because nothing was installed.
        Assert.NotNull(Ui.Row(window, "Implosive Strike", "Install"));
    }

    [Fact]
    public void TheGalleryLoadsItsSixteenThumbnailsAndEveryPreview()
    {
        CatalogMotion gallery = Ui.All(Open()).OfType<CatalogMotion>().Single();
        Assert.Equal(16, Ui.Field<ICollection>(gallery, "modules").Count);
        // One preview is expected per plug-in product, meaning neither the DAW nor a sound
        // library, and one fewer floater.
        int previews = Catalog.Products.Count(product => !product.Daw && !product.SoundLibrary);
        Assert.Equal(previews, Ui.Field<ICollection>(gallery, "spotlight").Count);
        Assert.Equal(previews - 1, Ui.Field<ICollection>(gallery, "floaters").Count);
        Assert.True(Ui.Field<Timer>(gallery, "timer").Enabled);
    }

    [Fact]
    public void UpdateAllVstsInstallsArchivesAndMsisAndReportsAnyOtherExe()
    {
        // Strike 1.0 gets a 1.1 zip, Tape 1.0 gets a 2.0 msi, and Hallway 1.0 gets a 2.0 exe
        // installer.
        Sandbox.Bundle(Catalog.UserVst, "Implosive Strike", "1.0");
        Sandbox.Vst(Path.Combine(root, "Implosive Strike 1.1.zip"), "1.1", "Implosive Strike");
        Sandbox.Bundle(Catalog.UserVst, "Implosive Tape", "1.0");
        File.WriteAllText(Path.Combine(root, "Implosive Tape 2.0.msi"), "");
        Sandbox.Bundle(Catalog.UserVst, "Implosive Hallway", "1.0");
        Sandbox.Script(Path.Combine(root, "Install Implosive Hallway 2.0.exe"), "exit 0");
        Open();

        Ui.Button(window, "Update all VSTs").PerformClick();

        // Only Strike's zip changes a copy here. The exe is not run in bulk but reported, and
        // after the msi Tape's copy is still at 1.0, so its row keeps Update.
        Ui.Until(() => Ui.Row(window, "Implosive Strike", "Reinstall") != null);
        Assert.Equal("These need an individual update: Implosive Hallway.", Ui.Field<Label>(window, "status").Text);
        Assert.NotNull(Ui.Row(window, "Implosive Tape", "Update"));
    }

    [Fact]
    public void OpenStartsTheInstalledDaw()
    {
        string opened = Path.Combine(Sandbox.Home, "opened");
        Directory.CreateDirectory(Catalog.DawDirectory);
        // The script creates a file when run, which proves that the DAW was started and not just
        // reported open.
        Sandbox.Script(Path.Combine(Catalog.DawDirectory, "ImplosiveDAW.exe"), "touch \"" + opened + "\"");
        Open();
        Ui.Row(window, "Implosive DAW", "Open").PerformClick();
        Ui.Until(() => Ui.Field<Label>(window, "status").Text == "Implosive DAW is open.");
        Ui.Until(() => File.Exists(opened));
    }

    [Fact]
    public void ASharedCopyIsUpdatedByAnElevatedCopyOfTheCenter()
    {
        // Under Mono the common program files folder is empty, so the machine-wide VST3 folder is
        // "VST3" in the working directory.
        string working = Environment.CurrentDirectory;
        // Moves the working directory inside Home, so the shared folder is created under the
        // folder that is emptied before each test.
        Environment.CurrentDirectory = Sandbox.Home;
        try
        {
            string shared = Sandbox.Bundle(Catalog.SharedVst, "Implosive Tape", "1.0");
            Assert.True(Catalog.IsShared(Path.Combine(Catalog.SharedVst, "Implosive Tape.vst3")));
            Sandbox.Vst(Path.Combine(root, "Implosive Tape 2.0.zip"), "2.0", "Implosive Tape");
            Open();
            Ui.Row(window, "Implosive Tape", "Update").PerformClick();
            Ui.Until(() => Ui.Row(window, "Implosive Tape", "Reinstall") != null);
            Assert.Equal("binary 2.0", File.ReadAllText(Path.Combine(shared, "Contents", "x86_64-win", "Implosive Tape.vst3")));
            Assert.Equal("Implosive Tape is installed for all users.", Ui.Field<Label>(window, "status").Text);
        }
        finally { Environment.CurrentDirectory = working; }
    }
}
