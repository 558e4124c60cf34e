/*
 * Checks that the change tracker compares a document against a baseline snapshot. It reports edits
 * as added, modified or removed, with lock toggles counted as modifications. Objects marked as
 * synced drop out of later reports, while changes that are never marked keep being reported.
 */
using DriftGH;
using Grasshopper.Kernel;
using static Collab.Tests.DriftGrasshopper.Canvas;

namespace Collab.Tests.DriftGH;

public class RealtimeChangeTrackerTests
{
    [Fact]
    public void DetectChanges_ReportsAddedModifiedRemovedAndLockToggles()
    {
        var doc = new GH_Document();
        var modified = Slider(doc);
        var removed = Slider(doc);
        var locked = Slider(doc);
        var untouched = Panel(doc, modified);
        var tracker = new RealtimeChangeTracker();
        // The baseline holds the four objects that exist now, so only later edits count as
        // changes.
        tracker.ResetBaseline(doc);

        var added = Slider(doc);
        modified.CurrentValue = 9m;
        doc.RemoveObject(removed, false);
        locked.Locked = true;

        var changes = tracker.DetectChanges(doc);

        // Modified entries come first, then added, then removed, and the lock toggle is reported
        // as a plain modification.
        Assert.Equal(new[]
        {
            (RtChangeType.Modified, modified.InstanceGuid),
            (RtChangeType.Modified, locked.InstanceGuid),
            (RtChangeType.Added, added.InstanceGuid),
            (RtChangeType.Removed, removed.InstanceGuid),
        }, changes.Select(c => (c.ChangeType, c.ObjectGuid)));
        Assert.True(tracker.HasLockedChange(locked));
        Assert.False(tracker.HasLockedChange(untouched));
        // Passing a GUID in the exclusion set keeps that object out of the report.
        Assert.DoesNotContain(tracker.DetectChanges(doc, new HashSet<Guid> { locked.InstanceGuid }), c => c.ObjectGuid == locked.InstanceGuid);

        tracker.MarkLockedSynced(locked);
        tracker.MarkSynced(modified.InstanceGuid, modified);

        Assert.False(tracker.HasLockedChange(locked));
        // Only the modified and locked objects were marked synced, so the added and removed ones
        // are still reported.
        Assert.Equal(new[] { added.InstanceGuid, removed.InstanceGuid }, tracker.DetectChanges(doc).Select(c => c.ObjectGuid));
    }
}
