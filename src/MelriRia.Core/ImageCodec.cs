/*
 * Turns a PDF image stream into a PixelImage, using its dictionary, which is read through
 * PdfGraph, and a file holding the stream's raw bytes. It handles JPX, Indexed palettes,
 * unfiltered 8- or 16-bit samples and DCT, and hands JPEG and JPX decoding to IPixelCodec.
 * ImageCodec also resamples with a Lanczos kernel, guesses whether pixels are line art or a photo,
 * and wraps zlib. MiniPdf writes small PDFs from image files or plain text through a private
 * Writer. Writer appends objects to memory and records each object's byte offset for the xref
 * table. The Pages id is reserved first so pages can point at their parent; it is filled after
 * them, then the catalog is written and Save emits xref and trailer.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;

namespace MelriRia.Core;

/// <summary>One compressed image stream, decoded.</summary>
/// <remarks>
/// Decode errs toward returning null on anything it isn't sure about: a null leaves the image as it
/// is, while a wrong guess manufactures a picture. Core image methods return PixelImage, never a
/// platform type.
/// </remarks>
public static class ImageCodec
{
    /// <summary>The filter chain as an ordered list: a name, an array of names, or absent.</summary>
    public static List<string> Filters(JsonNode? value) => PdfGraph.Str(value) is { } one
        ? [one]
        : value is JsonArray many ? [.. many.Select(PdfGraph.Str).Where(s => s is not null).Select(s => s!)] : [];

    /// <summary>
    /// Components in a colour space, resolving one reference level and ICC profiles; anything
    /// unrecognised gives up.
    /// </summary>
    public static int? Components(JsonNode? colorSpace, PdfGraph graph, bool allowCmyk = false)
    {
        // Only one reference level is followed. Bare DeviceCMYK counts only with allowCmyk;
        // without it, it falls to the default null.
        var value = graph.Resolve(colorSpace);
        if (PdfGraph.Str(value) is { } name)
            switch (name)
            {
                case "/DeviceRGB": case "/CalRGB": return 3;
                case "/DeviceGray": case "/CalGray": return 1;
                case "/DeviceCMYK" when allowCmyk: return 4;
                default: return null;
            }
        // For array forms, ICCBased takes /N from the profile stream's dictionary, and the count
        // must then be 1, 3, or 4 with allowCmyk. For example, an ICC profile with /N 4 and
        // allowCmyk false gives null.
        if (value is not JsonArray array || array.Count == 0) return null;
        return PdfGraph.Str(array[0]) switch
        {
            "/ICCBased" when array.Count >= 2 => PdfGraph.Int(graph.Dictionary(array[1])?["/N"]),
            "/CalRGB" => 3,
            "/CalGray" => 1,
            _ => null,
        } is { } n && (n == 1 || n == 3 || (n == 4 && allowCmyk)) ? n : null;
    }

    /// <summary>
    /// Names an Indexed space's palette stream when the palette is a reference; null otherwise.
    /// </summary>
    public static string? PaletteStreamRef(JsonNode? colorSpace, PdfGraph graph) =>
        graph.Resolve(colorSpace) is JsonArray array && array.Count == 4 && PdfGraph.Str(array[0]) == "/Indexed" &&
        PdfGraph.Str(array[3]) is { } source && PdfGraph.IsRef(source) ? source : null;

    /// <param name="palettes">stream ref to the file holding that palette's bytes</param>
    public static Decoded? Decode(JsonObject dict, string dataFile, PdfGraph graph, IPixelCodec codec,
        IReadOnlyDictionary<string, string>? palettes = null)
    {
        // A stencil is a mask, not a picture; its pixels are not colour.
        if (dict["/ImageMask"] is JsonValue mask && mask.TryGetValue<bool>(out var isMask) && isMask) return null;
        // Both dimensions must be present, integral and positive before any bytes are read.
        if (PdfGraph.Int(dict["/Width"]) is not { } width || PdfGraph.Int(dict["/Height"]) is not { } height ||
            width <= 0 || height <= 0) return null;

        byte[] data;
        try { data = File.ReadAllBytes(dataFile); }
        catch (IOException) { return null; }

        // Filters keeps the order in which filters are applied, which the list patterns below
        // match against.
        var filters = Filters(dict["/Filter"]);
        // A JPEG wrapped in Flate: unwrap one level when no predictor is in play.
        if (filters is ["/FlateDecode", "/DCTDecode"] && PlainFlate(dict["/DecodeParms"]) &&
            Inflate(data) is { } inflated) { data = inflated; filters = ["/DCTDecode"]; }
        // Read once here; the JPX branch ignores it because the codec reports its own sample
        // layout.
        var bits = PdfGraph.Int(dict["/BitsPerComponent"]);

        if (filters is ["/JPXDecode"])
        {
            // A Decode array or SMaskInData other than 0 changes what the samples mean, so the
            // result would be unsure.
            if (dict["/Decode"] is not null || PdfGraph.Int(dict["/SMaskInData"]) is not (null or 0)) return null;
            // Only a one-component space asks for gray; anything else, including an unknown or
            // CMYK space, asks the codec for RGB.
            var jpxComponents = Components(dict["/ColorSpace"], graph) == 1 ? 1 : 3;
            var jpx = codec.DecodeJpx(data, width, height, jpxComponents);
            // The codec's output must agree with the dictionary on width, height and component
            // count, or nothing is returned.
            return jpx is null || jpx.Width != width || jpx.Height != height || jpx.Components != jpxComponents
                ? null : new Decoded(jpx, jpxComponents == 1 ? "/DeviceGray" : "/DeviceRGB");
        }

        // Indexed: the byte names a table row.
        if (graph.Resolve(dict["/ColorSpace"]) is JsonArray indexed && indexed.Count == 4 && PdfGraph.Str(indexed[0]) == "/Indexed")
        {
            // Lossy or sixteen-bit samples do not guarantee a valid row name.
            if (filters.Count > 0 || bits != 8 || dict["/Decode"] is not null) return null;
            // The base space may be CMYK, and hival must lie in 0..255. The table must hold
            // hival+1 rows, and there must be at least one index byte per pixel. For example,
            // hival 15 over RGB needs 48 palette bytes.
            if (Components(indexed[1], graph, allowCmyk: true) is not { } bases || PdfGraph.Int(indexed[2]) is not { } last ||
                last is < 0 or > 255 || Palette(indexed[3], palettes) is not { } table ||
                table.Length < (last + 1) * bases || data.Length < width * height) return null;
            var colors = new byte[width * height * bases];
            // Each index byte picks a row; an index of 200 with hival 15 uses row 15, whose bytes
            // start at offset 45 for RGB.
            for (var i = 0; i < width * height; i++)
            {
                // an out-of-range index behaves as hival
                var row = Math.Min(data[i], last) * bases;
                for (var c = 0; c < bases; c++) colors[i * bases + c] = table[row + c];
            }
            // The colour space reported is the palette's base space. It is deep-cloned because a
            // JsonNode can belong to only one parent.
            return new Decoded(new PixelImage(width, height, bases, colors, 8), indexed[1]!.DeepClone());
        }

        // Beyond this point only 8- or 16-bit samples in a recognised 1-, 3- or 4-component space
        // are accepted.
        if (bits is not (8 or 16) || Components(dict["/ColorSpace"], graph, allowCmyk: true) is not { } components) return null;
        if (filters.Count == 0)
        {
            // For example, 10×10 RGB at 16 bits needs 600 bytes; any bytes past that are ignored.
            var need = width * height * components * (bits == 16 ? 2 : 1);
            if (data.Length < need) return null;
            if (bits == 8) return new Decoded(new PixelImage(width, height, components, data.AsSpan(0, need).ToArray()));
            // Sixteen-bit samples keep their high byte.
            var high = new byte[need / 2];
            // PDF stores 16-bit samples big-endian, so the even byte of each pair is the high one.
            for (var i = 0; i < high.Length; i++) high[i] = data[i * 2];
            return new Decoded(new PixelImage(width, height, components, high));
        }
        // CMYK JPEGs are not decoded, and the decoded size must match the dictionary.
        if (filters is ["/DCTDecode"] && components != 4 && bits == 8 &&
            codec.DecodeJpeg(data, components) is { Width: var w, Height: var h } jpeg &&
            w == width && h == height) return new Decoded(jpeg);
        return null;
    }

    /// <summary>
    /// DecodeParms may be an array parallel to the filters; its first entry belongs to Flate. No
    /// dictionary, or Predictor absent or 1, means plain Flate.
    /// </summary>
    static bool PlainFlate(JsonNode? parms) => (parms is JsonArray a && a.Count > 0 ? a[0] : parms) is not JsonObject d ||
        (PdfGraph.Int(d["/Predictor"]) ?? 1) == 1;

    /// <remarks>Lanczos resampling with a three-lobe window, one pass per axis.</remarks>
    public static PixelImage? Resample(PixelImage image, int width, int height)
    {
        // Only 8-bit images are handled. The horizontal pass runs first to reach the target width,
        // then the vertical pass runs over that result.
        if (image.BitsPerComponent != 8 || width <= 0 || height <= 0) return null;
        var c = image.Components;
        var h = Pass(image.Data, image.Width, image.Height, c, width, true);
        h = Pass(h, width, image.Height, c, height, false);
        return new(width, height, c, h);
    }

    static byte[] Pass(byte[] src, int w, int h, int c, int target, bool horizontal)
    {
        int srcLen = horizontal ? w : h, otherLen = horizontal ? h : w;
        // When shrinking, ratio < 1 widens the support and scale compresses the kernel so it spans
        // more source pixels. For example, 200→100 gives ratio 0.5, support 6 and scale 0.5.
        double ratio = (double)target / srcLen, support = 3 * Math.Max(1, 1 / ratio), scale = Math.Min(1, ratio);
        int ow = horizontal ? target : w, oh = horizontal ? h : target;
        var dst = new byte[ow * oh * c];
        // The weights depend only on the output position, so they are built once and reused for
        // every line.
        var taps = new (int start, double[] w)[target];
        for (var o = 0; o < target; o++)
        {
            // Maps the centre of output pixel o into source coordinates; with ratio 0.5, o=0 lands
            // at 0.5.
            double center = (o + 0.5) / ratio - 0.5;
            // Taps past either edge are dropped, and the normalisation below makes the remaining
            // weights sum to 1 again.
            int lo = Math.Max(0, (int)Math.Floor(center - support) + 1), hi = Math.Min(srcLen - 1, (int)Math.Floor(center + support));
            var ws = new double[Math.Max(1, hi - lo + 1)];
            double sum = 0;
            for (var i = lo; i <= hi; i++) { double v = Lanczos((i - center) * scale); ws[i - lo] = v; sum += v; }
            // Normalising keeps flat areas at their value; a zero sum is left as is to avoid
            // dividing by zero.
            if (sum != 0) for (var i = 0; i < ws.Length; i++) ws[i] /= sum;
            taps[o] = (lo, ws);
        }
        var acc = new double[c];
        for (var line = 0; line < otherLen; line++)
            for (var o = 0; o < target; o++)
            {
                Array.Clear(acc, 0, acc.Length);
                var (start, ws) = taps[o];
                for (var k = 0; k < ws.Length; k++)
                {
                    var s = start + k;
                    // In the vertical pass, w is already the new width produced by the horizontal
                    // pass.
                    var from = horizontal ? (line * w + s) * c : (s * w + line) * c;
                    for (var i = 0; i < c; i++) acc[i] += src[from + i] * ws[k];
                }
                var to = horizontal ? (line * ow + o) * c : (o * ow + line) * c;
                // The kernel's negative lobes can push sums outside 0..255, so results are rounded
                // and clamped.
                for (var i = 0; i < c; i++) dst[to + i] = (byte)Math.Clamp((int)Math.Round(acc[i]), 0, 255);
            }
        return dst;
    }

    /// <summary>
    /// Three-lobe Lanczos: sinc(x)·sinc(x/3), written as 3·sin(πx)·sin(πx/3)/(πx)². Near zero it
    /// returns its limit of 1, and it is 0 from 3 outward.
    /// </summary>
    static double Lanczos(double x)
    {
        x = Math.Abs(x);
        if (x < 1e-8) return 1;
        if (x >= 3) return 0;
        var t = Math.PI * x;
        return 3 * Math.Sin(t) * Math.Sin(t / 3) / (t * t);
    }

    /// <summary>
    /// Whether decoded samples look like line art or a logo: few distinct tones, or nearly all
    /// samples on a handful of them. A photograph covers its range, and so does anything dithered.
    /// </summary>
    public static bool LooksLikeGraphic(PixelImage image)
    {
        // Anything not 8-bit is treated as a graphic.
        if (image.BitsPerComponent != 8) return true;
        var count = image.Width * image.Height;
        // About 20,000 pixels are sampled; for example, 1000×1000 gives step 50.
        var step = Math.Max(1, count / 20_000);
        var channels = image.Components;
        if (channels == 1)
        {
            var histogram = new int[256];
            int sampled = 0;
            for (int i = 0; i < count; i += step) { histogram[image.Data[i]]++; sampled++; }
            // A gray image counts as a graphic with at most 64 tones, or when its four most common
            // tones cover 80% of the samples.
            var distinct = histogram.Count(c => c > 0);
            var ends = histogram.OrderByDescending(c => c).Take(4).Sum();
            return distinct <= 64 || ends >= sampled * 0.8;
        }
        var seen = new HashSet<long>();
        for (int i = 0; i < count; i += step)
        {
            var offset = i * channels;
            long v = 0;
            // Each pixel's channels are packed into one long key; more than 256 distinct sampled
            // colours means a photo, and the loop stops early.
            for (int j = 0; j < channels; j++) v = (v << 8) | image.Data[offset + j];
            seen.Add(v);
            if (seen.Count > 256) return false;
        }
        return true;
    }

    /// <remarks>
    /// A stream reference read from its palette file, "b:" plus hex, or "u:" plus a run of single-byte
    /// Latin-1 characters; values above U+00FF and other control characters are refused, while tab,
    /// line feed and carriage return pass as bytes.
    /// </remarks>
    static byte[]? Palette(JsonNode? value, IReadOnlyDictionary<string, string>? palettes)
    {
        // A reference is looked up in the palettes map and read from that file; other strings
        // carry the bytes inline.
        if (PdfGraph.Str(value) is not { } s) return null;
        if (PdfGraph.IsRef(s))
        {
            if (palettes is null || !palettes.TryGetValue(s, out var path)) return null;
            try { return File.ReadAllBytes(path); } catch (IOException) { return null; }
        }
        if (s.StartsWith("b:", StringComparison.Ordinal))
            try { return Convert.FromHexString(s[2..]); } catch (FormatException) { return null; }
        if (!s.StartsWith("u:", StringComparison.Ordinal)) return null;
        var bytes = new List<byte>();
        foreach (var c in s[2..])
        {
            // Refuses controls below 0x20 other than tab, LF and CR, 0x7F–0xA0, 0xAD, and anything
            // above 0xFF. Each accepted char becomes one byte.
            if (c is not ('\t' or '\n' or '\r') &&
                c is < (char)0x20 or > (char)0x7E and < '\u00a1' or > '\u00ff' or '\u00ad') return null;
            bytes.Add((byte)c);
        }
        return [.. bytes];
    }

    /// <summary>
    /// ColorSpace is set by the JPX and Indexed branches; raw and DCT results leave it null.
    /// </summary>
    public sealed record Decoded(PixelImage Image, JsonNode? ColorSpace = null);

    /// <summary>
    /// Writes a zlib wrapper, as PDF's FlateDecode expects. The inner using block disposes the
    /// compressor before ToArray, so the final block and checksum are flushed.
    /// </summary>
    public static byte[] Flate(byte[] data)
    {
        using var stream = new MemoryStream();
        using (var z = new ZLibStream(stream, CompressionLevel.Optimal, leaveOpen: true)) z.Write(data);
        return stream.ToArray();
    }

    /// <summary>
    /// zlib body ⇒ raw bytes, or null when the data isn't valid zlib.
    /// </summary>
    public static byte[]? Inflate(byte[] data)
    {
        // Decompresses the whole buffer; corrupt or truncated data raises one of the caught
        // exceptions and gives null.
        try
        {
            using var input = new MemoryStream(data);
            using var z = new ZLibStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            z.CopyTo(output);
            return output.ToArray();
        }
        catch (Exception e) when (e is InvalidDataException or IOException) { return null; }
    }
}

public static class MiniPdf
{
    /// <summary>
    /// Up to three decimals with invariant culture, so PDF numbers never get a comma; for example,
    /// 841.89 - 67 prints as 774.89.
    /// </summary>
    static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Component count from a JPEG body's first SOF segment; 0 when unreadable. For the copy path.
    /// </summary>
    public static int JpegComponents(byte[] j)
    {
        // Starts after the SOI marker. Start-of-frame markers are C0–CF except C4, C8 and CC; the
        // component count sits 9 bytes after the marker, past the length, precision, height and
        // width. The bound keeps that read inside the array.
        for (var i = 2; i + 9 < j.Length;)
        {
            if (j[i] != 0xFF) { i++; continue; }
            var m = j[i + 1];
            if (m is >= 0xC0 and <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) return j[i + 9];
            // Standalone markers (01, D8, D0–D7) carry no length; every other segment is skipped
            // by its 2-byte big-endian length plus the marker.
            if (m == 1 || m == 0xD8 || m is >= 0xD0 and <= 0xD7) { i += 2; continue; }
            i += 2 + (j[i + 2] << 8 | j[i + 3]);
        }
        return 0;
    }

    /// <summary>One page per image, each sized at 96 dpi; transparency travels as a grayscale SMask.</summary>
    public static void Images(IReadOnlyList<string> images, string output, IPixelCodec codec)
    {
        var w = new Writer();
        int pages = w.Reserve();
        var kids = new List<int>();
        foreach (var file in images)
        {
            var (width, height, jpegSource, orientation) = codec.Probe(file) ??
                throw new ConversionException(Lang.T("Could not write %@.", Path.GetFileName(file)));
            var jpeg = File.ReadAllBytes(file);
            // Only an upright JPEG with gray or RGB components is copied; any other case gets 0
            // and is decoded below.
            var jpegComponents = jpegSource && orientation == 1 ? JpegComponents(jpeg) : 0;
            int image;
            if (jpegComponents is 1 or 3)
            {
                // The JPEG is carried over as is, without recompression.
                image = w.Stream($"/Type /XObject /Subtype /Image /Width {width} /Height {height} " +
                    $"/ColorSpace /{(jpegComponents == 1 ? "DeviceGray" : "DeviceRGB")} /BitsPerComponent 8 /Filter /DCTDecode", jpeg);
            }
            else
            {
                // Decoded to three components, and the page size then follows the decoded picture
                // rather than the probe.
                var picture = codec.DecodeFile(file, 3) ??
                    throw new ConversionException(Lang.T("Could not write %@.", Path.GetFileName(file)));
                (width, height) = (picture.Color.Width, picture.Color.Height);
                var smask = "";
                // Alpha becomes a separate gray Flate image, and the colour image points at it
                // through /SMask.
                if (picture.Alpha is { } alpha)
                    smask = $" /SMask {w.Stream($"/Type /XObject /Subtype /Image /Width {width} /Height {height} " +
                        $"/ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /FlateDecode", ImageCodec.Flate(alpha))} 0 R";
                image = w.Stream($"/Type /XObject /Subtype /Image /Width {width} /Height {height} " +
                    $"/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode{smask}", ImageCodec.Flate(picture.Color.Data));
            }
            // 72 points over 96 pixels is 0.75, so an 800-pixel side becomes 600 points.
            var sw = width * 0.75; var sh = height * 0.75;
            // The cm operator scales the image's unit square to fill the page.
            var content = w.Stream("", Encoding.ASCII.GetBytes($"q {N(sw)} 0 0 {N(sh)} 0 0 cm /Im0 Do Q"));
            kids.Add(w.Object($"<< /Type /Page /Parent {pages} 0 R " +
                $"/MediaBox [0 0 {N(sw)} {N(sh)}] /Resources << /XObject << /Im0 {image} 0 R >> >> /Contents {content} 0 R >>"));
        }
        // Fills the id reserved before the pages, now that every kid's id is known.
        w.Fill(pages, $"<< /Type /Pages /Count {kids.Count} /Kids [{string.Join(" ", kids.Select(k => k + " 0 R"))}] >>");
        int root = w.Object($"<< /Type /Catalog /Pages {pages} 0 R >>");
        w.Save(output, root);
    }

    /// <summary>
    /// Pages are A4, 595.28 × 841.89 points.
    /// </summary>
    const int CharsPerLine = 92, LinesPerPage = 50;
    const double LineHeight = 14.5, FontSize = 11;

    public static void Text(string text, string output)
    {
        var lines = new List<string>();
        foreach (var raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var line = raw.Replace("\t", "    ");
            if (line.Length == 0) { lines.Add(""); continue; }
            // Breaks at the last space at or before index 92. With no usable space, it hard-cuts
            // at 92, and continuation lines lose their leading spaces.
            while (line.Length > CharsPerLine)
            {
                var cut = line.LastIndexOf(' ', CharsPerLine);
                if (cut <= 0) cut = CharsPerLine;
                lines.Add(line[..cut]);
                line = line[cut..].TrimStart();
            }
            lines.Add(line);
        }
        if (lines.Count == 0) lines.Add("");
        var w = new Writer();
        int pages = w.Reserve();
        int font = w.Object("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        var kids = new List<int>();
        for (var start = 0; start < lines.Count; start += LinesPerPage)
        {
            // The first baseline is 56 points in and 67 down from the top. TL sets the 14.5-point
            // leading used by each T*, so 50 lines take 725 points.
            var body = new StringBuilder($"BT /F1 {N(FontSize)} Tf {N(LineHeight)} TL {N(56)} {N(841.89 - 67)} Td\n");
            foreach (var line in lines.Skip(start).Take(LinesPerPage)) body.Append('(').Append(Escape(line)).Append(") Tj T*\n");
            body.Append("ET");
            // Latin-1 gives one byte per character, which suits Escape having already replaced
            // anything above 0xFF.
            var content = w.Stream("/Filter /FlateDecode", ImageCodec.Flate(Encoding.Latin1.GetBytes(body.ToString())));
            kids.Add(w.Object($"<< /Type /Page /Parent {pages} 0 R " +
                $"/MediaBox [0 0 {N(595.28)} {N(841.89)}] /Resources << /Font << /F1 {font} 0 R >> >> /Contents {content} 0 R >>"));
        }
        w.Fill(pages, $"<< /Type /Pages /Count {kids.Count} /Kids [{string.Join(" ", kids.Select(k => k + " 0 R"))}] >>");
        int root = w.Object($"<< /Type /Catalog /Pages {pages} 0 R >>");
        w.Save(output, root);
    }

    static string Escape(string s)
    {
        var sb = new StringBuilder();
        foreach (var ch in s)
        {
            // Characters beyond one byte become '?'. Parentheses and backslash are escaped so each
            // string literal stays balanced.
            var c = ch <= 0xFF ? ch : '?';
            if (c is '(' or ')' or '\\') sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }

    sealed class Writer
    {
        readonly MemoryStream _out = new();
        /// <summary>
        /// The list index is the object number; entry 0 stands for the free object 0.
        /// </summary>
        readonly List<long> _offsets = [0];

        /// <summary>
        /// The second line is a comment of high-byte characters, which marks the file as binary.
        /// </summary>
        public Writer() => Raw("%PDF-1.7\n%âãÏÓ\n");

        public int Next => _offsets.Count;

        public void Raw(string s)
        {
            // Latin-1 writes one byte per char, which keeps the stream position in step with the
            // offsets recorded for the xref table.
            var bytes = Encoding.Latin1.GetBytes(s);
            _out.Write(bytes);
        }

        public int Object(string body)
        {
            var id = _offsets.Count;
            // The offset is taken before the object's text is written, because xref points at the
            // object's first byte.
            _offsets.Add(_out.Position);
            Raw($"{id} 0 obj\n{body}\nendobj\n");
            return id;
        }

        public int Stream(string dict, byte[] data)
        {
            var id = _offsets.Count;
            _offsets.Add(_out.Position);
            // /Length is the byte count of the raw data written between the stream keywords.
            Raw($"{id} 0 obj\n<< {dict} /Length {data.Length} >>\nstream\n");
            _out.Write(data);
            Raw("\nendstream\nendobj\n");
            return id;
        }

        /// <summary>Reserves an id for a container written later (so kids can reference it).</summary>
        public int Reserve()
        {
            // -1 holds the slot until Fill records a real offset; Fill must run before Save.
            _offsets.Add(-1);
            return _offsets.Count - 1;
        }

        public void Fill(int id, string body)
        {
            _offsets[id] = _out.Position;
            Raw($"{id} 0 obj\n{body}\nendobj\n");
        }

        public void Save(string path, int root)
        {
            long xref = _out.Position;
            // Each xref entry is exactly 20 bytes. Entry 0 is free with generation 65535, and
            // startxref gives the byte offset of this table.
            var sb = new StringBuilder($"xref\n0 {_offsets.Count}\n0000000000 65535 f \n");
            foreach (var o in _offsets.Skip(1)) sb.Append(o.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            sb.Append($"trailer\n<< /Size {_offsets.Count} /Root {root} 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            Raw(sb.ToString());
            // The whole file is built in memory and written in one call.
            File.WriteAllBytes(path, _out.ToArray());
        }
    }
}
