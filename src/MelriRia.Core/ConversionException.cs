/*
 * Builds the failure messages a user sees and formats byte counts for display. Each factory passes
 * an English message to Lang.T along with its arguments, so every message goes through one
 * localization call. FileSize.Bytes measures a single file or adds up a whole folder tree, and
 * Format turns that count into decimal units.
 */
namespace MelriRia.Core;

/*
 * Messages here are what the user sees verbatim.
 */

/// <summary>A user-presentable conversion failure.</summary>
public sealed class ConversionException : Exception
{
    public ConversionException(string message) : base(message) { }

    public static ConversionException Unsupported(string ext) => new(Lang.T("Unsupported file type “.%@”.", ext));
    /// <summary>
    /// The source-kind label is passed first and the output-format label second, matching the order
    /// of the two placeholders in the message.
    /// </summary>
    public static ConversionException NotSupported(OutputFormat f, SourceKind k) => new(Lang.T("%@ files can’t be exported as %@.", SourceKinds.Label(k), OutputFormats.Label(f)));
    public static ConversionException UnreadablePdf() => new(Lang.T("The PDF could not be read."));
    public static ConversionException PasswordProtected() => new(Lang.T("The PDF is password-protected."));
    public static ConversionException WriteFailed(string what) => new(Lang.T("Could not write %@.", what));
    public static ConversionException InvalidPageRange(string r) => new(Lang.T("Invalid page range “%@”. Use a form like 1-3, 5, 8-", r));
    public static ConversionException NoPagesSelected() => new(Lang.T("The page range doesn’t include any pages in this document."));
    public static ConversionException OutputFolderMissing() => new(Lang.T("Choose an output folder first."));
    public static ConversionException Engine(string message) => new(Lang.T("PDF engine: %@", message));
    public static ConversionException EngineMissing() => new(Lang.T("The PDF engine (qpdf) is missing. Install %@ again.", Lang.AppName));
}

/// <summary>File sizes for display.</summary>
public static class FileSize
{
    /// <summary>Total bytes of a file, or of everything inside a folder.</summary>
    public static long Bytes(string path)
    {
        // A path that is neither a file nor a folder gives 0 instead of throwing.
        if (File.Exists(path)) return new FileInfo(path).Length;
        if (!Directory.Exists(path)) return 0;
        // Files in every subfolder are counted, so an empty folder tree sums to 0.
        return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                        .Sum(f => new FileInfo(f).Length);
    }

    /// <summary>Decimal units, 1000 bytes to the kilobyte.</summary>
    public static string Format(long bytes)
    {
        // Exactly 1 gets the singular "byte"; every other value under 1000 is shown raw.
        if (bytes < 1000) return bytes == 1 ? "1 byte" : $"{bytes} bytes";
        string[] units = ["KB", "MB", "GB", "TB"];
        double v = bytes;
        int i = -1;
        // Example: 1,500,000 bytes becomes 1500 (KB), then 1.5 (MB). The loop stops at TB, so
        // 5×10^15 bytes shows as "5000 TB".
        while (v >= 1000 && i < units.Length - 1) { v /= 1000; i++; }
        // KB is shown whole, MB with one decimal and GB or TB with two. Invariant culture keeps
        // '.' as the separator. Rounding can produce "1000 KB" for 999,999 bytes.
        return v.ToString(i == 0 ? "0" : i == 1 ? "0.#" : "0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + units[i];
    }
}
