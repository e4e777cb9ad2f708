/*
 * Implements the platform services on Windows: exporting and reading Office documents, turning
 * images or text into PDF, rendering PDF pages to image files, and sending files to the Recycle
 * Bin. Office work goes through late-bound COM automation. Office reuses a running Office instance
 * or starts a new one, Call, Get and Set invoke members by name, and Release frees the COM
 * wrappers. Every Office session runs under one shared lock and quits the application only if it
 * started it. PDF rendering and re-encoding use the WinRT PDF and imaging APIs inside a task that
 * the caller waits on synchronously.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Microsoft.VisualBasic.FileIO;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using MelriRia.Core;
using StreamsBuffer = Windows.Storage.Streams.Buffer;

namespace MelriRia.App;

/// <summary>
/// Windows implementation of the platform boundary.
///
/// Rendering and encoding use WinRT image codecs. Office conversion talks to
/// the locally installed suite through its COM automation API.
/// </summary>
internal sealed class WinPlatform : IPlatform
{
    /// <summary>
    /// One lock for all Office automation, since a reused Office instance is shared across callers;
    /// OfficeExport, ExtractText and TextToPdf each take it.
    /// </summary>
    private static readonly object OfficeLock = new();

    /// <summary>
    /// A single codec instance created with the platform, also handed to MiniPdf when images are
    /// combined into a PDF.
    /// </summary>
    public IPixelCodec Codec { get; } = new WinCodec();

    /// <summary>
    /// Returns an HRESULT; zero means the ProgID resolved to a class ID.
    /// </summary>
    [DllImport("ole32.dll")]
    private static extern int CLSIDFromProgID([MarshalAs(UnmanagedType.LPWStr)] string progId, out Guid clsid);

    /// <summary>
    /// With PreserveSig false, a failing HRESULT is raised as an exception instead of being
    /// returned, which Office relies on to detect that no instance is running.
    /// </summary>
    [DllImport("oleaut32.dll", PreserveSig = false)]
    private static extern void GetActiveObject(ref Guid clsid, IntPtr reserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object obj);

    /// <summary>
    /// Returns the COM application plus whether this call started it; callers use that flag so they
    /// only quit an instance they launched and leave a user's open window alone.
    /// </summary>
    private static (object instance, bool created) Office(string progId, string name)
    {
        // An unregistered ProgID is reported as the application not being installed, before any
        // attempt to attach or launch.
        if (CLSIDFromProgID(progId, out var clsid) != 0)
            throw new ConversionException(Lang.T("%@ is not installed.", name));
        try
        {
            // Use an already running instance when there is one.
            GetActiveObject(ref clsid, IntPtr.Zero, out var running);
            return (running, false);
        }
        catch (COMException)
        {
            // Reached when attaching fails; a new instance is created from the ProgID, and a null
            // type or instance is also reported as not installed.
            var type = Type.GetTypeFromProgID(progId) ?? throw new ConversionException(Lang.T("%@ is not installed.", name));
            return (Activator.CreateInstance(type) ?? throw new ConversionException(Lang.T("%@ is not installed.", name)), true);
        }
    }

    /// <summary>
    /// Late-bound member calls by name with positional arguments; failures inside the invoked
    /// member surface as TargetInvocationException, which OfficeExport unwraps.
    /// </summary>
    private static object? Call(object o, string member, params object[] args) =>
        o.GetType().InvokeMember(member, BindingFlags.InvokeMethod, null, o, args, CultureInfo.InvariantCulture);

    private static object? Get(object o, string member, params object[] args) =>
        o.GetType().InvokeMember(member, BindingFlags.GetProperty, null, o, args, CultureInfo.InvariantCulture);

    private static void Set(object o, string member, object value) =>
        o.GetType().InvokeMember(member, BindingFlags.SetProperty, null, o, new[] { value }, CultureInfo.InvariantCulture);

    /// <summary>
    /// Drops every reference the runtime wrapper holds so the Office process is not kept alive;
    /// null and non-COM objects are ignored.
    /// </summary>
    private static void Release(object? o)
    {
        if (o != null && Marshal.IsComObject(o)) Marshal.FinalReleaseComObject(o);
    }

    // MARK: - Office documents

    public void OfficeExport(string input, SourceKind kind, OutputFormat target, string output, bool grayscale)
    {
        // Office resolves paths in its own process, so a relative path is made absolute first.
        input = Path.GetFullPath(input);
        // The lock covers the whole try statement, including its catch clauses; the output check
        // below runs after it is released.
        lock (OfficeLock)
        try
        {
            switch (kind)
            {
                case SourceKind.PowerPoint: PowerPoint(input, target, output, grayscale); break;
                // Word and Excel always export PDF here; target is only consulted by the
                // PowerPoint branch.
                case SourceKind.Word: Word(input, output); break;
                case SourceKind.Excel: Excel(input, output); break;
                default: throw ConversionException.NotSupported(target, kind);
            }
        }
        catch (TargetInvocationException e)
        {
            // Prefers the inner COM error's message, since reflection wraps the real failure.
            throw new ConversionException(Lang.T("The export failed.") + " " + (e.InnerException?.Message ?? e.Message));
        }
        catch (COMException e)
        {
            throw new ConversionException(Lang.T("The export failed.") + " " + e.Message);
        }
        // A conversion that raised no error but wrote nothing is still treated as a failure.
        if (!File.Exists(output)) throw new ConversionException(Lang.T("No file was produced."));
    }

    private static void PowerPoint(string input, OutputFormat target, string output, bool grayscale)
    {
        var (app, created) = Office("PowerPoint.Application", "PowerPoint");
        object? deck = null;
        try
        {
            var presentations = Get(app, "Presentations")!;
            // The returned presentation is kept in deck so the finally block can close and release
            // it even when a later step throws.
            deck = Call(presentations, "Open", input, -1, 0, 0);
            if (target == OutputFormat.Pptx)
            {
                // A PowerPoint target is a straight re-save, so the grayscale option is not
                // applied on this path.
                Call(deck!, "SaveAs", output, 24); // ppSaveAsOpenXMLPresentation
                return;
            }
            if (grayscale)
            {
                // The grayscale setting is best effort; any failure is ignored and the export
                // continues in color.
                try { Set(Get(deck!, "PrintOptions")!, "PrintColorType", 2); } catch (Exception) { }
            }
            try
            {
                Call(deck!, "ExportAsFixedFormat", output, 2, 2, 0, 1, 1, 0, Type.Missing, 1,
                    "", true, true, true, true, false);
            }
            catch (TargetInvocationException)
            {
                // If the fixed-format export call fails, a plain PDF save is tried instead.
                Call(deck!, "SaveAs", output, 32); // ppSaveAsPDF
            }
        }
        finally
        {
            // Close errors are swallowed so that release and quit still run; the application
            // reference is always released.
            if (deck != null) { try { Call(deck, "Close"); } catch (Exception) { } Release(deck); }
            if (created) { try { Call(app, "Quit"); } catch (Exception) { } }
            Release(app);
        }
    }

    private static void Word(string input, string output)
    {
        var (app, created) = Office("Word.Application", "Word");
        object? document = null;
        try
        {
            // Only a freshly launched instance is hidden, so a running Word the user is working in
            // stays visible.
            if (created) Set(app, "Visible", false);
            // Set on every session, including a reused instance.
            Set(app, "DisplayAlerts", 0);
            document = Call(Get(app, "Documents")!, "Open", input, false, true, false);
            Call(document!, "ExportAsFixedFormat", output, 17, false, 0); // wdExportFormatPDF
        }
        finally
        {
            if (document != null) { try { Call(document, "Close", 0); } catch (Exception) { } Release(document); }
            if (created) { try { Call(app, "Quit", 0); } catch (Exception) { } }
            Release(app);
        }
    }

    private static void Excel(string input, string output)
    {
        var (app, created) = Office("Excel.Application", "Excel");
        object? workbook = null;
        try
        {
            Set(app, "DisplayAlerts", false);
            workbook = Call(Get(app, "Workbooks")!, "Open", input, 0, true);
            Call(workbook!, "ExportAsFixedFormat", 0, output); // xlTypePDF
        }
        finally
        {
            // Closing with false discards changes, since the workbook was only opened for export.
            if (workbook != null) { try { Call(workbook, "Close", false); } catch (Exception) { } Release(workbook); }
            if (created) { try { Call(app, "Quit"); } catch (Exception) { } }
            Release(app);
        }
    }

    public string? ExtractText(string input, SourceKind kind)
    {
        input = Path.GetFullPath(input);
        // Plain text is read directly, PDF has no extractor and yields null, and only Office kinds
        // take the lock.
        if (kind == SourceKind.Text) return File.ReadAllText(input);
        if (kind == SourceKind.Pdf) return null;
        lock (OfficeLock)
        {
            switch (kind)
            {
                case SourceKind.PowerPoint:
                {
                    var (app, created) = Office("PowerPoint.Application", "PowerPoint");
                    object? deck = null;
                    try
                    {
                        deck = Call(Get(app, "Presentations")!, "Open", input, -1, 0, 0)!;
                        var text = new StringBuilder();
                        var slides = Get(deck, "Slides")!;
                        int count = Convert.ToInt32(Get(slides, "Count"), CultureInfo.InvariantCulture);
                        // PowerPoint collections are 1-based, so loops run from 1 to Count
                        // inclusive.
                        for (int i = 1; i <= count; i++)
                        {
                            var shapes = Get(Call(slides, "Item", i)!, "Shapes")!;
                            int shapeCount = Convert.ToInt32(Get(shapes, "Count"), CultureInfo.InvariantCulture);
                            for (int s = 1; s <= shapeCount; s++)
                            {
                                var shape = Call(shapes, "Item", s)!;
                                try
                                {
                                    // Shapes whose HasTextFrame converts to zero carry no text and
                                    // are skipped.
                                    if (Convert.ToInt32(Get(shape, "HasTextFrame"), CultureInfo.InvariantCulture) == 0) continue;
                                    var range = Get(Get(shape, "TextFrame")!, "TextRange")!;
                                    var value = Convert.ToString(Get(range, "Text"), CultureInfo.InvariantCulture) ?? "";
                                    // Whitespace-only text is dropped, and carriage returns become
                                    // newlines so the result uses one line-break style.
                                    if (value.Trim().Length > 0) text.AppendLine(value.Replace('\r', '\n'));
                                }
                                catch (Exception) { /* A placeholder without text. */ }
                            }
                            // Slides are separated by a form feed on its own line, with none after
                            // the last; three slides give two separators.
                            if (i < count) text.Append("\n\f\n");
                        }
                        return text.ToString();
                    }
                    finally
                    {
                        if (deck != null) { try { Call(deck, "Close"); } catch (Exception) { } Release(deck); }
                        if (created) { try { Call(app, "Quit"); } catch (Exception) { } }
                        Release(app);
                    }
                }
                case SourceKind.Word:
                {
                    var (app, created) = Office("Word.Application", "Word");
                    object? document = null;
                    try
                    {
                        document = Call(Get(app, "Documents")!, "Open", input, false, true, false);
                        var text = Convert.ToString(Get(Get(document!, "Content")!, "Text"), CultureInfo.InvariantCulture) ?? "";
                        // Word separates paragraphs with carriage returns, normalised to newlines
                        // here as in the PowerPoint branch.
                        return text.Replace('\r', '\n');
                    }
                    finally
                    {
                        if (document != null) { try { Call(document, "Close", 0); } catch (Exception) { } Release(document); }
                        if (created) { try { Call(app, "Quit", 0); } catch (Exception) { } }
                        Release(app);
                    }
                }
                case SourceKind.Excel:
                {
                    var (app, created) = Office("Excel.Application", "Excel");
                    object? book = null;
                    // A unique temporary file name, so concurrent or leftover copies cannot
                    // collide.
                    var copy = Path.Combine(Path.GetTempPath(), "melriria-" + Guid.NewGuid().ToString("N") + ".txt");
                    try
                    {
                        Set(app, "DisplayAlerts", false);
                        book = Call(Get(app, "Workbooks")!, "Open", input, 0, true);
                        Call(book!, "SaveAs", copy, 42); // xlUnicodeText
                        // The workbook is closed before the copy is read, and book is set to null
                        // so the finally block does not close it a second time.
                        Call(book!, "Close", false);
                        book = null;
                        return File.ReadAllText(copy);
                    }
                    finally
                    {
                        if (book != null) { try { Call(book, "Close", false); } catch (Exception) { } Release(book); }
                        if (created) { try { Call(app, "Quit"); } catch (Exception) { } }
                        Release(app);
                        // The temporary copy is removed on success and failure alike; a failed
                        // delete is ignored.
                        try { File.Delete(copy); } catch (IOException) { }
                    }
                }
            }
        }
        // Reached by any kind not handled above.
        return null;
    }

    // MARK: - Images and PDF

    public void ImagesToPdf(IReadOnlyList<string> images, string output) =>
        MiniPdf.Images(images, output, Codec);

    public void TextToPdf(string input, string output)
    {
        // Prefer Word for the conversion; fall back to the built-in writer.
        try
        {
            // Word opens the text file and exports it as PDF, under the same lock as other Office
            // work.
            lock (OfficeLock) Word(Path.GetFullPath(input), output);
            // Word may return without error and still write nothing; that also falls through to
            // the built-in writer.
            if (File.Exists(output)) return;
        }
        catch (Exception) { }
        // Any Word failure, including Word not being installed, ends up here.
        MiniPdf.Text(File.ReadAllText(input), output);
    }

    /// <summary>
    /// The WinRT work runs on a pool thread and the caller blocks on it; GetResult rethrows the
    /// original exception rather than an aggregate one.
    /// </summary>
    public void PdfToImages(string pdf, IReadOnlyList<string> files, OutputFormat format,
        double dpi, double quality, bool transparent) =>
        Task.Run(async () =>
        {
            var document = await PdfDocument.LoadFromFileAsync(await StorageFile.GetFileFromPathAsync(Path.GetFullPath(pdf)));
            // Stops at whichever runs out first, pages or file names, so extra pages or names are
            // ignored.
            for (uint index = 0; index < document.PageCount && index < files.Count; index++)
            {
                using var page = document.GetPage(index);
                // Page size is in 96-per-inch units, so pixels are size times dpi over 96; an
                // 816-wide page at 150 dpi gives 1275 pixels, and at least 1.
                var options = new PdfPageRenderOptions
                {
                    DestinationWidth = (uint)Math.Max(1, Math.Round(page.Size.Width * dpi / 96)),
                    DestinationHeight = (uint)Math.Max(1, Math.Round(page.Size.Height * dpi / 96)),
                    BitmapEncoderId = BitmapEncoder.PngEncoderId,
                    BackgroundColor = transparent && format.SupportsTransparency()
                        ? Windows.UI.Color.FromArgb(0, 255, 255, 255)
                        : Windows.UI.Color.FromArgb(255, 255, 255, 255),
                };
                using var buffer = new InMemoryRandomAccessStream();
                await page.RenderToStreamAsync(buffer, options);
                // Rewind after rendering, since both Save and the decoder read from the current
                // position.
                buffer.Seek(0);
                // Pages are always rendered as PNG, so a PNG target is written out unchanged.
                if (format == OutputFormat.Png) { await Save(buffer, files[(int)index]); continue; }

                var source = await BitmapDecoder.CreateAsync(buffer);
                using var bitmap = await source.GetSoftwareBitmapAsync(
                    BitmapPixelFormat.Bgra8,
                    format.SupportsTransparency() && transparent ? BitmapAlphaMode.Premultiplied : BitmapAlphaMode.Ignore);
                var encoderId = format switch
                {
                    OutputFormat.Jpeg => BitmapEncoder.JpegEncoderId,
                    OutputFormat.Tiff => BitmapEncoder.TiffEncoderId,
                    _ => BitmapEncoder.HeifEncoderId,
                };
                using var target = new InMemoryRandomAccessStream();
                var encoder = format.IsLossy()
                    ? await BitmapEncoder.CreateAsync(encoderId, target, new BitmapPropertySet
                    {
                        ["ImageQuality"] = new BitmapTypedValue((float)Math.Clamp(quality, 0.01, 1),
                            Windows.Foundation.PropertyType.Single),
                    })
                    : await BitmapEncoder.CreateAsync(encoderId, target);
                encoder.SetSoftwareBitmap(bitmap);
                encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
                // A flush failure for HEIC is turned into a message about the missing system
                // codec; for other formats the error propagates unchanged.
                try { await encoder.FlushAsync(); }
                catch (Exception) when (format == OutputFormat.Heic)
                {
                    throw new ConversionException(Lang.T("HEIC pictures need Microsoft's free HEIF Image Extensions from the Microsoft Store."));
                }
                // Rewind the encoded output before copying it to the file.
                target.Seek(0);
                await Save(target, files[(int)index]);
            }
        }).GetAwaiter().GetResult();

    /// <summary>Save a stream's bytes to a file without steering through System.IO.Stream.</summary>
    private static async Task Save(IRandomAccessStream stream, string path)
    {
        // Reads the whole stream in one call, sized from its total length, starting from the
        // current position.
        var bytes = new byte[stream.Size];
        await stream.ReadAsync(bytes.AsBuffer(), (uint)bytes.Length, InputStreamOptions.None);
        await File.WriteAllBytesAsync(path, bytes);
    }

    public void Recycle(string path)
    {
        // Directories and files need different calls; both go to the Recycle Bin, and only error
        // dialogs are shown.
        if (Directory.Exists(path))
            FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        else
            FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
    }
}
