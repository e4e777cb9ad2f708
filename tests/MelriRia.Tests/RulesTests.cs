/*
 * Checks the converter's rules without converting anything. These are page-range parsing,
 * placeholder filling and translation, byte-size wording, and round trips between ids and the
 * format, preset and source enums. FileSizeUsesDecimalUnits is the one test that writes files.
 */
using MelriRia.Core;
using Xunit;

namespace MelriRia.Tests;

public class RulesTests
{
    [Fact]
    public void PageRangeReadsListsRangesAndOpenEnds()
    {
        // Pages come back zero-based. Commas and semicolons both separate, and spaces are ignored.
        Assert.Equal([0, 1, 2, 4, 7, 8, 9], PageRange.Parse(" 1-3, 5; 8- ", 10));
        Assert.Equal([0, 1], PageRange.Parse("-2", 10));
        // Duplicates are dropped and first-seen order is kept, so "3, 1, 3" gives [2, 0].
        Assert.Equal([2, 0], PageRange.Parse("3, 1, 3", 10));
        // An en dash works as a range sign, and pages past 10 are dropped.
        Assert.Equal([8, 9], PageRange.Parse("9–12, 40", 10));   // past the end is ignored
        Assert.Null(PageRange.Parse("", 10));
        // A range that covers every page returns null, the same as an empty range.
        Assert.Null(PageRange.Parse("1-", 10));                   // every page is no range at all
        Assert.Equal([0], PageRange.Parse("1, 12-", 10));         // an open end past the end is ignored too
    }

    [Theory]
    [InlineData("a")]
    [InlineData("3-1")]
    [InlineData("0")]
    [InlineData("1-2-3")]
    public void PageRangeRefusesWhatItCannotRead(string range)
    {
        var e = Assert.Throws<ConversionException>(() => PageRange.Parse(range, 10));
        Assert.Contains("Invalid page range", e.Message);
    }

    [Fact]
    public void PageRangeWithNoPageInTheDocumentIsAnError()
    {
        // 11-12 parses but selects none of the 10 pages, which is its own error.
        var e = Assert.Throws<ConversionException>(() => PageRange.Parse("11-12", 10));
        Assert.Equal("The page range doesn’t include any pages in this document.", e.Message);
    }

    [Fact]
    public void LangFillsSpecifiersAndTranslates()
    {
        // %@ and %d take the next argument, and %.2f gives two decimals. %% is a literal, %2$@
        // takes the second argument by position, and the unknown %q stays as written.
        Assert.Equal("a 3 1.50 % 3 %q", Lang.Fill("%@ %d %.2f %% %2$@ %q", ["a", 3, 1.5, "b"]));
        Assert.Equal("2 then 1", Lang.Fill("%2$@ then %1$@", [1, 2]));
        // A placeholder with no argument is filled with nothing.
        Assert.Equal("missing: ", Lang.Fill("missing: %@", []));
        // A % that starts no specifier is kept as text.
        Assert.Equal("50% off, 3 left. 100%.", Lang.Fill("50% off, %d left. 100%.", [3]));
        try
        {
            // Lang.Arabic is static, so the finally resets it for the other tests.
            Lang.Arabic = true;
            Assert.Equal("جارٍ التحضير…", Lang.T("Preparing…"));
            Assert.Equal("Not in the table", Lang.T("Not in the table"));
            // Arabic count wording differs for 0, 1, 2, small counts such as 3 and 10, and larger
            // ones such as 11 and 12.
            Assert.Equal(["صورة واحدة", "صورتان", "3 صور", "11 صورة"], new[] { 1, 2, 3, 11 }.Select(Lang.Pictures));
            Assert.Equal(["لا ملفات", "ملفان", "10 ملفات", "12 ملفًا"], new[] { 0, 2, 10, 12 }.Select(Lang.Files));
            Assert.Equal("صفحتين", Lang.Pages(2));
        }
        finally { Lang.Arabic = false; }
        Assert.Equal(["1 picture", "2 pictures", "1 page", "0 files"], [Lang.Pictures(1), Lang.Pictures(2), Lang.Pages(1), Lang.Files(0)]);
    }

    [Fact]
    public void FileSizeUsesDecimalUnits()
    {
        // Units are decimal: 1,500,000 bytes is 1.5 MB and 2,345,000,000 rounds to 2.35 GB.
        Assert.Equal(["1 byte", "999 bytes", "1 KB", "1.5 MB", "2.35 GB"],
            new long[] { 1, 999, 1000, 1_500_000, 2_345_000_000 }.Select(FileSize.Format));
        string dir = Make.Folder();
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllBytes(Path.Combine(dir, "a"), new byte[10]);
        File.WriteAllBytes(Path.Combine(dir, "sub", "b"), new byte[5]);
        // Bytes adds files in subfolders too: 10 + 5.
        Assert.Equal(15, FileSize.Bytes(dir));
    }

    [Fact]
    public void FormatAndPresetIdsRoundTrip()
    {
        // FromId ignores case.
        foreach (var f in OutputFormats.All) Assert.Equal(f, OutputFormats.FromId(f.Id().ToUpperInvariant()));
        Assert.Equal("jpg", OutputFormat.Jpeg.Extension());
        // Ids are not extensions: "jpg" is the JPEG extension but not its id.
        Assert.Null(OutputFormats.FromId("jpg"));
        foreach (var p in QualityPresets.All) Assert.Equal(p, QualityPresets.FromId(p.Id()));
        Assert.Equal(QualityPreset.TargetSize, QualityPresets.FromId("targetsize"));
        Assert.Equal("150 ppi · JPEG 75%", QualityPreset.Balanced.Detail());
        // The High preset has no compression, while Screen is 96 ppi at 0.6.
        Assert.Null(new ExportSettings { Preset = QualityPreset.High }.EffectiveCompression);
        Assert.Equal(new ImageCompression(96, 0.6), new ExportSettings { Preset = QualityPreset.Screen }.EffectiveCompression);
        // Detect goes by the extension, whatever its case.
        Assert.Equal(SourceKind.Word, SourceKinds.Detect("x/Report.DOCX"));
        Assert.DoesNotContain(OutputFormat.Pptx, SourceKind.Pdf.SupportedOutputs());
    }
}
