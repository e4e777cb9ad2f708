/*
 * Enumerations of export choices: quality presets, output formats, kinds of source document, and
 * the policy for an existing output file.
 */
using Valnovik.Common;

namespace MelriRia.Core;

public enum QualityPreset
{
    Original,
    Print,
    High,
    Balanced,
    Screen,
    Minimum,
    Custom,
    TargetSize,
}

public enum OutputFormat
{
    Pdf,
    Png,
    Jpeg,
    Tiff,
    Heic,
    Pptx,
    Txt,
}

public enum SourceKind
{
    PowerPoint,
    Word,
    Excel,
    Keynote,
    Pages,
    Numbers,
    Pdf,
    Image,
    Text,
}

public enum ExistingFilePolicy
{
    KeepBoth,
    Replace,
}
