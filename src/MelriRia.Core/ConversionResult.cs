namespace MelriRia.Core;

/// <summary>
/// Reduction is 0 when InputBytes is 0. With 1000 in and 250 out it is 0.75. With 1000 in and 1200
/// out it is -0.2.
/// </summary>
public sealed record ConversionResult(
    IReadOnlyList<string> Outputs,
    long InputBytes,
    long OutputBytes,
    IReadOnlyList<string> Notes)
{
    /// <summary>How much smaller than the source. Negative means the output is bigger.</summary>
    public double Reduction => InputBytes > 0 ? 1.0 - (double)OutputBytes / InputBytes : 0;
}
