/*
 * Converts one input file to the chosen output format and saves it next to the original or in the
 * output folder. Convert detects the source kind and rejects formats it cannot make, then works
 * inside a fresh temporary folder. Text and PPTX exports come straight from the platform; every
 * other format first turns the source into a PDF, then either optimizes it (ProducePdf, including
 * the target-size search) or renders the selected pages to pictures. The finished file or folder
 * gets a name from Reserve, which is guarded by a static lock and set shared by all instances, is
 * moved into place, and its reservation is released in the finally block after the work folder is
 * deleted. User-facing notes build up in one list, and later steps insert summaries at its front.
 */
namespace MelriRia.Core
{
    /// <summary>
    /// Moves one source to one output path through an optional temporary PDF.
    /// </summary>
    public sealed class Converter
    {
        readonly ExportSettings _settings;
        /// <summary>
        /// Must not be null, since its Length is read; an empty string means no password, and
        /// ProducePdf passes null to the engine in that case.
        /// </summary>
        readonly string _password;
        readonly IPlatform _platform;

        public Converter(ExportSettings settings, IPlatform platform, string password = "")
        {
            _settings = settings;
            _platform = platform;
            _password = password;
        }

        /// <summary>
        /// Converts one source to the chosen format and saves it in the output folder.
        /// </summary>
        /// <exception cref="ConversionException">With a message for the user.</exception>
        public ConversionResult Convert(string input, System.Action<string> progress)
        {
            // Detect yields null for an unknown file, and the error names the bare extension, for
            // example "xyz" for "notes.xyz".
            var kind = SourceKinds.Detect(input)
                ?? throw ConversionException.Unsupported(System.IO.Path.GetExtension(input).TrimStart('.'));
            var format = _settings.Format;
            if (!kind.SupportedOutputs().Contains(format)) throw ConversionException.NotSupported(format, kind);
            // This comes after the format check, so an Apple file asked for an unsupported format
            // gets the format error first.
            if (kind is SourceKind.Keynote or SourceKind.Pages or SourceKind.Numbers)
                throw new ConversionException(Lang.T("%@ files need Apple's %@, which is on the Mac.", kind.Label(), kind.ToString()));

            progress(Lang.T("Preparing…"));
            string directory = OutputDirectory(input);
            string baseName = System.IO.Path.GetFileNameWithoutExtension(input);
            // Taken before any work so the result can report the size before and after.
            long inputBytes = FileSize.Bytes(input);
            var notes = new System.Collections.Generic.List<string>();
            var codec = _platform.Codec;
            // The N format gives 32 hex digits with no dashes, so each call gets its own folder
            // and parallel conversions never share intermediate files.
            string work = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"melriria-{System.Guid.NewGuid():N}");
            System.IO.Directory.CreateDirectory(work);
            // Stays null until Reserve succeeds, so the finally block only releases a name that
            // was really reserved.
            string destination = null;
            try
            {
                string produced;
                string ext = format.Extension();
                if (format == OutputFormat.Txt)
                {
                    progress(Lang.T("Extracting text…"));
                    string text = _platform.ExtractText(input, kind) ?? throw new ConversionException(kind == SourceKind.Pdf
                        ? Lang.T("Text from a PDF needs %@ for Mac for now; text from PowerPoint, Word and Excel files works here.", Lang.AppName)
                        : Lang.T("The text could not be read."));
                    // The text is always the whole file; a note is added only when the user
                    // actually typed a range, not for blank or whitespace input.
                    if (_settings.PageRange.Trim().Length > 0)
                        notes.Add(Lang.T("Page ranges apply to PDF and picture exports; the text is the whole file."));
                    produced = System.IO.Path.Combine(work, "text.txt");
                    System.IO.File.WriteAllText(produced, text);
                }
                else if (format == OutputFormat.Pptx)
                {
                    progress(Lang.T("Exporting with %@…", kind.ToString()));
                    produced = System.IO.Path.Combine(work, "export.pptx");
                    // PowerPoint output comes from the Office export itself, with the grayscale
                    // setting passed through; no page range or PDF step applies.
                    _platform.OfficeExport(input, kind, OutputFormat.Pptx, produced, _settings.Grayscale);
                }
                else
                {
                    string pdf = SourcePdf(input, kind, work, notes, progress);
                    int pageCount = Qpdf.PageCount(pdf, work);
                    // A null result means all pages; the image branch relies on this when it fills
                    // in 0 to pageCount - 1.
                    var pages = PageRange.Parse(_settings.PageRange, pageCount);
                    if (format == OutputFormat.Pdf)
                    {
                        string appExport = null, app = kind.ToString();
                        // restoreFrom marks where this block's notes begin so that ProducePdf can
                        // remove exactly those notes if the app's own export wins later.
                        int restoreFrom = notes.Count, restoreCount = 0;
                        // Restoring applies only to Office sources exported to PDF, and only when
                        // the setting is on and Restorer accepts the file.
                        if (kind is SourceKind.PowerPoint or SourceKind.Word or SourceKind.Excel
                            && _settings.RestoreOriginalImages && Restorer.Supports(input))
                        {
                            progress(Lang.T("Restoring original pictures…"));
                            string restored = System.IO.Path.Combine(work, "restored.pdf");
                            try
                            {
                                var r = Restorer.Restore(pdf, input, restored, work, codec);
                                if (r.Restored > 0)
                                    notes.Add(r.Restored == 1
                                        ? Lang.T("Restored 1 original picture that %@ had re-encoded as JPEG.", app)
                                        : Lang.T("Restored %d original pictures that %@ had re-encoded as JPEG.", r.Restored, app));
                                if (r.Unmatched > 0)
                                    notes.Add(r.Unmatched == 1
                                        ? Lang.T("1 picture couldn’t be matched to an original (cropped or edited in %@) and keeps %@’s encoding.", app, app)
                                        : Lang.T("%d pictures couldn’t be matched to an original (cropped or edited in %@) and keep %@’s encoding.", r.Unmatched, app, app));
                                // Only when at least one picture came back is the restored PDF
                                // used; the app's export is then kept as appExport for ProducePdf
                                // to compare against.
                                if (r.Restored > 0) { appExport = pdf; pdf = restored; }
                            }
                            catch (System.Exception e) when (e is ConversionException or System.IO.IOException)
                            {
                                notes.Add(Lang.T("Original pictures couldn’t be restored: %@", e.Message));
                            }
                            // Counts the one or two notes added above: restore and unmatched
                            // counts, or the single failure note.
                            restoreCount = notes.Count - restoreFrom;
                        }
                        produced = System.IO.Path.Combine(work, "output.pdf");
                        ProducePdf(pdf, produced, pages, work, notes, progress, codec,
                                   appExport, app, restoreFrom, restoreCount);
                    }
                    else
                    {
                        // Returns the source PDF itself when pages is null, so no copy is made for
                        // whole-document renders.
                        string selected = SelectPages(pages, pdf, work, codec);
                        var numbers = pages ?? Enumerable.Range(0, pageCount).ToList();
                        progress(Lang.T("Rendering %@ at %d dpi…", Lang.Pages(numbers.Count), (int)System.Math.Round(_settings.ImageDpi)));
                        // One page gives a single file that keeps its extension. Several pages
                        // give a folder and set ext to null, so Reserve names the folder without
                        // an extension; for example, 3 pages of "Report" as PNG give the files
                        // "Report 1.png" to "Report 3.png".
                        bool one = numbers.Count == 1;
                        produced = System.IO.Path.Combine(work, one ? "page." + ext : "pages");
                        if (!one) { System.IO.Directory.CreateDirectory(produced); ext = null; }
                        // Page numbers are zero-based, hence page + 1 in the names; the list
                        // follows the order in numbers.
                        var files = numbers.Select(page => one ? produced
                            : System.IO.Path.Combine(produced, $"{baseName} {page + 1}.{format.Extension()}")).ToList();
                        _platform.PdfToImages(selected, files, format, _settings.ImageDpi, _settings.ImageQuality, _settings.TransparentBackground);
                    }
                }

                progress(Lang.T("Saving…"));
                // Reserve runs only now, so a failed conversion never holds a name.
                destination = Reserve(directory, baseName, ext, input);
                Move(produced, destination);
                return new ConversionResult([destination], inputBytes, FileSize.Bytes(destination), notes);
            }
            finally
            {
                // The name is released after the move, by which point the file exists on disk and
                // KeepBoth checks will see it.
                if (destination != null) Release(destination);
                // Failure to delete the temporary folder is ignored so that it cannot hide the
                // result or the original exception.
                try { System.IO.Directory.Delete(work, true); }
                catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException) { }
            }
        }

        /// <summary>The source as a PDF: a PDF as it is, anything else exported or typeset into the work folder.</summary>
        string SourcePdf(string input, SourceKind kind, string work, System.Collections.Generic.List<string> notes, System.Action<string> progress)
        {
            // This note is added before the PDF check, so even a plain PDF source gets it when
            // grayscale is on.
            if (_settings.Grayscale && kind != SourceKind.PowerPoint)
                notes.Add(Lang.T("Grayscale on Windows comes from PowerPoint's own export, so it is for PowerPoint files; this file keeps its colours."));
            // A PDF source is returned as its own path, not copied; later steps read the user's
            // file directly.
            if (kind == SourceKind.Pdf) return input;
            string pdf = System.IO.Path.Combine(work, "source.pdf");
            switch (kind)
            {
                case SourceKind.Image:
                    progress(Lang.T("Placing images…"));
                    _platform.ImagesToPdf([input], pdf);
                    break;
                case SourceKind.Text:
                    progress(Lang.T("Typesetting text…"));
                    _platform.TextToPdf(input, pdf);
                    break;
                // Every kind not handled above, including the Office kinds, goes through the
                // platform's Office export.
                default:
                    progress(Lang.T("Exporting with %@…", kind.ToString()));
                    _platform.OfficeExport(input, kind, OutputFormat.Pdf, pdf, _settings.Grayscale);
                    if (_settings.Grayscale && kind == SourceKind.PowerPoint) notes.Add(Lang.T("Grayscale is PowerPoint's own grayscale export."));
                    break;
            }
            return pdf;
        }

        /// <summary>
        /// Reserves names under a lock. Two conversions running at once
        /// must never be handed the same name.
        /// </summary>
        static readonly object ReservationLock = new object();
        /// <summary>
        /// Case-insensitive, so "Deck.pdf" and "deck.PDF" count as one name.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string>
            Reserved = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Chooses the finished path and keeps every name used by an active
        /// conversion until it is released.
        /// </summary>
        string Reserve(string directory, string baseName, string ext, string source)
        {
            string PathFor(string n) => ext is null ? System.IO.Path.Combine(directory, n)
                                                    : System.IO.Path.Combine(directory, n + "." + ext);

            // A reserved name is always taken. An existing file or folder counts only under
            // KeepBoth; under the other policies Move replaces it.
            bool Taken(string candidate) => Reserved.Contains(candidate)
                || (_settings.ExistingFilePolicy == ExistingFilePolicy.KeepBoth
                    && (System.IO.File.Exists(candidate) || System.IO.Directory.Exists(candidate)));

            lock (ReservationLock)
            {
                string name = baseName + _settings.FileSuffix;
                string path = PathFor(name);

                // Keeps the output from landing on the input itself. For example, a PDF with no
                // suffix saved next to "Deck.pdf" becomes "Deck (optimized).pdf".
                if (string.Equals(System.IO.Path.GetFullPath(path), System.IO.Path.GetFullPath(source),
                                  System.StringComparison.OrdinalIgnoreCase))
                { name += " (optimized)"; path = PathFor(name); }

                int i = 2;
                // Numbering starts at 2 and is added after any suffix, for example "Deck
                // (optimized) 2.pdf", then "Deck (optimized) 3.pdf".
                while (Taken(path)) { path = PathFor($"{name} {i}"); i++; }

                Reserved.Add(path);
                return path;
            }
        }

        static void Release(string path)
        {
            lock (ReservationLock) Reserved.Remove(path);
        }

        void Move(string source, string destination)
        {
            // An existing destination goes to the Recycle Bin through the platform, and if that
            // throws for any reason it is deleted outright.
            if (System.IO.File.Exists(destination) || System.IO.Directory.Exists(destination))
            {
                try { _platform.Recycle(destination); }
                catch (System.Exception)
                {
                    if (System.IO.File.Exists(destination)) System.IO.File.Delete(destination);
                    else System.IO.Directory.Delete(destination, true);
                }
            }

            if (System.IO.Directory.Exists(source))
            {
                System.IO.Directory.CreateDirectory(destination);
                // Only top-level files are moved, which suits the flat pages folder built by
                // Convert.
                foreach (string file in System.IO.Directory.GetFiles(source))
                    System.IO.File.Move(file, System.IO.Path.Combine(destination, System.IO.Path.GetFileName(file)));
            }
            else System.IO.File.Move(source, destination);
        }


        /// <summary>
        /// Writes only the selected pages, without recompressing images or rebuilding content.
        /// </summary>
        string SelectPages(System.Collections.Generic.List<int> pages, string pdf, string work, IPixelCodec codec)
        {
            if (pages is null) return pdf;
            // A GUID name keeps repeated calls in the same work folder from colliding.
            var selected = System.IO.Path.Combine(work, $"pages-{System.Guid.NewGuid():N}.pdf");
            PdfEngine.Process(pdf, selected,
                new PdfEngine.Options { Policy = new PdfEngine.ImagePolicy.Untouched(), PageIndices = pages },
                work, codec);
            return selected;
        }

        void ProducePdf(string source, string output, System.Collections.Generic.List<int> pages, string work,
                        System.Collections.Generic.List<string> notes, System.Action<string> progress, IPixelCodec codec,
                        string appExport = null, string appName = "",
                        int restoreFrom = 0, int restoreCount = 0)
        {
            // Every engine run shares these options; structure optimization is off only for the
            // Untouched policy, and an empty password is passed as null.
            PdfEngine.Options Opt(PdfEngine.ImagePolicy p) => new PdfEngine.Options
            {
                Policy = p, PageIndices = pages, StripMetadata = _settings.StripMetadata,
                Password = _password.Length == 0 ? null : _password,
                OptimizeStructure = p is not PdfEngine.ImagePolicy.Untouched,
                HeavyPagesToPicture = _settings.HeavyPagesToPicture,
            };

            if (_settings.Preset == QualityPreset.TargetSize)
            {
                // Megabytes are decimal, so 2.5 MB gives a budget of 2,500,000 bytes.
                long budget = (long)(_settings.TargetSizeMb * 1_000_000.0);

                progress(Lang.T("Checking lossless size…"));
                string lossless = System.IO.Path.Combine(work, "target-lossless.pdf");
                // A lossless pass is tried first; if it already fits, no JPEG step is searched.
                PdfEngine.Process(source, lossless, Opt(new PdfEngine.ImagePolicy.Lossless(300)), work, codec);
                if (FileSize.Bytes(lossless) <= budget)
                {
                    System.IO.File.Move(lossless, output, true);
                    notes.Insert(0, Lang.T("Fits the target losslessly — no JPEG compression was needed."));
                    return;
                }

                // Bisect on a ladder of named steps, never a continuum.
                var ladder = ImageCompression.TargetLadder;
                // The search assumes output shrinks as the index rises and looks for the lowest
                // index that fits. With five steps: mid 2 fits, so hi becomes 1; mid 0 is too big,
                // so lo becomes 1; mid 1 fits, so the best is 1 and the loop ends.
                int lo = 0, hi = ladder.Length - 1;
                (int Index, string Path)? best = null;
                // Keeps each rendered candidate by index, so the fallback can reuse the last step
                // if the search already produced it.
                var rendered = new System.Collections.Generic.Dictionary<int, string>();
                while (lo <= hi)
                {
                    int mid = (lo + hi) / 2;
                    progress(Lang.T("Searching: %@…", ladder[mid].Label));
                    string candidate = System.IO.Path.Combine(work, $"target-{mid}.pdf");
                    PdfEngine.Process(source, candidate, Opt(new PdfEngine.ImagePolicy.Lossy(ladder[mid])), work, codec);
                    rendered[mid] = candidate;

                    if (FileSize.Bytes(candidate) <= budget) { best = (mid, candidate); hi = mid - 1; }
                    else lo = mid + 1;
                }

                if (best is { } found)
                {
                    System.IO.File.Move(found.Path, output, true);
                    notes.Insert(0, Lang.T("Best fit: %@. Vectors untouched.", ladder[found.Index].Label));
                }
                else
                {
                    // When nothing fits, the last and smallest step is delivered anyway, and the
                    // note reports its real size.
                    int smallest = ladder.Length - 1;
                    if (!rendered.TryGetValue(smallest, out var fallback))
                    {
                        fallback = System.IO.Path.Combine(work, $"target-{smallest}.pdf");
                        PdfEngine.Process(source, fallback, Opt(new PdfEngine.ImagePolicy.Lossy(ladder[smallest])), work, codec);
                    }
                    System.IO.File.Move(fallback, output, true);
                    notes.Insert(0, Lang.T("Target not reachable; smallest possible is %@. The rest is text, fonts and vector content.",
                                           FileSize.Format(FileSize.Bytes(output))));
                }
                return;
            }

            // TargetSize never reaches this point, because its branch always returns above.
            var policy = Policy;
            progress(policy switch
            {
                PdfEngine.ImagePolicy.Untouched => Lang.T("Finalizing without changes…"),
                PdfEngine.ImagePolicy.Lossless => Lang.T("Optimizing losslessly…"),
                PdfEngine.ImagePolicy.Lossy lossy => Lang.T("Compressing pictures (%@)…", lossy.Compression.Label),
                _ => ""
            });
            var report = PdfEngine.Process(source, output, Opt(policy), work, codec);

            // The app's own PDF export is a second candidate, taken only when it is smaller outright.
            string chosen = source;
            // appExport is set only when restoration replaced at least one picture, so this
            // comparison only happens for restored Office exports.
            if (policy is PdfEngine.ImagePolicy.Lossy && appExport != null)
            {
                chosen = appExport;
                if (FileSize.Bytes(output) > FileSize.Bytes(appExport))
                {
                    var second = System.IO.Path.Combine(work, "from-app-export.pdf");
                    var secondReport = PdfEngine.Process(appExport, second, Opt(policy), work, codec);
                    if (FileSize.Bytes(second) < FileSize.Bytes(output))
                    {
                        System.IO.File.Move(second, output, true);
                        report = secondReport;
                        // The restore notes no longer describe the output, so exactly the range
                        // recorded in Convert is removed.
                        notes.RemoveRange(restoreFrom, restoreCount);
                        notes.Insert(0, Lang.T("%@’s own pictures were used: smaller at this setting than the originals.", appName));
                    }
                }
            }
            // Added after the app-export note, so the summary comes first and the flattening note
            // sits directly below it.
            notes.Insert(0, report.Summary(policy));
            if (report.FlattenedPages == 1)
                notes.Insert(1, Lang.T("1 page with heavy drawings became one picture; its text can no longer be selected."));
            else if (report.FlattenedPages > 1)
                notes.Insert(1, Lang.T("%@ with heavy drawings became one picture each; their text can no longer be selected.",
                                       Lang.Pages(report.FlattenedPages)));

            // Falling back to the untouched file is allowed only when no page selection, password
            // or metadata stripping was requested, because copying it would silently drop those
            // changes.
            if (policy is PdfEngine.ImagePolicy.Lossy && _settings.NeverLarger
                && pages is null && _password.Length == 0 && !_settings.StripMetadata
                && FileSize.Bytes(output) > FileSize.Bytes(chosen))
            {
                // Copy rather than move, since chosen may be the user's own input PDF.
                System.IO.File.Copy(chosen, output, true);
                notes.Insert(0, Lang.T("Kept the unmodified file — optimizing wouldn’t make it smaller."));
            }
        }

        PdfEngine.ImagePolicy Policy
        {
            get
            {
                return _settings.Preset switch
                {
                    QualityPreset.Original => new PdfEngine.ImagePolicy.Untouched(),
                    QualityPreset.Print => new PdfEngine.ImagePolicy.Lossless(null),
                    QualityPreset.High => new PdfEngine.ImagePolicy.Lossless(300),
                    QualityPreset.TargetSize => new PdfEngine.ImagePolicy.Lossless(300),
                    QualityPreset.Custom => new PdfEngine.ImagePolicy.Lossy(new ImageCompression(_settings.CustomPpi, _settings.CustomQuality)),
                    _ => new PdfEngine.ImagePolicy.Lossy(QualityPresets.Fixed(_settings.Preset)!.Value)
                };
            }
        }

        string OutputDirectory(string input)
        {
            // The full path is resolved first so that a bare file name still yields its folder.
            if (_settings.SaveNextToOriginal) return System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(input))!;
            // Without next-to-original saving, a folder must be set; it is created if it does not
            // exist yet.
            if (string.IsNullOrEmpty(_settings.OutputFolderPath)) throw ConversionException.OutputFolderMissing();
            System.IO.Directory.CreateDirectory(_settings.OutputFolderPath);
            return _settings.OutputFolderPath;
        }
    }
}
