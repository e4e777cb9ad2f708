namespace MelriRia.Core;

/// <summary>
/// Ppi is pixels per inch, and Quality is a JPEG fraction from 0 to 1. TargetLadder falls in Ppi
/// and then Quality, and rungs are tried from first to last, so keep that order.
/// </summary>
public readonly record struct ImageCompression(double Ppi, double Quality)
{
    /// <summary>"150 ppi · JPEG 75%".</summary>
    public string Label => $"{(int)Math.Round(Ppi)} ppi · JPEG {(int)Math.Round(Quality * 100)}%";

    /// <summary>
    /// Step ladder used when a preset has to fit under a byte limit: rungs are tried from sharpest to
    /// lightest until one fits.
    /// </summary>
    public static readonly ImageCompression[] TargetLadder =
    [
        new(300, 0.92), new(250, 0.88), new(220, 0.85), new(200, 0.80), new(175, 0.78),
        new(150, 0.75), new(150, 0.65), new(125, 0.60), new(110, 0.55), new(96, 0.50),
        new(85, 0.45), new(72, 0.40), new(60, 0.35), new(50, 0.30), new(40, 0.25),
    ];
}
