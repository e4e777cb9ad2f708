/*
 * Holds raw pixel data and a color picture with an optional alpha channel.
 */
namespace MelriRia.Core;

public sealed record PixelImage(int Width, int Height, int Components, byte[] Data, int BitsPerComponent = 8);

public sealed record DecodedPicture(PixelImage Color, byte[]? Alpha);
