/*
 * Puts images from an Office package back into a PDF in place of its JPEG-encoded images. Media
 * files are pulled from the zip, then probed and thumbnailed as candidates. Plain 8-bit DCT image
 * streams in the PDF become targets. Each target is matched to a candidate by size, aspect ratio
 * and thumbnail distance. Each match becomes a stream update in one JSON patch, which qpdf applies
 * to write the output file; on any early return no output file is written.
 */
namespace MelriRia.Core;

using System.IO.Compression;
using System.Text.Json.Nodes;

/// <summary>Restores native sources behind replaceable PDF images.</summary>
public static class Restorer
{
    /// <summary>
    /// Extensions are compared without the leading dot and ignoring case.
    /// </summary>
    static readonly HashSet<string> Packages = new(["pptx","pptm","ppsx","ppsm","potx","potm","docx","docm","dotx","dotm","xlsx","xlsm","xltx","xltm"], StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> Media = new(["png","jpg","jpeg","jpe","gif","tif","tiff","bmp"], StringComparer.OrdinalIgnoreCase);
    /// <summary>OOXML package formats supported by the restorer.</summary>
    public static bool Supports(string path) => Packages.Contains(Path.GetExtension(path).TrimStart('.'));
    /// <summary>
    /// Unmatched counts every target left unchanged, whatever the reason: no candidate of the right
    /// shape, no thumbnail, too large a distance, or a failed replacement.
    /// </summary>
    public sealed class Result { public int Restored, Unmatched; }

    /// <summary>
    /// Orientation 1 is the only value that lets Replace copy the JPEG file unchanged.
    /// </summary>
    sealed record Candidate(string Path, int Width, int Height, bool IsJpeg, int Orientation, byte[] Thumb)
    { public double Aspect => (double)Width / Height; }
    sealed record Target(string Ref, JsonObject Dict, int Width, int Height, int Components)
    { public double Aspect => (double)Width / Height; }

    /// <summary>Replaces every confidently matched DCT stream. Unmatched streams remain untouched.</summary>
    public static Result Restore(string pdf, string package, string output, string work, IPixelCodec codec)
    {
        var result = new Result();
        // A fresh folder per call keeps the numbered media files of separate runs in one work
        // folder from overwriting each other.
        var dir = Path.Combine(work, $"media-{Guid.NewGuid():N}");
        var candidates = ExtractMedia(package, dir).Select(f => MakeCandidate(f, codec)).Where(c => c is not null).Select(c => c!).ToList();
        if (candidates.Count == 0) return result;
        var graph = PdfGraph.Load(pdf, work);
        var targets = new List<Target>();
        foreach (var id in graph.ImageRefs) {
            var d = graph.StreamDict(id);
            // The filter chain must be exactly a single DCTDecode, so a chain such as FlateDecode
            // then DCTDecode is skipped.
            if (d is null || !ImageCodec.Filters(d["/Filter"]).SequenceEqual(["/DCTDecode"])) continue;
            // Image masks and bit depths other than 8 are not handled.
            if (PdfGraph.Int(d["/BitsPerComponent"]) != 8 || d["/ImageMask"] is JsonValue m && m.TryGetValue<bool>(out var mask) && mask) continue;
            if (PdfGraph.Int(d["/Width"]) is not int w || PdfGraph.Int(d["/Height"]) is not int h || w <= 0 || h <= 0 ||
                ImageCodec.Components(d["/ColorSpace"], graph, false) is not int c) continue;
            targets.Add(new Target(id, d, w, h, c));
        }
        if (targets.Count == 0) return result;
        // A target is owned if at least one candidate fits it by size and aspect ratio. Unmatched
        // starts as the number of targets that are not owned.
        var owned = targets.Where(t => Candidates(t, candidates).Count > 0).ToList();
        result.Unmatched = targets.Count - owned.Count;
        if (owned.Count == 0) return result;
        // Only owned streams are dumped, which avoids decoding images that can never match.
        var dumped = graph.DumpStreams(owned.Select(t => t.Ref).ToList(), pdf, work, "generalized");
        var updates = new JsonObject();
        foreach (var t in owned) {
            byte[]? thumb = null;
            // A read failure leaves the thumbnail null, so the target is counted as unmatched
            // instead of aborting the run.
            if (dumped.TryGetValue(t.Ref, out var stream)) try { thumb = codec.Thumbnail(File.ReadAllBytes(stream.DataFile)); } catch (IOException) { }
            if (thumb is null) { result.Unmatched++; continue; }
            // Candidates are filtered a second time because the list is not kept per target.
            // Distances of 14 or more, and the infinity returned for thumbnails of different size,
            // reject a candidate.
            var scored = Candidates(t, candidates).Select(c => (c, d: Distance(c.Thumb, thumb!))).Where(x => x.d < 14).ToList();
            if (scored.Count == 0) { result.Unmatched++; continue; }      // no confident identity
            var best = scored.Min(x => x.d);
            // Near ties are settled by Rank. Take a 100x50 target with candidates 200x100 at
            // distance 5 and 100x50 at distance 6. Both are within 5+2, and the exact size ranks
            // 3e9 against 2e9+20000, so 100x50 wins.
            var pick = scored.Where(x => x.d <= best + 2).Select(x => x.c).OrderByDescending(c => Rank(c, t)).First();
            if (!Replace(t, pick, updates, work, codec, graph)) { result.Unmatched++; continue; }
            result.Restored++;
        }
        if (result.Restored == 0) return result;
        var patch = Path.Combine(work, $"restore-{Guid.NewGuid():N}.json");
        PdfGraph.WriteUpdate(updates, graph.MaxObjectId, patch);
        Qpdf.Run([pdf, $"--update-from-json={patch}", "--compress-streams=y", output], work);
        return result;
    }

    static bool Replace(Target t, Candidate c, JsonObject updates, string work, IPixelCodec codec, PdfGraph graph)
    {
        // The new data has its own length and no predictor, so the old Length and DecodeParms
        // would be wrong.
        static JsonObject Clean(JsonObject i) { var n = PdfGraph.Copy(i); n.Remove("/Length"); n.Remove("/DecodeParms"); return n; }
        // The JPEG is copied as-is only if it decodes to the target's component count. Width and
        // Height then follow the candidate, which may be larger than the target.
        if (c.IsJpeg && c.Orientation == 1) {
            var jpeg = File.ReadAllBytes(c.Path);
            var probe = codec.DecodeJpeg(jpeg, t.Components);
            if (probe is not null && probe.Components == t.Components) {
                var dict = Clean(t.Dict); dict["/Filter"] = "/DCTDecode"; dict["/Width"] = c.Width; dict["/Height"] = c.Height;
                updates["obj:" + t.Ref] = new JsonObject { ["stream"] = new JsonObject { ["dict"] = dict, ["datafile"] = c.Path } };
                return true;
            }
        }
        var decoded = codec.DecodeFile(c.Path, t.Components);
        if (decoded is null) return false;
        // Alpha can only go into an existing SMask stream. Without one, false is returned before
        // any update is recorded for this target.
        if (decoded.Alpha is { } alpha) {
            var maskRef = PdfGraph.Str(t.Dict["/SMask"]);
            if (maskRef is null || !PdfGraph.IsRef(maskRef) || graph.StreamDict(maskRef) is not { } mask) return false;
            var maskData = Path.Combine(work, $"mask-{Guid.NewGuid():N}.bin"); File.WriteAllBytes(maskData, ImageCodec.Flate(alpha));
            var md = Clean(mask); md["/Filter"] = "/FlateDecode"; md["/Width"] = decoded.Color.Width; md["/Height"] = decoded.Color.Height;
            // Decode and Matte are removed because the new mask is plain gray data.
            md["/BitsPerComponent"] = decoded.Color.BitsPerComponent; md["/ColorSpace"] = "/DeviceGray"; md.Remove("/Decode"); md.Remove("/Matte");
            updates["obj:" + maskRef] = new JsonObject { ["stream"] = new JsonObject { ["dict"] = md, ["datafile"] = maskData } };
        }
        var data = Path.Combine(work, $"image-{Guid.NewGuid():N}.bin");
        File.WriteAllBytes(data, ImageCodec.Flate(decoded.Color.Data));
        var color = Clean(t.Dict);
        color["/Filter"] = "/FlateDecode"; color["/Width"] = decoded.Color.Width; color["/Height"] = decoded.Color.Height;
        color["/BitsPerComponent"] = decoded.Color.BitsPerComponent;
        updates["obj:" + t.Ref] = new JsonObject { ["stream"] = new JsonObject { ["dict"] = color, ["datafile"] = data } };
        return true;
    }

    static List<string> ExtractMedia(string package, string dir)
    {
        var files = new List<string>(); Directory.CreateDirectory(dir);
        try {
            using var zip = ZipFile.OpenRead(package);
            var index = 0;
            foreach (var entry in zip.Entries) {
                var parts = entry.FullName.Split('/');
                // Only files directly inside a folder named media at least one level deep are
                // taken: "ppt/media/a.png" has three parts and passes, "media/a.png" has two and
                // fails.
                if (parts.Length < 3 || parts[^2] != "media" ||
                    !Media.Contains(Path.GetExtension(entry.Name).TrimStart('.'))) continue;
                // Files get a running index so entries with the same name in different folders
                // don't collide.
                var p = Path.Combine(dir, $"{index++}{Path.GetExtension(entry.Name).ToLowerInvariant()}");
                entry.ExtractToFile(p, true); files.Add(p);
            }
        } catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { }
        return files;
    }

    static Candidate? MakeCandidate(string path, IPixelCodec codec)
    {
        if (codec.Probe(path) is not var (w, h, jpeg, orient) || w <= 0 || h <= 0) return null;
        try { return codec.Thumbnail(File.ReadAllBytes(path)) is { } t ? new(path, w, h, jpeg, orient, t) : null; }
        catch (IOException) { return null; }
    }
    /// <summary>
    /// Exact size scores highest. Integer multiples of both sides come next, plus the area capped
    /// at 1e9 so larger sources win among equals.
    /// </summary>
    static long Rank(Candidate c, Target t)
        => c.Width == t.Width && c.Height == t.Height ? 3_000_000_000L
           : (c.Width % t.Width == 0 && c.Height % t.Height == 0 ? 2_000_000_000L : 0)
             + Math.Min((long)c.Width * c.Height, 1_000_000_000);
    /// <summary>
    /// Thumbnails are read as RGBA, four bytes per pixel. Pixels whose candidate alpha is 0.05 or
    /// less are skipped. Each exported channel is scaled by that alpha, and the result is the mean
    /// absolute difference weighted by alpha.
    /// </summary>
    static double Distance(byte[] candidate, byte[] exported)
    {
        if (candidate.Length != exported.Length || candidate.Length == 0) return double.PositiveInfinity;
        double sum = 0, weight = 0;
        for (var i = 0; i < candidate.Length / 4; i++) {
            var a = candidate[i * 4 + 3] / 255.0; if (a <= .05) continue;
            for (var k = 0; k < 3; k++) sum += Math.Abs(candidate[i * 4 + k] - exported[i * 4 + k] * a);
            weight += 3 * a;
        }
        return weight > 0 ? sum / weight : double.PositiveInfinity;
    }
    /// <summary>
    /// The aspect ratio must be within 1%. For a 100x50 target (aspect 2), a 201x100 candidate
    /// (aspect 2.01, 0.5% off) passes.
    /// </summary>
    static List<Candidate> Candidates(Target t, List<Candidate> all)
        => all.Where(c => c.Width >= t.Width && c.Height >= t.Height &&
                          Math.Abs(c.Aspect - t.Aspect) / t.Aspect < .01).ToList();
}
