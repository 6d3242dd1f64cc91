/*
 * Tests the database queries behind the activity grid against the shared Db: paging, sorting,
 * column filters, agent filters, find-next, comments stored as linked rows, the Item # filter and
 * loading rows by id. Each test makes a fresh folder and filters on Location with it, so rows left
 * by other tests stay out of the counts.
 */
using QuaveNex.Data;
using QuaveNex.Models;
using static QuaveNex.Tests.TestDatabase;

namespace QuaveNex.Tests;

/// <summary>The activity log as the grid reads it: pages, sorts, filters, find and comments.</summary>
public class ActivityLogTests
{
    [Fact]
    public void Events_come_back_paged_sorted_filtered_and_found_as_the_grid_asks()
    {
        var root = NewFolder();
        var t0 = DateTime.UtcNow;
        // The detection times are t0, t0+1s and t0+2s for b.txt, a.txt and c.md, so sorting by
        // name and sorting by time give different orders.
        var records = new[] { "b.txt", "a.txt", "c.md" }
            .Select((name, i) => Change(Path.Combine(root, name), FileChangeType.Created, t0.AddSeconds(i)))
            .ToList();
        records[2].AgentName = "Agent " + root;
        Assert.Equal(3, Db.InsertFileEvents(records));

        var byName = Db.GetFileEventsPage("FileName", true, 0, 10, "Location", root);
        Assert.Equal(["a.txt", "b.txt", "c.md"], byName.Select(r => r.FileName));
        // Times stored as UTC come back as the same UTC instant.
        Assert.Equal(DateTimeKind.Utc, byName[0].DetectedUtc.Kind);
        Assert.Equal(t0.AddSeconds(1), byName[0].DetectedUtc);

        // Newest first, the order is c.md, a.txt, b.txt, so page 1 with a page size of 1 skips one
        // row and keeps a.txt.
        var secondNewest = Db.GetFileEventsPage("DetectedUtc", false, 1, 1, "Location", root);
        Assert.Equal("a.txt", Assert.Single(secondNewest).FileName);
        Assert.Equal(3, Db.GetFileEventCount("Location", root));
        // Only c.md has an agent name. Any keeps it alone, None keeps the other two, and naming
        // that agent picks c.md again.
        Assert.Equal("c.md", Assert.Single(Db.GetFileEventsPage("Id", true, 0, 10, "Location", root, AgentFilter.Any)).FileName);
        Assert.Equal(2, Db.GetFileEventCount("Location", root, agentFilter: AgentFilter.None));
        Assert.Equal("c.md", Assert.Single(Db.GetFileEventsPage("Id", true, 0, 10, "Location", root, records[2].AgentName)).FileName);

        // Find moves past the current row, and wraps around to the top when nothing follows.
        Assert.Equal((records[0].Id, 1), Db.FindNextMatch("b.tx", "FileName", true, 0, "Location", root));
        // Sorted by name, b.txt is row 1. From row 0 the next match is row 1, and starting from
        // row 1 the search comes round to that same row.
        Assert.Equal((records[0].Id, 1), Db.FindNextMatch("b.tx", "FileName", true, 1, "Location", root));
    }

    [Fact]
    public void A_comment_is_added_edited_and_deleted_on_its_event()
    {
        var root = NewFolder();
        var target = Change(Path.Combine(root, "a.txt"), FileChangeType.Modified, DateTime.UtcNow);
        Db.InsertFileEvent(target);
        // A comment is itself a log row. Its text is in Directory, it points at its event through
        // RelatedEventId, and it has the .fscomment extension and the QuaveNex change type.
        var comment = new FileEventRecord
        {
            FileName = "Why", FullPath = target.FullPath, Directory = "first note", Extension = ".fscomment",
            RelatedEventId = target.Id, ChangeType = FileChangeType.QuaveNex, DetectedUtc = DateTime.UtcNow,
        };
        Db.InsertFileEvent(comment);

        FileEventRecord Shown() => Db.GetFileEventsPage("Id", true, 0, 10, "Location", root).Single(r => r.Id == target.Id);
        // The comment flag and preview appear on the commented event's own row, which Shown
        // selects by the target's Id.
        Assert.True(Shown().HasComment);
        Assert.Equal("first note", Shown().CommentPreview);

        Db.UpdateComment(comment.Id, "Why", "second note");
        Assert.Equal("second note", Shown().CommentPreview);
        Assert.True(Db.GetFileEventsByIds([target.Id], withComments: true).Single().HasComment);

        // DeleteComment returns the number of rows removed: 1 here, and 0 further down for a row
        // that is not a comment.
        Assert.Equal(1, Db.DeleteComment(comment.Id));
        Assert.False(Shown().HasComment);
        // A plain log row is never taken for a comment.
        Assert.Throws<InvalidOperationException>(() => Db.UpdateComment(target.Id, "x", "y"));
        Assert.Equal(0, Db.DeleteComment(target.Id));
    }

    [Fact]
    public void A_filter_on_the_item_number_counts_rows_in_the_whole_sorted_log()
    {
        var root = NewFolder();
        Db.InsertFileEvents([Change(Path.Combine(root, "x.txt"), FileChangeType.Created, DateTime.UtcNow)]);
        var total = Db.GetFileEventCount();

        // Item # is the row's place in the whole log, newest last when sorted by Id.
        var last = Db.GetFileEventsPage("Id", true, 0, 10, "Item #", total.ToString());
        Assert.Contains(last, r => r.FullPath == Path.Combine(root, "x.txt"));
        // The count takes the same sort column and direction as the page, because an item number
        // is a position in a sorted order.
        Assert.Equal(Db.GetFileEventCount("Item #", total.ToString(), "Id", true), last.Count);
    }

    [Fact]
    public void Checked_rows_beyond_one_statements_parameter_limit_are_all_loaded()
    {
        var root = NewFolder();
        var records = Enumerable.Range(0, 950).Select(i => Change(Path.Combine(root, $"{i}"), FileChangeType.Created, DateTime.UtcNow)).ToList();
        Db.InsertFileEvents(records);

        // 951 ids are passed, with the first one repeated, and 950 rows come back: one for each
        // distinct id.
        Assert.Equal(950, Db.GetFileEventsByIds(records.Select(r => r.Id).Append(records[0].Id)).Count);
    }
}
