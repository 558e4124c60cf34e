/*
 * Checks that CollaborationUndoHistory.Invalidate removes each undo record that involves any of
 * the given instance ids, keeps the rest, and returns how many records it removed.
 */
using DriftGH;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Undo.Actions;
using static Collab.Tests.DriftGrasshopper.Canvas;

namespace Collab.Tests.DriftGH;

public class CollaborationUndoHistoryTests
{
    [Fact]
    public void Invalidate_DropsOnlyTheStepsThatTouchAChangedObject()
    {
        var doc = new GH_Document();
        var changed = Slider(doc);
        var other = Slider(doc);
        var panel = Panel(doc, changed);
        var add = Addition(doc);
        var undo = doc.UndoServer;
        undo.PushUndoRecord("Move", new GH_GenericObjectAction(changed));
        var keep = undo.PushUndoRecord("Add", new GH_AddObjectAction(other));
        undo.PushUndoRecord("Wire", new GH_WireAction(panel));
        undo.PushUndoRecord("Remove", new GH_RemoveObjectAction(add));

        // The ids hit three records: the move of changed, the wire record on the panel whose
        // source is changed, and the removal of add, whose input param is listed. The Add record
        // for the other slider survives.
        var removed = CollaborationUndoHistory.Invalidate(doc, new[] { changed.InstanceGuid, add.Params.Input[1].InstanceGuid });

        Assert.Equal(3, removed);
        Assert.Equal(new[] { keep }, undo.UndoGuids);
        // An id that no record involves removes nothing and returns 0.
        Assert.Equal(0, CollaborationUndoHistory.Invalidate(doc, new[] { Guid.Empty }));
    }
}
