namespace MelriRia.Core;

/// <summary>Every knob the conversion responds to.</summary>
public sealed class ExportSettings
{
    public OutputFormat Format { get; set; }

    /// <summary>
    /// Starts at High, one of the lossless presets. Custom reads CustomPpi and CustomQuality.
    /// Original, Print, High and TargetSize give a null EffectiveCompression and need their own
    /// handling.
    /// </summary>
    public QualityPreset Preset { get; set; } = QualityPreset.High;

    /// <summary>Used by <see cref="QualityPreset.Custom"/>.</summary>
    public double CustomPpi { get; set; } = 150;

    /// <summary>Used by <see cref="QualityPreset.Custom"/>.</summary>
    public double CustomQuality { get; set; } = 0.75;

    /// <summary>Only used by <see cref="QualityPreset.TargetSize"/>.</summary>
    public double TargetSizeMb { get; set; } = 10;

    /// <summary>If the outcome would be bigger than what was dropped, drop it instead.</summary>
    public bool NeverLarger { get; set; } = true;

    public bool RestoreOriginalImages { get; set; } = true;

    /// <summary>Rendering density for whole-page snapshots.</summary>
    public double ImageDpi { get; set; } = 200;

    /// <summary>JPEG quality for those snapshots.</summary>
    public double ImageQuality { get; set; } = 0.90;

    public bool HeavyPagesToPicture { get; set; }

    /// <summary>Desaturate every image.</summary>
    public bool Grayscale { get; set; }

    /// <summary>Remove author names, company names and editing history from the output.</summary>
    public bool StripMetadata { get; set; }

    /// <summary>Leave the slide background out of converted pages.</summary>
    public bool TransparentBackground { get; set; }

    /// <summary>Empty means ranges are ignored and every page converts.</summary>
    public string PageRange { get; set; } = "";

    public bool SaveNextToOriginal { get; set; } = true;

    public string? OutputFolderPath { get; set; }

    public string FileSuffix { get; set; } = "";

    public ExistingFilePolicy ExistingFilePolicy { get; set; }

    public bool RevealWhenDone { get; set; } = true;

    /// <summary>
    /// What the chosen preset means as a number pair.
    /// <see langword="null"/> for presets without a fixed pair of their own.
    /// </summary>
    public ImageCompression? EffectiveCompression => Preset is QualityPreset.Custom
        ? new(CustomPpi, CustomQuality)
        : Preset.Fixed();

    /// <summary>
    /// The copy is shallow, but every property is a value type, an enum or an immutable string, so
    /// changing the clone never changes the original.
    /// </summary>
    public ExportSettings Clone() => (ExportSettings)MemberwiseClone();
}
