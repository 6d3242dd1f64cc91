namespace QuaveNex.Models;

/// <summary>
/// SessionSummarizer skips QuaveNex entries and treats every other value without its own branch
/// as leaving the file on disk.
/// </summary>
public enum FileChangeType
{
    Created,
    Modified,
    Deleted,
    Renamed,
    QuaveNex,
    Save,
    CreateFolder,
}
