/*
 * Sets the edition flags for an edition with nothing locked: IsBasic is false, both Locked
 * overloads return false, and BasicOnly hands settings back unchanged. Catalog builds the list of
 * advanced features on first read, giving each one a short id, a translated title and a translated
 * description. FeatureFor maps a quality preset to one of those ids so callers can name the
 * feature behind a preset.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using VALNOVIK.Licensing;
using MelriRia.Core;

namespace MelriRia.App;

static class Edition
{
    public const bool IsBasic = false;
    /// <summary>
    /// This stays null until Catalog is first read; ??= fills it once, and later reads get the same
    /// object.
    /// </summary>
    static Valnovik.Common.AdvancedCatalog _catalog;
    /// <summary>
    /// The Lang.T calls run at that first read, so the texts use whichever language is active then
    /// and don't change afterwards.
    /// </summary>
    public static Valnovik.Common.AdvancedCatalog Catalog => _catalog ??= new(
        Program.Product,
        Lang.T("Everything in MelriRia Basic, plus every format, exact sizes, the original pictures back, PDF security, folders and the command line."),
        new Valnovik.Common.LockedFeature("formats", Lang.T("More formats"),
            Lang.T("TIFF and HEIC pictures, modern .pptx from old PPT, PPS, POT, ODP and Keynote files, and plain text."), ""),
        new Valnovik.Common.LockedFeature("targetSize", Lang.T("Target file size"),
            Lang.T("Ask for a size in MB (for an email or an upload limit) and MelriRia finds the best quality that fits."), ""),
        new Valnovik.Common.LockedFeature("custom", Lang.T("Custom quality"),
            Lang.T("Any resolution from 36 to 600 ppi and any JPEG quality."), ""),
        new Valnovik.Common.LockedFeature("originalPrint", Lang.T("Original and Print quality"),
            Lang.T("Keep every picture exactly as it is, or every pixel with lossless packing for print."), ""),
        new Valnovik.Common.LockedFeature("restore", Lang.T("Restore original pictures"),
            Lang.T("PowerPoint, Word and Excel re-encode your pictures as JPEG when they make a PDF; MelriRia puts the untouched originals back."), ""),
        new Valnovik.Common.LockedFeature("grayscale", Lang.T("Grayscale and metadata"),
            Lang.T("Convert to grayscale and remove the document's metadata."), ""),
        new Valnovik.Common.LockedFeature("password", Lang.T("PDF password"),
            Lang.T("Add a password (AES-256) to open the PDF."), ""),
        new Valnovik.Common.LockedFeature("pages", Lang.T("Page ranges"),
            Lang.T("Export only some pages or slides, such as 1-3, 5, 8-."), ""),
        new Valnovik.Common.LockedFeature("destination", Lang.T("Output folder, suffix and Replace"),
            Lang.T("Save to a folder of your choice, add a suffix to names, or replace the original (the old file goes to the Trash)."), ""),
        new Valnovik.Common.LockedFeature("folders", Lang.T("Whole folders"),
            Lang.T("Drop a folder and every document inside it, in every subfolder, is exported in one go."), ""),
        new Valnovik.Common.LockedFeature("cli", Lang.T("Command-line tool"),
            Lang.T("The melriria command for Terminal and scripts, with every option of the app."), ""));
    /// <summary>
    /// Every output format and every preset is unlocked in this edition.
    /// </summary>
    public static bool Locked(OutputFormat f) => false;
    public static bool Locked(QualityPreset p) => false;
    /// <summary>
    /// Custom maps to "custom" and TargetSize to "targetSize". Every other preset maps to
    /// "originalPrint", including presets that have no locked feature. These strings match the
    /// feature ids in Catalog.
    /// </summary>
    public static string FeatureFor(QualityPreset p) => p == QualityPreset.Custom ? "custom" : p == QualityPreset.TargetSize ? "targetSize" : "originalPrint";
    /// <summary>
    /// The same settings object comes back untouched, so no option is stripped.
    /// </summary>
    public static ExportSettings BasicOnly(ExportSettings s) => s;
}
