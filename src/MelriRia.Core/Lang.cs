/*
 * Translates the application's English interface text into Arabic at run time and fills
 * printf-style placeholders in the result. T first picks the text: the Arabic entry from Table
 * when Arabic is set and the English string is a key, otherwise the English string itself. Only
 * then does T hand the text and its arguments to Fill, so each Arabic entry carries its own
 * placeholders in its own order. Pictures, Pages and Files build counted phrases directly, without
 * the table, and choose the wording by the count. Every member reads the one static Arabic flag,
 * so changing it affects only strings built afterwards.
 */
using System.Globalization;
using System.Text;

namespace MelriRia.Core;

/// <summary>
/// Runtime English → Arabic. The translation table is embedded and its keys are
/// the English strings themselves; missing keys, or the application staying in
/// English, fall through to the English text.
/// </summary>
public static class Lang
{
    /// <summary>True while the application is shown in Arabic.</summary>
    public static bool Arabic { get; set; }

    /// <summary>
    /// Lookup uses the exact English text through the dictionary's default ordinal, case-sensitive
    /// comparison. A key that differs in case, spacing or punctuation falls back to English, such
    /// as a straight apostrophe where the table has the curly one.
    /// </summary>
    public static string T(string english, params object[] args)
    {
        // The && short-circuits, so in English the table is never consulted. In Arabic a miss
        // leaves s as the English text.
        var s = Arabic && Table.TryGetValue(english, out var ar) ? ar : english;
        // With no arguments the text is returned unformatted, so placeholders and doubled percent
        // signs stay as written: T("%d dpi") gives "%d dpi", while T("%d dpi", 300) gives "300
        // dpi".
        return args.Length == 0 ? s : Fill(s, args);
    }

    /// <summary>printf-style formatting with the specifiers the table uses:
    /// %@, %d, %f with an optional precision (%.1f), %% and positional
    /// arguments (%1$@). Unknown specifiers are copied as they are; a missing
    /// argument counts as null.</summary>
    public static string Fill(string format, object[] args)
    {
        // The output is built in one left-to-right pass, and each placeholder is replaced where
        // its '%' is met, so literal text and filled values keep their order.
        var sb = new StringBuilder();
        // next is the cursor for placeholders without a position. Each one that is filled takes
        // args[next] and advances it, while positional ones leave it alone, so "%2$@ then %@" with
        // ["a", "b"] gives "b then a".
        var next = 0;
        for (var i = 0; i < format.Length; i++)
        {
            var ch = format[i];
            // Plain characters pass through unchanged, and so does a '%' that is the last
            // character of the format, so "50%" stays "50%".
            if (ch != '%' || i + 1 >= format.Length)
            {
                sb.Append(ch);
                continue;
            }

            var pos = i + 1;
            // A doubled percent sign writes one '%', skips both characters and consumes no
            // argument, so "100%%" gives "100%".
            if (format[pos] == '%')
            {
                sb.Append('%');
                i = pos;
                continue;
            }

            // Digits after the '%' are read ahead, but they are consumed only when a '$' follows
            // them. Otherwise pos stays on the first digit, the switch sees a digit as an unknown
            // letter, and "%5d" comes out unchanged as "%5" followed by the plain 'd'.
            var explicitIndex = -1;
            var end = pos;
            while (end < format.Length && char.IsDigit(format[end]))
                end++;
            // end > pos requires at least one digit, so "%$@" is not positional. pos stays on '$',
            // which the switch treats as unknown, and the text is copied as "%$@".
            if (end < format.Length && format[end] == '$' && end > pos)
            {
                // The position is one-based in the format and stored zero-based, so "%3$d" reads
                // args[2].
                explicitIndex = int.Parse(format[pos..end], CultureInfo.InvariantCulture) - 1;
                pos = end + 1;
            }

            // An optional '.digits' precision is read after the position. The precision is parsed
            // for every conversion, but only %f uses it, so "%.2@" prints the argument as plain %@
            // would.
            var precision = -1;
            if (pos < format.Length && format[pos] == '.')
            {
                var digitsEnd = pos + 1;
                while (digitsEnd < format.Length && char.IsDigit(format[digitsEnd]))
                    digitsEnd++;
                // A bare '.' gives precision 0, so "%.f" with 2.6 prints "3".
                precision = digitsEnd > pos + 1 ? int.Parse(format[(pos + 1)..digitsEnd], CultureInfo.InvariantCulture) : 0;
                pos = digitsEnd;
            }

            // If the format ends inside a placeholder, only the '%' is written here and no
            // argument is consumed. The loop resumes at the next character, so the leftover "1$"
            // of a trailing "%1$" is copied as plain characters.
            if (pos >= format.Length)
            {
                sb.Append(ch);
                continue;
            }

            // The argument index is taken before the conversion letter is checked. An index past
            // the end reads as null rather than throwing, so "%@ and %@" with one argument fills
            // the second with an empty string.
            var index = explicitIndex < 0 ? next++ : explicitIndex;
            // Convert maps a null argument to zero for %d and %f.
            var arg = index < args.Length ? args[index] : null;
            // The switch looks at the character after any position and precision. '@', 'd' and 'f'
            // are the only conversions.
            switch (format[pos])
            {
                case '@':
                    // %@ formats with the invariant culture, so a double 1.5 becomes "1.5"
                    // whatever the current culture, and strings pass through as they are.
                    sb.Append(Convert.ToString(arg, CultureInfo.InvariantCulture));
                    break;
                case 'd':
                    // Convert.ToInt64 rounds a fractional value to the nearest whole number with
                    // ties to even, so 2.5 gives "2". A string that is not a number throws rather
                    // than printing.
                    sb.Append(Convert.ToInt64(arg, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
                    break;
                case 'f':
                    // Without a precision %f prints six decimals: 2.5 gives "2.500000".
                    var digits = precision < 0 ? 6 : precision;
                    // The invariant culture keeps '.' as the decimal point, so "%.1f s" with 2.34
                    // gives "2.3 s".
                    sb.Append(Convert.ToDouble(arg, CultureInfo.InvariantCulture)
                        .ToString("F" + digits.ToString(), CultureInfo.InvariantCulture));
                    break;
                default:
                    // For an unknown letter, undoing next++ gives back the argument taken above,
                    // so "%x %@" with ["a"] gives "%x a". The whole placeholder, from '%' through
                    // that letter, is copied as written.
                    if (explicitIndex < 0) next--;
                    sb.Append(format, i, pos - i + 1);
                    break;
            }
            // i jumps to the conversion letter, and the loop's i++ then moves to the character
            // after the placeholder.
            i = pos;
        }
        return sb.ToString();
    }

    /// <summary>"1 picture" or "n pictures".</summary>
    public static string Pictures(int n)
    {
        // English has only one and other, so 0 and negative counts take the plural: 0 gives "0
        // pictures".
        if (!Arabic)
            return n == 1 ? "1 picture" : $"{n} pictures";
        // Arabic's forms: singular, dual, plural (3–10), the rest.
        return n switch
        {
            1 => "صورة واحدة",
            2 => "صورتان",
            >= 3 and <= 10 => $"{n} صور",
            _ => $"{n} صورة",
        };
    }

    /// <summary>"1 page" or "n pages".</summary>
    public static string Pages(int n)
    {
        // The English forms follow the same rule as Pictures: only exactly 1 is singular.
        if (!Arabic)
            return n == 1 ? "1 page" : $"{n} pages";
        // Like Pictures, this switch has no zero arm, so 0 and any count of 11 or more take the
        // last arm and print n before the word. 7 takes the 3–10 arm, and the 1 and 2 arms contain
        // no digit.
        return n switch
        {
            1 => "صفحة واحدة",
            2 => "صفحتين",
            >= 3 and <= 10 => $"{n} صفحات",
            _ => $"{n} صفحة",
        };
    }

    /// <summary>"0 files" / "1 file" / "n files" (Arabic has a separate 0 form).</summary>
    public static string Files(int n)
    {
        // English has no zero form here: 0 gives "0 files".
        if (!Arabic)
            return n == 1 ? "1 file" : $"{n} files";
        // The 0 arm is checked before the ranges. The 0, 1 and 2 arms contain no digit, while 3–10
        // and everything else, negatives included, print n.
        return n switch
        {
            0 => "لا ملفات",
            1 => "ملف واحد",
            2 => "ملفان",
            >= 3 and <= 10 => $"{n} ملفات",
            _ => $"{n} ملفًا",
        };
    }

    /// <summary>The item separator for lists of notes: a comma in Arabic.</summary>
    public static string ListComma => Arabic ? "، " : ", ";

    /// <summary>The application's name.</summary>
    public static string AppName { get; set; } = "MelriRia";

    /// <summary>Every human-readable English string in the app, with its Arabic.</summary>
    public static readonly Dictionary<string, string> Table = new()
    {
        ["Text"] = "نص",
        ["Image"] = "صورة",
        ["Original — Untouched"] = "الأصل — دون تغيير",
        ["Print — Lossless"] = "طباعة — دون فقدان",
        ["High Quality — Lossless"] = "جودة عالية — دون فقدان",
        ["Balanced"] = "متوازن",
        ["Screen"] = "للشاشة",
        ["Smallest File"] = "أصغر ملف",
        ["Custom"] = "مخصّص",
        ["Target File Size"] = "حجم ملف محدد",
        ["Nothing re-encoded, resized or repacked"] = "لا إعادة ترميز ولا تغيير حجم ولا إعادة حزم",
        ["Every pixel kept · lossless packing"] = "كل بكسل محفوظ · حزم دون فقدان",
        ["Pictures above 300 ppi resized · never JPEG"] = "الصور فوق 300 ppi تُصغَّر · دون JPEG أبدًا",
        ["Your own resolution and JPEG quality"] = "دقتك وجودة JPEG التي تختارها",
        ["Best quality under a size limit"] = "أفضل جودة تحت حدٍّ للحجم",
        ["Keep Both"] = "الاحتفاظ بالاثنين",
        ["Replace (old file to Trash)"] = "استبدال (القديم إلى سلة المهملات)",
        ["Unsupported file type “.%@”."] = "نوع ملف غير مدعوم “.%@”.",
        ["%@ files can’t be exported as %@."] = "لا يمكن تصدير ملفات %@ بصيغة %@.",
        ["The PDF could not be read."] = "تعذّرت قراءة ملف PDF.",
        ["The PDF is password-protected."] = "ملف PDF محمي بكلمة مرور.",
        ["Could not write %@."] = "تعذّرت كتابة %@.",
        ["the PDF"] = "ملف PDF",
        ["page %d"] = "الصفحة %d",
        ["the grayscale filter"] = "مرشّح تدرّج الرمادي",
        ["Invalid page range “%@”. Use a form like 1-3, 5, 8-"] = "نطاق صفحات غير صالح “%@”. استخدم صيغة مثل 1-3, 5, 8-",
        ["The page range doesn’t include any pages in this document."] = "نطاق الصفحات لا يشمل أي صفحة في هذا المستند.",
        ["Choose an output folder first."] = "اختر مجلد الحفظ أولًا.",
        ["PDF engine: %@"] = "محرك PDF: %@",
        ["The PDF engine (qpdf) is missing. Install %@ again."] = "محرك PDF \u200F(qpdf) غير موجود. ثبّت %@ من جديد.",
        ["%@ isn’t allowed to control %@. Allow it in System Settings › Privacy & Security › Automation."] = "لا يُسمح لـ %@ بالتحكم في %@. اسمح بذلك من إعدادات النظام › الخصوصية والأمان › الأتمتة.",
        ["%@ is not installed."] = "\u200F%@ غير مثبّت.",
        ["%@ stopped responding. It may be showing a dialog that needs attention."] = "توقف %@ عن الاستجابة. ربما يعرض نافذة تحتاج إلى انتباهك.",
        ["The export failed."] = "فشل التصدير.",
        ["No file was produced."] = "لم يُنتَج أي ملف.",
        ["Preparing…"] = "جارٍ التحضير…",
        ["Converting with %@…"] = "جارٍ التحويل باستخدام %@…",
        ["Placing images…"] = "جارٍ وضع الصور…",
        ["Typesetting text…"] = "جارٍ تنضيد النص…",
        ["Exporting with %@…"] = "جارٍ التصدير باستخدام %@…",
        ["Saving…"] = "جارٍ الحفظ…",
        ["Rendering %@ at %d dpi…"] = "جارٍ رسم %@ بدقة %d dpi…",
        ["Extracting text…"] = "جارٍ استخراج النص…",
        ["Restoring original pictures…"] = "جارٍ استعادة الصور الأصلية…",
        ["Converting to grayscale…"] = "جارٍ التحويل إلى تدرّج الرمادي…",
        ["Checking lossless size…"] = "جارٍ فحص الحجم دون فقدان…",
        ["Searching: %@…"] = "جارٍ البحث: %@…",
        ["Finalizing without changes…"] = "جارٍ الإنهاء دون تغييرات…",
        ["Optimizing losslessly…"] = "جارٍ التحسين دون فقدان…",
        ["Compressing pictures (%@)…"] = "جارٍ ضغط الصور (%@)…",
        ["Restored 1 original picture that %@ had re-encoded as JPEG."] = "استُعيدت صورة أصلية واحدة كان %@ قد أعاد ترميزها بصيغة JPEG.",
        ["Restored %d original pictures that %@ had re-encoded as JPEG."] = "استُعيدت صور أصلية (%d) كان %@ قد أعاد ترميزها بصيغة JPEG.",
        ["1 picture couldn’t be matched to an original (cropped or edited in %@) and keeps %@’s encoding."] = "صورة واحدة لم تُطابَق مع أصلها (قُصّت أو عُدّلت في %@) فبقي ترميز %@ لها.",
        ["%d pictures couldn’t be matched to an original (cropped or edited in %@) and keep %@’s encoding."] = "صور (%d) لم تُطابَق مع أصولها (قُصّت أو عُدّلت في %@) فبقي ترميز %@ لها.",
        ["Original pictures couldn’t be restored: %@"] = "تعذّرت استعادة الصور الأصلية: %@",
        ["Grayscale is rendered by macOS Quartz, which re-encodes the content."] = "تدرّج الرمادي يرسمه Quartz في macOS، وهو يعيد ترميز المحتوى.",
        ["Fits the target losslessly — no JPEG compression was needed."] = "يتسع ضمن الحجم المطلوب دون فقدان — لم يلزم ضغط JPEG.",
        ["Best fit: %@. Vectors untouched."] = "أفضل ملاءمة: %@. المحتوى المتجه كما هو.",
        ["Target not reachable; smallest possible is %@. The rest is text, fonts and vector content."] = "لا يمكن بلوغ الحجم المطلوب؛ أصغر حجم ممكن %@. الباقي نصوص وخطوط ومحتوى متجه.",
        ["Kept the unmodified file — optimizing wouldn’t make it smaller."] = "أُبقي الملف دون تعديل — التحسين لن يصغّر حجمه.",
        ["%@’s own pictures were used: smaller at this setting than the originals."] = "استُخدمت صور %@ نفسه، فهي أصغر بهذا الإعداد من الصور الأصلية.",
        ["Pictures and vector content left untouched."] = "الصور والمحتوى المتجه بقيت كما هي.",
        ["No pictures; vector content untouched."] = "لا صور؛ المحتوى المتجه كما هو.",
        ["The picture is pixel-identical; lossless packing only."] = "الصورة مطابقة بكسلًا ببكسل؛ حزم دون فقدان فقط.",
        ["All %d pictures pixel-identical; lossless packing only."] = "جميع الصور (%d) مطابقة بكسلًا ببكسل؛ حزم دون فقدان فقط.",
        ["%@ resized to %d ppi without JPEG"] = "%@ صُغِّرت إلى %d ppi دون JPEG",
        ["%@ above %d ppi kept as-is (lossless resizing would be larger)"] = "%@ فوق %d ppi بقيت كما هي (التصغير دون فقدان كان سيزيد الحجم)",
        ["%@ untouched"] = "%@ دون تغيير",
        ["%@ downsampled"] = "%@ صُغِّرت",
        ["%@ re-encoded"] = "%@ أُعيد ترميزها",
        ["%@ left as-is"] = "%@ بقيت كما هي",
        ["No pictures"] = "لا صور",
        ["%@. Vectors untouched."] = "%@. المحتوى المتجه كما هو.",
        ["Open Settings"] = "فتح الإعدادات",
        ["Add Files"] = "إضافة ملفات",
        ["Add files or folders (⌘O)"] = "أضف ملفات أو مجلدات (⌘O)",
        ["Add files (⌘O)"] = "أضف ملفات (⌘O)",
        ["Settings"] = "الإعدادات",
        ["Show or hide export settings"] = "إظهار إعدادات التصدير أو إخفاؤها",
        ["PDF · under %@ MB"] = "PDF · أقل من %@ MB",
        ["Drop files to export"] = "أفلِت الملفات لتصديرها",
        ["Presentations, documents, spreadsheets, PDFs and images — exported to PDF or images with precise control over quality and file size."] = "عروض ومستندات وجداول وملفات PDF وصور — تُصدَّر إلى PDF أو صور مع تحكم دقيق في الجودة وحجم الملف.",
        ["Choose Files…"] = "اختيار ملفات…",
        ["Show in Finder"] = "إظهار في Finder",
        ["Remove from list"] = "إزالة من القائمة",
        ["Show Original in Finder"] = "إظهار الأصل في Finder",
        ["Show Export in Finder"] = "إظهار الملف المُصدَّر في Finder",
        ["Open Export"] = "فتح الملف المُصدَّر",
        ["Remove"] = "إزالة",
        ["Ready"] = "جاهز",
        ["Queued"] = "في الانتظار",
        ["Skipped"] = "تم التخطي",
        ["%.1f s"] = "%.1f ث",
        ["Stop"] = "إيقاف",
        ["Finish the files in progress and skip the rest"] = "إنهاء الملفات الجارية وتخطي الباقي",
        ["Clear"] = "مسح",
        ["Remove Finished"] = "إزالة المكتملة",
        ["Remove All"] = "إزالة الكل",
        ["Exporting…"] = "جارٍ التصدير…",
        ["Export"] = "تصدير",
        ["Export %@"] = "تصدير %@",
        ["Export %@ Again"] = "تصدير %@ مرة أخرى",
        ["%@ exported: %@ → %@"] = "تم تصدير %@: %@ ← %@",
        ["%@ unsupported were skipped."] = "تم تخطي غير المدعوم: %@.",
        ["Choose presentations, documents, PDFs, images — or whole folders"] = "اختر عروضًا أو مستندات أو ملفات PDF أو صورًا — أو مجلدات كاملة",
        ["Choose presentations, documents, PDFs and images"] = "اختر عروضًا أو مستندات أو ملفات PDF أو صورًا",
        ["Add"] = "إضافة",
        ["Choose"] = "اختيار",
        ["Choose where exported files are saved"] = "اختر مكان حفظ الملفات المُصدَّرة",
        ["Add Files…"] = "إضافة ملفات…",
        ["Stop After Current Files"] = "الإيقاف بعد الملفات الحالية",
        ["Language"] = "اللغة",
        ["Show MelriRia in English"] = "عرض MelriRia بالعربية أو الإنجليزية",
        ["Export As"] = "التصدير بصيغة",
        ["Quality & File Size"] = "الجودة وحجم الملف",
        ["Restore original pictures from Office files"] = "استعادة الصور الأصلية من ملفات Office",
        ["Never larger than the original"] = "لا يتجاوز حجم الأصل أبدًا",
        ["Heavy pages to picture"] = "تحويل الصفحات الثقيلة إلى صور",
        ["Pages whose vector drawings are very heavy (maps, detailed charts) become one sharp picture when that is much smaller. Their text can no longer be selected."] = "الصفحات ذات الرسوم المتجهة الثقيلة جدًا (الخرائط والرسوم البيانية المفصّلة) تصبح صورة واحدة واضحة عندما يكون ذلك أصغر بكثير. لا يعود نصها قابلًا للتحديد.",
        ["1 page with heavy drawings became one picture; its text can no longer be selected."] = "صارت صفحة واحدة ذات رسوم ثقيلة صورةً واحدة؛ لم يعد نصها قابلًا للتحديد.",
        ["%@ with heavy drawings became one picture each; their text can no longer be selected."] = "رُسمت الصفحات ذات الرسوم الثقيلة صورةً واحدة لكل منها (%@)؛ لم يعد نصها قابلًا للتحديد.",
        ["Convert to grayscale"] = "تحويل إلى تدرّج الرمادي",
        ["Remove document metadata"] = "إزالة بيانات التعريف من المستند",
        ["Optimization"] = "التحسين",
        ["PowerPoint, Word and Excel re-encode pictures as JPEG when they make a PDF. Restoring puts the untouched originals from your file back. Grayscale is rendered by macOS and is not lossless."] = "يعيد PowerPoint وWord وExcel ترميز الصور بصيغة JPEG عند إنشاء PDF. الاستعادة تعيد الصور الأصلية كما هي من ملفك. تدرّج الرمادي يرسمه macOS وليس دون فقدان.",
        ["Open password"] = "كلمة مرور الفتح",
        ["None"] = "بلا",
        ["Security"] = "الأمان",
        ["Adds a password to open the PDF. Passwords are never stored."] = "تضيف كلمة مرور لفتح ملف PDF. لا تُحفظ كلمات المرور أبدًا.",
        ["Image Output"] = "إخراج الصور",
        ["Resolution"] = "الدقة",
        ["%d dpi"] = "%d dpi",
        ["Quality"] = "الجودة",
        ["Transparent background"] = "خلفية شفافة",
        ["Grayscale"] = "تدرّج الرمادي",
        ["Converts PPT, PPS, POT, ODP and Keynote files to modern PowerPoint (.pptx)."] = "يحوّل ملفات PPT وPPS وPOT وODP وKeynote إلى PowerPoint الحديث (.pptx).",
        ["Pages"] = "الصفحات",
        ["All"] = "الكل",
        ["Page Range"] = "نطاق الصفحات",
        ["For example 1-3, 5, 8-  (slides count as pages)"] = "مثلًا 1-3, 5, 8-  (الشرائح تُحسب صفحات)",
        ["Office files open in"] = "تُفتح ملفات Office في",
        ["Conversion Engine"] = "محرك التحويل",
        ["Destination"] = "مكان الحفظ",
        ["Save to"] = "الحفظ في",
        ["Next to the original"] = "بجانب الأصل",
        ["Custom folder"] = "مجلد مخصّص",
        ["Folder"] = "المجلد",
        ["Choose…"] = "اختيار…",
        ["Name suffix"] = "لاحقة الاسم",
        ["If a file exists"] = "إذا كان الملف موجودًا",
        ["Reveal in Finder when done"] = "الإظهار في Finder عند الانتهاء",
        ["Max image resolution"] = "أقصى دقة للصور",
        ["JPEG quality"] = "جودة JPEG",
        ["Maximum size"] = "الحجم الأقصى",
        ["Not chosen"] = "لم يُختر",
        ["%@ — not installed"] = "%@ — غير مثبّت",
        ["Keynote, Pages and Numbers files always use their own app."] = "ملفات Keynote وPages وNumbers تستخدم دائمًا تطبيقها الخاص.",
        ["Pictures, text and vector shapes are left exactly as they are. Only original Office pictures are restored (see Optimization)."] = "تبقى الصور والنصوص والأشكال المتجهة كما هي تمامًا. تُستعاد فقط صور Office الأصلية (انظر التحسين).",
        ["Lossless. Every picture keeps every pixel and vector content is never re-encoded; the file is only repacked with lossless compression."] = "دون فقدان. تحتفظ كل صورة بكل بكسل ولا يُعاد ترميز المحتوى المتجه أبدًا؛ يُعاد حزم الملف بضغط دون فقدان فقط.",
        ["Lossless. Pictures placed above 300 ppi are resized to 300 ppi and stored without JPEG; everything else stays untouched."] = "دون فقدان. الصور الموضوعة بدقة أعلى من 300 ppi تُصغَّر إلى 300 ppi وتُحفظ دون JPEG؛ ويبقى كل ما عدا ذلك كما هو.",
        ["Tries High Quality first; JPEG compression is used only if the lossless file can’t fit. Vector content is never touched."] = "يجرّب الجودة العالية أولًا؛ ولا يُستخدم ضغط JPEG إلا إذا لم يتسع الملف دون فقدان. لا يُمس المحتوى المتجه أبدًا.",
        ["Lossy. Photos above the resolution are downsampled and JPEG-encoded; flat artwork stays lossless, and text, shapes and charts are never touched."] = "مع فقدان. الصور الأعلى من الدقة المحددة تُصغَّر وتُرمَّز بصيغة JPEG؛ وتبقى الرسوم المسطحة دون فقدان، ولا تُمس النصوص والأشكال والمخططات أبدًا.",
        ["%@ is part of MelriRia ADVANCED"] = "%@ جزء من MelriRia ADVANCED",
        ["Buy MelriRia ADVANCED…"] = "شراء MelriRia ADVANCED…",
        ["See Everything in ADVANCED"] = "كل ما في ADVANCED",
        ["Not Now"] = "ليس الآن",
        ["Buy ADVANCED ★"] = "شراء ADVANCED ★",
        ["See everything in MelriRia ADVANCED"] = "كل ما في MelriRia ADVANCED",
        ["Support VALNOVIK ♥"] = "ادعم VALNOVIK ♥",
        ["Support VALNOVIK"] = "ادعم VALNOVIK",
        ["Part of MelriRia ADVANCED"] = "جزء من MelriRia ADVANCED",
        ["Everything in MelriRia Basic, plus every format, exact sizes, the original pictures back, PDF security, folders and the command line."] = "كل ما في MelriRia Basic، ومعه كل الصيغ، والأحجام الدقيقة، واستعادة الصور الأصلية، وأمان PDF، والمجلدات، وسطر الأوامر.",
        ["More formats"] = "صيغ أكثر",
        ["TIFF and HEIC pictures, modern .pptx from old PPT, PPS, POT, ODP and Keynote files, and plain text."] = "صور TIFF وHEIC، وملفات \u200E.pptx حديثة من ملفات PPT وPPS وPOT وODP وKeynote القديمة، ونص عادي.",
        ["Target file size"] = "حجم ملف محدد",
        ["Ask for a size in MB (for an email or an upload limit) and MelriRia finds the best quality that fits."] = "اطلب حجمًا بالميغابايت (لبريد أو لحد رفع) فيجد MelriRia أفضل جودة تتسع له.",
        ["Custom quality"] = "جودة مخصّصة",
        ["Any resolution from 36 to 600 ppi and any JPEG quality."] = "أي دقة من 36 إلى 600 ppi وأي جودة JPEG.",
        ["Original and Print quality"] = "جودة الأصل والطباعة",
        ["Keep every picture exactly as it is, or every pixel with lossless packing for print."] = "الإبقاء على كل صورة كما هي تمامًا، أو على كل بكسل مع حزم دون فقدان للطباعة.",
        ["Restore original pictures"] = "استعادة الصور الأصلية",
        ["PowerPoint, Word and Excel re-encode your pictures as JPEG when they make a PDF; MelriRia puts the untouched originals back."] = "يعيد PowerPoint وWord وExcel ترميز صورك بصيغة JPEG عند إنشاء PDF؛ ويعيد MelriRia الصور الأصلية كما هي.",
        ["Grayscale and metadata"] = "تدرّج الرمادي وبيانات التعريف",
        ["Convert to grayscale and remove the document's metadata."] = "التحويل إلى تدرّج الرمادي وإزالة بيانات التعريف من المستند.",
        ["PDF password"] = "كلمة مرور PDF",
        ["Add a password (AES-256) to open the PDF."] = "إضافة كلمة مرور (AES-256) لفتح ملف PDF.",
        ["Page ranges"] = "نطاقات الصفحات",
        ["Export only some pages or slides, such as 1-3, 5, 8-."] = "تصدير بعض الصفحات أو الشرائح فقط، مثل 1-3, 5, 8-.",
        ["Output folder, suffix and Replace"] = "مجلد الحفظ واللاحقة والاستبدال",
        ["Save to a folder of your choice, add a suffix to names, or replace the original (the old file goes to the Trash)."] = "الحفظ في مجلد تختاره، وإضافة لاحقة إلى الأسماء، أو استبدال الأصل (يذهب القديم إلى سلة المهملات).",
        ["Whole folders"] = "مجلدات كاملة",
        ["Drop a folder and every document inside it, in every subfolder, is exported in one go."] = "أفلِت مجلدًا فيُصدَّر كل مستند فيه وفي مجلداته الفرعية دفعة واحدة.",
        ["Command-line tool"] = "أداة سطر الأوامر",
        ["The melriria command for Terminal and scripts, with every option of the app."] = "الأمر melriria للطرفية والسكربتات، بكل خيارات التطبيق.",
        ["Thank you for supporting VALNOVIK!"] = "شكرًا لدعمك VALNOVIK!",
        ["The Support VALNOVIK page will be available at valnovik.app soon."] = "ستتوفر صفحة دعم VALNOVIK على valnovik.app قريبًا.",
        ["MelriRia ADVANCED is coming"] = "MelriRia ADVANCED قادم",
        ["MelriRia ADVANCED will be available from valnovik.app soon."] = "سيتوفر MelriRia ADVANCED من valnovik.app قريبًا.",
        ["OK"] = "حسنًا",
        ["Folders are part of MelriRia ADVANCED; the files you dropped were added."] = "المجلدات جزء من MelriRia ADVANCED؛ أُضيفت الملفات التي أفلتّها.",
    };
}
