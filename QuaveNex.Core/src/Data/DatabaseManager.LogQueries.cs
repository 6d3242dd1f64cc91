/*
 * Reads the FileEvents table for the log grid (pages, counts, id lookups, grid positions,
 * select-all and text search) and also appends journal rows to it. Queries take one of two forms:
 * a plain WHERE over FileEvents, or a two-stage CTE that numbers rows in sort order before and
 * after filtering, which is needed only when a filter must match a row's position. Predicate
 * builders emit SQL text naming $filterTerm, $agentName or $agentSession, and
 * AddFileEventViewParameters must add exactly the matching values after that text is built. Every
 * row read goes through MapReaderToRecord, which depends on a fixed column order.
 */
using QuaveNex.Models;
using Microsoft.Data.Sqlite;

namespace QuaveNex.Data;

public sealed partial class DatabaseManager
{
    /// <summary>
    /// Reads by ordinal, so ordinals 0 to 18 must follow the SELECT order used in
    /// GetFileEventsAfter. The two comment fields are read only when the reader has more columns
    /// than their ordinal, so queries without CommentColumns still map, with HasComment false and
    /// CommentPreview null. Enum.Parse throws on ChangeType text that is not a FileChangeType name.
    /// EditorAmbiguous is stored as an integer, and NULL or 0 both give false.
    /// </summary>
    private static FileEventRecord MapReaderToRecord(SqliteDataReader reader)
    {
        return new FileEventRecord
        {
            Id = reader.GetInt64(0),
            FileName = reader.GetString(1),
            FullPath = reader.GetString(2),
            Directory = reader.GetString(3),
            Extension = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
            SizeBytes = reader.IsDBNull(5) ? null : reader.GetInt64(5),
            CreatedUtc = reader.IsDBNull(6) ? null : ParseUtc(reader.GetString(6)),
            LastModifiedUtc = reader.IsDBNull(7) ? null : ParseUtc(reader.GetString(7)),
            Author = reader.IsDBNull(8) ? null : reader.GetString(8),
            OldPath = reader.IsDBNull(9) ? null : reader.GetString(9),
            RelatedEventId = reader.IsDBNull(10) ? null : reader.GetInt64(10),
            ChangeType = Enum.Parse<FileChangeType>(reader.GetString(11)),
            DetectedUtc = ParseUtc(reader.GetString(12)),
            ProcessId = reader.IsDBNull(13) ? null : reader.GetInt32(13),
            ProcessName = reader.IsDBNull(14) ? null : reader.GetString(14),
            ProcessChain = reader.IsDBNull(15) ? null : reader.GetString(15),
            AgentName = reader.IsDBNull(16) ? null : reader.GetString(16),
            EditorAmbiguous = !reader.IsDBNull(17) && reader.GetInt64(17) != 0,
            AgentSessionId = reader.IsDBNull(18) ? null : reader.GetInt64(18),
            HasComment = reader.FieldCount > HasCommentOrdinal
                && !reader.IsDBNull(HasCommentOrdinal)
                && reader.GetInt64(HasCommentOrdinal) != 0,
            CommentPreview = reader.FieldCount > CommentPreviewOrdinal && !reader.IsDBNull(CommentPreviewOrdinal)
                ? reader.GetString(CommentPreviewOrdinal)
            : null
        };
    }

    /// <summary>
    /// Turns a grid property name into the column spliced into ORDER BY. Only these fixed strings
    /// can reach the SQL text, and any other name, including an empty one, sorts by DetectedUtc.
    /// </summary>
    private static string MapSortColumnToSqlColumn(string propertyName)
    {
        return propertyName switch
        {
            "Id" => "Id",
            "DetectedUtc" => "DetectedUtc",
            "ChangeType" => "ChangeType",
            "FileName" => "FileName",
            "Directory" => "Directory",
            "SizeBytes" => "SizeBytes",
            "Author" => "Author",
            "AgentName" => "AgentName",
            "ProcessName" => "ProcessName",
            _ => "DetectedUtc"
        };
    }

    /// <summary>
    /// Maps a grid column caption to a LIKE predicate on $filterTerm. An unknown or empty caption
    /// searches all the listed columns at once. SourceRowNumber exists only inside the CTE, so any
    /// predicate naming it is valid only in BuildFileEventViewCte, or after BuildDirectWhere strips
    /// it out.
    /// </summary>
    private static string GetFilterPredicate(string filterColumn)
    {
        return filterColumn switch
        {
            "Item #" => "CAST(SourceRowNumber AS TEXT) LIKE $filterTerm",
            "ID" => "CAST(Id AS TEXT) LIKE $filterTerm",
            "Detected" => "(DetectedUtc LIKE $filterTerm OR strftime('%Y-%m-%d %H:%M:%S', DetectedUtc) LIKE $filterTerm OR strftime('%m/%d/%Y', DetectedUtc) LIKE $filterTerm)",
            "Change" or "Type" => "ChangeType LIKE $filterTerm",
            "File Name" or "Event / File Name" => "FileName LIKE $filterTerm",
            "Location" => "(FullPath LIKE $filterTerm OR Directory LIKE $filterTerm)",
            "Size (bytes)" => "CAST(SizeBytes AS TEXT) LIKE $filterTerm",
            "Author/Owner" => "Author LIKE $filterTerm",
            "Agent" => "AgentName LIKE $filterTerm",
            "Program" => "(ProcessName LIKE $filterTerm OR ProcessChain LIKE $filterTerm)",
            _ => "(CAST(SourceRowNumber AS TEXT) LIKE $filterTerm OR CAST(Id AS TEXT) LIKE $filterTerm OR DetectedUtc LIKE $filterTerm OR strftime('%Y-%m-%d %H:%M:%S', DetectedUtc) LIKE $filterTerm OR strftime('%m/%d/%Y', DetectedUtc) LIKE $filterTerm OR ChangeType LIKE $filterTerm OR FileName LIKE $filterTerm OR FullPath LIKE $filterTerm OR Directory LIKE $filterTerm OR CAST(SizeBytes AS TEXT) LIKE $filterTerm OR Author LIKE $filterTerm OR Extension LIKE $filterTerm OR CreatedUtc LIKE $filterTerm OR LastModifiedUtc LIKE $filterTerm OR OldPath LIKE $filterTerm OR CAST(RelatedEventId AS TEXT) LIKE $filterTerm OR AgentName LIKE $filterTerm OR ProcessName LIKE $filterTerm)"
        };
    }

    /// <summary>
    /// Decides whether the row-numbering CTE is needed. It is only when the filter value is not
    /// blank, the predicate can match SourceRowNumber, and the trimmed value holds only ASCII
    /// digits and LIKE wildcards. Example: column null with value "42" uses the catch-all, which
    /// names SourceRowNumber and is all digits, so this returns true; value "report" returns false
    /// and takes the direct path.
    /// </summary>
    private static bool FilterNeedsRowNumbers(string? filterColumn, string? filterValue)
    {
        if (string.IsNullOrWhiteSpace(filterValue))
            return false;

        // A null column becomes "", which selects the catch-all predicate, and that predicate
        // names SourceRowNumber.
        if (filterColumn == "Item #" || GetFilterPredicate(filterColumn ?? "").Contains("SourceRowNumber"))
        {
            return filterValue.Trim().All(character => char.IsAsciiDigit(character) || character == '%' || character == '_');
        }

        return false;
    }

    /// <summary>
    /// Builds the WHERE clause for the direct path, which reads FileEvents with no SourceRowNumber
    /// column. Predicates are joined with AND, and an empty string is returned when there are none.
    /// </summary>
    private static string BuildDirectWhere(string? filterColumn, string? filterValue, string? agentFilter)
    {
        var predicates = new List<string>();

        if (!string.IsNullOrWhiteSpace(filterValue))
        {
            // "Item #" reaches this point only when its value has non-digit characters, which no
            // row number can match, so "0" yields no rows. For the catch-all, the leading
            // SourceRowNumber test is removed so the text refers only to real columns.
            predicates.Add(filterColumn == "Item #"
                ? "0"
                : GetFilterPredicate(filterColumn ?? "").Replace("CAST(SourceRowNumber AS TEXT) LIKE $filterTerm OR ", string.Empty));
        }

        if (GetAgentPredicate(agentFilter) is { } agentPredicate)
            predicates.Add(agentPredicate);

        return predicates.Count == 0
            ? string.Empty
            : "WHERE " + string.Join(" AND ", predicates);
    }

    /// <summary>
    /// Turns the agent filter into a predicate. Null or "" means no restriction, and the two
    /// starred sentinels test only whether AgentName is set. A value that AgentFilter.TryGetSession
    /// accepts filters by session. Any other value must equal AgentName exactly.
    /// </summary>
    private static string? GetAgentPredicate(string? agentFilter)
    {
        return agentFilter switch
        {
            null or "" => null,
            "*any agent*" => "AgentName IS NOT NULL",
            "*no agent*" => "AgentName IS NULL",
            _ when AgentFilter.TryGetSession(agentFilter!, out _) => "AgentSessionId = $agentSession",
            _ => "AgentName = $agentName"
        };
    }

    /// <summary>
    /// Wraps the trimmed value in % for a substring match. Any % or _ the user types still acts as
    /// a LIKE wildcard. The parameter is added under the same blank-check that decides whether a
    /// filter predicate is added.
    /// </summary>
    private static void AddFilterParameter(SqliteCommand cmd, string? filterValue)
    {
        if (!string.IsNullOrWhiteSpace(filterValue))
            cmd.Parameters.AddWithValue("$filterTerm", "%" + filterValue.Trim() + "%");
    }

    /// <summary>
    /// SourceOrdered numbers every FileEvents row in sort order before filtering, and
    /// FilteredEvents applies the filter and numbers the survivors again with the same ORDER BY.
    /// Example: if the filter keeps only unfiltered rows 3 and 7, they get SourceRowNumber 3 and 7
    /// and DisplayRowNumber 1 and 2. Here the filter predicate is used unmodified, because
    /// SourceRowNumber is in scope.
    /// </summary>
    private static string BuildFileEventViewCte(string sortColumn, bool ascending, string? filterColumn, string? filterValue, string? agentFilter = null)
    {
        var orderBy = BuildOrderBy(sortColumn, ascending);
        var predicates = new List<string>();
        if (!string.IsNullOrWhiteSpace(filterValue))
            predicates.Add(GetFilterPredicate(filterColumn ?? ""));

        if (GetAgentPredicate(agentFilter) is { } agentPredicate)
            predicates.Add(agentPredicate);

        var whereClause = predicates.Count == 0
            ? string.Empty
            : "WHERE " + string.Join(" AND ", predicates);

        return $"WITH SourceOrdered AS (\n    SELECT {FileEventColumns},\n           ROW_NUMBER() OVER (ORDER BY {orderBy}) AS SourceRowNumber\n    FROM FileEvents\n), FilteredEvents AS (\n    SELECT *,\n           ROW_NUMBER() OVER (ORDER BY {orderBy}) AS DisplayRowNumber\n    FROM SourceOrdered\n    {whereClause}\n)";
    }

    /// <summary>
    /// Adds Id as a tiebreaker, so equal sort values still have a fixed order and OFFSET paging and
    /// row numbers stay stable. Example: ("SizeBytes", false) gives "SizeBytes DESC, Id DESC". An
    /// unknown name gives "DetectedUtc ASC, Id ASC".
    /// </summary>
    private static string BuildOrderBy(string sortColumn, bool ascending)
    {
        var sqlSortColumn = MapSortColumnToSqlColumn(sortColumn);
        var direction = ascending ? "ASC" : "DESC";
        return sqlSortColumn == "Id" ? $"Id {direction}" : $"{sqlSortColumn} {direction}, Id {direction}";
    }

    /// <summary>
    /// Adds values for whichever parameters the predicate builders put into the command text. The
    /// agent name parameter is chosen by comparing GetAgentPredicate's text. The sentinel agent
    /// filters add no parameter.
    /// </summary>
    private static void AddFileEventViewParameters(SqliteCommand cmd, string? filterValue, string? agentFilter = null)
    {
        AddFilterParameter(cmd, filterValue);
        if (GetAgentPredicate(agentFilter) == "AgentName = $agentName")
            cmd.Parameters.AddWithValue("$agentName", agentFilter);
        else if (AgentFilter.TryGetSession(agentFilter, out var sessionId))
            cmd.Parameters.AddWithValue("$agentSession", sessionId);
    }

    /// <summary>
    /// IFNULL makes an empty table return 0 instead of NULL. SQLite hands back integers as Int64,
    /// so the cast to long holds. Exceptions are not caught here.
    /// </summary>
    public long GetMaxFileEventId()
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT IFNULL(MAX(Id), 0) FROM FileEvents;";
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Returns events with Id above afterId, newest Id first, capped at limit, leaving out journal
    /// rows whose ChangeType is 'QuaveNex'. No comment columns are selected, so HasComment stays
    /// false.
    /// </summary>
    public List<FileEventRecord> GetFileEventsAfter(long afterId, int limit)
    {
        var records = new List<FileEventRecord>();
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT Id, FileName, FullPath, Directory, Extension, SizeBytes, CreatedUtc, LastModifiedUtc, Author, OldPath, RelatedEventId, ChangeType, DetectedUtc, ProcessId, ProcessName, ProcessChain, AgentName, EditorAmbiguous, AgentSessionId
            FROM FileEvents
            WHERE Id > $afterId AND ChangeType <> 'QuaveNex'
            ORDER BY Id DESC
            LIMIT $limit;
            """;
        cmd.Parameters.AddWithValue("$afterId", afterId);
        cmd.Parameters.AddWithValue("$limit", limit);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            records.Add(MapReaderToRecord(reader));
        return records;
    }

    /// <summary>
    /// Orders by DetectedUtc alone and does not exclude journal rows, unlike GetFileEventsAfter.
    /// </summary>
    public List<FileEventRecord> GetRecentFileEvents(int limit = 500)
    {
        var records = new List<FileEventRecord>();
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT Id, FileName, FullPath, Directory, Extension, SizeBytes, CreatedUtc, LastModifiedUtc, Author, OldPath, RelatedEventId, ChangeType, DetectedUtc, ProcessId, ProcessName, ProcessChain, AgentName, EditorAmbiguous, AgentSessionId
            FROM FileEvents
            ORDER BY DetectedUtc DESC
            LIMIT $limit;
            """;
        cmd.Parameters.AddWithValue("$limit", limit);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            records.Add(MapReaderToRecord(reader));
        return records;
    }

    /// <summary>
    /// Loads one grid page. On a SqliteException the error is reported and the records read before
    /// the failure are returned, which may be none.
    /// </summary>
    public List<FileEventRecord> GetFileEventsPage(string sortColumn, bool ascending, int offset, int limit, string? filterColumn = null, string? filterValue = null, string? agentFilter = null)
    {
        var records = new List<FileEventRecord>();
        try
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            // An agent filter alone never forces the CTE. Only a position-matching text filter
            // does.
            var useDirectSource = !FilterNeedsRowNumbers(filterColumn, filterValue);
            var cte = useDirectSource ? string.Empty : BuildFileEventViewCte(sortColumn, ascending, filterColumn, filterValue, agentFilter);
            // On the direct path FileEvents is aliased FilteredEvents, so the selected source has
            // the same name in both forms.
            var sourceTable = useDirectSource ? "FileEvents AS FilteredEvents " + BuildDirectWhere(filterColumn, filterValue, agentFilter) : "FilteredEvents";
            // On the CTE path DisplayRowNumber already encodes the requested sort and its Id
            // tiebreak.
            var orderBy = useDirectSource ? BuildOrderBy(sortColumn, ascending) : "DisplayRowNumber";
            cmd.CommandText = $"{cte}\nSELECT {FileEventColumns},\n       {CommentColumns}\nFROM {sourceTable}\nORDER BY {orderBy}\nLIMIT $limit OFFSET $offset;";
            cmd.Parameters.AddWithValue("$limit", limit);
            cmd.Parameters.AddWithValue("$offset", offset);
            // Parameters are added after the text is final, so they match the predicates that were
            // actually chosen.
            AddFileEventViewParameters(cmd, filterValue, agentFilter);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                records.Add(MapReaderToRecord(reader));
        }
        catch (SqliteException ex)
        {
            ReportDatabaseError("QuaveNexAI couldn't load the log from the database:\n\n" + ex.Message);
        }

        return records;
    }

    /// <summary>
    /// Loads events by id in whatever order the database returns them. Duplicate ids are removed
    /// first, and ids with no row are simply absent from the result. withComments adds
    /// CommentColumns, which fills HasComment and CommentPreview.
    /// </summary>
    public List<FileEventRecord> GetFileEventsByIds(IEnumerable<long> ids, bool withComments = false)
    {
        var orderedIds = ids.Distinct().ToList();
        var records = new List<FileEventRecord>();
        if (orderedIds.Count == 0)
            return records;

        try
        {
            using var conn = OpenConnection();
            // Runs batches of at most 900 ids, keeping each command under SQLite's host-parameter
            // limit. Example: 2000 ids run as 900, 900 and 200.
            for (var offset = 0; offset < orderedIds.Count; offset += 900)
            {
                var batch = orderedIds.Skip(offset).Take(900).ToList();
                using var cmd = conn.CreateCommand();
                var parameterNames = new List<string>(batch.Count);
                for (var index = 0; index < batch.Count; index++)
                {
                    // Names restart at $id0 for each batch, because every batch builds a new
                    // command.
                    var parameter = "$id" + index;
                    parameterNames.Add(parameter);
                    cmd.Parameters.AddWithValue(parameter, batch[index]);
                }
                cmd.CommandText = $"SELECT {FileEventColumns}{(withComments ? ", " + CommentColumns : "")}\nFROM FileEvents AS FilteredEvents\nWHERE Id IN ({string.Join(",", parameterNames)});";
                var reader = cmd.ExecuteReader();
                try
                {
                    while (reader.Read())
                        records.Add(MapReaderToRecord(reader));
                }
                finally
                {
                    // The reader is disposed before the loop builds the next command on the same
                    // connection.
                    reader.Dispose();
                }
            }
        }
        catch (SqliteException ex)
        {
            ReportDatabaseError("QuaveNexAI couldn't load the checked entries from the database:\n\n" + ex.Message);
        }

        return records;
    }

    /// <summary>
    /// Maps each requested id to its 1-based DisplayRowNumber in the current filtered and sorted
    /// view. Ids that the filter removes, or that no longer exist, get no entry.
    /// </summary>
    public Dictionary<long, int> GetFileEventRowNumbers(IEnumerable<long> ids, string sortColumn, bool ascending, string? filterColumn = null, string? filterValue = null, string? agentFilter = null)
    {
        var orderedIds = ids.Distinct().ToList();
        var positions = new Dictionary<long, int>();
        if (orderedIds.Count == 0)
            return positions;

        try
        {
            using var conn = OpenConnection();
            for (var offset = 0; offset < orderedIds.Count; offset += 900)
            {
                var batch = orderedIds.Skip(offset).Take(900).ToList();
                using var cmd = conn.CreateCommand();
                var parameterNames = new List<string>(batch.Count);
                for (var index = 0; index < batch.Count; index++)
                {
                    var parameter = "$id" + index;
                    parameterNames.Add(parameter);
                    cmd.Parameters.AddWithValue(parameter, batch[index]);
                }

                // The full CTE is rebuilt and renumbered for each batch, so all batches see the
                // same numbering only if the table does not change between them.
                cmd.CommandText = BuildFileEventViewCte(sortColumn, ascending, filterColumn, filterValue, agentFilter)
                    + "\nSELECT Id, DisplayRowNumber\nFROM FilteredEvents\nWHERE Id IN (" + string.Join(",", parameterNames) + ");";
                AddFileEventViewParameters(cmd, filterValue, agentFilter);
                var reader = cmd.ExecuteReader();
                try
                {
                    while (reader.Read())
                        positions[reader.GetInt64(0)] = reader.GetInt32(1);
                }
                finally
                {
                    reader.Dispose();
                }
            }
        }
        catch (SqliteException ex)
        {
            ReportDatabaseError("QuaveNexAI couldn't determine the original grid positions:\n\n" + ex.Message);
        }

        return positions;
    }

    /// <summary>
    /// Always uses the CTE form, even when no filter is given. A null sort falls back to
    /// DetectedUtc.
    /// </summary>
    public HashSet<long> GetAllFileEventIds(string? filterColumn = null, string? filterValue = null,
        string? sortColumn = null, bool ascending = true, string? agentFilter = null)
    {
        var ids = new HashSet<long>();
        try
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = BuildFileEventViewCte(sortColumn ?? "DetectedUtc", ascending, filterColumn, filterValue, agentFilter)
                + "\nSELECT Id FROM FilteredEvents ORDER BY DisplayRowNumber;";
            AddFileEventViewParameters(cmd, filterValue, agentFilter);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                ids.Add(reader.GetInt64(0));
        }
        catch (SqliteException ex)
        {
            ReportDatabaseError("QuaveNexAI couldn't select all entries:\n\n" + ex.Message);
        }
        return ids;
    }

    /// <summary>
    /// Finds the first row after afterRowIndex (0-based) in the current view whose text matches
    /// searchText, and wraps to the first match from the top when none follows. It returns the id
    /// and a 0-based row index, or null when nothing matches or a query fails.
    /// </summary>
    public (long id, int rowIndex)? FindNextMatch(string searchText, string sortColumn, bool ascending, int afterRowIndex, string? filterColumn = null, string? filterValue = null, string? agentFilter = null)
    {
        try
        {
            // Unlike the filter value, searchText is not trimmed, and any % or _ in it acts as a
            // LIKE wildcard.
            var likeTerm = "%" + searchText + "%";
            using var conn = OpenConnection();

            // Static local function that reuses the caller's connection. It adds both the view's
            // filter parameters and $term, because the CTE and the search predicate each need
            // their own.
            static (long id, int rowIndex)? QueryMatch(SqliteConnection c, string predicate, bool paginateAfterIndex, string sort, bool asc, int afterIndex, string likeTerm, string filterCol, string? filterVal, string? agentFilt)
            {
                using var cmd = c.CreateCommand();
                var cte = BuildFileEventViewCte(sort, asc, filterCol, filterVal, agentFilt);
                cmd.CommandText = cte + "\nSELECT Id, DisplayRowNumber FROM FilteredEvents WHERE (" + predicate + ") ORDER BY DisplayRowNumber ASC LIMIT 1;";
                AddFileEventViewParameters(cmd, filterVal, agentFilt);
                cmd.Parameters.AddWithValue("$term", likeTerm);
                if (paginateAfterIndex)
                    cmd.Parameters.AddWithValue("$afterRowIndex", afterIndex);
                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                    return (reader.GetInt64(0), reader.GetInt32(1) - 1);
                return null;
            }

            // DisplayRowNumber - 1 > $afterRowIndex keeps only rows after the given one. Example:
            // afterRowIndex 4 allows DisplayRowNumber 6 and up. Matching the row number as text
            // means the term "12" also hits rows 112 and 120.
            const string searchPredicate = "DisplayRowNumber - 1 > $afterRowIndex AND (\n    CAST(DisplayRowNumber AS TEXT) LIKE $term\n    OR CAST(Id AS TEXT) LIKE $term\n    OR DetectedUtc LIKE $term\n    OR strftime('%Y-%m-%d %H:%M:%S', DetectedUtc) LIKE $term\n    OR strftime('%m/%d/%Y', DetectedUtc) LIKE $term\n    OR ChangeType LIKE $term\n    OR FileName LIKE $term\n    OR FullPath LIKE $term\n    OR Directory LIKE $term\n    OR CAST(SizeBytes AS TEXT) LIKE $term\n    OR Author LIKE $term\n    OR Extension LIKE $term\n    OR CreatedUtc LIKE $term\n    OR LastModifiedUtc LIKE $term\n    OR OldPath LIKE $term\n    OR CAST(RelatedEventId AS TEXT) LIKE $term\n    OR AgentName LIKE $term\n    OR ProcessName LIKE $term\n)";
            var match = QueryMatch(conn, searchPredicate, paginateAfterIndex: true, sortColumn, ascending, afterRowIndex, likeTerm, filterColumn ?? "", filterValue, agentFilter);
            if (match is null)
            {
                // Wrap-around pass with no position bound. It can return a row before
                // afterRowIndex, or the same row again.
                const string searchPredicateNoPagination = "(\n    CAST(DisplayRowNumber AS TEXT) LIKE $term\n    OR CAST(Id AS TEXT) LIKE $term\n    OR DetectedUtc LIKE $term\n    OR strftime('%Y-%m-%d %H:%M:%S', DetectedUtc) LIKE $term\n    OR strftime('%m/%d/%Y', DetectedUtc) LIKE $term\n    OR ChangeType LIKE $term\n    OR FileName LIKE $term\n    OR FullPath LIKE $term\n    OR Directory LIKE $term\n    OR CAST(SizeBytes AS TEXT) LIKE $term\n    OR Author LIKE $term\n    OR Extension LIKE $term\n    OR CreatedUtc LIKE $term\n    OR LastModifiedUtc LIKE $term\n    OR OldPath LIKE $term\n    OR CAST(RelatedEventId AS TEXT) LIKE $term\n    OR AgentName LIKE $term\n    OR ProcessName LIKE $term\n)";
                match = QueryMatch(conn, searchPredicateNoPagination, paginateAfterIndex: false, sortColumn, ascending, afterRowIndex, likeTerm, filterColumn ?? "", filterValue, agentFilter);
            }
            return match;
        }
        catch (SqliteException ex)
        {
            ReportDatabaseError("QuaveNexAI couldn't search the log:\n\n" + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Counts the events under the current filter that are newer than the event
    /// with the given id. Returns <c>null</c> when the filter needs row numbers
    /// (Item #), when the id is not found, or when the query fails.
    /// </summary>
    public int? CountFileEventsNewerThan(long id, string sortColumn,
        string? filterColumn = null, string? filterValue = null, string? agentFilter = null)
    {
        // The direct count below cannot express row-number filters, so those return null.
        if (FilterNeedsRowNumbers(filterColumn, filterValue))
            return null;
        try
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT DetectedUtc FROM FileEvents WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            // Returns null when no row has this id, or when its DetectedUtc is not read as a
            // string.
            if (cmd.ExecuteScalar() is not string detected)
                return null;
            var where = BuildDirectWhere(filterColumn, filterValue, agentFilter);
            // "Newer" means a higher Id when sorting by Id. For every other sort it means a later
            // DetectedUtc, with ties broken by Id. The ascending direction is not considered.
            var predicate = MapSortColumnToSqlColumn(sortColumn) == "Id"
                ? "Id > $id"
                : "(DetectedUtc > $detected OR (DetectedUtc = $detected AND Id > $id))";
            // The command is reused, so $id from the first query is still bound and is not added
            // again. An empty WHERE becomes "WHERE predicate"; otherwise the predicate is appended
            // with AND.
            cmd.CommandText = $"SELECT COUNT(*) FROM FileEvents {(where.Length == 0 ? "WHERE " : where + " AND ")}{predicate};";
            cmd.Parameters.AddWithValue("$detected", detected);
            AddFileEventViewParameters(cmd, filterValue, agentFilter);
            // COUNT(*) comes back as Int64, so Convert narrows it to int.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
        catch (SqliteException)
        {
            return null;
        }
    }

    /// <summary>
    /// Chooses the direct or CTE form with the same test as GetFileEventsPage, so the total agrees
    /// with the pages shown. Exceptions are not caught here.
    /// </summary>
    public int GetFileEventCount(string? filterColumn = null, string? filterValue = null, string? sortColumn = null, bool ascending = true, string? agentFilter = null)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = !FilterNeedsRowNumbers(filterColumn, filterValue)
            ? "SELECT COUNT(*) FROM FileEvents " + BuildDirectWhere(filterColumn, filterValue, agentFilter) + ";"
            : BuildFileEventViewCte(sortColumn ?? "DetectedUtc", ascending, filterColumn, filterValue, agentFilter)
              + "\nSELECT COUNT(*) FROM FilteredEvents;";
        AddFileEventViewParameters(cmd, filterValue, agentFilter);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Appends a <c>QuaveNex</c>-typed journal entry to the archive database.
    /// Reuses the existing <c>ChangeType</c>/<c>Directory</c>/<c>FileName</c> columns so
    /// journal rows display naturally in the grid alongside real file events.
    /// </summary>
    public bool LogJournalEvent(string eventName, string? details = null, string? author = null)
    {
        try
        {
            // Fields not set here keep their FileEventRecord defaults. Author falls back to the OS
            // user name. GetFileEventsAfter skips these rows because of their ChangeType.
            InsertFileEvent(new FileEventRecord
            {
                FileName = eventName,
                FullPath = string.Empty,
                Directory = details ?? string.Empty,
                Author = author ?? Environment.UserName,
                ChangeType = FileChangeType.QuaveNex,
                DetectedUtc = DateTime.UtcNow
            });
            return true;
        }
        catch (Exception)
        {
            // Any failure is swallowed, and the caller sees only false.
            return false;
        }
    }
}
