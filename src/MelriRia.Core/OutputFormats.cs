namespace MelriRia.Core;

/// <summary>
/// Every format the exporter writes. The wire id must match the enum name lower-cased; the
/// Jpeg↔"jpg" quirk is confined to <see cref="Extension"/>.
/// </summary>
public static class OutputFormats
{
    /// <summary>
    /// The order follows the enum declaration.
    /// </summary>
    public static readonly OutputFormat[] All = Enum.GetValues<OutputFormat>();

    public static string Id(this OutputFormat f) => f.ToString().ToLowerInvariant();

    /// <summary>
    /// Lower-casing makes the match case-insensitive. The nullable cast makes an unknown id give
    /// null instead of the first enum value.
    /// </summary>
    public static OutputFormat? FromId(string id) => All.Cast<OutputFormat?>().FirstOrDefault(f => f!.Value.Id() == id.ToLowerInvariant());

    /// <summary>Uppercase form identifiers; the literal "Text" key stays sentence case (the odd one out).</summary>
    public static string Label(this OutputFormat f) => f == OutputFormat.Txt ? Lang.T("Text") : f.ToString().ToUpperInvariant();

    /// <summary>
    /// The wire id stays "jpeg"; only the file name uses "jpg".
    /// </summary>
    public static string Extension(this OutputFormat f) => f == OutputFormat.Jpeg ? "jpg" : f.Id();

    /// <summary>Formats written as one image per page.</summary>
    public static bool IsImage(this OutputFormat f) => f is OutputFormat.Png or OutputFormat.Jpeg or OutputFormat.Tiff or OutputFormat.Heic;

    public static bool IsLossy(this OutputFormat f) => f is OutputFormat.Jpeg or OutputFormat.Heic;

    public static bool SupportsTransparency(this OutputFormat f) => f is OutputFormat.Png or OutputFormat.Tiff;
}
