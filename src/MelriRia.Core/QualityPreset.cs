/*
 * Translates QualityPreset values into stable ids, localized titles and descriptions, and fixed
 * compression pairs. It also maps file extensions to a SourceKind and lists which output formats
 * each kind can produce. ExportSettings relies on Fixed for its effective compression, and
 * ConversionException uses Label for its messages.
 */
namespace MelriRia.Core;

public static class QualityPresets
{
    /// <summary>
    /// Enum.GetValues returns the values sorted by their underlying numbers, and FromId searches
    /// them in that order.
    /// </summary>
    public static readonly QualityPreset[] All = Enum.GetValues<QualityPreset>();

    /// <summary>
    /// Ids are the lowercased enum names, except TargetSize, which keeps the camel case
    /// "targetSize". Example: Balanced gives "balanced".
    /// </summary>
    public static string Id(this QualityPreset p) =>
        p switch {
               QualityPreset.TargetSize => "targetSize",
               _ => p.ToString().ToLowerInvariant() };

    /// <summary>
    /// Matching ignores case. The cast to nullable makes an unknown id return null instead of the
    /// enum's default value.
    /// </summary>
    public static QualityPreset? FromId(string id) =>
        All.Cast<QualityPreset?>().FirstOrDefault(p => string.Equals(p!.Value.Id(), id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The discard arm covers TargetSize and any other value not listed.
    /// </summary>
    public static string Title(this QualityPreset p) => p switch
    {
        QualityPreset.Original    => Lang.T("Original — Untouched"),
        QualityPreset.Print       => Lang.T("Print — Lossless"),
        QualityPreset.High        => Lang.T("High Quality — Lossless"),
        QualityPreset.Balanced    => Lang.T("Balanced"),
        QualityPreset.Screen      => Lang.T("Screen"),
        QualityPreset.Minimum     => Lang.T("Smallest File"),
        QualityPreset.Custom      => Lang.T("Custom"),
        _                         => Lang.T("Target File Size"),
    };

    /// <summary>
    /// Balanced, Screen and Minimum fall into the last arm and show their compression label; for
    /// example, Balanced shows "150 ppi · JPEG 75%". A preset with no fixed pair that reaches that
    /// arm shows an empty string.
    /// </summary>
    public static string Detail(this QualityPreset p) => p switch
    {
        QualityPreset.Original      => Lang.T("Nothing re-encoded, resized or repacked"),
        QualityPreset.Print         => Lang.T("Every pixel kept · lossless packing"),
        QualityPreset.High          => Lang.T("Pictures above 300 ppi resized · never JPEG"),
        QualityPreset.Custom        => Lang.T("Your own resolution and JPEG quality"),
        QualityPreset.TargetSize    => Lang.T("Best quality under a size limit"),
        var other                   => other.Fixed()?.Label ?? "",
    };

    /// <summary>
    /// Only these three presets count as lossless; Custom and TargetSize do not.
    /// </summary>
    public static bool IsLossless(this QualityPreset p) =>
        p is QualityPreset.Original or QualityPreset.Print or QualityPreset.High;

    /// <summary>
    /// The fixed pair this preset compresses to, or <see langword="null"/> for every preset
    /// other than <see cref="QualityPreset.Balanced"/>, <see cref="QualityPreset.Screen"/> and <see cref="QualityPreset.Minimum"/>.
    /// </summary>
    public static ImageCompression? Fixed(this QualityPreset p) => p switch
    {
        QualityPreset.Balanced => new(150, 0.75),
        QualityPreset.Screen   => new(96, 0.60),
        QualityPreset.Minimum  => new(72, 0.40),
        _ => null,
    };
}

public static class SourceKinds
{
    /// <summary>
    /// Matching ignores case and the leading dot. A missing or unknown extension gives null, which
    /// callers can turn into ConversionException.Unsupported.
    /// </summary>
    public static SourceKind? Detect(string path)
    {
        return Path.GetExtension(path).TrimStart('.').ToLowerInvariant() switch
        {
            "ppt" or "pptx" or "pptm" or "pps" or "ppsx" or "ppsm"
                or "pot" or "potx" or "potm" or "odp" => SourceKind.PowerPoint,
            "doc" or "docx" or "docm" or "dot" or "dotx" or "dotm" or "odt" or "rtf"
                => SourceKind.Word,
            "xls" or "xlsx" or "xlsm" or "xlsb" or "csv" or "ods" => SourceKind.Excel,
            "key" => SourceKind.Keynote,
            "pages" => SourceKind.Pages,
            "numbers" => SourceKind.Numbers,
            "pdf" => SourceKind.Pdf,
            "png" or "jpg" or "jpeg" or "heic" or "heif" or "tif" or "tiff"
                or "gif" or "bmp" or "webp" => SourceKind.Image,
            "txt" or "md" or "markdown" or "text" => SourceKind.Text,
            _ => null,
        }; 
    }

    /// <summary>Every file type the open panel and drop target should accept.</summary>
    public static readonly string[] AllExtensions =
    [
        "ppt", "pptx", "pptm", "pps", "ppsx", "ppsm", "pot", "potx", "potm", "odp",
        "doc", "docx", "docm", "dot", "dotx", "dotm", "odt", "rtf",
        "xls", "xlsx", "xlsm", "xlsb", "csv", "ods",
        "key", "pages", "numbers", "pdf",
        "png", "jpg", "jpeg", "heic", "heif", "tif", "tiff", "gif", "bmp", "webp",
        "txt", "md", "markdown", "text",
    ];

    /// <summary>
    /// "PDF" is returned as is, without going through Lang.T. Kinds without their own arm show the
    /// enum name, for example "PowerPoint".
    /// </summary>
    public static string Label(this SourceKind k) => k switch
    {
        SourceKind.Image => Lang.T("Image"),
        SourceKind.Text  => Lang.T("Text"),
        SourceKind.Pdf   => "PDF",
        _                => k.ToString(),
    };

    /// <summary>
    /// Only PowerPoint and Keynote sources may export as Pptx; every other kind gets all formats
    /// except Pptx, built as a new array on each call.
    /// </summary>
    public static IReadOnlyList<OutputFormat> SupportedOutputs(this SourceKind k) =>
        k is SourceKind.PowerPoint or SourceKind.Keynote ? OutputFormats.All
        : OutputFormats.All.Where(f => f != OutputFormat.Pptx).ToArray();
}
