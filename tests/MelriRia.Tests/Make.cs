using System.Diagnostics;
using System.Text;
using MelriRia.App;
using MelriRia.Core;

namespace MelriRia.Tests;

/// <summary>Test inputs, built in code, and ways to run the program on them.</summary>
static class Make
{
    /// <summary>
    /// Each access builds a new platform.
    /// </summary>
    public static IPixelCodec Codec => new WinPlatform().Codec;

    /// <summary>
    /// A random name keeps parallel test runs out of each other's files.
    /// </summary>
    static readonly string Root = Path.Combine(Path.GetTempPath(), "melriria-tests-" + Guid.NewGuid().ToString("N"));

    static Make() => AppDomain.CurrentDomain.DomainUnload += (_, _) =>
    {
        // An IOException while deleting is swallowed, so a file still held open does not fail the
        // run.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    };

    /// <summary>A new empty folder, removed when the tests end.</summary>
    public static string Folder() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Photograph-like samples: smooth gradients with grain, thousands of distinct colours.</summary>
    public static byte[] Photo(int width, int height, int components = 3, int seed = 1)
    {
        var random = new Random(seed);
        // Samples are stored row by row, with the components of each pixel interleaved.
        var data = new byte[width * height * components];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                for (int c = 0; c < components; c++)
                {
                    // Each channel gets its own phase so the colours differ. Next's upper bound is
                    // exclusive, so the grain runs from -12 to +12.
                    double v = 128 + 100 * Math.Sin((x * (c + 1) + y * (3 - c)) / 37.0 + seed) + random.Next(-12, 13);
                    data[(y * width + x) * components + c] = (byte)Math.Clamp((int)v, 0, 255);
                }
        return data;
    }

    /// <summary>A stream object: its dictionary entries and its bytes.</summary>
    public static string Stream(string dict, byte[] data) =>
        $"<< {dict} /Length {data.Length} >>\nstream\n{Encoding.Latin1.GetString(data)}\nendstream";

    /// <summary>A PDF of the given objects, numbered from 1; object 1 is the catalog.</summary>
    public static string Pdf(string path, string[] objects, string trailer = "")
    {
        var pdf = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            // Offsets are char positions. Latin1 writes one byte per char, so they equal the byte
            // offsets the xref needs.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        // Entry 0 is the head of the free list. Every entry is exactly 20 bytes: a 10-digit
        // offset, a 5-digit generation, a type letter, a space and a newline.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (int offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        // The trailer text is pasted inside the dictionary, so it must begin with a space, as in "
        // /Info 5 0 R".
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R{trailer} >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllBytes(path, Encoding.Latin1.GetBytes(pdf.ToString()));
        return path;
    }

    /// <summary>A one-page PDF (612 x 792 pt) whose content is given, with images 5, 6 … named /Im0, /Im1 ….</summary>
    public static string Page(string path, string content, params string[] images) => Pdf(path,
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /XObject << " +
                string.Join(" ", images.Select((_, i) => $"/Im{i} {i + 5} 0 R")) + " >> >> /Contents 4 0 R >>",
            Stream("", Encoding.Latin1.GetBytes(content)),
            .. images,
        ]);

    /// <summary>An uncompressed image XObject.</summary>
    public static string Image(int width, int height, string colorSpace, byte[] data, string extra = "") =>
        Stream($"/Type /XObject /Subtype /Image /Width {width} /Height {height} /ColorSpace {colorSpace} /BitsPerComponent 8{extra}", data);

    /// <summary>A PDF with one photograph per page, through the program's own writer.</summary>
    public static string PhotoPdf(string dir, string name, int pages = 1, int size = 1200)
    {
        // A different seed per page keeps the pages from being identical pictures.
        var pictures = Enumerable.Range(0, pages).Select(i => Png(Path.Combine(dir, $"{name}-{i}.png"), size, size, seed: i + 1)).ToList();
        string pdf = Path.Combine(dir, name + ".pdf");
        MiniPdf.Images(pictures, pdf, Codec);
        // The PNGs are removed so the folder holds only the PDF.
        foreach (var p in pictures) File.Delete(p);
        return pdf;
    }

    /// <summary>A picture file written by System.Drawing: PNG, or JPEG at a quality.</summary>
    public static string Png(string path, int width, int height, bool alpha = false, int seed = 1) =>
        Picture(path, width, height, alpha, null, seed);

    public static string Jpeg(string path, int width, int height, long quality = 90, int seed = 1) =>
        Picture(path, width, height, false, quality, seed);

    static string Picture(string path, int width, int height, bool alpha, long? quality, int seed)
    {
        var rgb = Photo(width, height, 3, seed);
        // A 32-bit ARGB bitmap lets the left half be made fully transparent when alpha is asked
        // for.
        using var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int i = (y * width + x) * 3;
                bitmap.SetPixel(x, y, Color.FromArgb(alpha && x < width / 2 ? 0 : 255, rgb[i], rgb[i + 1], rgb[i + 2]));
            }
        // No quality means PNG.
        if (quality is not { } q) { bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png); return path; }
        var jpeg = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(e => e.MimeType == "image/jpeg");
        using var parameters = new System.Drawing.Imaging.EncoderParameters(1);
        parameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, q);
        bitmap.Save(path, jpeg, parameters);
        return path;
    }

    /// <summary>The same JPEG with an EXIF block that gives its orientation.</summary>
    public static string WithOrientation(string jpeg, int orientation)
    {
        byte[] exif = [0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0,
            (byte)'M', (byte)'M', 0, 42, 0, 0, 0, 8, 0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, (byte)orientation, 0, 0, 0, 0, 0, 0];
        var bytes = File.ReadAllBytes(jpeg);
        // The block goes right after the two-byte start-of-image marker, making it the first
        // segment.
        File.WriteAllBytes(jpeg, [.. bytes.Take(2), .. exif, .. bytes.Skip(2)]);
        return jpeg;
    }

    /// <summary>The pictures of a page by their resource names, read back through the program's own PDF graph.</summary>
    public static Dictionary<string, System.Text.Json.Nodes.JsonObject> Images(string pdf, int page = 0)
    {
        // Every call loads into a fresh work folder.
        var graph = PdfGraph.Load(pdf, Folder());
        var names = graph.Dictionary(graph.PageResources(graph.PageRefs[page])!["/XObject"])!;
        // Only XObjects whose subtype is /Image are returned, so form XObjects are left out.
        return names.Where(n => PdfGraph.Str(graph.StreamDict(PdfGraph.Str(n.Value)!)?["/Subtype"]) == "/Image")
                    .ToDictionary(n => n.Key, n => graph.StreamDict(PdfGraph.Str(n.Value)!)!);
    }

    public static int Pages(string pdf) => Qpdf.PageCount(pdf, Folder());

    /// <summary>Runs `MelriRia --cli` as a user does; its exit code and what it printed.</summary>
    public static (int Exit, string Output) Cli(string dir, params string[] args)
    {
        var start = new ProcessStartInfo("mono")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = dir,
        };
        // The Trash this run moves replaced files to, inside the test's folder.
        start.Environment["XDG_DATA_HOME"] = Path.Combine(dir, "data");
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MelriRia.exe"));
        start.ArgumentList.Add("--cli");
        foreach (var a in args) start.ArgumentList.Add(a);
        using var p = Process.Start(start)!;
        // Standard error is read asynchronously while standard output is read, so neither pipe can
        // fill and stall the child.
        var error = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // Errors are appended after the output, not interleaved with it.
        return (p.ExitCode, output + error.Result);
    }
}
