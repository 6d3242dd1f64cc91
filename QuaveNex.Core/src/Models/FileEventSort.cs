/*
 * Sorts file event records by a named column, defaulting to detection time for any unrecognised
 * name, with Id breaking ties in the same direction.
 */
namespace QuaveNex.Models;

public static class FileEventSort
{
    public static List<FileEventRecord> Sort(IEnumerable<FileEventRecord> records, string sortColumn, bool ascending)
    {
        Func<FileEventRecord, object> keySelector = sortColumn switch
        {
            "ChangeType" => r => r.ChangeType.ToString(),
            "FileName" => r => r.FileName,
            "Directory" => r => r.Directory,
            "SizeBytes" => r => r.SizeBytes,
            "Author" => r => r.Author,
            "AgentName" => r => r.AgentName,
            "ProcessName" => r => r.ProcessName,
            "Id" => r => r.Id,
            _ => r => r.DetectedUtc,
        };

        // Keys arrive boxed, so one comparer handles strings, numbers and dates alike.
        var comparer = Comparer<object>.Create(Compare);
        return ascending
            ? records.OrderBy(keySelector, comparer).ThenBy(r => r.Id).ToList()
            : records.OrderByDescending(keySelector, comparer).ThenByDescending(r => r.Id).ToList();
    }

    private static int Compare(object? a, object? b)
    {
        if (a is null || b is null)
        {
            // A null key sorts before any non-null key; two nulls compare equal.
            return a is not null ? 1 : b is not null ? -1 : 0;
        }

        if (a is string sa)
        {
            // Ordinal, so case-sensitive: "Z" sorts before "a".
            return string.CompareOrdinal(sa, (string)b);
        }

        return ((IComparable)a).CompareTo(b);
    }
}
