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
        string config = Make.Folder();
        string? was = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            var store = SettingsStore<AppSettings>.For(Program.Product);
            Assert.False(store.Load().Arabic);   // nothing saved yet: the defaults
            store.Save(new AppSettings
            {
                Arabic = true, Width = 900,
                Export = new ExportSettings { Format = OutputFormat.Heic, Preset = QualityPreset.TargetSize, TargetSizeMb = 2.5, PageRange = "1-2" },
            });

            var loaded = SettingsStore<AppSettings>.For(Program.Product).Load();

            Assert.Equal((true, 900, 720), (loaded.Arabic, loaded.Width, loaded.Height));
            Assert.Equal((OutputFormat.Heic, QualityPreset.TargetSize, 2.5, "1-2"),
                (loaded.Export.Format, loaded.Export.Preset, loaded.Export.TargetSizeMb, loaded.Export.PageRange));
            Assert.True(Directory.EnumerateFiles(config, "*.json", SearchOption.AllDirectories).Any());
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", was); }
    }
}
