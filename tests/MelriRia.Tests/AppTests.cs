/*
 * Runs the app end to end: one test saves and reloads settings in a config folder swapped in
 * through an environment variable, and the other adds a folder holding a PDF to the main window
 * and waits for the export to finish.
 */
using MelriRia.App;
using MelriRia.Core;
using Valnovik.Common;
using Xunit;

namespace MelriRia.Tests;

public class AppTests
{
    [Fact]
    public void SettingsComeBackAsTheyWereSaved()
    {
        var product = Program.Product;   // the program's own store stays where the program put it
        string config = Make.Folder();
        string? was = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // Pointing XDG_CONFIG_HOME at an empty folder makes the store read and write there; the
        // finally block restores the earlier value, null included.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            var store = SettingsStore<AppSettings>.For(product);
            Assert.False(store.Load().Arabic);   // nothing saved yet: the defaults
            store.Save(new AppSettings
            {
                Arabic = true, Width = 900,
                Export = new ExportSettings { Format = OutputFormat.Heic, Preset = QualityPreset.TargetSize, TargetSizeMb = 2.5, PageRange = "1-2" },
            });

            // A newly made store does the reading, so the check goes through what was written
            // rather than through the store that saved it.
            var loaded = SettingsStore<AppSettings>.For(product).Load();

            Assert.Equal((true, 900, 720), (loaded.Arabic, loaded.Width, loaded.Height));
            Assert.Equal((OutputFormat.Heic, QualityPreset.TargetSize, 2.5, "1-2"),
                (loaded.Export.Format, loaded.Export.Preset, loaded.Export.TargetSizeMb, loaded.Export.PageRange));
            Assert.True(Directory.EnumerateFiles(config, "*.json", SearchOption.AllDirectories).Any());
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", was); }
    }

    [Fact]
    public void WindowExportsADroppedPdf()
    {
        string dir = Make.Folder();
        string pdf = Make.PhotoPdf(dir, "dropped", size: 200);
        using var form = new MainForm();
        form.Settings.Format = OutputFormat.Pdf;
        form.Settings.RevealWhenDone = false;
        form.Show();

        form.AddPaths([dir]);   // what a drop of the folder does
        Assert.Equal("Ready", form.StatusOf(pdf));
        // The task is not blocked on; the loop below pumps Windows Forms messages until it
        // completes, so any work the export posts back to the form's thread can still run.
        var export = form.ExportAsync();
        while (!export.IsCompleted) Application.DoEvents();

        Assert.Equal("Done", form.StatusOf(pdf));
        Assert.True(File.Exists(Assert.Single(form.OutputsOf(pdf))));
    }
}
