// Stand-in for the Windows Recycle Bin, which this machine doesn't have: a file an undo removes
// goes to the user's freedesktop Trash instead (files/ and info/ under ~/.local/share/Trash),
// where a desktop's file manager shows it and can put it back.
using System.Globalization;

namespace QuaveNex.Snapshots;

public static class RecycleBin
{
    /// <summary>Moves the file to the Trash, beside a note of where it came from and when.</summary>
    public static void Send(string path)
    {
        var trash = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Trash");
        var files = Path.Combine(trash, "files");
        var info = Path.Combine(trash, "info");
        Directory.CreateDirectory(files);
        Directory.CreateDirectory(info);

        // The note is claimed first, under a name nothing in the Trash has yet; the file then
        // takes the same name.
        var name = Path.GetFileName(path);
        string note;
        for (var n = 1; ; n++)
        {
            note = Path.Combine(info, name + ".trashinfo");
            try
            {
                using var writer = new StreamWriter(new FileStream(note, FileMode.CreateNew));
                writer.Write("[Trash Info]\nPath=" + string.Join("/", Path.GetFullPath(path).Split('/').Select(Uri.EscapeDataString))
                    + "\nDeletionDate=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "\n");
                break;
            }
            catch (IOException) when (File.Exists(note))
            {
                name = Path.GetFileNameWithoutExtension(path) + "." + n + Path.GetExtension(path);
            }
        }

        try
        {
            File.Move(path, Path.Combine(files, name));
        }
        catch
        {
            File.Delete(note);
            throw;
        }
    }
}
