/*
 * Removes undo and redo records affected by objects changed outside the local session. Invalidate
 * first widens the changed IDs to cover whole components: if a component or any of its parameters
 * changed, all of them count. It then checks every undo and redo record and removes those with a
 * conflicting action. Records are read through reflection on Grasshopper's non-public FindRecord
 * method and action fields. Anything that cannot be read or recognised counts as a conflict, so
 * uncertainty removes records rather than keeping them. Invalidate returns the number of records
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Undo;
using Grasshopper.Kernel.Undo.Actions;

namespace DriftGH;

/// <summary>
/// Keeps the user's local Grasshopper undo history coherent after external graph
/// edits by removing undo/redo records that touch the changed objects.
/// </summary>
internal static class CollaborationUndoHistory
{
    /// <summary>
    /// Each use adds DeclaredOnly and walks base types, so non-public fields declared on base
    /// classes are also reached.
    /// </summary>
    private const BindingFlags InstanceFields = BindingFlags.Instance |
                                                BindingFlags.Public |
                                                BindingFlags.NonPublic;

    /// <summary>
    /// This lookup is resolved once. If the method is absent it is null, LookupRecord returns null,
    /// and every record is then removed.
    /// </summary>
    private static readonly MethodInfo FindRecord =
        typeof(GH_UndoServer).GetMethod(
            "FindRecord",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    internal static int Invalidate(GH_Document doc, IEnumerable<Guid> changedIds)
    {
        var undo = doc.UndoServer;
        if (undo.UndoCount == 0 && undo.RedoCount == 0) return 0;

        var affected = new HashSet<Guid>(changedIds);
        // Guid.Empty is dropped so that actions with an unset ID are not treated as matches. With
        // nothing left, there is nothing to invalidate.
        affected.Remove(Guid.Empty);
        if (affected.Count == 0) return 0;

        // Example: if only one output parameter's ID changed, the component's ID and all its input
        // and output parameter IDs join the set, so an undo on a sibling input also conflicts.
        foreach (var comp in doc.Objects.OfType<IGH_Component>())
        {
            var slots = comp.Params.Input.Concat(comp.Params.Output).ToList();
            if (!affected.Contains(comp.InstanceGuid) &&
                !slots.Any(p => affected.Contains(p.InstanceGuid))) continue;
            affected.Add(comp.InstanceGuid);
            foreach (var p in slots) affected.Add(p.InstanceGuid);
        }

        int invalidated = 0;
        // The array snapshot keeps removal from disturbing the enumeration, and Distinct checks an
        // ID shared by both lists only once.
        foreach (var id in undo.UndoGuids.Concat(undo.RedoGuids).Distinct().ToArray())
        {
            var record = LookupRecord(undo, id);
            // A record is kept only when it was found and none of its actions conflict. A record
            // that cannot be looked up is removed.
            if (record is not null &&
                !record.Actions.Any(action => Conflicts(action, affected))) continue;
            if (undo.RemoveRecord(id)) invalidated++;
        }
        return invalidated;
    }

    /// <summary>
    /// Reflection failures while invoking the lookup become null instead of propagating.
    /// </summary>
    private static GH_UndoRecord LookupRecord(GH_UndoServer server, Guid id)
    {
        try
        {
            return FindRecord?.Invoke(server, new object[] { id }) as GH_UndoRecord;
        }
        catch (TargetInvocationException)
        {
            return null;
        }
        catch (MemberAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns false only when the action is provably unrelated. It returns true for a null action,
    /// a type from outside Grasshopper's undo assembly, any kind other than the five listed, or a
    /// missing or non-Guid ID field.
    /// </summary>
    private static bool Conflicts(IGH_UndoAction action, HashSet<Guid> affected)
    {
        if (action == null) return true;

        var type = action.GetType();
        if (type.Assembly != typeof(GH_UndoAction).Assembly) return true;

        if (action is not GH_ObjectUndoAction and
            not GH_AddObjectAction and
            not GH_RemoveObjectAction and
            not GH_GenericObjectAction and
            not GH_WireAction) return true;

        // Wire actions carry their parameter ID in m_param, while the other kinds use m_object_id.
        var field = FindField(type, action is GH_WireAction ? "m_param" : "m_object_id");
        if (field == null || field.FieldType != typeof(Guid)) return true;

        try
        {
            var id = (Guid)field.GetValue(action)!;
            if (id == Guid.Empty || affected.Contains(id)) return true;

            // Even when the action's own object is unaffected, any wire diagram it holds conflicts
            // if a recorded wire's source or target parameter is in the set.
            for (var current = type; current != null; current = current.BaseType)
            {
                foreach (var diagramField in current.GetFields(BindingFlags.DeclaredOnly | InstanceFields))
                {
                    if (diagramField.FieldType != typeof(GH_WireTopologyDiagram)) continue;
                    if (diagramField.GetValue(action) is not GH_WireTopologyDiagram diagram) continue;
                    foreach (var wire in (List<GH_WireTopology>)diagram)
                    {
                        if (affected.Contains(wire.SourceParameterID) ||
                            affected.Contains(wire.TargetParameterID)) return true;
                    }
                }
            }
            return false;
        }
        catch (MemberAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// Walks from the type up through its base types and returns the first field of that name. Each
    /// level is searched separately because DeclaredOnly sees only one class at a time.
    /// </summary>
    private static FieldInfo FindField(Type type, string name)
    {
        for (var current = type; current != null; current = current.BaseType)
        {
            var field = current.GetField(
                name,
                BindingFlags.DeclaredOnly | InstanceFields);
            if (field != null) return field;
        }
        return null;
    }
}
