/*
 * Declares the operations each platform supplies: exporting office documents, building PDFs from
 * images or text, rendering PDF pages to image files, extracting text, recycling files, and its
 * pixel codec.
 */
using System.Collections.Generic;

namespace MelriRia.Core;

/// <summary>Per-platform operations.</summary>
public interface IPlatform
{
    IPixelCodec Codec { get; }

    void OfficeExport(string input, SourceKind kind, OutputFormat target, string output, bool grayscale);
    void ImagesToPdf(IReadOnlyList<string> images, string output);
    void TextToPdf(string input, string output);
    void PdfToImages(string pdf, IReadOnlyList<string> files, OutputFormat format,
                     double dpi, double quality, bool transparent);
    string ExtractText(string input, SourceKind kind);

    /// <summary>Moves a file to the OS recycle bin.</summary>
    void Recycle(string path);
}
