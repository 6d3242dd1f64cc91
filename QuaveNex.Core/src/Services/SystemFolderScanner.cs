namespace QuaveNex.Services;

// src/QuaveNex.Core/Services/SystemFolderScanner.cs
//
// Finds directories worth excluding on Windows: the well-known built-in locations that exist on
// every install, plus any top-level folder on a fixed drive that carries the FILE_ATTRIBUTE_SYSTEM
// attribute.
public static class SystemFolderScanner
{
    // Built-in locations that are always present on a Windows install.
    private static readonly string[] WellKnownNames = ["Windows", "Program Files", "Program Files (x86)", "ProgramData"];

    /// <summary>Scans all fixed drives for system directories.</summary>
    public static List<string> Scan()
    {
        // Duplicates are checked against this list across drives, so it doubles as the exclusion
        // set.
        var results = new List<string>();

        DriveInfo[] drives;
        try
        {
            // Only IOException is caught here; other exceptions from listing drives propagate to
            // the caller.
            drives = DriveInfo.GetDrives();
        }
        catch (IOException)
        {
            // Drives could not be listed; treat as no drives.
            return results;
        }

        foreach (var drive in drives)
        {
            // Removable, network and optical drives are skipped, as are fixed drives not yet
            // ready, whose properties would throw.
            if (drive.DriveType != DriveType.Fixed || !drive.IsReady)
            {
                continue;
            }

            string root;
            try
            {
                // A drive can go away between the readiness check and this read.
                root = drive.RootDirectory.FullName;
            }
            catch (IOException)
            {
                continue;
            }

            // Add well-known names that actually exist on this drive.
            foreach (var name in WellKnownNames)
            {
                // Root already ends in a separator, so this yields "C:\Windows".
                var candidate = Path.Combine(root, name);
                if (Directory.Exists(candidate))
                {
                    results.Add(candidate);
                }
            }

            // Scan every top-level directory on this drive and include any with the System attribute.
            try
            {
                foreach (var dir in Directory.EnumerateDirectories(root))
                {
                    // Case-insensitive, so "C:\WINDOWS" from the enumeration does not duplicate
                    // "C:\Windows".
                    if (results.Contains(dir, StringComparer.OrdinalIgnoreCase))
                    {
                        continue; // already added via well-known names
                    }

                    // Only top-level folders are tested; nested system folders are not walked.
                    if (SystemPathHelper.IsSystemFile(dir))
                    {
                        results.Add(dir);
                    }
                }
            }
            catch (IOException)
            {
                // Unreadable drive — skip silently.
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied — skip silently.
            }
        }

        // Order is drive order, well-known names before attribute finds; empty when no fixed drive
        // is readable.
        return results;
    }
}
