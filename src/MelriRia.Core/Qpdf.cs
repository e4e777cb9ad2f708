using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace MelriRia.Core;

/*
 * A thin wrapper around the bundled qpdf binary.
 *
 * The binary is located in three places, in order:
 *   1. MELRIRIA_QPDF, so tests can point at a build artifact,
 *   2. qpdf/bin/qpdf under the directory holding this assembly,
 *   3. nothing: a null result makes every caller fail loudly rather than
 *      silently writing a worse file.
 */
public static class Qpdf
{
    /// <summary>Path to the qpdf executable, or null when it cannot be found.</summary>
    public static string? Executable { get; set; } = Find();

    /// <summary>
    /// Runs once, when Executable is initialised. Tests can set Executable directly afterwards.
    /// </summary>
    static string? Find()
    {
        var candidates = new List<string>();
        var env = Environment.GetEnvironmentVariable("MELRIRIA_QPDF");
        // An empty variable is ignored.
        if (!string.IsNullOrEmpty(env)) candidates.Add(env);
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "qpdf", "bin",
            OperatingSystem.IsWindows() ? "qpdf.exe" : "qpdf"));
        // The first existing path wins, so a variable naming a missing file falls back to the
        // bundled binary.
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>Runs qpdf with arguments passed through a file, so a long page-number list cannot hit the OS command-line length limit.</summary>
    public static void Run(IEnumerable<string> arguments, string work)
    {
        if (Executable is null) throw ConversionException.EngineMissing();
        // One argument per line, so a path can contain spaces.
        string argfile = Path.Combine(work, $"qpdf-{Guid.NewGuid():N}.args");
        // This is written without a BOM so the first argument isn't read with stray bytes in
        // front. Arguments are split on newlines, so none may contain one.
        File.WriteAllText(argfile, string.Join("\n", arguments), new UTF8Encoding(false));
        try
        {
            // UseShellExecute must be false for the stream redirection below.
            var startInfo = new ProcessStartInfo(Executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true, 
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            startInfo.ArgumentList.Add("@" + argfile);
            // Process.Start returning null is reported the same as a missing binary.
            using var p = Process.Start(startInfo) ?? throw ConversionException.EngineMissing();
            // Drained before WaitForExit: a warning-heavy PDF can fill the pipe buffer and deadlock otherwise.
            p.StandardOutput.ReadToEndAsync();
            string err = p.StandardError.ReadToEnd();
            // On failure, the message is the last non-blank stderr line that isn't a warning, with
            // "qpdf: " removed. If no such line exists, it is "qpdf failed.".
            p.WaitForExit();
            // 3 is a warning, and still produced output.
            if (p.ExitCode != 0 && p.ExitCode != 3)
                throw ConversionException.Engine((err.Split('\n').Select(l => l.Trim())
                    .LastOrDefault(l => l.Length > 0 && !l.Contains("WARNING")) ?? "qpdf failed.").Replace("qpdf: ", ""));
        }
        finally { try { File.Delete(argfile); } catch (IOException) { } }
    }

    /// <summary>Page count, which is the one thing about an unconvertible file a user reasonably asks before trying.</summary>
    public static int PageCount(string pdf, string work)
    {
        // A unique name lets concurrent calls share one work folder.
        string json = Path.Combine(work, $"pages-{Guid.NewGuid():N}.json");
        try
        {
            // This depends on qpdf's error text containing "password", matched case-insensitively.
            try { Run([pdf, "--json=2", "--json-key=pages", json], work); }
            catch (ConversionException e) when (e.Message.Contains("password", StringComparison.OrdinalIgnoreCase))
            { throw ConversionException.PasswordProtected(); }

            // Exit code 3 still reaches here. Malformed JSON or a missing "pages" key both report
            // an unreadable PDF.
            using var doc = JsonDocument.Parse(File.ReadAllText(json));
            return doc.RootElement.TryGetProperty("pages", out var pages)
                ? pages.GetArrayLength()
                : throw ConversionException.UnreadablePdf();
        }
        catch (JsonException) { throw ConversionException.UnreadablePdf(); }
        finally { try { File.Delete(json); } catch (IOException) { } }
    }
}
