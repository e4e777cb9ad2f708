using BitMiracle.LibJpeg.Classic;

namespace MelriRia.Core;

/// <summary>
/// JPEG writer for four-component (DeviceCMYK) pictures, which the platform codecs don't write.
/// The samples go in as they are, marked CMYK with no colour transform by the Adobe marker.
/// </summary>
public static class CmykJpeg
{
    /// <param name="quality">0 to 1.</param>
    /// <returns>The JPEG bytes, or null when the picture isn't 8-bit CMYK.</returns>
    public static byte[]? Encode(PixelImage image, double quality)
    {
        if (image.Components != 4 || image.BitsPerComponent != 8 || image.Width <= 0 || image.Height <= 0) return null;
        using var output = new MemoryStream();
        var jpeg = new jpeg_compress_struct(new jpeg_error_mgr());
        jpeg.jpeg_stdio_dest(output);
        jpeg.Image_width = image.Width;
        jpeg.Image_height = image.Height;
        jpeg.Input_components = 4;
        jpeg.In_color_space = J_COLOR_SPACE.JCS_CMYK;
        jpeg.jpeg_set_defaults();
        jpeg.jpeg_set_colorspace(J_COLOR_SPACE.JCS_CMYK);
        jpeg.jpeg_set_quality((int)Math.Round(Math.Clamp(quality, 0, 1) * 100), true);
        jpeg.Write_Adobe_marker = true;
        jpeg.jpeg_start_compress(true);
        int stride = image.Width * 4;
        var row = new byte[1][];
        for (int y = 0; y < image.Height; y++)
        {
            row[0] = image.Data.AsSpan(y * stride, stride).ToArray();
            jpeg.jpeg_write_scanlines(row, 1);
        }
        jpeg.jpeg_finish_compress();
        return output.ToArray();
    }
}
