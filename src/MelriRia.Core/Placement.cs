/*
 * Computes, for every image reached by drawing, the lowest effective pixels per inch over all the
 * places it is drawn. Scan gathers the references of page content streams and of every Form
 * XObject and dumps them in one DumpStreams call. It then runs each page's content with the
 * identity matrix, and then each annotation appearance. Run tokenizes content bytes and tracks the
 * transformation matrix through q, Q and cm, and Do either records an image through Record or
 * recurses into a form. _streams holds the dumped data, _ppi collects results and _depth bounds
 * form nesting.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace MelriRia.Core;

/// <summary>Effective image resolution: walks page content streams, form XObjects and annotation appearances,
/// tracking the current transformation matrix, and records for each image the smallest pixels per inch at
/// which it is placed (limiting axis, minimum over placements).</summary>
public sealed class Placement
{
    /// <summary>
    /// Affine matrix in the PDF [a b c d e f] row-vector form, where a point (x, y) maps to (A*x +
    /// C*y + E, B*x + D*y + F).
    /// </summary>
    private readonly record struct Matrix(double A, double B, double C, double D, double E, double F)
    {
        public static readonly Matrix Identity = new(1, 0, 0, 1, 0, 0);
        /// <summary>
        /// Returns this matrix followed by t. For example, scale-by-2 (2,0,0,2,0,0).Then(translate
        /// (1,0,0,1,5,0)) gives (2,0,0,2,5,0), so the point (1,1) lands at (7,2).
        /// </summary>
        public Matrix Then(Matrix t) => new(
            A * t.A + B * t.C,
            A * t.B + B * t.D,
            C * t.A + D * t.C,
            C * t.B + D * t.D,
            E * t.A + F * t.C + t.E,
            E * t.B + F * t.D + t.F);
    }

    private readonly PdfGraph _graph;
    /// <summary>
    /// Dumped streams by reference; forms and appearances missing here are never run.
    /// </summary>
    private readonly Dictionary<string, PdfGraph.Dumped> _streams;
    /// <summary>
    /// Result map of reference to the smallest pixels per inch seen so far.
    /// </summary>
    private readonly Dictionary<string, double> _ppi = [];
    /// <summary>
    /// Current form nesting, raised and lowered around each recursive Run in Do.
    /// </summary>
    private int _depth;

    /// <summary>
    /// Built only by Scan, which fills the streams before any Run.
    /// </summary>
    private Placement(PdfGraph graph, Dictionary<string, PdfGraph.Dumped> streams)
    {
        _graph = graph;
        _streams = streams;
    }

    /// <summary>Images keyed by reference string with the smallest pixels per inch across all their
    /// placements. Images that are never reached through a scanned stream get no entry.</summary>
    public static Dictionary<string, double> Scan(PdfGraph graph, string pdf, string work)
    {
        // References are collected up front so all streams are dumped in a single DumpStreams
        // call.
        HashSet<string> references = [];
        foreach (string page in graph.PageRefs)
        {
            foreach (string reference in ContentRefs(graph, page))
            {
                references.Add(reference);
            }
        }
        foreach (KeyValuePair<string, JsonNode?> kv in graph.Objects)
        {
            // Object keys carry an "obj:" prefix, which is stripped to get the reference. Every
            // Form stream is dumped whether or not a page reaches it, so nested forms and
            // annotation appearances have data available.
            if (kv.Key.StartsWith("obj:", StringComparison.Ordinal)
                && PdfGraph.Str(graph.StreamDict(kv.Key[4..])?["/Subtype"]) == "/Form")
            {
                references.Add(kv.Key[4..]);
            }
        }
        // DumpStreams is skipped when there is nothing to dump.
        Dictionary<string, PdfGraph.Dumped> streams = references.Count == 0
            ? []
            : graph.DumpStreams([.. references], pdf, work, "generalized");
        Placement placement = new(graph, streams);
        foreach (string page in graph.PageRefs)
        {
            // A page's content parts are joined into one byte buffer with a newline after each.
            // This keeps q/Q and cm state across parts, and stops the last token of one part
            // fusing with the first token of the next.
            List<byte> content = [];
            foreach (string reference in ContentRefs(graph, page))
            {
                if (streams.TryGetValue(reference, out PdfGraph.Dumped? item))
                {
                    try
                    {
                        content.AddRange(File.ReadAllBytes(item.DataFile));
                        content.Add(10);
                    }
                    catch (IOException)
                    {
                        // Unreadable streams are skipped; the rest of the page still counts.
                    }
                }
            }
            // A page without resources gets an empty object, so every Do on it finds no XObject
            // and does nothing.
            placement.Run([.. content], Matrix.Identity, graph.PageResources(page) ?? []);
            // Appearances run after the page content, each from its own matrix rather than the
            // page's final CTM.
            placement.Annotations(page);
        }
        return placement._ppi;
    }

    private void Annotations(string page)
    {
        // Annotations are skipped unless they have an /AP dictionary and a /Rect of exactly four
        // numbers.
        if (_graph.Resolve(_graph.Dictionary(JsonValue.Create(page))?["/Annots"]) is not JsonArray annots)
        {
            return;
        }
        foreach (JsonNode? annot in annots)
        {
            JsonObject? fields = _graph.Dictionary(annot);
            if (fields == null || _graph.Dictionary(fields["/AP"]) is not { } ap
                || _graph.Resolve(fields["/Rect"]) is not JsonArray rect || rect.Count != 4
                || rect.Any(x => PdfGraph.Num(x) == null))
            {
                continue;
            }
            List<string> appearances = [];
            string? normal = PdfGraph.Str(ap["/N"]);
            // If /N refers to a stream, that stream is the only appearance. Otherwise /N is read
            // as a dictionary of named states.
            if (normal != null && PdfGraph.IsRef(normal) && _graph.StreamDict(normal) != null)
            {
                appearances.Add(normal);
            }
            else if (_graph.Dictionary(ap["/N"]) is { } states)
            {
                // Multi-state appearances: every state may be shown, so each one is scanned.
                foreach (KeyValuePair<string, JsonNode?> state in states)
                {
                    string? reference = PdfGraph.Str(state.Value);
                    if (reference != null && PdfGraph.IsRef(reference))
                    {
                        appearances.Add(reference);
                    }
                }
            }
            foreach (string reference in appearances)
            {
                // The Rect values are known to be numeric from the check above.
                Appearance(reference, [.. rect.Select(x => PdfGraph.Num(x)!.Value)]);
            }
        }
    }

    /// <summary>A placed appearance has its BBox, transformed by its Matrix, mapped onto the annotation Rect.</summary>
    private void Appearance(string reference, double[] rect)
    {
        JsonObject? dict = _graph.StreamDict(reference);
        // Nothing is drawn without a stream dictionary, dumped data and a BBox of four numbers.
        if (dict == null || !_streams.TryGetValue(reference, out PdfGraph.Dumped? dumped)
            || _graph.Resolve(dict["/BBox"]) is not JsonArray bArray || bArray.Count != 4
            || bArray.Any(x => PdfGraph.Num(x) == null))
        {
            return;
        }
        double[] b = [.. bArray.Select(x => PdfGraph.Num(x)!.Value)];
        Matrix matrix = Matrix.Identity;
        if (dict["/Matrix"] is JsonArray mArray && mArray.Count == 6
            && mArray.All(x => PdfGraph.Num(x) != null))
        {
            matrix = new(PdfGraph.Num(mArray[0])!.Value, PdfGraph.Num(mArray[1])!.Value,
                         PdfGraph.Num(mArray[2])!.Value, PdfGraph.Num(mArray[3])!.Value,
                         PdfGraph.Num(mArray[4])!.Value, PdfGraph.Num(mArray[5])!.Value);
        }
        // The axis-aligned bounds of the BBox after its Matrix are found from its four transformed
        // corners.
        double xMin = double.MaxValue;
        double yMin = double.MaxValue;
        double xMax = double.MinValue;
        double yMax = double.MinValue;
        foreach ((double x, double y) in new (double, double)[] { (b[0], b[1]), (b[2], b[1]), (b[0], b[3]), (b[2], b[3]) })
        {
            double tx = matrix.A * x + matrix.C * y + matrix.E;
            double ty = matrix.B * x + matrix.D * y + matrix.F;
            xMin = Math.Min(xMin, tx);
            yMin = Math.Min(yMin, ty);
            xMax = Math.Max(xMax, tx);
            yMax = Math.Max(yMax, ty);
        }
        double left = Math.Min(rect[0], rect[2]);
        double bottom = Math.Min(rect[1], rect[3]);
        double rectWidth = Math.Abs(rect[2] - rect[0]);
        double rectHeight = Math.Abs(rect[3] - rect[1]);
        // Near-zero boxes or rects would make the scale factors below divide by almost nothing.
        if (xMax - xMin <= 0.01 || yMax - yMin <= 0.01 || rectWidth <= 0.01 || rectHeight <= 0.01)
        {
            return;
        }
        // Example: BBox 0 0 100 50 with an identity Matrix and Rect 200 300 400 400 give sx = 2
        // and sy = 2. The mapping is then (2,0,0,2,200,300).
        double sx = rectWidth / (xMax - xMin);
        double sy = rectHeight / (yMax - yMin);
        byte[] data;
        try
        {
            data = File.ReadAllBytes(dumped.DataFile);
        }
        catch (IOException)
        {
            return;
        }
        // The form Matrix is applied first, then the scale and offset that fit the transformed box
        // onto the Rect. A missing /Resources falls back to an empty object.
        Run(data, matrix.Then(new Matrix(sx, 0, 0, sy, left - xMin * sx, bottom - yMin * sy)),
            _graph.Dictionary(dict["/Resources"]) ?? []);
    }

    /// <summary>
    /// /Contents may be a reference to one stream, a reference to an array, or a direct array. Only
    /// reference entries of an array are yielded.
    /// </summary>
    private static IEnumerable<string> ContentRefs(PdfGraph graph, string page)
    {
        JsonNode? contents = graph.Dictionary(JsonValue.Create(page))?["/Contents"];
        if (PdfGraph.IsRef(contents))
        {
            string reference = PdfGraph.Str(contents)!;
            if (graph.Value(reference) is JsonArray inner)
            {
                contents = inner;
            }
            else
            {
                yield return reference;
                yield break;
            }
        }
        if (contents is JsonArray list)
        {
            foreach (JsonNode? entry in list)
            {
                if (PdfGraph.IsRef(entry))
                {
                    yield return PdfGraph.Str(entry)!;
                }
            }
        }
    }

    /// <summary>
    /// Byte-level tokenizer. Literal strings, hex strings and "&lt;&lt;" become placeholder
    /// operands, and brackets and "&gt;" are dropped, so array elements arrive as separate
    /// operands. Names and numbers are kept as operands. Any other token is an operator, and the
    /// operand list is cleared after it.
    /// </summary>
    private void Run(byte[] content, Matrix start, JsonObject resources)
    {
        Matrix ctm = start;
        Stack<Matrix> saved = [];
        List<string> operands = [];
        int length = content.Length;
        int i = 0;
        while (i < length)
        {
            byte c = content[i];
            if (IsSpace(c))
            {
                i++;
                continue;
            }
            if (c == '%')
            {
                // A comment runs to the line end; the line-end byte itself is then skipped as
                // whitespace.
                while (i < length && content[i] is not 10 and not 13)
                {
                    i++;
                }
                continue;
            }
            if (c == '(')
            {
                i = SkipString(content, i);
                operands.Add("()");
                continue;
            }
            if (c == '<')
            {
                if (i + 1 < length && content[i + 1] == '<')
                {
                    i += 2;
                    operands.Add("<<");
                    continue;
                }
                // A hex string is skipped through its closing '>'.
                while (i < length && content[i] != '>')
                {
                    i++;
                }
                i++;
                operands.Add("<>");
                continue;
            }
            if (c == '>')
            {
                // A lone '>' or a dictionary-closing '>>' is dropped.
                i += i + 1 < length && content[i + 1] == '>' ? 2 : 1;
                continue;
            }
            if (c is (byte)'[' or (byte)']' or (byte)'{' or (byte)'}')
            {
                i++;
                continue;
            }
            int tokenStart = i;
            if (c == '/')
            {
                i++;
            }
            while (i < length && !IsSpace(content[i]) && !IsDelim(content[i]))
            {
                i++;
            }
            // A lone ')' matches no branch above and yields an empty token. Stepping past it keeps
            // the loop moving.
            if (i == tokenStart)
            {
                i++;
                continue;
            }
            string token = Encoding.Latin1.GetString(content, tokenStart, i - tokenStart);
            // Tokens starting with '/', a sign, a dot or a digit are operands.
            if (token[0] == '/' || token[0] is '+' or '-' or '.' || char.IsDigit(token[0]))
            {
                operands.Add(token);
                continue;
            }
            switch (token)
            {
                case "q":
                    saved.Push(ctm);
                    break;
                case "Q":
                    // An unmatched Q is ignored, leaving the CTM unchanged.
                    if (saved.Count > 0)
                    {
                        ctm = saved.Pop();
                    }
                    break;
                case "cm":
                    if (operands.Count >= 6)
                    {
                        // Only the last six operands are used, and unparsable ones count as 0.
                        double[] n = [.. operands.Skip(operands.Count - 6).Select(Number)];
                        // The new matrix is premultiplied onto the CTM. For example, cm 200 0 0
                        // 100 50 50 on an identity CTM maps the unit square to 200 by 100 points
                        // at (50,50).
                        ctm = new Matrix(n[0], n[1], n[2], n[3], n[4], n[5]).Then(ctm);
                    }
                    break;
                case "Do":
                    // The XObject name is the last operand, and it must be a name.
                    if (operands.Count >= 1 && operands[^1].StartsWith('/'))
                    {
                        Do(operands[^1], ctm, resources);
                    }
                    break;
                case "BI":
                    // Inline image data is binary and may contain operator-like runs, so it is skipped whole.
                    i = SkipInlineImage(content, i);
                    break;
            }
            operands.Clear();
        }
    }

    /// <summary>Images record their resolution (and that of their soft mask); form XObjects are run
    /// recursively through their matrices.</summary>
    private void Do(string name, Matrix ctm, JsonObject resources)
    {
        JsonObject? xobjects = _graph.Dictionary(resources["/XObject"]);
        // The name must map to an indirect reference in the resource /XObject dictionary.
        if (xobjects == null || PdfGraph.Str(xobjects[name]) is not { } reference || !PdfGraph.IsRef(reference))
        {
            return;
        }
        if (_graph.StreamDict(reference) is not { } dict)
        {
            return;
        }
        switch (PdfGraph.Str(dict["/Subtype"]))
        {
            case "/Image":
                {
                    // These are the lengths of the transformed unit vectors, i.e. the placed size
                    // in points even under rotation or skew. CTM (200,0,0,100,50,50) gives width
                    // 200 and height 100.
                    double width = Math.Sqrt(ctm.A * ctm.A + ctm.B * ctm.B);
                    double height = Math.Sqrt(ctm.C * ctm.C + ctm.D * ctm.D);
                    if (width <= 0.01 || height <= 0.01)
                    {
                        return;
                    }
                    Record(reference, dict, width, height);
                    // A soft mask is recorded with the same placed size as its image.
                    string? mask = PdfGraph.Str(dict["/SMask"]);
                    if (mask != null && PdfGraph.IsRef(mask) && _graph.StreamDict(mask) is { } maskDict)
                    {
                        Record(mask, maskDict, width, height);
                    }
                    break;
                }
            case "/Form":
                // Nesting stops at 12 levels, which also bounds forms that draw themselves. Forms
                // without dumped data are skipped.
                if (_depth < 12 && _streams.TryGetValue(reference, out PdfGraph.Dumped? dumped))
                {
                    Matrix matrix = Matrix.Identity;
                    if (dict["/Matrix"] is JsonArray mArray && mArray.Count == 6
                        && mArray.All(x => PdfGraph.Num(x) != null))
                    {
                        matrix = new(PdfGraph.Num(mArray[0])!.Value, PdfGraph.Num(mArray[1])!.Value,
                                     PdfGraph.Num(mArray[2])!.Value, PdfGraph.Num(mArray[3])!.Value,
                                     PdfGraph.Num(mArray[4])!.Value, PdfGraph.Num(mArray[5])!.Value);
                    }
                    byte[] data;
                    try
                    {
                        data = File.ReadAllBytes(dumped.DataFile);
                    }
                    catch (IOException)
                    {
                        return;
                    }
                    _depth++;
                    // The form Matrix is applied before the caller's CTM. A form without its own
                    // /Resources uses the caller's.
                    Run(data, matrix.Then(ctm), _graph.Dictionary(dict["/Resources"]) ?? resources);
                    _depth--;
                }
                break;
        }
    }

    private void Record(string reference, JsonObject dict, double widthPoints, double heightPoints)
    {
        // Images without numeric /Width and /Height are not recorded.
        if (PdfGraph.Num(dict["/Width"]) is not { } pixWidth || PdfGraph.Num(dict["/Height"]) is not { } pixHeight)
        {
            return;
        }
        // 72 points make an inch, and the limiting axis wins. A 600 by 300 pixel image placed at
        // 200 by 100 points gives 600/(200/72) = 216 and 300/(100/72) = 216.
        double candidate = Math.Min(pixWidth / (widthPoints / 72), pixHeight / (heightPoints / 72));
        // An existing entry only ever decreases, so the map holds the minimum over placements.
        _ppi[reference] = Math.Min(_ppi.TryGetValue(reference, out double cur) ? cur : double.PositiveInfinity,
            candidate);
    }

    /// <summary>
    /// Unparsable operands become 0.
    /// </summary>
    private static double Number(string s) =>
        double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double value) ? value : 0;

    /// <summary>
    /// PDF whitespace: NUL, tab, line feed, form feed, carriage return and space.
    /// </summary>
    private static bool IsSpace(byte b) =>
        b is 0 or 9 or 10 or 12 or 13 or (byte)' ';

    private static bool IsDelim(byte b) =>
        b is (byte)'(' or (byte)')' or (byte)'/' or (byte)'%' or (byte)'[' or (byte)']' or (byte)'<' or (byte)'>'
            or (byte)'{' or (byte)'}';

    /// <summary>
    /// Starts at '(' and tracks parenthesis nesting, and a backslash skips the following byte. It
    /// returns the index after the matching ')', or the end for an unterminated string.
    /// </summary>
    private static int SkipString(byte[] c, int i)
    {
        int depth = 0;
        for (; i < c.Length; i++)
        {
            if (c[i] == '\\')
            {
                i++;
            }
            else if (c[i] == '(')
            {
                depth++;
            }
            else if (c[i] == ')' && --depth == 0)
            {
                return i + 1;
            }
        }
        return c.Length;
    }

    private static int SkipInlineImage(byte[] c, int i)
    {
        // Finds "ID" at the start or after whitespace or a delimiter, so "ID" inside a key name
        // does not match.
        while (i + 1 < c.Length && !(c[i] == 'I' && c[i + 1] == 'D' && (i == 0 || IsSpace(c[i - 1]) || IsDelim(c[i - 1]))))
        {
            i++;
        }
        // Skips "ID" and the single byte that follows it before the data.
        i += 3;
        while (i + 1 < c.Length)
        {
            // The data ends at "EI" with whitespace before it and whitespace or the buffer end
            // after it. Parsing resumes after EI, or at the end if none is found.
            if (c[i] == 'E' && c[i + 1] == 'I' && IsSpace(c[i - 1])
                && (i + 2 >= c.Length || IsSpace(c[i + 2])))
            {
                return i + 2;
            }
            i++;
        }
        return c.Length;
    }
}
