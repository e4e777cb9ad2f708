/*
 * Turns typed page ranges such as "1-3, 5, 8-" into 0-based page indices. Indices come out in the
 * order typed, and a repeated page is kept only once. Empty text, or a selection that is exactly
 * every page in order, returns null, so callers treat both as "all pages".
 */
namespace MelriRia.Core;

public static class PageRange
{
    /// <summary>
    /// 0-based page indices to convert. <see langword="null"/> means no range at all,
    /// which is how an empty field means "everything".
    /// </summary>
    /// <exception cref="ConversionException">On an unparseable range.</exception>
    public static List<int>? Parse(string text, int pageCount)
    {
        string t = text.Trim();
        if (t.Length == 0) return null;
        // En and em dashes count as hyphens.
        string norm = t.Replace('–', '-').Replace('—', '-');
        var pages = new List<int>();
        var seen = new HashSet<int>();
        foreach (var raw in norm.Split([',', ';']))
        {
            string part = raw.Trim();
            if (part.Length == 0) continue;
            string[] bits = part.Split('-').Select(b => b.Trim()).ToArray();
            int a, b;
            if (bits.Length == 1)
            {
                if (!int.TryParse(bits[0], out a)) throw ConversionException.InvalidPageRange(text);
                b = a;
            }
            else if (bits.Length == 2)
            {
                // An open start such as "-4" begins at page 1.
                if (bits[0].Length == 0) a = 1;
                else if (!int.TryParse(bits[0], out a)) throw ConversionException.InvalidPageRange(text);
                // An open end runs to the last page. Math.Max keeps b ≥ a when a is past the end,
                // so the part is skipped instead of being rejected below.
                if (bits[1].Length == 0) b = Math.Max(a, pageCount);
                else if (!int.TryParse(bits[1], out b)) throw ConversionException.InvalidPageRange(text);
            }
            else throw ConversionException.InvalidPageRange(text);

            if (a < 1 || b < a) throw ConversionException.InvalidPageRange(text);
            if (a > pageCount) continue;          // past the end is ignored, not an error
            for (int p = a; p <= Math.Min(b, pageCount); p++)
                if (seen.Add(p)) pages.Add(p - 1);
        }
        if (pages.Count == 0) throw ConversionException.NoPagesSelected();
        // Example: "1-10" on 10 pages returns null, while "3,1" returns [2, 0].
        return pages.SequenceEqual(Enumerable.Range(0, pageCount)) ? null : pages;
    }
}
