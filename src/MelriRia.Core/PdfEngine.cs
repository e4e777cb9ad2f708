using System.Text.Json.Nodes;

namespace MelriRia.Core;

// ------------------------------------------------------------------
// The conversion pipeline. Images are replaced as object
// updates (graph-based edit, see PdfGraph) and the file is then
// rewritten in a single qpdf pass.
public static class PdfEngine
{
    /// <summary>What to do with the embedded images.</summary>
    public abstract record ImagePolicy
    {
        /// <summary>Leave pictures and vector content untouched.</summary>
        public sealed record Untouched : ImagePolicy
        {
        }

        /// <summary>Lossless: only images above <see cref="MaxPpi"/> are downsampled and re-packed with flate.</summary>
        public sealed record Lossless(double? MaxPpi) : ImagePolicy;

        /// <summary>JPEG re-encoding with graphic protection.</summary>
        public sealed record Lossy(ImageCompression Compression) : ImagePolicy;
    }

    /// <summary>Pipeline parameters.</summary>
    public sealed class Options
    {
        public ImagePolicy Policy { get; init; } = new ImagePolicy.Untouched();

        /// <summary>Zero-based pages kept in the converted file (null = all).</summary>
        public IReadOnlyList<int>? PageIndices { get; init; }

        /// <summary>Drop document metadata (Info dictionary and XMP stream). Off by default.</summary>
        public bool StripMetadata { get; init; }

        /// <summary>Encrypt the converted file: a password that opens it (AES-256). Empty or null leaves the file unencrypted.</summary>
        public string? Password { get; init; }

        /// <summary>Structural optimiser (`qpdf --object-streams=generate --recompress-flate --compression-level=9`): container-level, lossless for the content.</summary>
        public bool OptimizeStructure { get; init; }

        /// <summary>Flatten heavy pages to a JPEG background (HeavyPages). Only applies with a lossy policy and no page selection. Off by default.</summary>
        public bool HeavyPagesToPicture { get; init; }
    }

    /// <summary>Counts gathered during a run.</summary>
    public sealed class Report
    {
        public int Total, Downsampled, Reencoded, KeptSmallerOriginal;
        //  heavy pages flattened this run

        public int FlattenedPages;

        public string Summary(ImagePolicy policy)
        {
            if (policy is ImagePolicy.Untouched)
                return Lang.T("Pictures and vector content left untouched.");
            if (policy is ImagePolicy.Lossless lossless)
            {
                if (Total == 0)
                    return Lang.T("No pictures; vector content untouched.");
                // With no MaxPpi no image enters the work list, so every picture stays
                // pixel-identical.
                if (lossless.MaxPpi is not { } ppi)
                {
                    if (Total == 1)
                        return Lang.T("The picture is pixel-identical; lossless packing only.");
                    return Lang.T("All %d pictures pixel-identical; lossless packing only.", Total);
                }
                int untouched = Total - Downsampled - KeptSmallerOriginal;
                var losslessParts = new List<string>();
                if (Downsampled > 0) losslessParts.Add(Lang.T("%@ resized to %d ppi without JPEG", Lang.Pictures(Downsampled), (int)ppi));
                if (KeptSmallerOriginal > 0) losslessParts.Add(Lang.T("%@ above %d ppi kept as-is (lossless resizing would be larger)", Lang.Pictures(KeptSmallerOriginal), (int)ppi));
                if (untouched > 0) losslessParts.Add(Lang.T("%@ untouched", Lang.Pictures(untouched)));
                return Lang.T("%@. Vectors untouched.", string.Join(Lang.ListComma, losslessParts));
            }
            int left = Total - Downsampled - Reencoded;
            var parts = new List<string>();
            if (Downsampled > 0) parts.Add(Lang.T("%@ downsampled", Lang.Pictures(Downsampled)));
            if (Reencoded > 0) parts.Add(Lang.T("%@ re-encoded", Lang.Pictures(Reencoded)));
            if (left > 0) parts.Add(Lang.T("%@ left as-is", Lang.Pictures(left)));
            string joined = parts.Count == 0 ? Lang.T("No pictures") : string.Join(Lang.ListComma, parts);
            return Lang.T("%@. Vectors untouched.", joined);
        }
    }

    //  per-run state shared by the image-pipeline helpers

    private sealed class Ctx
    {
        public double PageLong, PageShort;
        public PdfGraph Graph = default!;
        public Dictionary<string, PdfGraph.Dumped> Dumped = default!;

        //  pixels per inch of an image drawn at the size of the largest page (null when no page size is known)

        public double? TargetPpi(int w, int h)
        {
            // Both sides stay zero when no page has a usable /MediaBox.
            if (PageLong <= 0 || PageShort <= 0) return null;
            // The long image side is fitted to the long page side and the short to the short, and
            // the smaller result is kept. For example, 3300×2550 pixels on a 792×612-point page
            // gives min(3300/11, 2550/8.5) = 300 ppi.
            return Math.Min(Math.Max(w, h) / (PageLong / 72.0), Math.Min(w, h) / (PageShort / 72.0));
        }

        //  palette stream behind the stream's colour space, if any

        public string? PaletteRef(string streamRef) =>
            Graph.StreamDict(streamRef) is { } src ? ImageCodec.PaletteStreamRef(src["/ColorSpace"], Graph) : null;

        public string DataFile(string streamRef) => Dumped[streamRef].DataFile;
    }

    // ------------------------------------------------------------------

    /// <summary>Converts <paramref name="input"/> into <paramref name="output"/> with the given options.</summary>
    public static Report Process(string input, string output, Options options, string work, IPixelCodec codec)
    {
        var report = new Report();
        var updates = new JsonObject();
        int maxObjectId = 0;
        var heavy = new HeavyPages.Result();

        PdfGraph? graph = null;
        if (options.Policy is not ImagePolicy.Untouched)
        {
            graph = PdfGraph.Load(input, work);
            maxObjectId = graph.MaxObjectId;
            report.Total = graph.ImageRefs.Count;
            updates = OptimizeImages(graph, input, options.Policy, work, report, codec);
            // Flattening is limited to lossy runs with no page selection, as Options documents.
            if (options.HeavyPagesToPicture && options.PageIndices == null && options.Policy is ImagePolicy.Lossy lossy)
            {
                heavy = HeavyPages.Flatten(graph, input, lossy.Compression, work, codec);
                //  a node can only have one parent: detach before moving it over
                foreach (var (key, value) in heavy.Updates.ToList())
                {
                    heavy.Updates.Remove(key);
                    updates[key] = value;
                }
                report.FlattenedPages = heavy.Pages.Count;
            }
        }

        //  metadata: /Info leaves the trailer and /Metadata the catalog (Debian's qpdf 11 has no --remove-info or --remove-metadata)
        if (options.StripMetadata)
        {
            // The graph is still null here when the policy is Untouched.
            graph ??= PdfGraph.Load(input, work);
            maxObjectId = graph.MaxObjectId;
            if (graph.Objects["trailer"]?["value"] is JsonObject trailer)
            {
                // A JsonNode already in the graph can't be attached to a second parent, so the
                // edit is made on a copy.
                var kept = PdfGraph.Copy(trailer);
                kept.Remove("/Info");
                // The update replaces the whole trailer value.
                updates["trailer"] = new JsonObject { ["value"] = kept };
                if (PdfGraph.Str(trailer["/Root"]) is { } root && graph.Value(root) is JsonObject catalog)
                {
                    var copy = PdfGraph.Copy(catalog);
                    copy.Remove("/Metadata");
                    updates["obj:" + root] = new JsonObject { ["value"] = copy };
                }
            }
        }

        string password = options.Password ?? "";
        // These options need a qpdf pass even when no object changed. Without one of them, the
        // input is copied byte for byte.
        bool rewrite = options.OptimizeStructure || options.PageIndices != null || options.StripMetadata || password.Length > 0;
        if (updates.Count == 0 && !rewrite)
        {
            File.Copy(input, output, true);
            return report;
        }

        var args = new List<string> { input };
        if (updates.Count > 0)
        {
            string updateFile = Path.Combine(work, "update-" + Guid.NewGuid().ToString("N") + ".json");
            PdfGraph.WriteUpdate(updates, maxObjectId, updateFile);
            args.Add("--update-from-json=" + updateFile);
        }
        args.Add("--compress-streams=y");
        if (options.OptimizeStructure)
            args.AddRange(["--object-streams=generate", "--recompress-flate", "--compression-level=9"]);
        if (options.PageIndices is { } pages)
            args.AddRange(["--pages", ".", string.Join(",", pages.Select(p => p + 1)), "--"]);
        if (heavy.Overlay is { } overlay)
            args.AddRange(["--overlay", overlay, "--to=" + string.Join(",", heavy.Pages), $"--from=1-{heavy.Pages.Count}", "--", "--remove-unreferenced-resources=yes"]);
        if (password.Length > 0)
            args.AddRange(["--encrypt", password, password, "256", "--"]);   // positional: Debian's qpdf 11.3 has no --user-password
        args.Add(output);

        // Any earlier file at output is removed first, so none from before is left behind after a
        // failed run.
        if (File.Exists(output))
            File.Delete(output);
        Qpdf.Run(args, work);
        return report;
    }

    private static JsonObject OptimizeImages(PdfGraph graph, string pdf, ImagePolicy policy, string work, Report report, IPixelCodec codec)
    {
        var ctx = new Ctx { Graph = graph };
        var updates = new JsonObject();
        var refs = ctx.Graph.ImageRefs;
        if (refs.Count == 0) return updates;

        //  streams used as /SMask or /Mask of another image: never re-encoded as JPEG
        var masks = new HashSet<string>();
        // Only indirect references are collected. A /Mask array (colour-key masking) is skipped by
        // IsRef.
        foreach (var streamRef in refs)
            if (ctx.Graph.StreamDict(streamRef) is { } img)
                foreach (var key in new[] { "/SMask", "/Mask" })
                    if (PdfGraph.Str(img[key]) is { } r && PdfGraph.IsRef(r)) masks.Add(r);

        //  placed scale per stream, in pixels per inch
        Dictionary<string, double> scales;
        // An empty map makes every image fall back to TargetPpi.
        try { scales = Placement.Scan(ctx.Graph, pdf, work); }
        catch (ConversionException) { scales = new(); }   //  placement unknown: fall back to the page-size estimate
        (ctx.PageLong, ctx.PageShort) = LargestPage(ctx.Graph);  //  largest page size in the document (points) after inheritance

        //  image work list: (streamRef, factor in (0,1] for downsample | 1 for re-encode-only)
        var worklist = new List<(string Ref, double Factor)>();
        foreach (var streamRef in refs)
        {
            if (ctx.Graph.StreamDict(streamRef) is not { } dict || PdfGraph.Int(dict["/Width"]) is not { } w || PdfGraph.Int(dict["/Height"]) is not { } h)
                continue;                                   //  numeric dimensions only
            // Images under 1024 pixels, such as 32×32, are skipped.
            if (w * h < 1024) continue;
            // This is null when neither placement nor page size is known. Lossless then skips the
            // image and lossy re-encodes it at factor 1.
            double? ppi = scales.TryGetValue(streamRef, out var s) ? s : ctx.TargetPpi(w, h);  //  placed scale, else the page-size estimate
            switch (policy)
            {
                //  lossless: only images above the target resolution, downsampled
                case ImagePolicy.Lossless { MaxPpi: { } maxPpi } when ppi is { } p && p > maxPpi * 1.08:
                    worklist.Add((streamRef, maxPpi / p));
                    break;

                //  lossy: every image is re-encoded, those above the target resolution downsampled first
                case ImagePolicy.Lossy { Compression: var c }:
                    // Every image gets an entry. For example, with c.Ppi 150 an image placed at
                    // 300 ppi gets 0.5, and anything up to 162 ppi gets 1.0.
                    worklist.Add((streamRef, ppi is { } placed && placed > c.Ppi * 1.08 ? c.Ppi / placed : 1.0));
                    break;
            }
        }
        if (worklist.Count == 0) return updates;

        // Palette streams are dumped along with the images so that indexed images can be decoded.
        var paletteRefs = worklist.Select(p => ctx.PaletteRef(p.Ref)).Where(x => x != null).Select(x => x!).Distinct().ToList();
        ctx.Dumped = ctx.Graph.DumpStreams([.. worklist.Select(p => p.Ref), .. paletteRefs], pdf, work, "all");
        // Only palettes that were actually dumped are passed on.
        var palettes = paletteRefs.Where(ctx.Dumped.ContainsKey).ToDictionary(x => x, ctx.DataFile);

        foreach (var (streamRef, factor) in worklist)
        {
            if (ctx.Graph.StreamDict(streamRef) is not { } dict || !ctx.Dumped.TryGetValue(streamRef, out var dumped))
                continue;
            if (ImageCodec.Decode(dumped.Dict, dumped.DataFile, ctx.Graph, codec, palettes) is not { } decoded)
                continue;
            PixelImage img = decoded.Image;
            // Downsample factors are below 1/1.08 (about 0.926), so values near 1 mean re-encode
            // only.
            bool downsampled = factor < 0.999;

            if (downsampled)
            {
                // Each side keeps at least one pixel.
                int nw = Math.Max(1, (int)Math.Round(img.Width * factor));
                int nh = Math.Max(1, (int)Math.Round(img.Height * factor));
                if (ImageCodec.Resample(img, nw, nh) is not { } small)
                    continue;
                img = small;
            }

            string filter;
            byte[]? payload;
            // JPEG is used only under lossy, and never for /SMask or /Mask targets or for images
            // that look like graphics. Everything else is packed with flate.
            if (policy is ImagePolicy.Lossy { Compression: var c } && !masks.Contains(streamRef) &&
                !ImageCodec.LooksLikeGraphic(img))
            {
                //  unmasked photographic image: JPEG; CMYK data goes through the CMYK writer
                payload = img.Components == 4
                    ? CmykJpeg.Encode(img, c.Quality)
                    : codec.EncodeJpeg(img, c.Quality);
                filter = "/DCTDecode";
            }
            else
            {
                payload = ImageCodec.Flate(img.Data);      //  lossless re-pack
                filter = "/FlateDecode";
            }
            if (payload is null) continue;

            // A missing /Length counts as int.MaxValue, so any new payload is taken as smaller.
            long oldLen = PdfGraph.Int(dict["/Length"]) ?? int.MaxValue;
            //  keep the original unless the new stream is smaller; a re-encode at the same size must save at least 10%
            double limit = downsampled ? oldLen : oldLen * 0.9;
            if (payload.Length >= limit)
            {
                // Under lossy, a kept original is counted among the "left as-is" pictures through
                // Total - Downsampled - Reencoded.
                if (policy is ImagePolicy.Lossless)
                    report.KeptSmallerOriginal++;
                continue;
            }

            string encoded = Path.Combine(work, "image-" + Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(encoded, payload);

            var newDict = PdfGraph.Copy(dict);
            newDict.Remove("/Length");
            // The parameters of the old filter don't apply to the new one.
            newDict.Remove("/DecodeParms");
            newDict["/Filter"] = filter;
            newDict["/Width"] = img.Width;
            newDict["/Height"] = img.Height;
            newDict["/BitsPerComponent"] = 8;
            // DeepClone is used because a JsonNode can't have two parents.
            if (decoded.ColorSpace is { } cs) newDict["/ColorSpace"] = cs.DeepClone();
            newDict.Remove("/SMaskInData");           //  decoded data is the final layout

            updates["obj:" + streamRef] = new JsonObject
            {
                ["stream"] = new JsonObject { ["dict"] = newDict, ["datafile"] = encoded },
            };
            if (downsampled) report.Downsampled++;
            else report.Reencoded++;
        }

        return updates;
    }

    //  largest page size in the document (points): long and short side, /MediaBox inherited through /Parent
    private static (double Long, double Short) LargestPage(PdfGraph graph)
    {
        double pageLong = 0, pageShort = 0;
        foreach (string pageRef in graph.PageRefs)
        {
            JsonNode? node = JsonValue.Create(pageRef);
            // The depth limit stops the walk on a /Parent cycle.
            for (int depth = 0; depth < 32; depth++)
            {
                if (graph.Dictionary(node) is not { } dict)
                    break;
                // A /MediaBox that is not four numbers is ignored, and the walk moves on up to
                // /Parent.
                if (graph.Resolve(dict["/MediaBox"]) is JsonArray box && box.Count == 4 && box.All(n => PdfGraph.Num(n).HasValue))
                {
                    // Abs allows the corners to be given in either order.
                    double width = Math.Abs(PdfGraph.Num(box[2]).Value - PdfGraph.Num(box[0]).Value);
                    double height = Math.Abs(PdfGraph.Num(box[3]).Value - PdfGraph.Num(box[1]).Value);
                    // Long and short sides are maximised separately. Pages of 612×792 and 842×595
                    // give 842×612, which may match no single page.
                    pageLong = Math.Max(pageLong, Math.Max(width, height));
                    pageShort = Math.Max(pageShort, Math.Min(width, height));
                    break;
                }
                node = dict["/Parent"];
                if (node == null)
                    break;
            }
        }
        return (pageLong, pageShort);
    }
}
