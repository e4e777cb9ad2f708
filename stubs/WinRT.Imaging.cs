// Stand-in for WinRT's Windows.Graphics.Imaging, only the members src/MelriRia.App/WinCodec.cs and
// src/MelriRia.App/WinPlatform.cs call, over Mono's System.Drawing (libgdiplus): it decodes JPEG, PNG, GIF,
// BMP and TIFF, reads JPEGs' EXIF orientation, turns pictures upright and writes PNG. HEIC/HEIF is decoded
// by libheif's heif-convert and encoded by heif-enc, WebP decoded by dwebp. Done here: JPEG writing with
// LibJpeg.NET (libgdiplus can't write one-component gray JPEGs), TIFF writing (libgdiplus's is uncompressed,
// without resolution, its alpha undeclared), scaling (libgdiplus samples rather than averages when shrinking).
// No colour management: the mode is accepted and ignored.
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Runtime.InteropServices;
using BitMiracle.LibJpeg.Classic;
using MelriRia.Stubs;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

/// <summary>
/// Decodes picture bytes once, in BitmapDecoder.Create, into a Raster of straight-alpha BGRA
/// pixels, and serves each pixel request from that Raster, oriented and scaled per call.
/// BitmapEncoder takes its pixels from SetPixelData or from a SoftwareBitmap, which only carries a
/// Raster with a format and an alpha mode from decoder to encoder. FlushAsync throws when neither
/// was called, scales the pixels by the encoder's BitmapTransform and writes the chosen format to
/// the stream.
/// </summary>
public enum BitmapPixelFormat { Gray16 = 57, Gray8 = 62, Bgra8 = 87 }
public enum BitmapAlphaMode { Premultiplied, Straight, Ignore }
public enum ExifOrientationMode { IgnoreExifOrientation, RespectExifOrientation }
public enum ColorManagementMode { DoNotColorManage, ColorManageToSRgb }
public enum BitmapInterpolationMode { Fant = 3 }

public sealed class BitmapTransform
{
    public uint ScaledWidth { get; set; }
    public uint ScaledHeight { get; set; }
    public BitmapInterpolationMode InterpolationMode { get; set; }

    /// <summary>
    /// InterpolationMode is never read, and a size with either side 0 leaves the picture unscaled;
    /// WinRT's BitmapTransform applies the interpolation mode it is set to.
    /// </summary>
    internal Raster Apply(Raster r) => ScaledWidth > 0 && ScaledHeight > 0 ? r.Scale((int)ScaledWidth, (int)ScaledHeight) : r;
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
    internal readonly BitmapPixelFormat Format;
    internal readonly BitmapAlphaMode Alpha;
    internal SoftwareBitmap(Raster raster, BitmapPixelFormat format, BitmapAlphaMode alpha) => (Raster, Format, Alpha) = (raster, format, alpha);
    /// <summary>
    /// Dispose does nothing here, so the bitmap stays usable afterwards, unlike WinRT's
    /// SoftwareBitmap, which frees its pixels when disposed.
    /// </summary>
    public void Dispose() { }
}

public sealed class BitmapDecoder
{
    public static Guid JpegDecoderId { get; } = new("9456a480-e88b-43ea-9e73-0b2d9b71b1ca");
    // WIC's ids of the other decoders, for DecoderInformation.
    static readonly Guid Png = new("389ea17b-5078-4cde-b6ef-25c15175c751"), Gif = new("381dda3c-9ce9-4834-a23e-1f98f8fc52be"),
        Bmp = new("6b462062-7cbf-400d-9fdb-813dd10f2778"), Tiff = new("b54e85d9-fe23-499f-8b88-6acea713752b"),
        Heif = new("e9a4a80a-44fe-4de4-8971-7150b10a5199"), Webp = new("7693e886-51c9-4070-8419-9f70738ec8fa");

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
    public uint OrientedPixelWidth => orientation >= 5 ? PixelHeight : PixelWidth;
    public uint OrientedPixelHeight => orientation >= 5 ? PixelWidth : PixelHeight;

    public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream) => Create(null, stream);
    public static Task<BitmapDecoder> CreateAsync(Guid decoderId, IRandomAccessStream stream) => Create(decoderId, stream);

    static Task<BitmapDecoder> Create(Guid? wanted, IRandomAccessStream stream)
    {
        var bytes = stream.Rest();
        return Task.Run(() =>
        {
            var codec = Sniff(bytes) ?? throw new NotSupportedException("No decoder for this picture format.");
            if (wanted is { } w && w != codec) throw new InvalidDataException("The data is not in the decoder's format.");
            using var temp = new TempFolder();
            File.WriteAllBytes(temp["in"], bytes);
            if (codec == Heif) Tool.Run("heif-convert", temp["in"], temp["out.png"]);
            if (codec == Webp) Tool.Run("dwebp", temp["in"], "-o", temp["out.png"]);
            // heif-convert numbers its outputs (out-1.png, ...) when the file holds several images.
            var file = codec != Heif && codec != Webp ? temp["in"] : File.Exists(temp["out.png"]) ? temp["out.png"] : temp["out-1.png"];
            using var bitmap = new Bitmap(file); // from a file: libgdiplus reads EXIF data only there
            var format = BitmapPixelFormat.Bgra8;
            if (codec == JpegDecoderId && ((ImageFlags)bitmap.Flags).HasFlag(ImageFlags.ColorSpaceGray)) format = BitmapPixelFormat.Gray8;
            if (codec == Png && bytes[25] == 0) // IHDR colour type 0: gray
                format = bytes[24] == 16 ? BitmapPixelFormat.Gray16 : BitmapPixelFormat.Gray8;
            if (codec == Tiff && Tag(bitmap, 0x106) is 0 or 1 && Tag(bitmap, 0x115) == 1) // photometric, samples
                format = Tag(bitmap, 0x102) == 16 ? BitmapPixelFormat.Gray16 : BitmapPixelFormat.Gray8;
            var raster = Raster.From(bitmap);
            if (codec == JpegDecoderId && bitmap.PixelFormat == PixelFormat.Format32bppRgb) // CMYK: libgdiplus swaps red and blue
                for (int i = 0; i < raster.Bgra.Length; i += 4) (raster.Bgra[i], raster.Bgra[i + 2]) = (raster.Bgra[i + 2], raster.Bgra[i]);
            // libgdiplus gives the EXIF value in the file's byte order: the orientation is the byte that isn't 0.
            int orientation = codec == JpegDecoderId && bitmap.PropertyIdList.Contains(0x112)
                && bitmap.GetPropertyItem(0x112).Value is [var a, var b, ..] && (a | b) is >= 1 and <= 8 ? a | b : 0;
            return new BitmapDecoder(codec, raster, format, orientation);
        });
    }

    public Task<PixelDataProvider> GetPixelDataAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode,
        BitmapTransform transform, ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode) => Task.Run(() =>
        new PixelDataProvider(transform.Apply(exifOrientationMode == ExifOrientationMode.RespectExifOrientation
            ? raster.Orient(orientation) : raster).Export(pixelFormat, alphaMode)));

    /// <summary>
    /// The decoder's Raster is passed on as it is: the requested format and alpha mode are only
    /// recorded, with no conversion, orientation or check, whereas WinRT's GetSoftwareBitmapAsync
    /// returns pixels converted to the format asked for.
    /// </summary>
    public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode) =>
        Task.FromResult(new SoftwareBitmap(raster, pixelFormat, alphaMode));

    static Guid? Sniff(byte[] b)
    {
        bool At(int offset, string ascii) => b.Length >= offset + ascii.Length && ascii.Select((c, i) => b[offset + i] == c).All(x => x);
        return At(0, "\xFF\xD8\xFF") ? JpegDecoderId : At(0, "\x89PNG\r\n\x1A\n") && b.Length > 25 ? Png : At(0, "GIF8") ? Gif
            : At(0, "BM") ? Bmp : At(0, "II*\0") || At(0, "MM\0*") ? Tiff : At(0, "RIFF") && At(8, "WEBP") ? Webp
            : At(4, "ftyp") && "heic heix hevc hevx heim heis mif1 msf1 avif".Split(' ').Any(brand => At(8, brand)) ? Heif
            : null;
    }

    static int? Tag(Image image, int id) =>
        image.PropertyIdList.Contains(id) && image.GetPropertyItem(id) is { Value.Length: >= 2 } p ? BitConverter.ToUInt16(p.Value, 0) : null;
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
            quality = option.Key == "ImageQuality" && option.Value.Type == PropertyType.Single && (codec == JpegEncoderId || codec == HeifEncoderId)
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
        (raster, gray, alpha) = (bitmap.Raster, bitmap.Format == BitmapPixelFormat.Gray8, bitmap.Alpha);

    /// <summary>Writes the picture into the stream; alpha is kept (PNG, TIFF, HEIC) unless the mode is Ignore.</summary>
    public Task FlushAsync() => Task.Run(() =>
    {
        var r = BitmapTransform.Apply(raster ?? throw new InvalidOperationException("No pixels were set."));
        int channels = gray ? 1 : alpha == BitmapAlphaMode.Ignore ? 3 : 4;
        if (codec == JpegEncoderId) stream.Put(Encode.Jpeg(r, gray, quality, dpiX, dpiY));
        else if (codec == TiffEncoderId) stream.Put(Encode.Tiff(r, channels, dpiX, dpiY));
        else if (codec == PngEncoderId) stream.Put(r.Png(channels == 4));
        else
        {
            using var temp = new TempFolder();
            File.WriteAllBytes(temp["in.png"], r.Png(channels == 4));
            Tool.Run("heif-enc", "-q", ((int)Math.Round(quality * 100)).ToString(), temp["in.png"], "-o", temp["out.heic"]);
            stream.Put(File.ReadAllBytes(temp["out.heic"]));
        }
    });
}

/// <summary>Pixels as straight-alpha BGRA, 4 bytes each, rows without padding.</summary>
internal sealed record Raster(int Width, int Height, byte[] Bgra)
{
    public static Raster From(Bitmap bitmap)
    {
        var bgra = new byte[bitmap.Width * bitmap.Height * 4];
        var data = bitmap.LockBits(new(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try { Marshal.Copy(data.Scan0, bgra, 0, bgra.Length); } // 32-bit rows need no padding
        finally { bitmap.UnlockBits(data); }
        return new(bitmap.Width, bitmap.Height, bgra);
    }

    /// <summary>A System.Drawing bitmap of the pixels, with their alpha or (into a 24-bit one) without.</summary>
    Bitmap ToBitmap(bool alpha = true)
    {
        var bitmap = new Bitmap(Width, Height, alpha ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb);
        var data = bitmap.LockBits(new(0, 0, Width, Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try { Marshal.Copy(Bgra, 0, data.Scan0, Bgra.Length); }
        finally { bitmap.UnlockBits(data); }
        return bitmap;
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
        using var bitmap = ToBitmap();
        bitmap.RotateFlip(orientation switch
        {
            2 => RotateFlipType.RotateNoneFlipX, 3 => RotateFlipType.Rotate180FlipNone, 4 => RotateFlipType.RotateNoneFlipY,
            5 => RotateFlipType.Rotate90FlipX, 6 => RotateFlipType.Rotate90FlipNone, 7 => RotateFlipType.Rotate270FlipX,
            _ => RotateFlipType.Rotate270FlipNone,
        });
        return From(bitmap);
    }

    /// <summary>Resampled by area (Fant's method): each new pixel averages the source area it covers, colours weighted by alpha.</summary>
    public Raster Scale(int w, int h)
    {
        if (w == Width && h == Height) return this;
        double sx = (double)Width / w, sy = (double)Height / h;
        var o = new byte[w * h * 4];
        var sum = new double[4];
        for (int ty = 0; ty < h; ty++)
            for (int tx = 0; tx < w; tx++)
            {
                Array.Clear(sum, 0, 4);
                for (int y = (int)(ty * sy); y < Math.Min(Height, (ty + 1) * sy); y++)
                    for (int x = (int)(tx * sx); x < Math.Min(Width, (tx + 1) * sx); x++)
                    {
                        double k = (Math.Min((tx + 1) * sx, x + 1) - Math.Max(tx * sx, x)) * (Math.Min((ty + 1) * sy, y + 1) - Math.Max(ty * sy, y));
                        int p = (y * Width + x) * 4;
                        for (int c = 0; c < 3; c++) sum[c] += Bgra[p + c] * Bgra[p + 3] * k;
                        sum[3] += Bgra[p + 3] * k;
                    }
                int q = (ty * w + tx) * 4;
                for (int c = 0; c < 3; c++) o[q + c] = sum[3] > 0 ? (byte)Math.Round(sum[c] / sum[3]) : (byte)0;
                o[q + 3] = (byte)Math.Round(sum[3] / (sx * sy));
            }
        return new(w, h, o);
    }

    public byte[] Png(bool alpha)
    {
        using var bitmap = ToBitmap(alpha);
        using var o = new MemoryStream();
        bitmap.Save(o, ImageFormat.Png);
        return o.ToArray();
    }
}

/// <summary>The file formats the encoder writes itself.</summary>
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

    /// <summary>The zlib format: a header, the Deflate data, the Adler-32 sum big-endian.</summary>
    static byte[] Zlib(byte[] data)
    {
        using var o = new MemoryStream();
        o.Write([0x78, 0x9C]);
        using (var d = new DeflateStream(o, CompressionLevel.Optimal, true)) d.Write(data, 0, data.Length);
        uint a = 1, b = 0;
        foreach (var x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
        o.Write([(byte)(b >> 8), (byte)b, (byte)(a >> 8), (byte)a]);
        return o.ToArray();
    }
}
