/*
 * Runs the built program in a fresh folder per test, through Make.Cli, the way a user calls it
 * from a shell. Each test checks the exit code, the printed progress and note lines, and the files
 * left on disk. Inputs are photo PDFs, JPEGs and text files made by Make helpers. Results are read
 * back through PdfGraph, Make.Images, Make.Pages or the qpdf executable. The assertions expect
 * exit 0 for success, 1 when a file fails and 2 for a usage error.
 */
using System.Diagnostics;
using MelriRia.Core;
using Xunit;

namespace MelriRia.Tests;

/// <summary>The command line, as a user runs it.</summary>
public class ConverterTests
{
    [Fact]
    public void UsageAndArgumentErrors()
    {
        string dir = Make.Folder();
        // -h must exit 0 and print usage that lists --target-mb with its value placeholder.
        var help = Make.Cli(dir, "-h");
        Assert.Equal(0, help.Exit);
        Assert.Contains("--target-mb <n>", help.Output);
        // a.pdf is never created, yet each of these runs must exit 2 and name the bad option or
        // value.
        var unknown = Make.Cli(dir, "--bogus", "a.pdf");
        Assert.Equal((2, true), (unknown.Exit, unknown.Output.Contains("Unknown option --bogus")));
        // --pages is the last argument, so it has no value to take.
        var missing = Make.Cli(dir, "a.pdf", "--pages");
        Assert.Equal((2, true), (missing.Exit, missing.Output.Contains("Missing value for --pages")));
        var format = Make.Cli(dir, "-f", "gif", "a.pdf");
        Assert.Equal((2, true), (format.Exit, format.Output.Contains("Unknown format")));
        // Running with no arguments at all is also a usage error.
        Assert.Equal(2, Make.Cli(dir).Exit);
    }

    [Fact]
    public void ScreenPresetReencodesAPhotoIntoASmallerPdf()
    {
        string dir = Make.Folder();
        string input = Make.PhotoPdf(dir, "photo");

        // The screen preset is 96 ppi at JPEG 0.6, which the progress line must echo.
        var (exit, output) = Make.Cli(dir, "-q", "screen", "photo.pdf");

        Assert.Equal(0, exit);
        Assert.Contains("Compressing pictures (96 ppi · JPEG 60%)…", output);
        // With no -o or --suffix, the result goes beside the input with " (optimized)" added to
        // its name.
        string result = Path.Combine(dir, "photo (optimized).pdf");
        // The 1200-pixel photo from PhotoPdf must shrink to under a quarter of the input's bytes.
        Assert.True(new FileInfo(result).Length < new FileInfo(input).Length / 4);
        Assert.Equal("/DCTDecode", PdfGraph.Str(Assert.Single(Make.Images(result)).Value["/Filter"]));
        Assert.Contains("note: 1 picture re-encoded. Vectors untouched.", output);
    }

    [Fact]
    public void TargetSizeFindsTheBestRungThatFits()
    {
        string dir = Make.Folder();
        Make.PhotoPdf(dir, "photo");

        // 0.15 MB is a 150,000-byte target. -o out writes to dir/out and keeps the input's name.
        var (exit, output) = Make.Cli(dir, "--target-mb", "0.15", "-o", "out", "photo.pdf");

        Assert.Equal(0, exit);
        Assert.Contains("Checking lossless size…", output);
        Assert.Contains("note: Best fit: ", output);
        // The result must fit under the 150,000-byte target and stay above 10,000 bytes.
        Assert.InRange(new FileInfo(Path.Combine(dir, "out", "photo.pdf")).Length, 10_000, 150_000);
    }

    [Fact]
    public void PagesWithAPasswordKeepOnlyThosePagesBehindThePassword()
    {
        string dir = Make.Folder();
        Make.PhotoPdf(dir, "three", pages: 3, size: 200);

        // "2-" keeps page 2 to the end, which is two of the three pages. --suffix "-locked" names
        // the output three-locked.pdf.
        var (exit, _) = Make.Cli(dir, "--pages", "2-", "--password", "open sesame", "--suffix", "-locked", "three.pdf");

        Assert.Equal(0, exit);
        string result = Path.Combine(dir, "three-locked.pdf");
        // Make.Pages goes through Qpdf.PageCount, which gives no password and so must fail on the
        // encrypted result.
        Assert.Equal("The PDF is password-protected.",
            Assert.Throws<ConversionException>(() => Make.Pages(result)).Message);
        // The qpdf executable, given the password, must report the kept page count. The ! assumes
        // Qpdf.Executable was found.
        var qpdf = Process.Start(new ProcessStartInfo(Qpdf.Executable!, $"--password=\"open sesame\" --show-npages \"{result}\"")
            { RedirectStandardOutput = true, UseShellExecute = false })!;
        Assert.Equal("2", qpdf.StandardOutput.ReadToEnd().Trim());
    }

    [Fact]
    public void PicturesAndTextBecomePdfs()
    {
        string dir = Make.Folder();
        string jpeg = Make.Jpeg(Path.Combine(dir, "photo.jpg"), 300, 200);
        File.WriteAllLines(Path.Combine(dir, "notes.txt"), Enumerable.Range(1, 120).Select(i => $"Line {i} (with parentheses)"));

        // Without -f, each input becomes a PDF with the same base name.
        var (exit, output) = Make.Cli(dir, "photo.jpg", "notes.txt");

        Assert.Equal(0, exit);
        Assert.Contains("Placing images…", output);
        Assert.Contains("Typesetting text…", output);
        var picture = Assert.Single(Make.Images(Path.Combine(dir, "photo.pdf"))).Value;
        // The JPEG is placed as DCTDecode and keeps its 300-pixel width.
        Assert.Equal(("/DCTDecode", 300), (PdfGraph.Str(picture["/Filter"]), PdfGraph.Int(picture["/Width"])));
        Assert.Equal(3, Make.Pages(Path.Combine(dir, "notes.pdf")));
    }

    [Fact]
    public void SeveralPagesToPngMakeAFolderOfPictures()
    {
        string dir = Make.Folder();
        Make.PhotoPdf(dir, "deck", pages: 2, size: 96);

        // The output on another volume (tmpfs) from the work folder in the temporary path.
        string shm = Path.Combine("/dev/shm", "melriria-tests-" + Guid.NewGuid().ToString("N"));
        // The finally removes the tmpfs folder, which lies outside the temporary root that Make
        // deletes.
        try
        {
            // Rendering two pages to PNG must yield a folder named after the input, with one file
            // per page numbered from 1.
            var (exit, output) = Make.Cli(dir, "-f", "png", "--dpi", "96", "-o", shm, "deck.pdf");

            Assert.Equal(0, exit);
            Assert.Contains("Rendering 2 pages at 96 dpi…", output);
            string folder = Path.Combine(shm, "deck");
            Assert.Equal(["deck 1.png", "deck 2.png"], Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
            // The printed result is the folder path, indented four spaces.
            Assert.Contains($"    {folder}", output);
        }
        finally { if (Directory.Exists(shm)) Directory.Delete(shm, true); }
    }

    [Fact]
    public void TextExportIsTheWholeFile()
    {
        string dir = Make.Folder();
        File.WriteAllText(Path.Combine(dir, "readme.md"), "# Title\nsome text\n");

        // --pages given with a text input is not an error. The export ignores it and prints a
        // note.
        var (exit, output) = Make.Cli(dir, "-f", "txt", "--pages", "1", "readme.md");

        Assert.Equal(0, exit);
        // The txt export of a Markdown file is its text unchanged, heading marker included.
        Assert.Equal("# Title\nsome text\n", File.ReadAllText(Path.Combine(dir, "readme.txt")));
        Assert.Contains("note: Page ranges apply to PDF and picture exports; the text is the whole file.", output);
    }

    [Fact]
    public void SecondExportKeepsBothOrReplacesIntoTheTrash()
    {
        string dir = Make.Folder();
        Make.PhotoPdf(dir, "doc", size: 100);
        Directory.CreateDirectory(Path.Combine(dir, "out"));
        // A file already sits at the destination before the first export.
        File.WriteAllText(Path.Combine(dir, "out", "doc.pdf"), "older");

        // Without --replace, the existing file is kept and the new one is named with a " 2"
        // suffix.
        Assert.Equal(0, Make.Cli(dir, "-o", "out", "doc.pdf").Exit);
        Assert.Equal("older", File.ReadAllText(Path.Combine(dir, "out", "doc.pdf")));
        Assert.Equal(1, Make.Pages(Path.Combine(dir, "out", "doc 2.pdf")));

        // --replace moves the old file into the Trash under XDG_DATA_HOME, which Make.Cli points
        // at dir/data.
        Assert.Equal(0, Make.Cli(dir, "-o", "out", "--replace", "doc.pdf").Exit);
        Assert.Equal(1, Make.Pages(Path.Combine(dir, "out", "doc.pdf")));
        string trash = Path.Combine(dir, "data", "Trash");
        Assert.Equal("older", File.ReadAllText(Path.Combine(trash, "files", "doc.pdf")));
        // The Trash keeps a files/ entry and an info/ .trashinfo entry, and the latter must hold a
        // Path= line.
        Assert.Contains("Path=", File.ReadAllText(Path.Combine(trash, "info", "doc.pdf.trashinfo")));
    }

    [Fact]
    public void FailuresAreReportedPerFile()
    {
        string dir = Make.Folder();
        Make.PhotoPdf(dir, "doc", size: 100);
        File.WriteAllText(Path.Combine(dir, "data.xyz"), "?");
        File.WriteAllText(Path.Combine(dir, "deck.pptx"), "not really a deck");

        // One run with two inputs. data.xyz fails on its extension and doc.pdf fails on the
        // reversed range, each on its own FAILED line, so the run exits 1.
        var bad = Make.Cli(dir, "data.xyz", "--pages", "4-2", "doc.pdf");
        // The .pptx holds only text, yet the failure is about the application it needs.
        var office = Make.Cli(dir, "deck.pptx");
        // slides.key does not exist, yet the expected message names the application such files
        // need.
        var apple = Make.Cli(dir, "-f", "txt", "slides.key");

        Assert.Equal(1, bad.Exit);
        Assert.Contains("  FAILED Unsupported file type “.xyz”.", bad.Output);
        Assert.Contains("  FAILED Invalid page range “4-2”. Use a form like 1-3, 5, 8-", bad.Output);
        Assert.Equal((1, true), (office.Exit, office.Output.Contains("  FAILED PowerPoint is not installed.")));
        Assert.Contains("  FAILED Keynote files need Apple's Keynote, which is on the Mac.", apple.Output);
    }

    [Fact]
    public void CmykPhotoIsReencodedWithItsColours()
    {
        string dir = Make.Folder();
        // A 300×300 CMYK image drawn 288 pt, or 4 inches, wide comes to 75 ppi.
        string input = Make.Page(Path.Combine(dir, "cmyk.pdf"), "q 288 0 0 288 100 200 cm /Im0 Do Q",
            Make.Image(300, 300, "/DeviceCMYK", Make.Photo(300, 300, 4)));

        // Balanced is 150 ppi at JPEG 75%, and the 75 ppi picture already sits below that limit.
        var (exit, output) = Make.Cli(dir, "-q", "balanced", "--suffix", " balanced", "cmyk.pdf");

        Assert.Equal(0, exit);
        string result = Path.Combine(dir, "cmyk balanced.pdf");
        Assert.Equal("/DCTDecode", PdfGraph.Str(Make.Images(result)["/Im0"]["/Filter"]));
        Assert.True(new FileInfo(result).Length < new FileInfo(input).Length / 2, output);
        // Page 0 of both files is rendered at 153×198 pixels, a quarter of the 612×792 pt page.
        var before = Make.Codec.RenderPage(input, 0, 153, 198)!.Data;
        var after = Make.Codec.RenderPage(result, 0, 153, 198)!.Data;
        // A mean byte difference of at most 6 out of 255 shows the CMYK colours survived
        // re-encoding.
        Assert.InRange(before.Zip(after, (a, b) => Math.Abs(a - b)).Average(), 0, 6);
    }
}
