/*
 * Loads a PDF's object graph from qpdf's JSON v2 output and answers lookups over it. The loader
 * runs qpdf into a temporary file and parses the header, the object map and the page list. Objects
 * are keyed as "obj:" plus a reference string such as "12 0 R". Indirect references resolve to a
 * value or to a stream dictionary, and page resources are found by walking Parent links.
 * DumpStreams reruns qpdf in batches to write stream data to files, and WriteUpdate emits a JSON
 * v2 document for qpdf to apply.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelriRia.Core;

/// <summary>
/// Thin wrapper over qpdf's JSON representation of a PDF's object graph.
/// </summary>
public sealed class PdfGraph
{
    public JsonObject Objects { get; }
    public IReadOnlyList<string> PageRefs { get; }
    public int MaxObjectId { get; }

    public static bool IsRef(JsonNode? value) => value is JsonValue v && v.TryGetValue<string>(out var s) && IsRef(s);

    /// <summary>
    /// A reference must end in " R" and split on single spaces into exactly three parts whose first
    /// two parse as integers, so "12 0 R" passes but "12  0 R" fails.
    /// </summary>
    public static bool IsRef(string? s) =>
        s != null && s.EndsWith(" R", StringComparison.Ordinal) &&
        s.Split(' ') is { Length: 3 } parts && int.TryParse(parts[0], out _) && int.TryParse(parts[1], out _);

    public static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    /// <summary>
    /// A non-integer number is truncated, so 3.9 gives 3; Num likewise widens an integer to double.
    /// </summary>
    public static int? Int(JsonNode? n) => n is JsonValue v ? (v.TryGetValue<int>(out var i) ? i : (v.TryGetValue<double>(out var d) ? (int?)d : null)) : null;
    public static double? Num(JsonNode? n) => n is JsonValue v ? (v.TryGetValue<double>(out var d) ? d : (v.TryGetValue<int>(out var i) ? (double?)i : null)) : null;

    public static PdfGraph Load(string pdf, string work)
    {
        // A fresh GUID name keeps loads that share a work directory from overwriting each other's
        // output.
        var json = Path.Combine(work, $"graph-{Guid.NewGuid():N}.json");
        try
        {
            Qpdf.Run([pdf, "--json=2", "--json-key=qpdf", "--json-key=pages", "--json-stream-data=none", json], work);
            return new PdfGraph(File.ReadAllText(json));
        }
        finally
        {
            // An IOException from cleanup is swallowed so it cannot replace the loaded graph or
            // the original exception.
            try { File.Delete(json); } catch (IOException) { }
        }
    }

    public PdfGraph(string json)
    {
        var root = JsonNode.Parse(json) ?? throw ConversionException.Engine("Unexpected PDF structure.");
        var qp = root["qpdf"] as JsonArray;
        // The "qpdf" entry must be a two-element array holding the header object and then the
        // object map.
        if (qp is not { Count: 2 } || qp[0] is not JsonObject info || qp[1] is not JsonObject objs) throw ConversionException.Engine("Unexpected PDF structure.");
        Objects = objs;
        // Without a maxobjectid in the header, the object count is the fallback.
        MaxObjectId = Int(info["maxobjectid"]) ?? objs.Count;
        var pages = root["pages"] as JsonArray;
        // Pages lacking a string "object" entry are dropped, and a missing pages array gives an
        // empty list.
        PageRefs = pages?.Select(p => Str(p?["object"])).Where(s => s != null).Cast<string>().ToList() ?? [];
    }

    public JsonNode? Value(string reference) => Objects["obj:" + reference]?["value"];
    public JsonObject? StreamDict(string reference) => Objects["obj:" + reference]?["stream"]?["dict"] as JsonObject;

    /// <summary>
    /// Value is tried before the stream dictionary; non-references pass through unchanged, and an
    /// unknown reference yields null.
    /// </summary>
    public JsonNode? Resolve(JsonNode? value) => IsRef(value) ? (Value(Str(value)!) ?? StreamDict(Str(value)!)) : value;

    public JsonObject? Dictionary(JsonNode? value) => Resolve(value) as JsonObject;

    /// <summary>Nearest Resources dictionary on the page or its ancestor Pages nodes; null if none is found within 32 levels.</summary>
    public JsonObject? PageResources(string pageRef)
    {
        // Wrapping the page reference as a JSON string lets Dictionary resolve it like any other
        // reference.
        JsonNode? cur = JsonValue.Create(pageRef);
        // The 32-hop cap ends the walk on cyclic or overly deep Parent chains.
        for (var hops = 0; hops < 32; hops++)
        {
            if (Dictionary(cur) is not { } dict) return null;
            if (Dictionary(dict["/Resources"]) is { } resources) return resources;
            cur = dict["/Parent"];
            if (cur == null) return null;
        }
        return null;
    }

    /// <summary>References of all image XObject streams in the document, in ordinal order.</summary>
    public List<string> ImageRefs => Objects
        .Where(kv => kv.Key.StartsWith("obj:", StringComparison.Ordinal))
        .Select(kv => kv.Key[4..])
        .Where(r => Str(StreamDict(r)?["/Subtype"]) == "/Image")
        .OrderBy(r => r, StringComparer.Ordinal)
        .ToList();

    public sealed record Dumped(string DataFile, JsonObject Dict);

    public Dictionary<string, Dumped> DumpStreams(IReadOnlyList<string> refs, string pdf, string work, string decodeLevel = "generalized")
    {
        var dir = Path.Combine(work, $"streams-{Guid.NewGuid():N}");
        Directory.CreateDirectory(dir);
        var result = new Dictionary<string, Dumped>();
        // Each qpdf run handles at most 200 references.
        for (int i = 0; i < refs.Count; i += 200)
        {
            var chunk = refs.Skip(i).Take(200).ToList();
            var json = Path.Combine(dir, $"dump-{i}.json");
            List<string> args = [pdf, "--json=2", "--json-key=qpdf", "--json-stream-data=file", "--json-stream-prefix=" + Path.Combine(dir, "s"), "--decode-level=" + decodeLevel];
            // qpdf selects an object as "12,0", built from the first two parts of "12 0 R".
            args.AddRange(chunk.Select(r => "--json-object=" + string.Join(",", r.Split(' ').Take(2))));
            args.Add(json);
            Qpdf.Run(args, work);
            // Data files stay in dir, which this method never deletes, so each DataFile path
            // remains readable by the caller.
            var g = new PdfGraph(File.ReadAllText(json));
            foreach (var r in chunk)
            {
                // A reference is kept only if its stream has both a string datafile and a dict
                // object.
                if (g.Objects["obj:" + r]?["stream"] is JsonObject s && Str(s["datafile"]) is { } df && s["dict"] is JsonObject d)
                    result[r] = new(df, d);
            }
        }
        return result;
    }

    /// <summary>
    /// Writes a qpdf JSON v2 document holding the given objects, with a header whose
    /// `maxobjectid` is the given value.
    /// </summary>
    public static void WriteUpdate(JsonObject updates, int maxObjectId, string path)
    {
        var job = new JsonObject
        {
            ["qpdf"] = new JsonArray([new JsonObject { ["jsonversion"] = 2, ["pushedinheritedpageresources"] = false, ["calledgetallpages"] = false, ["maxobjectid"] = maxObjectId }, updates])
        };
        // The JSON is written as UTF-8 without a byte order mark.
        File.WriteAllText(path, job.ToJsonString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Serialising and reparsing gives a detached deep copy, so edits never reach Objects.
    /// </summary>
    public static JsonObject Copy(JsonObject o) => (JsonObject)JsonNode.Parse(o.ToJsonString())!;
}
