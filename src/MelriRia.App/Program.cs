/*
 * Starts the program in one of two modes: a command-line converter when the first argument is
 * "--cli", otherwise the windowed application built from MainForm. Both modes share the product
 * description and the core language's application name, which are set up before the choice is
 * made. The console path reads options left to right into one ExportSettings and converts each
 * listed file with a single Converter. Its exit code is 0 when everything succeeded, 1 when any
 * file failed and 2 for usage errors.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Valnovik.Common;
using MelriRia.Core;

namespace MelriRia.App;

static class Program
{
    internal static readonly ProductInfo Product = new("MelriRia", "MelriRia", "melriria",
        "1.3.4", "Boost", "MelriRia", ["MelriRia"]);
    /// <summary>
    /// Must stay below Product, because static field initializers run in textual order and Product
    /// would still be null here otherwise.
    /// </summary>
    internal static readonly SettingsStore<AppSettings> Store = SettingsStore<AppSettings>.For(Product);

    [STAThread]
    static int Main(string[] args)
    {
        // Runs before the mode switch, so both the console path and the windowed path see this
        // call and the application name.
        WinWords.Add();
        Core.Lang.AppName = Product.DisplayName;
        // Only an exact first argument "--cli" selects console mode, and it is stripped before
        // parsing: "--cli -f png a.pptx" gives Cli the arguments "-f", "png" and "a.pptx".
        if (args.Length > 0 && args[0] == "--cli") return Cli.Run(args.Skip(1).ToArray());
        return ValnovikApp.Run(Product, args, () => new MainForm());
    }
}

/// <summary>
/// Window size defaults to 1100 by 720, and Export starts as a new instance so it is not null by
/// default.
/// </summary>
sealed class AppSettings
{
    public bool Arabic { get; set; }
    public int Width { get; set; } = 1100;
    public int Height { get; set; } = 720;
    public ExportSettings Export { get; set; } = new();
}

/// Command-line conversion.
static class Cli
{
    /// <summary>
    /// Printed for --help, after an unknown option and when no input file is given.
    /// </summary>
    const string Usage = """
        melriria - export presentations, documents and PDFs with precise size control
        USAGE: melriria [options] <file>...
          -f, --format <fmt>     pdf | png | jpeg | tiff | heic | pptx | txt   (default: pdf)
          -q, --quality <name>   original  untouched: nothing re-encoded or resized
                                 print     lossless: every pixel kept, lossless packing
                                 high      lossless: pictures above 300 ppi resized, never JPEG (default)
                                 balanced  150 ppi - JPEG 75%
                                 screen    96 ppi - JPEG 60%
                                 minimum   72 ppi - JPEG 40%
              --ppi <n>          custom maximum image resolution (implies lossy custom quality)
              --jpeg <0-1>       custom JPEG quality (implies lossy custom quality)
              --target-mb <n>    best quality that fits under this size
              --no-restore       keep Office's own JPEG pictures instead of restoring the originals
              --allow-larger     keep the compressed result even if it is bigger
              --gray             grayscale (PowerPoint files, through PowerPoint's own export)
              --strip            remove document metadata
              --password <pw>    protect the PDF with an open password
              --pages <range>    e.g. "1-3, 5, 8-"
              --dpi <n>          resolution for image formats (default: 200)
              --image-quality <0-1>  JPEG/HEIC quality for image formats
              --transparent      transparent background for PNG/TIFF
          -o, --output <dir>     output folder (default: next to each file)
              --suffix <text>    appended to output names
              --replace          replace existing files (old ones go to the Recycle Bin)
        """;

    [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern bool AttachConsole(int processId);

    public static int Run(string[] args)
    {
        // -1 attaches to the parent process's console so output reaches the launching terminal;
        // the return value is ignored.
        AttachConsole(-1);
        // AutoFlush writes each line out immediately instead of leaving it in the writer's buffer.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        Console.WriteLine();
        // The console path starts from ExportSettings defaults with only RevealWhenDone switched
        // off.
        var s = new ExportSettings { RevealWhenDone = false };
        string password = "";
        var files = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            // Val advances the shared index, so the loop skips the value it consumed; a missing
            // value throws and ends parsing with exit code 2.
            string Val() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("Missing value for " + a);
            // Parsing uses the invariant culture, so "0.75" reads the same in any locale. An
            // unparsable value falls back to the given default: "--ppi abc" sets 150.
            double Num(double d) => double.TryParse(Val(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : d;
            try
            {
                switch (a)
                {
                    case "-h" or "--help": Console.WriteLine(Usage); return 0;
                    case "-f" or "--format":
                        s.Format = OutputFormats.FromId(Val()) ?? throw new ArgumentException("Unknown format"); break;
                    case "-q" or "--quality":
                        s.Preset = QualityPresets.FromId(Val()) ?? throw new ArgumentException("Unknown quality"); break;
                    // Options apply in order, so the last preset option wins: "--target-mb 5 --ppi
                    // 100" ends as Custom, with TargetSizeMb still holding 5.
                    case "--ppi": s.CustomPpi = Num(150); s.Preset = QualityPreset.Custom; break;
                    case "--jpeg": s.CustomQuality = Num(0.75); s.Preset = QualityPreset.Custom; break;
                    case "--target-mb": s.TargetSizeMb = Num(10); s.Preset = QualityPreset.TargetSize; break;
                    case "--no-restore": s.RestoreOriginalImages = false; break;
                    case "--allow-larger": s.NeverLarger = false; break;
                    case "--gray": s.Grayscale = true; break;
                    case "--strip": s.StripMetadata = true; break;
                    case "--password": password = Val(); break;
                    case "--pages": s.PageRange = Val(); break;
                    case "--dpi": s.ImageDpi = Num(200); break;
                    case "--image-quality": s.ImageQuality = Num(0.9); break;
                    case "--transparent": s.TransparentBackground = true; break;
                    // Relative folders are resolved against the current directory at parse time.
                    case "-o" or "--output": s.SaveNextToOriginal = false; s.OutputFolderPath = Path.GetFullPath(Val()); break;
                    case "--suffix": s.FileSuffix = Val(); break;
                    case "--replace": s.ExistingFilePolicy = ExistingFilePolicy.Replace; break;
                    case "--heavy-pages": s.HeavyPagesToPicture = true; break;
                    default:
                        // Any other argument that starts with '-' is an error; everything else is
                        // taken as an input file and made absolute.
                        if (a.StartsWith('-')) throw new ArgumentException("Unknown option " + a + "\n\n" + Usage);
                        files.Add(Path.GetFullPath(a)); break;
                }
            }
            catch (ArgumentException ex) { Console.WriteLine(ex.Message); return 2; }
        }
        if (files.Count == 0) { Console.WriteLine(Usage); return 2; }
        var platform = new WinPlatform();
        // One converter carries the same settings and password for every file.
        var converter = new Converter(s, platform, password);
        int failures = 0;
        foreach (var file in files)
        {
            var timer = Stopwatch.StartNew();
            Console.WriteLine("> " + Path.GetFileName(file));
            try
            {
                var result = converter.Convert(file, m => Console.WriteLine("   " + m));
                // A positive reduction prints with "-" for smaller output: 0.25 gives "-25%", and
                // -0.1 gives "+10%".
                int pct = (int)Math.Round(result.Reduction * 100);
                Console.WriteLine($"  OK {FileSize.Format(result.InputBytes)} -> {FileSize.Format(result.OutputBytes)}  ({(pct >= 0 ? "-" : "+")}{Math.Abs(pct)}%)  {timer.Elapsed.TotalSeconds:0.0}s");
                foreach (var o in result.Outputs) Console.WriteLine("    " + o);
                foreach (var note in result.Notes) Console.WriteLine("    note: " + note);
            }
            catch (Exception ex) when (ex is ConversionException or IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
            {
                failures++;
                Console.WriteLine("  FAILED " + ex.Message);
            }
        }
        return failures == 0 ? 0 : 1;
    }
}
