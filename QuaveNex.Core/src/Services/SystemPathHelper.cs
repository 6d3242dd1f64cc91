namespace QuaveNex.Services;

// src/QuaveNex.Core/Services/SystemPathHelper.cs
//
// Tells whether a path, file or directory, has FILE_ATTRIBUTE_SYSTEM set, so that such paths can
// be excluded when folders are walked. One helper so every place that walks folders applies the
// same rule.
public static class SystemPathHelper
{
    /// <summary>Whether <paramref name="filePath"/> (or a folder at that path) has the System attribute.</summary>
    public static bool IsSystemFile(string filePath)
    {
        try
        {
            // FileAttributes.System == 0x00000004 == FILE_ATTRIBUTE_SYSTEM.
            var attrs = File.GetAttributes(filePath);
            // Any other attributes set alongside System do not change the answer.
            return attrs.HasFlag(FileAttributes.System);
        }
        catch
        {
            // File/folder no longer exists, is on a removed drive, or we have no permission to
            // read its attributes. That is not our job to repair; just do not claim it is system.
            return false;
        }
    }
}
