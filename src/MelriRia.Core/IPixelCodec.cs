namespace MelriRia.Core;

/// <summary>
/// Per-platform pixel codec. Decodes and encodes whole-pixel images.
/// </summary>
public interface IPixelCodec
{
    /// <summary>Decodes a JPEG.</summary>
    PixelImage DecodeJpeg(byte[] jpeg, int components);

    /// <summary>Decodes a JPEG 2000 stream to match an embedded image's geometry.</summary>
    PixelImage DecodeJpx(byte[] jpx, int width, int height, int components);

    /// <summary>Renders one page of a PDF at a pixel size.</summary>
    PixelImage RenderPage(string pdf, int pageIndex, int width, int height);

    /// <summary>Encodes pixels as JPEG.</summary>
    byte[] EncodeJpeg(PixelImage image, double quality);

    /// <summary>Loads a standalone image file.</summary>
    DecodedPicture DecodeFile(string path, int components);

    /// <summary>Width, height, whether it is a JPEG, and its EXIF orientation, without decoding.</summary>
    (int Width, int Height, bool Jpeg, int Exif)? Probe(string path);

    /// <summary>Preview image for a file.</summary>
    byte[] Thumbnail(byte[] fileBytes);
}
