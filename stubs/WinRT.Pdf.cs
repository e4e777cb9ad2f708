// Stand-in for WinRT's Windows.Data.Pdf over poppler: pdfinfo for the pages and their sizes,
// pdftocairo to render one page as PNG; only the members src/MelriRia.App/WinCodec.cs and
// src/MelriRia.App/WinPlatform.cs call. A document given as a stream is written to a temporary
// file for each run of a tool, and the temporary folder is removed after it.
using System.Globalization;
using System.Text.RegularExpressions;
using MelriRia.Stubs;
using Size = Windows.Foundation.Size;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf;

public sealed class PdfDocument
{
    readonly string? path;
    readonly byte[]? bytes;
    readonly Size[] sizes;

    PdfDocument(string? path, byte[]? bytes)
    {
        (this.path, this.bytes) = (path, bytes);
        var info = WithFile((file, _) => Tool.Run("pdfinfo", "-f", "1", "-l", int.MaxValue.ToString(), file));
        // The last such lines: the document's own title or subject, printed first, could hold look-alikes.
        var count = Regex.Matches(info, @"^Pages:\s+(\d+)", RegexOptions.Multiline).Cast<Match>().LastOrDefault() ?? Match.Empty;
        sizes = new Size[count.Success ? int.Parse(count.Groups[1].Value) : throw new IOException("pdfinfo gave no page count.")];
        double Points(Group g) => double.Parse(g.Value, CultureInfo.InvariantCulture) * 96 / 72;
        IEnumerable<(int Page, Match Line)> Lines(string pattern) => Regex.Matches(info, @"^Page\s+(\d+) " + pattern, RegexOptions.Multiline)
            .Cast<Match>().Select(m => (int.Parse(m.Groups[1].Value) - 1, m)).Where(p => p.Item1 < sizes.Length);
        foreach (var (page, m) in Lines(@"size:\s+([\d.]+) x ([\d.]+)"))
            sizes[page] = new Size(Points(m.Groups[2]), Points(m.Groups[3]));
        var turned = new bool[sizes.Length];
        foreach (var (page, m) in Lines(@"rot:\s+(\d+)"))
            turned[page] = int.Parse(m.Groups[2].Value) % 180 == 90;
        for (int i = 0; i < sizes.Length; i++)
            if (turned[i]) sizes[i] = new Size(sizes[i].Height, sizes[i].Width);
    }

    public uint PageCount => (uint)sizes.Length;

    public static Task<PdfDocument> LoadFromFileAsync(StorageFile file) => Task.Run(() => new PdfDocument(file.Path, null));

    public static Task<PdfDocument> LoadFromStreamAsync(IRandomAccessStream inputStream)
    {
        var bytes = inputStream.Rest();
        return Task.Run(() => new PdfDocument(null, bytes));
    }

    public PdfPage GetPage(uint pageIndex) => pageIndex < PageCount
        ? new PdfPage(this, pageIndex, sizes[pageIndex])
        : throw new ArgumentOutOfRangeException(nameof(pageIndex));

    /// <summary>Runs with the document's file path and a temporary folder.</summary>
    internal T WithFile<T>(Func<string, TempFolder, T> run)
    {
        using var temp = new TempFolder();
        var file = path ?? temp["in.pdf"];
        if (bytes != null) File.WriteAllBytes(file, bytes);
        return run(file, temp);
    }
}

public sealed class PdfPageRenderOptions
{
    public uint DestinationWidth { get; set; }
    public uint DestinationHeight { get; set; }
    public Guid BitmapEncoderId { get; set; } = BitmapEncoder.PngEncoderId;
    public Windows.UI.Color BackgroundColor { get; set; } = Windows.UI.Color.FromArgb(255, 255, 255, 255);
}

public sealed class PdfPage : IDisposable
{
    readonly PdfDocument document;
    readonly uint index;

    internal PdfPage(PdfDocument document, uint index, Size size) => (this.document, this.index, Size) = (document, index, size);

    /// <summary>The cropped, rotated page in device-independent pixels (1/96 inch).</summary>
    public Size Size { get; }

    /// <summary>
    /// The page drawn as PNG at the destination size (the page's own size for 0; one side alone keeps the
    /// proportions) over a white or (alpha 0) a transparent background, the two pdftocairo draws on.
    /// </summary>
    public Task RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options) => Task.Run(() =>
    {
        var bg = options.BackgroundColor;
        bool white = bg is { A: 255, R: 255, G: 255, B: 255 };
        // Other encoders and background colours throw here, while WinRT also renders to JPEG or
        // BMP and over any background colour.
        if (options.BitmapEncoderId != BitmapEncoder.PngEncoderId || !white && bg.A != 0)
            throw new NotSupportedException("Pages are rendered to PNG over white or transparent only.");
        uint w = options.DestinationWidth, h = options.DestinationHeight;
        if (w == 0 && h == 0) (w, h) = ((uint)Math.Max(1, Math.Round(Size.Width)), (uint)Math.Max(1, Math.Round(Size.Height)));
        else if (w == 0) w = (uint)Math.Max(1, Math.Round(h * Size.Width / Size.Height));
        else if (h == 0) h = (uint)Math.Max(1, Math.Round(w * Size.Height / Size.Width));
        string n = (index + 1).ToString(CultureInfo.InvariantCulture);
        outputStream.Put(document.WithFile((file, temp) =>
        {
            Tool.Run("pdftocairo", [.. new[] { "-png", "-singlefile", "-f", n, "-l", n, "-scale-to-x", w.ToString(),
                "-scale-to-y", h.ToString() }, .. white ? Array.Empty<string>() : ["-transp"], file, temp["page"]]);
            return File.ReadAllBytes(temp["page.png"]);
        }));
    });

    /// <summary>
    /// This does nothing in this stub, unlike WinRT, where disposing a PdfPage releases the page.
    /// </summary>
    public void Dispose() { }
}
