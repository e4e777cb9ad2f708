/*
 * Drives PdfEngine.Process, Restorer and Qpdf directly on small PDFs that Make builds object by
 * object. Results are read back through PdfGraph and Make.Images. The local Process helper always
 * turns OptimizeStructure on and passes a fresh work folder. With that fixed, its calls differ
 * only in image policy and whether heavy pages are flattened. Assertions check the output image
 * objects (filter, width, length) and the Report counters and summary text.
 */
using System.IO.Compression;
using System.Text;
using MelriRia.Core;
using Xunit;

namespace MelriRia.Tests;

public class PdfEngineTests
{
    /// <summary>
    /// Captured once from a new WinPlatform. It encodes test samples and is the codec the engine
    /// re-encodes with.
    /// </summary>
    static readonly IPixelCodec Codec = Make.Codec;

    static PdfEngine.Report Process(string input, string output, PdfEngine.ImagePolicy policy, bool heavy = false) =>
        PdfEngine.Process(input, output, new PdfEngine.Options { Policy = policy, OptimizeStructure = true, HeavyPagesToPicture = heavy },
            Make.Folder(), Codec);

    [Fact]
    public void LosslessDownsamplesOnlyPicturesPlacedAboveTheLimit()
    {
        string dir = Make.Folder();
        // Passing photo twice to Make.Page makes two identical 600×600 image objects, /Im0 and
        // /Im1.
        var photo = Make.Image(600, 600, "/DeviceRGB", Make.Photo(600, 600));
        // The same pixels drawn one inch wide (600 ppi) and four inches wide (150 ppi).
        string input = Make.Page(Path.Combine(dir, "in.pdf"),
            "q 72 0 0 72 0 0 cm /Im0 Do Q q 288 0 0 288 100 100 cm /Im1 Do Q", photo, photo);
        string output = Path.Combine(dir, "out.pdf");

        // Lossless(300) resamples, without JPEG, only pictures whose placed resolution exceeds 300
        // ppi.
        var report = Process(input, output, new PdfEngine.ImagePolicy.Lossless(300));

        Assert.Equal(1, report.Downsampled);
        var images = Make.Images(output);
        // The one-inch placement at 600 ppi drops to 300 pixels wide. The four-inch one, at 150
        // ppi, keeps all 600.
        Assert.Equal([300, 600], new[] { "/Im0", "/Im1" }.Select(n => PdfGraph.Int(images[n]["/Width"])));
        Assert.All(images.Values, d => Assert.NotEqual("/DCTDecode", PdfGraph.Str(d["/Filter"])));
        Assert.Equal("1 picture resized to 300 ppi without JPEG, 1 picture untouched. Vectors untouched.",
            report.Summary(new PdfEngine.ImagePolicy.Lossless(300)));
    }

    [Fact]
    public void LossyReencodesPhotosButNeverMasksGraphicsOrWhatWouldNotShrink()
    {
        string dir = Make.Folder();
        // Flat artwork has two greys only: each row is 200 pixels at 30, then 200 at 220.
        var flat = Enumerable.Range(0, 400 * 400 * 3).Select(i => (byte)(i / 3 % 400 < 200 ? 30 : 220)).ToArray();
        // A quality 0.2 JPEG, which the assertion below expects to be kept as it is.
        byte[] poorJpeg = Codec.EncodeJpeg(new PixelImage(400, 400, 3, Make.Photo(400, 400, seed: 4)), 0.2);
        // /SMask 6 0 R makes the grey photo, object 6 or /Im1, the soft mask of /Im0. The content
        // never draws /Im1 itself.
        string input = Make.Page(Path.Combine(dir, "in.pdf"),
            "q 288 0 0 288 0 0 cm /Im0 Do Q q 288 0 0 288 300 0 cm /Im2 Do Q q 288 0 0 288 0 400 cm /Im3 Do Q",
            Make.Image(400, 400, "/DeviceRGB", Make.Photo(400, 400), " /SMask 6 0 R"),
            Make.Image(400, 400, "/DeviceGray", Make.Photo(400, 400, 1, seed: 2)),
            Make.Image(400, 400, "/DeviceRGB", flat),
            Make.Stream("/Type /XObject /Subtype /Image /Width 400 /Height 400 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode", poorJpeg));
        string output = Path.Combine(dir, "out.pdf");

        // Every drawn picture is 400 pixels over 4 inches, so 100 ppi, which is below the 150 ppi
        // limit. That is why Downsampled stays 0.
        var policy = new PdfEngine.ImagePolicy.Lossy(new ImageCompression(150, 0.75));
        var report = Process(input, output, policy);

        var images = Make.Images(output);
        string? Filter(string name) => PdfGraph.Str(images[name]["/Filter"]);
        Assert.Equal("/DCTDecode", Filter("/Im0"));        // the photograph
        Assert.NotEqual("/DCTDecode", Filter("/Im1"));     // its soft mask
        Assert.Equal("/FlateDecode", Filter("/Im2"));      // flat artwork
        Assert.Equal(poorJpeg.Length, PdfGraph.Int(images["/Im3"]["/Length"]));   // not 10% smaller: kept
        // All four image objects are counted, the soft mask included.
        Assert.Equal(4, report.Total);
        Assert.Equal(0, report.Downsampled);
        Assert.EndsWith("left as-is. Vectors untouched.", report.Summary(policy));
    }

    [Fact]
    public void HeavyPagesBecomeOnePicture()
    {
        string dir = Make.Folder();
        // 20,000 copies of a 22-byte line make a 440,000-byte content stream for the heavy-page
        // option to flatten.
        string drawing = string.Concat(Enumerable.Repeat("100 100 m 500 700 l S\n", 20_000));
        string input = Make.Page(Path.Combine(dir, "in.pdf"), drawing);
        string output = Path.Combine(dir, "out.pdf");

        // heavy: true sets HeavyPagesToPicture. The flattened page must come out as a JPEG under
        // the lossy policy.
        var report = Process(input, output, new PdfEngine.ImagePolicy.Lossy(new ImageCompression(150, 0.75)), heavy: true);

        Assert.Equal(1, report.FlattenedPages);
        var graph = PdfGraph.Load(output, Make.Folder());
        Assert.Equal("/DCTDecode", PdfGraph.Str(graph.StreamDict(Assert.Single(graph.ImageRefs))!["/Filter"]));
        // The flattened page must make the file smaller than 100,000 bytes.
        Assert.True(new FileInfo(output).Length < 100_000);
        Assert.Equal(1, Make.Pages(output));
    }

    [Fact]
    public void RestorerPutsTheOriginalPictureBackWhereItMatches()
    {
        string dir = Make.Folder();
        // The 400×300 original, halved to 200×150 and saved as a quality 0.4 JPEG, is the degraded
        // copy the PDF holds.
        string original = Make.Png(Path.Combine(dir, "photo.png"), 400, 300);
        var half = ImageCodec.Resample(Codec.DecodeFile(original, 3).Color, 200, 150)!;
        byte[] exported = Codec.EncodeJpeg(half, 0.4);
        byte[] other = Codec.EncodeJpeg(new PixelImage(100, 100, 3, Make.Photo(100, 100, seed: 9)), 0.4);
        string jpeg = "/Type /XObject /Subtype /Image /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode";
        // /Im0 is drawn 300×225 pt, the same 4:3 shape as the original. /Im1 is a 100×100 picture
        // with no counterpart in the package.
        string pdf = Make.Page(Path.Combine(dir, "export.pdf"), "q 300 0 0 225 0 0 cm /Im0 Do Q q 100 0 0 100 0 400 cm /Im1 Do Q",
            Make.Stream(jpeg + " /Width 200 /Height 150", exported), Make.Stream(jpeg + " /Width 100 /Height 100", other));
        string package = Path.Combine(dir, "slides.pptx");
        // A minimal package: the original and an unrelated picture under ppt/media, plus a
        // presentation.xml.
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(original, "ppt/media/image1.png");
            zip.CreateEntryFromFile(Make.Png(Path.Combine(dir, "unrelated.png"), 300, 300, seed: 5), "ppt/media/image2.png");
            using var xml = new StreamWriter(zip.CreateEntry("ppt/presentation.xml").Open());
            xml.Write("<presentation/>");
        }
        string output = Path.Combine(dir, "restored.pdf");

        Assert.True(Restorer.Supports(package));
        var result = Restorer.Restore(pdf, package, output, Make.Folder(), Codec);

        // One picture is matched and replaced, and the other is counted as unmatched.
        Assert.Equal(1, result.Restored);
        Assert.Equal(1, result.Unmatched);
        var images = Make.Images(output);
        // The restored /Im0 is the full 400-pixel original, stored as Flate. /Im1 keeps its JPEG.
        Assert.Equal(("/FlateDecode", 400), (PdfGraph.Str(images["/Im0"]["/Filter"]), PdfGraph.Int(images["/Im0"]["/Width"])));
        Assert.Equal(("/DCTDecode", 100), (PdfGraph.Str(images["/Im1"]["/Filter"]), PdfGraph.Int(images["/Im1"]["/Width"])));
    }

    [Fact]
    public void StripRemovesTheInfoAndTheCatalogMetadata()
    {
        string dir = Make.Folder();
        // Object 4 is the XMP stream the catalog points to. Object 5, linked from the trailer as
        // /Info, holds the author.
        string input = Make.Pdf(Path.Combine(dir, "in.pdf"),
        [
            "<< /Type /Catalog /Pages 2 0 R /Metadata 4 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] >>",
            Make.Stream("/Type /Metadata /Subtype /XML", Encoding.ASCII.GetBytes("<x:xmpmeta/>")),
            "<< /Author (A. Secret) >>",
        ], " /Info 5 0 R");
        string output = Path.Combine(dir, "out.pdf");

        PdfEngine.Process(input, output, new PdfEngine.Options { StripMetadata = true }, dir, Codec);

        var graph = PdfGraph.Load(output, dir);
        var trailer = (System.Text.Json.Nodes.JsonObject)graph.Objects["trailer"]!["value"]!;
        Assert.False(trailer.ContainsKey("/Info"));
        Assert.False(graph.Dictionary(trailer["/Root"])!.ContainsKey("/Metadata"));
        // The author text must be gone from every object, not only unlinked from the trailer.
        Assert.DoesNotContain("Secret", graph.Objects.ToJsonString());
        Assert.Equal(1, Make.Pages(output));
    }

    [Fact]
    public void QpdfTellsPasswordAndUnreadableFilesApart()
    {
        string dir = Make.Folder();
        string plain = Make.Page(Path.Combine(dir, "plain.pdf"), "");
        string locked = Path.Combine(dir, "locked.pdf");
        // Only Password is set, so the copy is encrypted without other changes being asked for.
        PdfEngine.Process(plain, locked, new PdfEngine.Options { Password = "secret" }, dir, Codec);
        File.WriteAllText(Path.Combine(dir, "junk.pdf"), "not a PDF at all");

        Assert.Equal(1, Qpdf.PageCount(plain, dir));
        Assert.Equal("The PDF is password-protected.",
            Assert.Throws<ConversionException>(() => Qpdf.PageCount(locked, dir)).Message);
        // Other qpdf failures carry a "PDF engine: " prefix instead of the password message.
        Assert.StartsWith("PDF engine: ",
            Assert.Throws<ConversionException>(() => Qpdf.PageCount(Path.Combine(dir, "junk.pdf"), dir)).Message);
    }
}
