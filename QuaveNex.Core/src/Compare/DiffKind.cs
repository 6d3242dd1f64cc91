namespace QuaveNex.Compare;

/// <summary>What differs between two paths in the session diff.</summary>
public enum DiffKind
{
    /// <summary>The paths are the same.</summary>
    Same,
    /// <summary>The path exists in both trees but with different contents or attributes.</summary>
    Changed,
    /// <summary>The path exists in the left-hand tree but not in the right-hand tree.</summary>
    Removed,
    /// <summary>The path exists in the right-hand tree but not in the left-hand tree.</summary>
    Added,
}
