namespace MelriRia.Core
{
    /// <summary>
    /// Moves one source to one output path through an optional temporary PDF.
    /// </summary>
    public sealed class Converter
    {
        readonly ExportSettings _s;
        readonly string _password;
        readonly IPlatform _platform;

        public Converter(ExportSettings settings, IPlatform platform, string password = "")
        {
            _s = settings;
            _platform = platform;
            _password = password;
        }

        /// <summary>
        /// Reserves names under a lock. Two conversions running at once
        /// must never be handed the same name.
        /// </summary>
        static readonly object ReservationLock = new object();
        static readonly System.Collections.Generic.HashSet<string>
            Reserved = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Chooses the finished path and keeps every name used by an active
        /// conversion until it is released.
        /// </summary>
        string Reserve(string directory, string baseName, string ext, string source)
        {
            string Url(string n) => ext is null ? System.IO.Path.Combine(directory, n)
                                                : System.IO.Path.Combine(directory, n + "." + ext);

            bool Taken(string u) => Reserved.Contains(u)
                || (_s.ExistingFilePolicy == OutputExistsPolicy.AddNumber
                    && (System.IO.File.Exists(u) || System.IO.Directory.Exists(u)));

            lock (ReservationLock)
            {
                string name = baseName + _s.FileSuffix;
                string url = Url(name);

                if (string.Equals(System.IO.Path.GetFullPath(url), System.IO.Path.GetFullPath(source),
                                  System.StringComparison.OrdinalIgnoreCase))
                { name += " (optimized)"; url = Url(name); }

                int i = 2;
                while (Taken(url)) { url = Url($"{name} {i}"); i++; }

                Reserved.Add(url);
                return url;
            }
        }

        static void Release(string path)
        {
            lock (ReservationLock) Reserved.Remove(path);
        }

        void Move(string source, string destination)
        {
            if (System.IO.File.Exists(destination) || System.IO.Directory.Exists(destination))
            {
                try { _platform.Recycle(destination); }
                catch (System.Exception)
                {
                    if (System.IO.File.Exists(destination)) System.IO.File.Delete(destination);
                    else System.IO.Directory.Delete(destination, true);
                }
            }

            if (System.IO.Directory.Exists(source)) System.IO.Directory.Move(source, destination);
            else System.IO.File.Move(source, destination);
        }


        /// <summary>
        /// Writes only the selected pages, without recompressing images or rebuilding content.
        /// </summary>
        string SelectPages(System.Collections.Generic.List<int> pages, string pdf, string work, IPixelCodec codec)
        {
            if (pages is null) return pdf;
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
            PdfEngine.Options Opt(PdfEngine.ImagePolicy p) => new PdfEngine.Options
            {
                Policy = p, PageIndices = pages, StripMetadata = _s.StripMetadata,
                Password = _password.Length == 0 ? null : _password,
                OptimizeStructure = p is not PdfEngine.ImagePolicy.Untouched,
                HeavyPagesToPicture = _s.HeavyPagesToPicture,
            };

            if (_s.Preset == QualityPreset.TargetSize)
            {
                long budget = (long)(_s.TargetSizeMb * 1_000_000.0);

                progress(Lang.T("Checking lossless size…"));
                string lossless = System.IO.Path.Combine(work, "target-lossless.pdf");
                PdfEngine.Process(source, lossless, Opt(new PdfEngine.ImagePolicy.Lossless(300)), work, codec);
                if (FileSize.Bytes(lossless) <= budget)
                {
                    System.IO.File.Move(lossless, output, true);
                    notes.Insert(0, Lang.T("Fits the target losslessly — no JPEG compression was needed."));
                    return;
                }

                // Bisect on a ladder of named steps, never a continuum.
                var ladder = ImageCompression.TargetLadder;
                int lo = 0, hi = ladder.Length - 1;
                (int Index, string Path)? best = null;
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
                        notes.RemoveRange(restoreFrom, restoreCount);
                        notes.Insert(0, Lang.T("%@’s own pictures were used: smaller at this setting than the originals.", appName));
                    }
                }
            }
            notes.Insert(0, report.Summary(policy));
            if (report.FlattenedPages == 1)
                notes.Insert(1, Lang.T("1 page with heavy drawings became one picture; its text can no longer be selected."));
            else if (report.FlattenedPages > 1)
                notes.Insert(1, Lang.T("%@ with heavy drawings became one picture each; their text can no longer be selected.",
                                       Lang.Pages(report.FlattenedPages)));

            if (policy is PdfEngine.ImagePolicy.Lossy && _s.NeverLarger
                && pages is null && _password.Length == 0 && !_s.StripMetadata
                && FileSize.Bytes(output) > FileSize.Bytes(chosen))
            {
                System.IO.File.Copy(chosen, output, true);
                notes.Insert(0, Lang.T("Kept the unmodified file — optimizing wouldn’t make it smaller."));
            }
        }

        PdfEngine.ImagePolicy Policy
        {
            get
            {
                return _s.Preset switch
                {
                    QualityPreset.Original => new PdfEngine.ImagePolicy.Untouched(),
                    QualityPreset.Print => new PdfEngine.ImagePolicy.Lossless(null),
                    QualityPreset.High => new PdfEngine.ImagePolicy.Lossless(300),
                    QualityPreset.TargetSize => new PdfEngine.ImagePolicy.Lossless(300),
                    QualityPreset.Custom => new PdfEngine.ImagePolicy.Lossy(new ImageCompression(_s.CustomPpi, _s.CustomQuality)),
                    _ => new PdfEngine.ImagePolicy.Lossy(QualityPresets.Fixed(_s.Preset)!.Value)
                };
            }
        }

        string OutputDirectory(string input)
        {
            if (_s.SaveNextToOriginal) return System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(input))!;
            if (string.IsNullOrEmpty(_s.OutputFolderPath)) throw ConversionException.OutputFolderMissing();
            System.IO.Directory.CreateDirectory(_s.OutputFolderPath);
            return _s.OutputFolderPath;
        }
    }
}
