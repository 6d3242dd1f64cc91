using QuaveNex.Models;

namespace QuaveNex.Attribution;

/// <summary>
/// Works out which program made a given file change.
/// </summary>
public interface IFileAttributor
{
    /// <summary>
    /// Attributes a single detected change to the program that made it.
    /// </summary>
    /// <param name="path">The changed item's full path.</param>
    /// <param name="oldPath">The rename's source path for <see cref="FileChangeType.Renamed"/> changes; otherwise null.</param>
    /// <param name="changeType">What kind of change the driver detected.</param>
    /// <param name="detectedUtc">When the driver detected the change, in UTC.</param>
    FileAttribution Attribute(string path, string? oldPath, FileChangeType changeType, DateTime detectedUtc);
}
