/*
 * Adds Windows-only Arabic wording to the shared Core.Lang.Table, each keyed by its English source
 * text. Converter passes the same English text to Lang.T, so a key must match that text character
 * for character.
 */
namespace MelriRia.App
{
    /// <summary>Windows-only wording.</summary>
    static class WinWords
    {
        public static void Add()
        {
            // Each assignment below uses the exact English text as the key. The %@ placeholders
            // appear in both key and value so that Lang.T can still fill in its arguments after
            // translating.
            var l = Core.Lang.Table;

            // Converter fills the two %@ with the kind's label and then its enum name, so the
            // translation keeps both placeholders in that same order.
            l["%@ files need Apple's %@, which is on the Mac."] =
                "تحتاج ملفات %@ إلى تطبيق %@ من Apple، وهو على Mac.";
            l["The text could not be read."] = "تعذّرت قراءة النص.";

            l["Page ranges apply to PDF and picture exports; the text is the whole file."] =
                "نطاق الصفحات يخص تصدير PDF والصور؛ النص هو الملف كله.";
            // The single %@ receives the app name (Lang.AppName) when a PDF is asked to become
            // text.
            l["Text from a PDF needs %@ for Mac for now; text from PowerPoint, Word and Excel files works here."] =
                "استخراج النص من ملف PDF يحتاج %@ لنظام Mac حاليًا؛ أما نص ملفات PowerPoint وWord وExcel فيعمل هنا.";
            l["Grayscale is PowerPoint's own grayscale export."] =
                "التدرج الرمادي هو تصدير PowerPoint الرمادي نفسه.";
            // Shown for any non-PowerPoint source when grayscale is on, including a plain PDF.
            l["Grayscale on Windows comes from PowerPoint's own export, so it is for PowerPoint files; this file keeps its colours."] =
                "التدرج الرمادي في Windows يأتي من تصدير PowerPoint نفسه، فهو لملفات PowerPoint؛ هذا الملف يحتفظ بألوانه.";
            l["HEIC pictures need Microsoft's free HEIF Image Extensions from the Microsoft Store."] =
                "صور HEIC تحتاج إلى إضافة HEIF Image Extensions المجانية من Microsoft Store.";

            l["Show in File Explorer"] = "إظهار في مستكشف الملفات";
            l["Show %@ in English"] = "عرض %@ بالإنجليزية";
            l["Replace (old file to Recycle Bin)"] = "استبدال (القديم إلى سلة المحذوفات)";
            l["Show in File Explorer when done"] = "الإظهار في مستكشف الملفات عند الانتهاء";
            l["Add Folder…"] = "إضافة مجلد…";
            l["Drop files or folders here, or use Add Files…"] =
                "أفلت الملفات أو المجلدات هنا، أو استخدم «إضافة ملفات…»";
            l["File"] = "الملف";
            l["Show Original in File Explorer"] = "إظهار الأصل في مستكشف الملفات";
            l["Status"] = "الحالة";
            l["Before"] = "قبل";
            l["After"] = "بعد";
            l["Notes"] = "ملاحظات";
            l["Done"] = "تم";
            l["Failed"] = "تعذّر";
            l["Command line: %@"] = "سطر الأوامر: %@";
            l["About %@"] = "حول %@";
            l["Exports presentations, documents, spreadsheets, PDFs and pictures - mainly to PDF - with precise control over file size. Office files are exported through PowerPoint, Word and Excel on this PC; nothing is uploaded."] =
                "يصدّر العروض والمستندات وجداول البيانات وملفات PDF والصور - إلى PDF غالبًا - مع تحكم دقيق في حجم الملف. تُصدَّر ملفات Office عبر PowerPoint وWord وExcel على هذا الجهاز؛ ولا يُرفع أي شيء.";
        }
    }
}
