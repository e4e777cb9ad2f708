/*
 * Finds pages whose own content and form or pattern streams declare at least Threshold bytes of
 * /Length, and replaces each one with a JPEG of the rendered page. Flatten first gathers the
 * stream lengths of every page and counts how many pages reference each object. Each qualifying
 * page is then cut into a single-page file without annotations, rendered and encoded. A page is
 * kept only if its JPEG is smaller than 70% of its owned bytes. Kept pages get updates that empty
 * their content streams, plus one overlay PDF with one image page per replacement, in page order.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace MelriRia.Core;

public static class HeavyPages
{
    public const int Threshold = 300_000;

    /// <summary>
    /// Overlay stays null when no page is replaced; Pages holds 1-based page numbers in the same
    /// order as the overlay's pages.
    /// </summary>
    public sealed class Result
    {
        public string? Overlay { get; set; }
        public JsonObject Updates { get; } = new();
        public List<int> Pages { get; } = [];
    }

    public static Result Flatten(PdfGraph graph, string pdf, ImageCompression compression, string work, IPixelCodec codec)
    {
        var result = new Result();
        var counts = new List<Dictionary<string, int>>();
        var order = new List<List<string>>();
        // Counts how many pages reference each object, so objects shared between pages can be left
        // out of a page's owned total.
        var users = new Dictionary<string, int>();
        foreach (string page in graph.PageRefs)
        {
            var objects = new Dictionary<string, int>();
            order.Add(Collect(graph, page, objects));
            counts.Add(objects);
            foreach (string r in objects.Keys) users[r] = users.GetValueOrDefault(r) + 1;
        }
        // Quality is never below 0.7, whatever the compression settings ask for.
        double quality = Math.Max(0.7, compression.Quality);
        var replacements = new List<(double[] Box, byte[] Jpeg, int W, int H)>();
        for (int i = 0; i < graph.PageRefs.Count; i++)
        {
            string page = graph.PageRefs[i];
            // Only objects referenced by this page alone add to own.
            int own = counts[i].Where(kv => users[kv.Key] == 1).Sum(kv => kv.Value);
            // The page is skipped if any of its content streams is shared, because emptying that
            // stream would also blank other pages.
            if (own < Threshold || order[i].Count == 0 || order[i].Any(c => users[c] != 1)) continue;
            // A missing /Rotate counts as 0; 360 or 720 pass, while 90 skips the page.
            if ((PdfGraph.Int(Inherited(graph, page, "/Rotate")) ?? 0) % 360 != 0) continue;
            double[]? box = Box(graph.Resolve(Inherited(graph, page, "/MediaBox")));
            // CropBox falls back to MediaBox and TrimBox falls back to CropBox; TrimBox is read
            // from the page itself, not inherited.
            double[]? crop = Box(graph.Resolve(Inherited(graph, page, "/CropBox"))) ?? box;
            double[]? trim = Box(graph.Resolve(graph.Dictionary(JsonValue.Create(page))?["/TrimBox"])) ?? crop;
            // Every coordinate of the crop and trim boxes must agree within half a point.
            if (crop is null || trim is null || !crop.Zip(trim).All(p => Math.Abs(p.First - p.Second) < 0.5)) continue;
            double width = crop[2] - crop[0], height = crop[3] - crop[1];
            if (width <= 1 || height <= 1) continue;
            // For example, a 612x792 page is 11 inches on its long side, and 2560/11 ≈ 232.7 is
            // capped to 200; with a Ppi of 150 the result is 200. That gives w = ceil(612*200/72)
            // = 1700 and h = 2200.
            double ppi = Math.Max(compression.Ppi, Math.Min(200, 2560 / Math.Max(Math.Max(width, height) / 72, .1)));
            int w = Math.Min(8000, (int)Math.Ceiling(width * ppi / 72));
            int h = Math.Min(8000, (int)Math.Ceiling(height * ppi / 72));
            PixelImage? image = codec.RenderPage(SinglePage(pdf, i, work), 0, w, h);
            // Only 3-component images are accepted, because the overlay declares /DeviceRGB.
            if (image is null || image.Components != 3) continue;
            byte[]? jpeg = codec.EncodeJpeg(image, quality);
            if (jpeg is null || jpeg.Length > own * 0.7) continue;
            replacements.Add((crop, jpeg, image.Width, image.Height));
            result.Pages.Add(i + 1);
            foreach (string r in order[i])
            {
                // Each content stream gets its own new empty data file, with an empty stream
                // dictionary.
                string empty = Path.Combine(work, $"empty-{Guid.NewGuid():N}.txt");
                File.WriteAllBytes(empty, []);
                result.Updates["obj:" + r] = new JsonObject { ["stream"] = new JsonObject { ["dict"] = new JsonObject(), ["datafile"] = empty } };
            }
        }
        if (replacements.Count == 0) return result;
        result.Overlay = Path.Combine(work, $"heavy-pages-{Guid.NewGuid():N}.pdf");
        WriteOverlay(replacements, result.Overlay);
        return result;
    }

    private static string SinglePage(string pdf, int index, string work)
    {
        // Extracts page index+1 into a new file with qpdf.
        string single = Path.Combine(work, $"heavy-page-{Guid.NewGuid():N}.pdf");
        Qpdf.Run(["--empty", "--pages", pdf, (index + 1).ToString(CultureInfo.InvariantCulture), "--", single], work);
        PdfGraph graph = PdfGraph.Load(single, work);
        // The extracted file is returned as is when it doesn't hold exactly one page or the page
        // has no /Annots.
        if (graph.PageRefs.Count != 1 || graph.Value(graph.PageRefs[0]) is not JsonObject page || !page.ContainsKey("/Annots"))
            return single;
        JsonObject copy = PdfGraph.Copy(page);
        copy.Remove("/Annots");
        string fragment = Path.Combine(work, $"heavy-page-{Guid.NewGuid():N}.json");
        string noAnnots = Path.Combine(work, $"heavy-page-{Guid.NewGuid():N}.pdf");
        // Writes an update that replaces the page dictionary with a copy that has no /Annots, then
        // applies it with qpdf into a new file.
        PdfGraph.WriteUpdate(new JsonObject
        {
            ["obj:" + graph.PageRefs[0]] = new JsonObject { ["value"] = copy }
        }, graph.MaxObjectId, fragment);
        Qpdf.Run([single, "--update-from-json=" + fragment, noAnnots], work);
        return noAnnots;
    }

    private static double[]? Box(JsonNode? n)
    {
        // Returns null unless the node is an array of exactly four numbers.
        if (n is not JsonArray a || a.Count != 4 || !a.All(v => PdfGraph.Num(v) is not null)) return null;
        // Orders the corners as [minX minY maxX maxY], so [612 792 0 0] becomes [0 0 612 792].
        return [Math.Min(PdfGraph.Num(a[0])!.Value, PdfGraph.Num(a[2])!.Value), Math.Min(PdfGraph.Num(a[1])!.Value, PdfGraph.Num(a[3])!.Value),
            Math.Max(PdfGraph.Num(a[0])!.Value, PdfGraph.Num(a[2])!.Value), Math.Max(PdfGraph.Num(a[1])!.Value, PdfGraph.Num(a[3])!.Value)];
    }

    /// <summary>
    /// Follows /Parent links for at most 32 levels and returns the first value found for the key,
    /// unresolved.
    /// </summary>
    private static JsonNode? Inherited(PdfGraph graph, string page, string key)
    {
        JsonNode? cur = JsonValue.Create(page);
        for (int depth = 0; depth < 32; depth++)
        {
            JsonObject? node = graph.Dictionary(cur);
            if (node is null) return null;
            if (node[key] is { } value) return value;
            if ((cur = node["/Parent"]) is null) return null;
        }
        return null;
    }

    /// <summary>
    /// A missing or non-integer /Length counts as 0.
    /// </summary>
    private static int Length(PdfGraph graph, string r) => PdfGraph.Int(graph.Resolve(graph.StreamDict(r)?["/Length"])) ?? 0;

    /// <summary>
    /// Returns the page's content stream references in order, and fills objects with their lengths
    /// and the lengths of the resource streams Walk reaches.
    /// </summary>
    private static List<string> Collect(PdfGraph graph, string page, Dictionary<string, int> objects)
    {
        var order = new List<string>();
        JsonObject? pageDict = graph.Dictionary(JsonValue.Create(page));
        if (pageDict is null) return order;
        var contents = pageDict["/Contents"];
        // /Contents may be a reference to an array, which is then used in place of the reference.
        if (PdfGraph.IsRef(contents) && graph.Value(PdfGraph.Str(contents)!) is JsonArray viaRef) contents = viaRef;
        // A single value is handled as a one-item list.
        foreach (var content in contents is JsonArray arr ? (IEnumerable<JsonNode?>)arr : [contents])
        {
            string? r = PdfGraph.Str(content);
            if (r is null || !PdfGraph.IsRef(r)) continue;
            objects[r] = Length(graph, r);
            order.Add(r);
        }
        Walk(graph, graph.PageResources(page), objects, [], 0);
        return order;
    }

    /// <summary>
    /// Recurses into form XObjects and patterns, up to 12 levels deep. The seen set is shared
    /// across the walk, so each reference is counted once. Images are skipped and never add to a
    /// page's owned bytes.
    /// </summary>
    private static void Walk(PdfGraph graph, JsonObject? resources, Dictionary<string, int> objects, HashSet<string> seen, int depth)
    {
        if (resources is null || depth >= 12) return;
        foreach (string category in new[] { "/XObject", "/Pattern" })
        {
            JsonObject? dict = graph.Dictionary(resources[category]);
            if (dict is null) continue;
            foreach (var item in dict)
            {
                string? r = PdfGraph.Str(item.Value);
                if (r is null || !PdfGraph.IsRef(r) || !seen.Add(r)) continue;
                JsonObject? stream = graph.StreamDict(r);
                if (stream is null || PdfGraph.Str(stream["/Subtype"]) == "/Image") continue;
                objects[r] = Length(graph, r);
                Walk(graph, graph.Dictionary(stream["/Resources"]), objects, seen, depth + 1);
            }
        }
    }

    private static void WriteOverlay(List<(double[] Box, byte[] Jpeg, int W, int H)> pages, string path)
    {
        using var ms = new MemoryStream();
        var offsets = new List<long>();
        void Write(string t) => ms.Write(Encoding.ASCII.GetBytes(t));
        // Objects are numbered by write order, so offsets[n-1] is the position of object n.
        void Obj(Action body) { offsets.Add(ms.Position); Write($"{offsets.Count} 0 obj\n"); body(); Write("\nendobj\n"); }
        Write("%PDF-1.4\n");
        Obj(() => Write("<< /Type /Catalog /Pages 2 0 R >>"));
        // Per replacement, object 3+3i is the page, 4+3i the image and 5+3i the content stream.
        Obj(() => Write($"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => $"{3 + i * 3} 0 R"))}] /Count {pages.Count} >>"));
        for (int i = 0; i < pages.Count; i++)
        {
            var (b, jpeg, w, h) = pages[i];
            int pageId = 3 + i * 3;
            Obj(() => Write($"<< /Type /Page /Parent 2 0 R /MediaBox [{F(b[0])} {F(b[1])} {F(b[2])} {F(b[3])}] /Resources << /XObject << /KPHeavy {pageId + 1} 0 R >> >> /Contents {pageId + 2} 0 R >>"));
            Obj(() =>
            {
                Write($"<< /Type /XObject /Subtype /Image /Width {w} /Height {h} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {jpeg.Length} >>\nstream\n");
                ms.Write(jpeg);
                Write("\nendstream");
            });
            // Scales the unit image to the box size and moves it to the lower-left corner; for [0
            // 0 612 792] this gives "q 612 0 0 792 0 0 cm /KPHeavy Do Q".
            string content = $"q {F(b[2] - b[0])} 0 0 {F(b[3] - b[1])} {F(b[0])} {F(b[1])} cm /KPHeavy Do Q";
            // The content is ASCII, so its character count equals its byte length.
            Obj(() => Write($"<< /Length {content.Length} >>\nstream\n{content}\nendstream"));
        }
        long xref = ms.Position;
        // Object 0 is the head of the free list; each entry is padded to the fixed 20-byte form.
        Write($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (long offset in offsets) Write(offset.ToString("D10") + " 00000 n \n");
        Write($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllBytes(path, ms.ToArray());
    }
    /// <summary>
    /// Invariant culture with at most four decimals and no trailing zeros, so 612.50 gives "612.5".
    /// </summary>
    internal static string F(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
}
