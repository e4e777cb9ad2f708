// Stand-in for the Recycle Bin deletes of Microsoft.VisualBasic.FileIO.FileSystem (absent from Mono),
// as src/MelriRia.App/WinPlatform.cs calls them: SendToRecycleBin moves the file or folder into the
// freedesktop.org home Trash ($XDG_DATA_HOME/Trash, by default ~/.local/share/Trash), with the
// .trashinfo record that file managers use to show and restore it.
using System.Text;

namespace Microsoft.VisualBasic.FileIO;

public enum UIOption { OnlyErrorDialogs = 2 }

public enum RecycleOption { SendToRecycleBin = 3 }

public static class FileSystem
{
    /// <summary>
    /// This stub ignores showUI and recycle: it always moves the item to the trash and shows no
    /// dialog, unlike the library, which can delete permanently and shows error dialogs.
    /// </summary>
    public static void DeleteFile(string file, UIOption showUI, RecycleOption recycle)
    {
        file = Path.GetFullPath(file);
        Trash(File.Exists(file) ? file : throw new FileNotFoundException("The file was not found.", file));
    }

    public static void DeleteDirectory(string directory, UIOption showUI, RecycleOption recycle)
    {
        directory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        Trash(Directory.Exists(directory) ? directory : throw new DirectoryNotFoundException("The folder was not found: " + directory));
    }

    static void Trash(string path)
    {
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } x && Path.IsPathRooted(x)
            ? x : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        var trash = Path.Combine(data, "Trash");
        var files = Directory.CreateDirectory(Path.Combine(trash, "files")).FullName;
        var info = Directory.CreateDirectory(Path.Combine(trash, "info")).FullName;
        string name = Path.GetFileName(path), stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
        var record = "[Trash Info]\nPath=" + string.Join("/", path.Split('/').Select(Uri.EscapeDataString)) +
            "\nDeletionDate=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "\n";
        for (int n = 1; ; n++)
        {
            var candidate = n == 1 ? name : $"{stem}.{n}{ext}";
            var infoFile = Path.Combine(info, candidate + ".trashinfo");
            var target = Path.Combine(files, candidate);
            if (File.Exists(target) || Directory.Exists(target)) continue;
            try
            {
                // Creating the record first, exclusively, claims the name (as the specification asks).
                using (var s = new FileStream(infoFile, FileMode.CreateNew, FileAccess.Write))
                    { var b = Encoding.UTF8.GetBytes(record); s.Write(b, 0, b.Length); }
            }
            catch (IOException) when (File.Exists(infoFile)) { continue; }
            try
            {
                if (Directory.Exists(path)) Directory.Move(path, target);
                else File.Move(path, target);
                return;
            }
            catch { File.Delete(infoFile); throw; }
        }
    }
}
