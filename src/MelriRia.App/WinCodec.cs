/*
 * Adapts the engine's synchronous pixel-codec calls to asynchronous Windows imaging and PDF APIs.
 * Each public method wraps its async body in Run, which executes it on the thread pool and blocks
 * for the result, turning any exception into null. Input bytes are copied into an in-memory WinRT
 * stream and decoded with BitmapDecoder. Pixels then pass through Pixels or inline loops that
 * reorder Windows' BGRA layout into the engine's RGB or gray layout. JPEG 2000 data and PDF pages
 * are first rendered to PNG by Windows.Data.Pdf and then decoded like any other image.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using MelriRia.Core;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace MelriRia.App;

/// <summary>
/// IPixelCodec backed by Windows-native codecs (WIC via WinRT: JPEG, PNG, Windows
/// HEIF/HEIC extension, BMP) and Windows.Data.Pdf page rendering. Runs off the
/// UI thread and presents the synchronous interface the engine expects.
/// </summary>
internal sealed class WinCodec : IPixelCodec
{
    static T Wait<T>(Windows.Foundation.IAsyncOperation<T> op)
        => System.WindowsRuntimeSystemExtensions.AsTask(op).GetAwaiter().GetResult();

    static async Task<IRandomAccessStream> Stream(byte[] bytes)
    {
        // Copies the whole array into memory, so the caller may reuse the array afterwards.
        var ms = new InMemoryRandomAccessStream();
        await ms.WriteAsync(bytes.AsBuffer());
        // WriteAsync leaves the position at the end, and decoders read from the current position,
        // so rewinding is required before a decoder sees any data.
        ms.Seek(0);
        return ms;
    }

    static bool IsGray(BitmapPixelFormat f)
        => f == BitmapPixelFormat.Gray8 || f == BitmapPixelFormat.Gray16;

    public PixelImage? DecodeJpeg(byte[] jpeg, int components) => Run(async () =>
    {
        using var s = await Stream(jpeg);
        var d = await BitmapDecoder.CreateAsync(BitmapDecoder.JpegDecoderId, s);
        // Returns null when the JPEG's gray or colour format disagrees with the requested
        // component count, e.g. a gray JPEG requested with 3 components.
        if (IsGray(d.BitmapPixelFormat) != (components == 1)) return null; // colour-space mismatch
        return await Pixels(d, components, ExifOrientationMode.IgnoreExifOrientation);
    });

    static async Task<PixelImage?> Pixels(BitmapDecoder d, int components,
        ExifOrientationMode exif, BitmapTransform? transform = null)
    {
        var p = await d.GetPixelDataAsync(
            components == 1 ? BitmapPixelFormat.Gray8 : BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Ignore, transform ?? new BitmapTransform(), exif, ColorManagementMode.DoNotColorManage);
        var data = p.DetachPixelData();
        // Width and height must match the orientation mode used for the pixel request, or the byte
        // count would not fit w*h.
        uint w = exif == ExifOrientationMode.RespectExifOrientation ? d.OrientedPixelWidth : d.PixelWidth;
        uint h = exif == ExifOrientationMode.RespectExifOrientation ? d.OrientedPixelHeight : d.PixelHeight;
        // A scaling transform overrides the decoder's size, because the returned buffer then holds
        // the scaled pixels.
        if (transform != null && transform.ScaledWidth > 0)
        {
            w = transform.ScaledWidth;
            h = transform.ScaledHeight;
        }
        if (components == 1) return new PixelImage((int)w, (int)h, 1, data);
        // Converts BGRA (4 bytes per pixel, alpha dropped) to packed RGB; e.g. source bytes
        // B=10,G=20,R=30,A=255 become 30,20,10.
        var pixels = new byte[(int)(w * h) * 3];
        for (long i = 0, n = (long)w * h; i < n; i++)
        {
            pixels[i * 3] = data[i * 4 + 2];
            pixels[i * 3 + 1] = data[i * 4 + 1];
            pixels[i * 3 + 2] = data[i * 4];
        }
        return new PixelImage((int)w, (int)h, 3, pixels);
    }

    public PixelImage? DecodeJpx(byte[] jpx, int width, int height, int components) => Run(async () =>
    {
        // Wrap the raw JPEG 2000 codestream in a minimal one-image PDF; Windows.Data.Pdf
        // decodes it and we rasterise the single page.
        using var ms = new MemoryStream();
        // Content is ASCII, so string length equals byte count, which keeps the Length entries and
        // xref offsets exact.
        void Write(string t) => ms.Write(System.Text.Encoding.ASCII.GetBytes(t));
        // Records each object's byte offset in the order the objects are written, so the list
        // position matches object numbers 1 to 5.
        var objs = new List<long>();
        // The cm matrix stretches the unit-square image over the whole width-by-height page, so
        // the page exactly covers the picture.
        string content = $"q {width} 0 0 {height} 0 0 cm /I Do Q";
        Write("%PDF-1.5\n");
        objs.Add(ms.Position); Write("1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n");
        objs.Add(ms.Position); Write("2 0 obj << /Type /Pages /Kids [3 0 R] /Count 1 >> endobj\n");
        objs.Add(ms.Position); Write($"3 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] /Resources << /XObject << /I 4 0 R >> >> /Contents 5 0 R >> endobj\n");
        // The codestream is embedded unchanged as a JPXDecode image; its Length must equal
        // jpx.Length for the stream to be read correctly.
        objs.Add(ms.Position); Write($"4 0 obj << /Type /XObject /Subtype /Image /Width {width} /Height {height} /Filter /JPXDecode /Length {jpx.Length} >>\nstream\n");
        ms.Write(jpx);
        Write("\nendstream endobj\n");
        objs.Add(ms.Position); Write($"5 0 obj << /Length {content.Length} >>\nstream\n{content}\nendstream endobj\n");
        var xref = ms.Position;
        // The xref table lists six entries: the free object 0, then one 20-byte line per object
        // with a ten-digit offset, as the PDF format requires.
        Write("xref\n0 6\n0000000000 65535 f \n");
        foreach (var o in objs) Write(o.ToString("D10") + " 00000 n \n");
        Write($"trailer << /Size 6 /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");

        using var s = await Stream(ms.ToArray());
        var doc = await PdfDocument.LoadFromStreamAsync(s);
        using var page = doc.GetPage(0);
        var opt = new PdfPageRenderOptions
        {
            DestinationWidth = (uint)width,
            DestinationHeight = (uint)height,
            BitmapEncoderId = BitmapEncoder.PngEncoderId,
            BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255)
        };
        using var png = new InMemoryRandomAccessStream();
        await page.RenderToStreamAsync(png, opt);
        png.Seek(0);
        var dec = await BitmapDecoder.CreateAsync(png);
        // Rejects output whose size differs from the requested size, since later code assumes
        // width*height pixels.
        if (dec.PixelWidth != width || dec.PixelHeight != height) return null;
        // Gray or colour is chosen by components here; the rendered PNG itself is always colour.
        return await Pixels(dec, components, ExifOrientationMode.IgnoreExifOrientation);
    });

    public PixelImage? RenderPage(string pdf, int pageIndex, int width, int height) => Run(async () =>
    {
        byte[] bytes = await File.ReadAllBytesAsync(pdf);
        using var s = await Stream(bytes);
        var doc = await PdfDocument.LoadFromStreamAsync(s);
        // An out-of-range page index returns null instead of throwing.
        if (pageIndex < 0 || pageIndex >= doc.PageCount) return null;
        using var page = doc.GetPage((uint)pageIndex);
        var opt = new PdfPageRenderOptions
        {
            DestinationWidth = (uint)width,
            DestinationHeight = (uint)height,
            BitmapEncoderId = BitmapEncoder.PngEncoderId,
            BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255)
        };
        using var ms = new InMemoryRandomAccessStream();
        await page.RenderToStreamAsync(ms, opt);
        ms.Seek(0);
        var d = await BitmapDecoder.CreateAsync(ms);
        // Page renders are always returned as 3-component RGB on a white background.
        return await Pixels(d, 3, ExifOrientationMode.IgnoreExifOrientation);
    });

    public byte[] EncodeJpeg(PixelImage image, double quality) => Run(async () =>
    {
        // Only 8-bit images are encoded; any other bit depth yields null.
        if (image.BitsPerComponent != 8) return null;
        using var output = new InMemoryRandomAccessStream();
        var props = new BitmapPropertySet
        {
            ["ImageQuality"] = new BitmapTypedValue((float)Math.Clamp(quality, 0.01, 1.0), Windows.Foundation.PropertyType.Single)
        };
        var enc = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, output, props);
        if (image.Components == 1)
            enc.SetPixelData(BitmapPixelFormat.Gray8, BitmapAlphaMode.Ignore,
                (uint)image.Width, (uint)image.Height, 72, 72, image.Data);
        else
        {
            // Expands packed RGB to BGRA with opaque alpha, the reverse of the conversion in
            // Pixels.
            var bgra = new byte[image.Width * image.Height * 4];
            for (int i = 0, n = image.Width * image.Height; i < n; i++)
            {
                bgra[i * 4] = image.Data[i * 3 + 2];
                bgra[i * 4 + 1] = image.Data[i * 3 + 1];
                bgra[i * 4 + 2] = image.Data[i * 3];
                bgra[i * 4 + 3] = 255;
            }
            enc.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
                (uint)image.Width, (uint)image.Height, 72, 72, bgra);
        }
        await enc.FlushAsync();
        // After FlushAsync the stream holds the full JPEG; its Size gives the exact buffer length,
        // and rewinding lets ReadAsync start at the first byte.
        var bytes = new byte[output.Size];
        output.Seek(0);
        await output.ReadAsync(bytes.AsBuffer(), (uint)bytes.Length, InputStreamOptions.None);
        return bytes;
    });

    public DecodedPicture? DecodeFile(string path, int components) => Run(async () =>
    {
        var bytes = await File.ReadAllBytesAsync(path);
        using var s = await Stream(bytes);
        var d = await BitmapDecoder.CreateAsync(s);
        // A gray request for a colour image returns null; a colour request for a gray image is
        // accepted and expanded.
        if (components == 1 && !IsGray(d.BitmapPixelFormat)) return null;
        // Pixels are colour-managed to sRGB and oriented per EXIF, so the returned width and
        // height are the oriented ones.
        var px = await d.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
            new BitmapTransform(), ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.ColorManageToSRgb);
        var bgra = px.DetachPixelData();
        int w = (int)d.OrientedPixelWidth, h = (int)d.OrientedPixelHeight, count = w * h;
        var pixels = new byte[count * components];
        var alpha = new byte[count];
        bool opaque = true;
        for (int i = 0; i < count; i++)
        {
            byte b = bgra[i * 4], g = bgra[i * 4 + 1], r = bgra[i * 4 + 2], a = bgra[i * 4 + 3];
            // For gray output the green channel is taken, which equals R and B for gray sources.
            if (components == 1) pixels[i] = g;
            else { pixels[i * 3] = r; pixels[i * 3 + 1] = g; pixels[i * 3 + 2] = b; }
            alpha[i] = a;
            if (a != 255) opaque = false;
        }
        // The alpha plane is returned only when at least one pixel is not fully opaque; otherwise
        // null.
        return new DecodedPicture(new PixelImage(w, h, components, pixels), opaque ? null : alpha);
    });

    public (int Width, int Height, bool Jpeg, int Exif)? Probe(string path) => Run<(int Width, int Height, bool Jpeg, int Exif)?>(async () =>
    {
        var bytes = await File.ReadAllBytesAsync(path);
        using var s = await Stream(bytes);
        var d = await BitmapDecoder.CreateAsync(s);
        // Orientation defaults to 1 when the property is absent, not a ushort, or the property
        // query throws.
        int exif = 1;
        try
        {
            var props = await d.BitmapProperties.GetPropertiesAsync(
                new[] { "System.Photo.Orientation" });
            if (props.TryGetValue("System.Photo.Orientation", out var v)
                && v.Value is ushort u) exif = u;
        }
        catch { }
        return ((int)d.OrientedPixelWidth, (int)d.OrientedPixelHeight,
            d.DecoderInformation.CodecId == BitmapDecoder.JpegDecoderId, exif);
    });

    public byte[] Thumbnail(byte[] fileBytes) => Run(async () =>
    {
        using var s = await Stream(fileBytes);
        var d = await BitmapDecoder.CreateAsync(s);
        // Scales any image to 16x16 with Fant interpolation, after EXIF orientation and sRGB
        // conversion.
        var px = await d.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            new BitmapTransform { ScaledWidth = 16, ScaledHeight = 16,
                InterpolationMode = BitmapInterpolationMode.Fant },
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
        var p = px.DetachPixelData();
        // 16*16*4 = 1024 bytes are needed; a shorter buffer returns null.
        if (p.Length < 1024) return null;
        var o = new byte[16 * 16 * 4];
        for (int i = 0; i < 256; i++)
        {
            // Swaps BGRA to RGBA and keeps the premultiplied alpha.
            o[i * 4] = p[i * 4 + 2];
            o[i * 4 + 1] = p[i * 4 + 1];
            o[i * 4 + 2] = p[i * 4];
            o[i * 4 + 3] = p[i * 4 + 3];
        }
        return o;
    });

    static T Run<T>(Func<Task<T>> f)
    {
        try
        {
            // Task.Run runs f on the thread pool, so its awaits do not resume on the caller's
            // synchronization context; blocking here therefore cannot wait on work queued to the
            // blocked thread.
            return Task.Run(f).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            // Every failure, including decode errors and missing files, becomes default: null for
            // every return type used in this class.
            return default!;
        }
    }
}
