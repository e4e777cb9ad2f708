// Stand-in for WinRT's Windows.Graphics.Imaging, only the members src/MelriRia.App/WinCodec.cs and
// src/platform/WinPlatform.cs call. Decoding over Mono's System.Drawing (libgdiplus: JPEG, PNG, GIF,
// BMP, TIFF), HEIC/HEIF through libheif's heif-convert, WebP through dwebp. Encoding: JPEG with
// LibJpeg.NET (libgdiplus can't write one-component gray JPEGs), PNG and TIFF here, HEIC through
// heif-enc. No colour management (the mode is accepted and ignored); EXIF orientation from JPEGs.
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Runtime.InteropServices;
using BitMiracle.LibJpeg.Classic;
using MelriRia.Stubs;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

public enum BitmapPixelFormat { Unknown = 0, Gray16 = 57, Gray8 = 62, Bgra8 = 87 }
public enum BitmapAlphaMode { Premultiplied, Straight, Ignore }
public enum ExifOrientationMode { IgnoreExifOrientation, RespectExifOrientation }
public enum ColorManagementMode { DoNotColorManage, ColorManageToSRgb }
public enum BitmapInterpolationMode { NearestNeighbor, Linear, Cubic, Fant }

public sealed class BitmapTransform
{
    public uint ScaledWidth { get; set; }
    public uint ScaledHeight { get; set; }
    public BitmapInterpolationMode InterpolationMode { get; set; }

    internal Raster Apply(Raster r) => ScaledWidth > 0 && ScaledHeight > 0
        ? r.Scale((int)ScaledWidth, (int)ScaledHeight, InterpolationMode == BitmapInterpolationMode.NearestNeighbor) : r;
}

public sealed class BitmapTypedValue(object value, PropertyType type)
{
    public object Value { get; } = value;
    public PropertyType Type { get; } = type;
}

public sealed class BitmapPropertySet : Dictionary<string, BitmapTypedValue>;

public sealed class BitmapPropertiesView
{
    readonly int orientation;
    internal BitmapPropertiesView(int orientation) => this.orientation = orientation;

    /// <summary>Those of the asked properties the picture has; "System.Photo.Orientation" is the one known.</summary>
    public Task<BitmapPropertySet> GetPropertiesAsync(IEnumerable<string> propertiesToRetrieve)
    {
        var set = new BitmapPropertySet();
        if (orientation > 0 && propertiesToRetrieve.Contains("System.Photo.Orientation"))
            set["System.Photo.Orientation"] = new BitmapTypedValue((ushort)orientation, PropertyType.UInt16);
        return Task.FromResult(set);
    }
}

public sealed class BitmapCodecInformation(Guid codecId)
{
    public Guid CodecId { get; } = codecId;
}

public sealed class PixelDataProvider(byte[] data)
{
    public byte[] DetachPixelData() => data;
}

public sealed class SoftwareBitmap : IDisposable
{
    internal readonly Raster Raster;
    internal SoftwareBitmap(Raster raster, BitmapPixelFormat format, BitmapAlphaMode alpha)
        => (Raster, BitmapPixelFormat, BitmapAlphaMode) = (raster, format, alpha);
    public BitmapPixelFormat BitmapPixelFormat { get; }
    public BitmapAlphaMode BitmapAlphaMode { get; }
    public int PixelWidth => Raster.Width;
    public int PixelHeight => Raster.Height;
    public void Dispose() { }
}

public sealed class BitmapDecoder
{
    public static Guid JpegDecoderId { get; } = new("9456a480-e88b-43ea-9e73-0b2d9b71b1ca");
    public static Guid PngDecoderId { get; } = new("389ea17b-5078-4cde-b6ef-25c15175c751");
    public static Guid GifDecoderId { get; } = new("381dda3c-9ce9-4834-a23e-1f98f8fc52be");
    public static Guid BmpDecoderId { get; } = new("6b462062-7cbf-400d-9fdb-813dd10f2778");
    public static Guid TiffDecoderId { get; } = new("b54e85d9-fe23-499f-8b88-6acea713752b");
    public static Guid HeifDecoderId { get; } = new("e9a4a80a-44fe-4de4-8971-7150b10a5199");
    public static Guid WebpDecoderId { get; } = new("7693e886-51c9-4070-8419-9f70738ec8fa");

    readonly Raster raster;
    readonly int orientation; // EXIF 1-8, 0 when the file has none

    BitmapDecoder(Guid codec, Raster raster, BitmapPixelFormat format, int orientation)
    {
        (this.raster, this.orientation, BitmapPixelFormat) = (raster, orientation, format);
        DecoderInformation = new(codec);
        BitmapProperties = new(orientation);
    }

    public BitmapCodecInformation DecoderInformation { get; }
    public BitmapPropertiesView BitmapProperties { get; }
    public BitmapPixelFormat BitmapPixelFormat { get; }
    public uint PixelWidth => (uint)raster.Width;
    public uint PixelHeight => (uint)raster.Height;
    bool Turned => orientation >= 5;
    public uint OrientedPixelWidth => Turned ? PixelHeight : PixelWidth;
    public uint OrientedPixelHeight => Turned ? PixelWidth : PixelHeight;

    public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream) => Create(null, stream);
    public static Task<BitmapDecoder> CreateAsync(Guid decoderId, IRandomAccessStream stream) => Create(decoderId, stream);

    static async Task<BitmapDecoder> Create(Guid? wanted, IRandomAccessStream stream)
    {
        var bytes = await stream.ReadToEndAsync();
        return await Task.Run(() =>
        {
            var codec = Sniff(bytes) ?? throw new NotSupportedException("No decoder for this picture format.");
            if (wanted is { } w && w != codec) throw new InvalidDataException("The data is not in the decoder's format.");
            var (components, orientation) = codec == JpegDecoderId ? JpegInfo(bytes) : (0, 0);
            var format = components == 1 ? BitmapPixelFormat.Gray8 : BitmapPixelFormat.Bgra8;
            if (codec == PngDecoderId && bytes.Length > 25 && bytes[25] == 0) // colour type 0: gray
                format = bytes[24] == 16 ? BitmapPixelFormat.Gray16 : BitmapPixelFormat.Gray8;
            if (codec == HeifDecoderId) bytes = ToPng(bytes, "heif", (i, o) => Tool.Run("heif-convert", i, o));
            if (codec == WebpDecoderId) bytes = ToPng(bytes, "webp", (i, o) => Tool.Run("dwebp", i, "-o", o));
            using var bitmap = new Bitmap(new MemoryStream(bytes));
            if (codec == TiffDecoderId && Tag(bitmap, 0x106) is 0 or 1 && Tag(bitmap, 0x115) == 1) // photometric, samples
                format = Tag(bitmap, 0x102) == 16 ? BitmapPixelFormat.Gray16 : BitmapPixelFormat.Gray8;
            var raster = Raster.From(bitmap);
            if (components == 4) // libgdiplus hands CMYK JPEGs over with red and blue swapped
                for (int i = 0; i < raster.Bgra.Length; i += 4) (raster.Bgra[i], raster.Bgra[i + 2]) = (raster.Bgra[i + 2], raster.Bgra[i]);
            return new BitmapDecoder(codec, raster, format, orientation);
        });
    }

    public Task<PixelDataProvider> GetPixelDataAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode,
        BitmapTransform transform, ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode) => Task.Run(() =>
        new PixelDataProvider(transform.Apply(exifOrientationMode == ExifOrientationMode.RespectExifOrientation
            ? raster.Orient(orientation) : raster).Export(pixelFormat, alphaMode)));

    public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode) =>
        Task.FromResult(new SoftwareBitmap(raster, pixelFormat, alphaMode));

    static Guid? Sniff(byte[] b)
    {
        bool At(int offset, string ascii) => b.Length >= offset + ascii.Length && ascii.Select((c, i) => b[offset + i] == c).All(x => x);
        return At(0, "\xFF\xD8\xFF") ? JpegDecoderId : At(0, "\x89PNG\r\n\x1A\n") ? PngDecoderId : At(0, "GIF8") ? GifDecoderId
            : At(0, "BM") ? BmpDecoderId : At(0, "II*\0") || At(0, "MM\0*") ? TiffDecoderId
            : At(0, "RIFF") && At(8, "WEBP") ? WebpDecoderId
            : At(4, "ftyp") && "heic heix hevc hevx heim heis mif1 msf1 avif".Split(' ').Any(brand => At(8, brand)) ? HeifDecoderId
            : null;
    }

    /// <summary>The picture turned into PNG by a program given the input and output paths.</summary>
    static byte[] ToPng(byte[] bytes, string extension, Action<string, string> run)
    {
        using var temp = new TempFolder();
        File.WriteAllBytes(temp["in." + extension], bytes);
        run(temp["in." + extension], temp["out.png"]);
        // heif-convert numbers its outputs (out-1.png, ...) when the file holds several images.
        return File.ReadAllBytes(File.Exists(temp["out.png"]) ? temp["out.png"] : temp["out-1.png"]);
    }

    static int? Tag(Image image, int id) =>
        image.PropertyIdList.Contains(id) && image.GetPropertyItem(id) is { Value.Length: >= 2 } p ? BitConverter.ToUInt16(p.Value, 0) : null;

    /// <summary>The component count in the frame header and the EXIF orientation (0 if none) of a JPEG.</summary>
    static (int Components, int Orientation) JpegInfo(byte[] j)
    {
        int components = 0, orientation = 0;
        for (int i = 2; i + 4 <= j.Length && j[i] == 0xFF;)
        {
            int m = j[i + 1], length = j[i + 2] << 8 | j[i + 3], end = Math.Min(j.Length, i + 2 + length);
            if (m == 0xFF) { i++; continue; }
            if (m is 0x01 or (>= 0xD0 and <= 0xD8)) { i += 2; continue; }
            if (m is 0xDA or 0xD9) break;
            if (m is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC) && i + 9 < end) components = j[i + 9];
            if (m == 0xE1 && i + 10 < end && "Exif\0\0".Select((c, k) => j[i + 4 + k] == c).All(x => x))
                orientation = TiffOrientation(j, i + 10, end);
            i += 2 + length;
        }
        return (components, orientation);
    }

    /// <summary>Tag 0x0112 of IFD0 in the TIFF structure from start to end, 0 if absent.</summary>
    static int TiffOrientation(byte[] b, int start, int end)
    {
        bool little = b[start] == 'I';
        int U16(long p) => p < start || p + 2 > end ? -1 : little ? b[p] | b[p + 1] << 8 : b[p] << 8 | b[p + 1];
        long ifd = start + (long)(uint)(U16(start + (little ? 6 : 4)) << 16 | U16(start + (little ? 4 : 6)));
        for (int k = 0, count = U16(ifd); k < count; k++)
            if (U16(ifd + 2 + 12 * k) == 0x0112 && U16(ifd + 4 + 12 * k) == 3)
                return U16(ifd + 10 + 12 * k) is >= 1 and <= 8 and var o ? o : 0;
        return 0;
    }
}

public sealed class BitmapEncoder
{
    public static Guid JpegEncoderId { get; } = new("1a34f5c1-4a5a-46dc-b644-1f4567e7a676");
    public static Guid PngEncoderId { get; } = new("27949969-876a-41d7-9447-568f6a35a4dc");
    public static Guid TiffEncoderId { get; } = new("0131be10-2001-4c5f-a9b0-cc88fab64ce8");
    public static Guid HeifEncoderId { get; } = new("0dbecec1-9eb3-4860-9c6f-ddbe86634575");

    readonly Guid codec;
    readonly IRandomAccessStream stream;
    readonly double quality = 0.9;
    Raster? raster;
    bool gray;
    BitmapAlphaMode alpha;
    double dpiX = 96, dpiY = 96;

    BitmapEncoder(Guid codec, IRandomAccessStream stream, IEnumerable<KeyValuePair<string, BitmapTypedValue>> options)
    {
        if (!new[] { JpegEncoderId, PngEncoderId, TiffEncoderId, HeifEncoderId }.Contains(codec)) throw new NotSupportedException("No such encoder.");
        (this.codec, this.stream) = (codec, stream);
        foreach (var option in options)
            quality = option.Key == "ImageQuality" && (codec == JpegEncoderId || codec == HeifEncoderId)
                ? Math.Clamp(Convert.ToDouble(option.Value.Value), 0, 1)
                : throw new ArgumentException($"The encoder has no option {option.Key}.");
    }

    public BitmapTransform BitmapTransform { get; } = new();

    public static Task<BitmapEncoder> CreateAsync(Guid encoderId, IRandomAccessStream stream) =>
        Task.Run(() => new BitmapEncoder(encoderId, stream, []));
    public static Task<BitmapEncoder> CreateAsync(Guid encoderId, IRandomAccessStream stream,
        IEnumerable<KeyValuePair<string, BitmapTypedValue>> encodingOptions) => Task.Run(() => new BitmapEncoder(encoderId, stream, encodingOptions));

    public void SetPixelData(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode, uint width, uint height,
        double dpiX, double dpiY, byte[] pixels) =>
        (raster, gray, alpha, this.dpiX, this.dpiY) = (Raster.Import(pixelFormat, alphaMode, (int)width, (int)height, pixels),
            pixelFormat == BitmapPixelFormat.Gray8, alphaMode, dpiX, dpiY);

    public void SetSoftwareBitmap(SoftwareBitmap bitmap) =>
        (raster, gray, alpha) = (bitmap.Raster, bitmap.BitmapPixelFormat == BitmapPixelFormat.Gray8, bitmap.BitmapAlphaMode);

    /// <summary>Writes the picture into the stream; alpha is kept (PNG, TIFF, HEIC) unless the mode is Ignore.</summary>
    public Task FlushAsync() => Task.Run(async () =>
    {
        var r = BitmapTransform.Apply(raster ?? throw new InvalidOperationException("No pixels were set."));
        int channels = gray ? 1 : alpha == BitmapAlphaMode.Ignore ? 3 : 4;
        byte[] bytes;
        if (codec == JpegEncoderId) bytes = Encode.Jpeg(r, gray, quality, dpiX, dpiY);
        else if (codec == PngEncoderId) bytes = Encode.Png(r, channels, dpiX, dpiY);
        else if (codec == TiffEncoderId) bytes = Encode.Tiff(r, channels, dpiX, dpiY);
        else
        {
            using var temp = new TempFolder();
            File.WriteAllBytes(temp["in.png"], Encode.Png(r, channels, dpiX, dpiY));
            Tool.Run("heif-enc", "-q", ((int)Math.Round(quality * 100)).ToString(), temp["in.png"], "-o", temp["out.heic"]);
            bytes = File.ReadAllBytes(temp["out.heic"]);
        }
        await stream.WriteBytesAsync(bytes);
    });
}

/// <summary>Pixels as straight-alpha BGRA, 4 bytes each, rows without padding.</summary>
internal sealed record Raster(int Width, int Height, byte[] Bgra)
{
    public static Raster From(Bitmap bitmap)
    {
        int w = bitmap.Width, h = bitmap.Height;
        var bgra = new byte[w * h * 4];
        var data = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try { for (int y = 0; y < h; y++) Marshal.Copy(data.Scan0 + y * data.Stride, bgra, y * w * 4, w * 4); }
        finally { bitmap.UnlockBits(data); }
        return new(w, h, bgra);
    }

    public static Raster Import(BitmapPixelFormat format, BitmapAlphaMode alpha, int w, int h, byte[] pixels)
    {
        int n = w * h, size = format == BitmapPixelFormat.Gray8 ? 1 : format == BitmapPixelFormat.Bgra8 ? 4
            : throw new NotSupportedException($"Pixel format {format} is not supported.");
        if (pixels.Length < n * size) throw new ArgumentException("Too few pixels for the size.");
        var o = new byte[n * 4];
        for (int i = 0, p = 0; i < n; i++, p += 4)
        {
            if (size == 1) { o[p] = o[p + 1] = o[p + 2] = pixels[i]; o[p + 3] = 255; continue; }
            byte a = alpha == BitmapAlphaMode.Ignore ? (byte)255 : pixels[p + 3];
            for (int c = 0; c < 3; c++)
                o[p + c] = alpha == BitmapAlphaMode.Premultiplied && a is > 0 and < 255
                    ? (byte)Math.Min(255, (pixels[p + c] * 255 + a / 2) / a) : pixels[p + c];
            o[p + 3] = a;
        }
        return new(w, h, o);
    }

    public byte[] Export(BitmapPixelFormat format, BitmapAlphaMode alpha)
    {
        if (format == BitmapPixelFormat.Gray8) return Samples(1);
        if (format != BitmapPixelFormat.Bgra8) throw new NotSupportedException($"Pixel format {format} is not supported.");
        var o = (byte[])Bgra.Clone();
        for (int p = 0; p < o.Length; p += 4)
            if (alpha == BitmapAlphaMode.Ignore) o[p + 3] = 255;
            else if (alpha == BitmapAlphaMode.Premultiplied && o[p + 3] < 255)
                for (int c = 0; c < 3; c++) o[p + c] = (byte)((o[p + c] * o[p + 3] + 127) / 255);
        return o;
    }

    /// <summary>Interleaved samples: 1 gray (luma), 3 RGB or 4 RGBA.</summary>
    public byte[] Samples(int channels)
    {
        var o = new byte[Width * Height * channels];
        for (int p = 0, q = 0; p < Bgra.Length; p += 4, q += channels)
        {
            byte b = Bgra[p], g = Bgra[p + 1], r = Bgra[p + 2];
            if (channels == 1) { o[q] = (byte)((r * 299 + g * 587 + b * 114 + 500) / 1000); continue; }
            (o[q], o[q + 1], o[q + 2]) = (r, g, b);
            if (channels == 4) o[q + 3] = Bgra[p + 3];
        }
        return o;
    }

    /// <summary>Turned upright for an EXIF orientation: 2-8 mirror and/or rotate, 5-8 swapping the sides.</summary>
    public Raster Orient(int orientation)
    {
        if (orientation is < 2 or > 8) return this;
        int W = Width, H = Height, w = orientation >= 5 ? H : W, h = orientation >= 5 ? W : H;
        var o = new byte[Bgra.Length];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var (sx, sy) = orientation switch
                {
                    2 => (W - 1 - x, y), 3 => (W - 1 - x, H - 1 - y), 4 => (x, H - 1 - y),
                    5 => (y, x), 6 => (y, H - 1 - x), 7 => (W - 1 - y, H - 1 - x), _ => (W - 1 - y, x),
                };
                System.Buffer.BlockCopy(Bgra, (sy * W + sx) * 4, o, (y * w + x) * 4, 4);
            }
        return new(w, h, o);
    }

    /// <summary>Resampled by area coverage (Fant's method) or to the nearest pixel, colours weighted by alpha.</summary>
    public Raster Scale(int w, int h, bool nearest)
    {
        if (w == Width && h == Height) return this;
        var xs = Weights(Width, w, nearest);
        var ys = Weights(Height, h, nearest);
        var rows = new float[w * Height * 4]; // the horizontal pass, premultiplied
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < w; x++)
                foreach (var (s, k) in xs[x])
                {
                    int p = (y * Width + s) * 4, q = (y * w + x) * 4;
                    float a = Bgra[p + 3] * k;
                    for (int c = 0; c < 3; c++) rows[q + c] += Bgra[p + c] * a;
                    rows[q + 3] += a;
                }
        var o = new byte[w * h * 4];
        var sum = new float[4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                Array.Clear(sum, 0, 4);
                foreach (var (s, k) in ys[y])
                    for (int c = 0; c < 4; c++) sum[c] += rows[(s * w + x) * 4 + c] * k;
                for (int c = 0; c < 4; c++)
                    o[(y * w + x) * 4 + c] = (byte)Math.Max(0, Math.Min(255, Math.Round(c == 3 ? sum[3] : sum[3] > 0 ? sum[c] / sum[3] : 0)));
            }
        return new(w, h, o);
    }

    static (int Source, float Weight)[][] Weights(int source, int target, bool nearest)
    {
        double step = (double)source / target;
        return [.. Enumerable.Range(0, target).Select(i =>
        {
            if (nearest) return new[] { (Math.Min(source - 1, (int)((i + 0.5) * step)), 1f) };
            double from = i * step, to = from + step;
            return [.. Enumerable.Range((int)from, source - (int)from).TakeWhile(s => s < to)
                .Select(s => (s, (float)((Math.Min(to, s + 1) - Math.Max(from, s)) / step)))];
        })];
    }
}

/// <summary>The file formats the encoder writes.</summary>
internal static class Encode
{
    public static byte[] Jpeg(Raster r, bool gray, double quality, double dpiX, double dpiY)
    {
        using var output = new MemoryStream();
        int channels = gray ? 1 : 3, stride = r.Width * channels;
        var jpeg = new jpeg_compress_struct(new jpeg_error_mgr());
        jpeg.jpeg_stdio_dest(output);
        (jpeg.Image_width, jpeg.Image_height, jpeg.Input_components) = (r.Width, r.Height, channels);
        jpeg.In_color_space = gray ? J_COLOR_SPACE.JCS_GRAYSCALE : J_COLOR_SPACE.JCS_RGB;
        jpeg.jpeg_set_defaults();
        jpeg.jpeg_set_quality(Math.Max(1, (int)Math.Round(quality * 100)), true);
        (jpeg.Density_unit, jpeg.X_density, jpeg.Y_density) = (DensityUnit.DotsInch, (short)Math.Round(dpiX), (short)Math.Round(dpiY));
        jpeg.jpeg_start_compress(true);
        var samples = r.Samples(channels);
        for (int y = 0; y < r.Height; y++) jpeg.jpeg_write_scanlines([samples.AsSpan(y * stride, stride).ToArray()], 1);
        jpeg.jpeg_finish_compress();
        return output.ToArray();
    }

    /// <summary>8-bit PNG: gray (1 channel), RGB (3) or RGBA (4), unfiltered rows, the resolution in pHYs.</summary>
    public static byte[] Png(Raster r, int channels, double dpiX, double dpiY)
    {
        var samples = r.Samples(channels);
        int stride = r.Width * channels;
        var raw = new byte[(stride + 1) * r.Height];
        for (int y = 0; y < r.Height; y++) System.Buffer.BlockCopy(samples, y * stride, raw, y * (stride + 1) + 1, stride);
        using var o = new MemoryStream();
        o.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 0x1A, 10]);
        void Chunk(string type, byte[] data)
        {
            byte[] typed = [.. type.Select(c => (byte)c), .. data];
            o.Write(BigEndian((uint)data.Length));
            o.Write(typed);
            o.Write(BigEndian(Crc32(typed)));
        }
        Chunk("IHDR", [.. BigEndian((uint)r.Width), .. BigEndian((uint)r.Height), 8, (byte)(channels == 1 ? 0 : channels == 3 ? 2 : 6), 0, 0, 0]);
        Chunk("pHYs", [.. BigEndian((uint)Math.Round(dpiX / 0.0254)), .. BigEndian((uint)Math.Round(dpiY / 0.0254)), 1]);
        Chunk("IDAT", Zlib(raw));
        Chunk("IEND", []);
        return o.ToArray();
    }

    /// <summary>Baseline little-endian TIFF: one Deflate strip with horizontal differencing, alpha unassociated.</summary>
    public static byte[] Tiff(Raster r, int channels, double dpiX, double dpiY)
    {
        var samples = r.Samples(channels);
        int stride = r.Width * channels;
        for (int y = 0; y < r.Height; y++) // predictor 2, right to left so that each difference uses original samples
            for (int i = y * stride + stride - 1; i >= y * stride + channels; i--) samples[i] -= samples[i - channels];
        var strip = Zlib(samples);
        using var o = new MemoryStream();
        var w = new BinaryWriter(o);
        w.Write([(byte)'I', (byte)'I', 42, 0, 0, 0, 0, 0]); // the IFD offset is filled in below
        uint stripAt = (uint)o.Position; w.Write(strip);
        if (o.Position % 2 == 1) w.Write((byte)0);
        uint bitsAt = (uint)o.Position; for (int c = 0; c < channels; c++) w.Write((ushort)8);
        uint resAt = (uint)o.Position; foreach (var v in new[] { dpiX, dpiY }) { w.Write((uint)Math.Round(v * 100)); w.Write(100u); }
        // (tag, type 3 short / 4 long / 5 rational, count, value or offset)
        var tags = new List<(ushort, ushort, uint, uint)> { (256, 4, 1, (uint)r.Width), (257, 4, 1, (uint)r.Height),
            (258, 3, (uint)channels, channels == 1 ? 8u : bitsAt), (259, 3, 1, 8), (262, 3, 1, channels == 1 ? 1u : 2u),
            (273, 4, 1, stripAt), (277, 3, 1, (uint)channels), (278, 4, 1, (uint)r.Height), (279, 4, 1, (uint)strip.Length),
            (282, 5, 1, resAt), (283, 5, 1, resAt + 8), (284, 3, 1, 1), (296, 3, 1, 2), (317, 3, 1, 2) };
        if (channels == 4) tags.Add((338, 3, 1, 2));
        uint ifd = (uint)o.Position;
        w.Write((ushort)tags.Count);
        foreach (var (tag, type, count, value) in tags) { w.Write(tag); w.Write(type); w.Write(count); w.Write(value); }
        w.Write(0u);
        o.Position = 4; w.Write(ifd);
        return o.ToArray();
    }

    static byte[] BigEndian(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    static byte[] Zlib(byte[] data)
    {
        using var o = new MemoryStream();
        o.Write([0x78, 0x9C]);
        using (var d = new DeflateStream(o, CompressionLevel.Optimal, true)) d.Write(data, 0, data.Length);
        uint a = 1, b = 0;
        foreach (var x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
        o.Write(BigEndian(b << 16 | a));
        return o.ToArray();
    }

    static readonly uint[] CrcTable = [.. Enumerable.Range(0, 256).Select(n =>
        Enumerable.Range(0, 8).Aggregate((uint)n, (c, _) => (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1))];

    static uint Crc32(byte[] data) => ~data.Aggregate(0xFFFFFFFF, (c, x) => CrcTable[(c ^ x) & 0xFF] ^ (c >> 8));
}
