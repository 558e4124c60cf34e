/*
 * Tracks per-object drift in a Grasshopper document against a recorded baseline, using three maps
 * keyed by instance guid: comparison XML, full XML and the locked flag. ResetBaseline rebuilds all
 * three maps from a document. The Mark methods update single entries after a change has been sent
 * or received, so the next poll does not report that change again. DetectChanges never writes
 * these maps, so callers must mark each reported change or it recurs on every poll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;

namespace DriftGH;

/// <summary>
/// Detects ADDED / MODIFIED / REMOVED objects between polls by diffing
/// every object's serialized XML against a captured baseline.
///
/// Full re-serialize and plain string compare per object every poll.
/// </summary>
internal class RealtimeChangeTracker
{
    /// <summary>
    /// Rebuilds all three maps from the document. A null document leaves them empty, so every
    /// object in a document polled later reports as Added.
    /// </summary>
    public void ResetBaseline(GH_Document doc)
    {
        _baseline = Snapshot(doc);
        // _lastKnownGoodXml is replaced, while the readonly _lockedBaseline is cleared in place;
        // both are empty before the loop refills them.
        _lastKnownGoodXml = new Dictionary<Guid, string>();
        _lockedBaseline.Clear();
        if (doc is null) return;
        foreach (KeyValuePair<Guid, IGH_DocumentObject> pair in GhDocumentSnapshot.IndexByGuid(doc))
        {
            _lastKnownGoodXml[pair.Key] = GhDocumentSnapshot.SerializeObject(pair.Value);
            // Objects that are not IGH_ActiveObject are recorded as unlocked.
            _lockedBaseline[pair.Key] = (pair.Value as IGH_ActiveObject)?.Locked ?? false;
        }
    }
    public void MarkSynced(Guid guid, IGH_DocumentObject obj)
    {
        _baseline[guid] = GhDocumentSnapshot.SerializeObjectForComparison(obj);
        _lastKnownGoodXml[guid] = GhDocumentSnapshot.SerializeObject(obj);
        _lockedBaseline[guid] = (obj as IGH_ActiveObject)?.Locked ?? false;
    }

    /// <summary>
    /// Returns false for objects that are not IGH_ActiveObject or have no recorded lock state, so
    /// untracked objects never report a lock change.
    /// </summary>
    public bool HasLockedChange(IGH_DocumentObject obj)
    {
        if (obj is not IGH_ActiveObject activeObject || !_lockedBaseline.TryGetValue(obj.InstanceGuid, out bool lastLocked)) return false;
        return lastLocked != activeObject.Locked;
    }

    /// <summary>Mirror the remote op effect for an in-flight semantic edit without mistaking the echo for a second local edit.</summary>
    public void MarkSemanticSynced(Guid guid, IGH_DocumentObject obj)
    {
        // With no pending lock difference, the live object can be snapshotted as is.
        if (!HasLockedChange(obj))
        {
            MarkSynced(guid, obj);
            return;
        }

        // A semantic XML touch may carry a stale lock state captured before our own lock op landed.
        HashSet<Guid> ownedParamGuids = new(GhDocumentSnapshot.EnumerateParams(obj).Select(param => param.InstanceGuid)) { guid };
        // Reads the lock flags for those guids from the previously stored full XML for this guid.
        IReadOnlyDictionary<Guid, bool> unrelatedLockedStates = GhDocumentSnapshot.ReadOwnedLockedStates(_lastKnownGoodXml[guid], ownedParamGuids);
        // Writes the old lock flags over the fresh serialization, so both XML baselines keep the
        // prior lock state. _lockedBaseline is left untouched, so HasLockedChange still reports
        // the difference afterwards.
        _baseline[guid] = GhDocumentSnapshot.WithLockedState(GhDocumentSnapshot.SerializeObjectForComparison(obj), unrelatedLockedStates);
        _lastKnownGoodXml[guid] = GhDocumentSnapshot.WithLockedState(GhDocumentSnapshot.SerializeObject(obj), unrelatedLockedStates);
    }
    /// <summary>
    /// Patches only the lock flags of the object and its params into whichever stored XML exists,
    /// leaving other content as last recorded, so a later content edit still shows as Modified.
    /// </summary>
    public void MarkLockedSynced(IGH_ActiveObject obj)
    {
        Guid guid = obj.InstanceGuid;
        Dictionary<Guid, bool> lockedStates = GhDocumentSnapshot.EnumerateParams(obj).ToDictionary(p => p.InstanceGuid, p => p.Locked);
        lockedStates[guid] = obj.Locked;
        if (_baseline.TryGetValue(guid, out string? comparisonXml)) _baseline[guid] = GhDocumentSnapshot.WithLockedState(comparisonXml, lockedStates);
        if (_lastKnownGoodXml.TryGetValue(guid, out string? fullXml)) _lastKnownGoodXml[guid] = GhDocumentSnapshot.WithLockedState(fullXml, lockedStates);
        _lockedBaseline[guid] = obj.Locked;
    }
    /// <summary>
    /// Returns true both for objects with no baseline entry and for ones whose comparison XML
    /// differs.
    /// </summary>
    public bool HasContentChange(IGH_DocumentObject obj)
    {
        return !_baseline.TryGetValue(obj.InstanceGuid, out string? comparisonXml)
            || comparisonXml != GhDocumentSnapshot.SerializeObjectForComparison(obj);
    }
    /// <summary>
    /// Stores the given XML without serializing a live object. The lock flag is parsed from the
    /// full XML, not the comparison XML.
    /// </summary>
    public void MarkSyncedFromXml(Guid guid, string comparisonXml, string fullXml)
    {
        bool locked = GhDocumentSnapshot.ReadLockedState(fullXml);
        _baseline[guid] = comparisonXml;
        _lastKnownGoodXml[guid] = fullXml;
        _lockedBaseline[guid] = locked;
    }
    public void MarkRemoved(Guid guid)
    {
        _baseline.Remove(guid);
        _lastKnownGoodXml.Remove(guid);
        _lockedBaseline.Remove(guid);
    }

    public bool TryGetLastKnownGoodXml(Guid guid, out string xml)
    {
        // On a miss, xml comes back null despite its non-nullable type.
        return _lastKnownGoodXml.TryGetValue(guid, out xml!);
    }

    /// <summary>
    /// Example: with baseline {A, B} and document {B, C} where B was edited, the first loop gives
    /// Modified B and Added C, and the second gives Removed A. Added and Modified entries always
    /// precede Removed ones.
    /// </summary>
    public List<RtChange> DetectChanges(GH_Document? doc, ISet<Guid>? skipContentCompare = null)
    {
        List<RtChange> changes = new();
        if (doc is null) return changes;

        Dictionary<Guid, IGH_DocumentObject> idx = GhDocumentSnapshot.IndexByGuid(doc);

        foreach (KeyValuePair<Guid, IGH_DocumentObject> pair in idx)
        {
            // A guid in skipContentCompare still reports Added when it is missing from the
            // baseline; the set only suppresses the Modified check.
            if (!_baseline.ContainsKey(pair.Key))
            {
                changes.Add(new RtChange
                {
                    ChangeType = RtChangeType.Added,
                    ObjectGuid = pair.Key,
                    Object = pair.Value,
                });
            }
            else if (skipContentCompare != null && skipContentCompare.Contains(pair.Key))
            {
                // Lock/unlock only: package update carries full XML (content may already match).
            }
            else if (GhDocumentSnapshot.SerializeObjectForComparison(pair.Value) != _baseline[pair.Key])
            {
                changes.Add(new RtChange
                {
                    ChangeType = RtChangeType.Modified,
                    ObjectGuid = pair.Key,
                    Object = pair.Value,
                });
            }
        }

        // Removed entries carry a null Object because the document no longer holds it.
        foreach (Guid g in _baseline.Keys)
        {
            if (!idx.ContainsKey(g))
            {
                changes.Add(new RtChange
                {
                    ChangeType = RtChangeType.Removed,
                    ObjectGuid = g,
                    Object = null,
                });
            }
        }

        return changes;
    }

    /// <summary>
    /// Builds only the comparison form; the full XML and lock maps are filled separately by
    /// ResetBaseline.
    /// </summary>
    private static Dictionary<Guid, string> Snapshot(GH_Document? doc)
    {
        Dictionary<Guid, string> outp = new();
        if (doc is null) return outp;
        foreach (KeyValuePair<Guid, IGH_DocumentObject> pair in GhDocumentSnapshot.IndexByGuid(doc))
        {
            outp[pair.Key] = GhDocumentSnapshot.SerializeObjectForComparison(pair.Value);
        }
        return outp;
    }

    private Dictionary<Guid, string> _baseline = new();
    private Dictionary<Guid, string> _lastKnownGoodXml = new();
    private readonly Dictionary<Guid, bool> _lockedBaseline = new();
}
