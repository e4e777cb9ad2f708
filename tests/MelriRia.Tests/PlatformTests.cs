/*
 * Drives WinPlatform directly. ImagesToPdf places pictures as pages, one per picture. PdfToImages
 * renders pages into each picture format, and the platform codec decodes them again to check size
 * and alpha.
 */
using MelriRia.App;
using MelriRia.Core;
using Xunit;

namespace MelriRia.Tests;

/// <summary>The Windows platform as the program joins it: pictures in, pages out.</summary>
public class PlatformTests
{
    readonly WinPlatform _platform = new();

    [Fact]
    public void PicturesToPdfTurnRotatedJpegsAndKeepAlpha()
    {
        string dir = Make.Folder();
        string upright = Make.Jpeg(Path.Combine(dir, "upright.jpg"), 120, 80);
        // EXIF orientation 6 must place the 120×80 JPEG turned, 80 wide and 120 high.
        string turned = Make.WithOrientation(Make.Jpeg(Path.Combine(dir, "turned.jpg"), 120, 80), 6);
        // The left half of this PNG is fully transparent.
        string alpha = Make.Png(Path.Combine(dir, "alpha.png"), 64, 48, alpha: true);
        string pdf = Path.Combine(dir, "out.pdf");

        _platform.ImagesToPdf([upright, turned, alpha], pdf);

        Assert.Equal(3, Make.Pages(pdf));
        var first = Make.Images(pdf, 0)["/Im0"];
        // The upright JPEG is embedded as it is: DCTDecode, with the file's own byte length.
        Assert.Equal(("/DCTDecode", 120, new FileInfo(upright).Length),
            (PdfGraph.Str(first["/Filter"]), PdfGraph.Int(first["/Width"]), (long)PdfGraph.Int(first["/Length"])!));
        var second = Make.Images(pdf, 1)["/Im0"];
        // The turned JPEG is stored as Flate instead, with width and height swapped.
        Assert.Equal(("/FlateDecode", 80, 120), (PdfGraph.Str(second["/Filter"]), PdfGraph.Int(second["/Width"]), PdfGraph.Int(second["/Height"])));
        var third = Make.Images(pdf, 2)["/Im0"];
        // Alpha must become a soft mask given as a reference.
        Assert.True(PdfGraph.IsRef(third["/SMask"]));
    }

    [Fact]
    public void PagesRenderToEveryPictureFormatAtTheAskedSize()
    {
        string dir = Make.Folder();
        string pdf = Path.Combine(dir, "two.pdf");
        MiniPdf.Text(string.Join("\n", Enumerable.Range(1, 60)), pdf);   // two A4 pages of text

        var codec = _platform.Codec;
        foreach (var format in new[] { OutputFormat.Png, OutputFormat.Jpeg, OutputFormat.Heic, OutputFormat.Tiff })
        {
            var files = new[] { 1, 2 }.Select(i => Path.Combine(dir, $"page{i}.{format.Extension()}")).ToList();

            // At 36 dpi, an A4 page of about 595×842 pt gives 298×421 pixels.
            _platform.PdfToImages(pdf, files, format, 36, 0.8, transparent: true);

            foreach (var file in files)
            {
                var picture = codec.DecodeFile(file, 3);
                Assert.NotNull(picture);
                Assert.Equal((298, 421), (picture!.Color.Width, picture.Color.Height));
                // Since transparent: true is asked, alpha must decode exactly for the formats that
                // support transparency.
                Assert.Equal(format.SupportsTransparency(), picture.Alpha is not null);
            }
        }
    }
}
