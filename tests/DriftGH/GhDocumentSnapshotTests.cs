/*
 * Tests GhDocumentSnapshot's conversions between Grasshopper documents, files and per-object XML.
 * They cover a file round trip, applying a remote object's XML onto an existing object, applying a
 * move alone, the locked-change marker, and XML that cannot be deserialized. Remote objects are
 * built with Copy, which keeps the instance id, so the applied XML refers to the object already on
 * the canvas.
 */
using System.Drawing;
using DriftGH;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using static Collab.Tests.DriftGrasshopper.Canvas;
using static Collab.Tests.DriftGH.Wire;

namespace Collab.Tests.DriftGH;

public class GhDocumentSnapshotTests
{
    [Fact]
    public void SaveAndLoad_KeepsObjectsAndWires()
    {
        var doc = new GH_Document();
        var x = Slider(doc, 3m);
        var add = Addition(doc);
        add.Params.Input[0].AddSource(x);
        // The panel has two sources in a set order, the adder output then the slider, and the
        // loaded order is checked below.
        var panel = Panel(doc, add.Params.Output[0], x);
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "def.ghx");

        GhDocumentSnapshot.SaveToFile(doc, path);
        var loaded = GhDocumentSnapshot.LoadFromFile(path);

        // Objects come back in the same order with the same instance ids.
        Assert.Equal(doc.Objects.Select(o => o.InstanceGuid), loaded.Objects.Select(o => o.InstanceGuid));
        var loadedX = (GH_NumberSlider)loaded.FindObject(x.InstanceGuid, true)!;
        var loadedAdd = (IGH_Component)loaded.FindObject(add.InstanceGuid, true)!;
        Assert.Equal(3m, loadedX.CurrentValue);
        // Assert.Same shows the loaded wire points at the loaded slider object itself.
        Assert.Same(loadedX, Assert.Single(loadedAdd.Params.Input[0].Sources));
        Assert.Equal(new IGH_Param[] { loadedAdd.Params.Output[0], loadedX }, ((IGH_Param)loaded.FindObject(panel.InstanceGuid, true)!).Sources);
        // A missing file yields null rather than an exception.
        Assert.Null(GhDocumentSnapshot.LoadFromFile(path + ".missing"));
    }

    [Fact]
    public void ApplyObjectXmlInPlace_UpdatesTheObjectAndKeepsItsRecipients()
    {
        var doc = new GH_Document();
        var x = Slider(doc, 1m);
        var panel = Panel(doc, x);
        var remote = Copy(x);
        remote.CurrentValue = 5m;
        remote.NickName = "width";

        // The update happens in place: x keeps its identity, so the panel's wire to it survives.
        GhDocumentSnapshot.ApplyObjectXmlInPlace(doc, x, GhDocumentSnapshot.SerializeObject(remote));

        Assert.Equal((5m, "width"), (x.CurrentValue, x.NickName));
        Assert.Same(x, doc.FindObject(remote.InstanceGuid, true));
        Assert.Same(x, Assert.Single(panel.Sources));
    }

    [Fact]
    public void TryApplyPositionOnly_MovesOnlyWhenNothingElseChanged()
    {
        var doc = new GH_Document();
        var x = Slider(doc, 1m);
        var moved = Copy(x);
        moved.Attributes.Pivot = new PointF(40, 50);
        var changed = Copy(moved);
        changed.CurrentValue = 2m;

        // changed differs in value as well as position, so the call refuses and x stays where it
        // was.
        Assert.False(GhDocumentSnapshot.TryApplyPositionOnly(doc, x, GhDocumentSnapshot.SerializeObject(changed)));
        Assert.Equal(PointF.Empty, x.Attributes.Pivot);
        Assert.True(GhDocumentSnapshot.TryApplyPositionOnly(doc, x, GhDocumentSnapshot.SerializeObject(moved)));
        Assert.Equal(new PointF(40, 50), x.Attributes.Pivot);
        // Input that is not XML returns false instead of throwing.
        Assert.False(GhDocumentSnapshot.TryApplyPositionOnly(doc, x, "not xml"));

        // Moving a wired panel must not break the wire, so x still has exactly one recipient.
        var panel = Panel(doc, x);
        var movedPanel = Copy(panel);
        movedPanel.Attributes.Pivot = new PointF(1, 2);
        Assert.True(GhDocumentSnapshot.TryApplyPositionOnly(doc, panel, GhDocumentSnapshot.SerializeObject(movedPanel)));
        Assert.Same(panel, Assert.Single(x.Recipients));
    }

    [Fact]
    public void LockedChange_IsReadBackForItsOwnObjectOnly()
    {
        var doc = new GH_Document();
        var x = Slider(doc);
        var locked = Copy(x);
        locked.Locked = true;
        // The marker differs from plain object XML. Reading ordinary object XML as a marker
        // returns false, and reading a marker for a different object id throws.
        var marker = GhDocumentSnapshot.SerializeLockedChange(locked);

        Assert.True(GhDocumentSnapshot.TryReadLockedChange(marker, x.InstanceGuid, out var isLocked));
        Assert.True(isLocked);
        Assert.False(GhDocumentSnapshot.TryReadLockedChange(GhDocumentSnapshot.SerializeObject(locked), x.InstanceGuid, out _));
        Assert.Throws<InvalidOperationException>(() => GhDocumentSnapshot.TryReadLockedChange(marker, Guid.NewGuid(), out _));
    }

    [Fact]
    public void DeserializeObject_RejectsXmlItCannotBuildFrom()
    {
        // Swaps the panel's type id for a random one so that no object type matches on load.
        var unknownType = GhDocumentSnapshot.SerializeObject(new GH_Panel()).Replace(new GH_Panel().ComponentGuid.ToString(), Guid.NewGuid().ToString());

        // An empty string means no object and returns null. Truncated XML, a root with no object,
        // or an unknown type throws.
        Assert.Null(GhDocumentSnapshot.DeserializeObject(""));
        Assert.Throws<InvalidOperationException>(() => GhDocumentSnapshot.DeserializeObject("<Archive"));
        Assert.Throws<InvalidOperationException>(() => GhDocumentSnapshot.DeserializeObject("<Archive name=\"Root\" />"));
        Assert.Throws<InvalidOperationException>(() => GhDocumentSnapshot.DeserializeObject(unknownType));
    }
}
