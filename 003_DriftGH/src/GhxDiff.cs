/*
 * Compares two Grasshopper documents object by object, using the lookups that
 * GhDocumentSnapshot.IndexByGuid builds for each side. Keys found only in the new index become
 * Added entries and keys found only in the old index become Removed entries. Keys on both sides
 * are compared through their serialized text, position included, and any difference becomes a
 * Modified entry. DisplayName supplies the label for every entry.
 */
using System.Collections.Generic;
using Grasshopper.Kernel;

namespace DriftGH
{
    /// <summary>
    /// These are the only three kinds of change that Compare produces.
    /// </summary>
    internal enum GhxChangeType
    {
        Added,
        Removed,
        Modified
    }

    internal class GhxDiffEntry
    {
        public GhxChangeType ChangeType { get; set; }
        public string DisplayName { get; set; }
    }

    internal static class GhxDiff
    {
        public static List<GhxDiffEntry> Compare(GH_Document oldDoc, GH_Document newDoc)
        {
            var results = new List<GhxDiffEntry>();
            var oldIndex = GhDocumentSnapshot.IndexByGuid(oldDoc);
            var newIndex = GhDocumentSnapshot.IndexByGuid(newDoc);

            foreach (var kvp in newIndex)
            {
                // First pass: only the new side is walked here, so every Added entry comes before
                // any Removed or Modified entry in the result.
                if (!oldIndex.ContainsKey(kvp.Key))
                {
                    results.Add(new GhxDiffEntry
                    {
                        ChangeType = GhxChangeType.Added,
                        DisplayName = DisplayName(kvp.Value)
                    });
                }
            }

            foreach (var kvp in oldIndex)
            {
                if (!newIndex.TryGetValue(kvp.Key, out var newObj))
                {
                    results.Add(new GhxDiffEntry
                    {
                        ChangeType = GhxChangeType.Removed,
                        DisplayName = DisplayName(kvp.Value)
                    });
                    // Skipping ahead matters because newObj has no value for a removed key, so it
                    // must not reach the serialization below.
                    continue;
                }

                // Same GUID, but did the definition change? Compare a stable
                // serialization of both — anything that differs (name, nick,
                // position, data) counts as a modification.
                var oldXml = GhDocumentSnapshot.SerializeObjectForComparison(kvp.Value, includePosition: true);
                var newXml = GhDocumentSnapshot.SerializeObjectForComparison(newObj, includePosition: true);
                // This is plain string inequality, so any difference at all in the serialized
                // text, even whitespace, is reported as Modified.
                if (oldXml != newXml)
                {
                    results.Add(new GhxDiffEntry
                    {
                        ChangeType = GhxChangeType.Modified,
                        DisplayName = DisplayName(newObj)
                    });
                }
            }

            // Added entries come first, in new-index order, followed by Removed and Modified
            // entries mixed together in old-index order.
            return results;
        }

        private static string DisplayName(IGH_DocumentObject obj)
        {
            // Prefer Name "NickName" when a differing nickname is set, so a renamed
            // component is recognizable in the list.
            if (obj is IGH_ActiveObject active && !string.IsNullOrEmpty(active.NickName) && active.NickName != obj.Name)
            {
                // For example, Name "Addition" with NickName "Sum" gives Addition "Sum". Objects
                // that are not active objects, or whose nickname is empty or equal to Name, fall
                // through to the bare Name.
                return $"{obj.Name} \"{active.NickName}\"";
            }
            return obj.Name;
        }
    }
}
