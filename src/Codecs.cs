using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelriRia.Core;

public sealed record PixelImage(int Width, int Height, int Components, byte[] Data, int BitsPerComponent = 8);

public interface IPixelCodec
{
    IReadOnlyList<string> DecodeFilters { get; }
    DecodedPicture? Decode(JsonObject dict, byte[] raw);
    PixelImage? RenderPage(string pdf, int pageIndex, int width, int height);
    byte[]? EncodeJpeg(PixelImage image, double quality, string app = "Adobe");
    byte[] EncodeFlate(PixelImage image);
    byte[]? EncodeJpeg2000Lossless(PixelImage image);
    byte[]? EncodeJpeg2000Lossy(PixelImage image, int rate);
}

public sealed record DecodedPicture(PixelImage Color, byte[]? Alpha);
