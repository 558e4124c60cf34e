/*
 * Keeps a most-recent-first list of strings per field key, saved as JSON in the user's application
 * data folder. Load reads the file once into a static cache that all later calls share. Get hands
 * out copies, while Remember and Forget change the cached lists and then rewrite the whole file
 * through Save. Read and write failures are swallowed, so history falls back to empty rather than
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace DriftGH
{
    /// <summary>
    /// Persistent per-field history backing the expression builder's history dropdowns.
    /// Shared grasshopper-wide rather than per-component.
    /// </summary>
    internal static class FieldHistoryStore
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DriftGH",
            "field_history.json");

        /// <summary>
        /// After an insert, a list of 13 is cut back by RemoveRange(12, 1), dropping the oldest
        /// entry.
        /// </summary>
        private const int MaxEntriesPerField = 12;

        // Process-lifetime in-memory cache; load once, write through on change.
        private static Dictionary<string, List<string>> _cache;

        private static Dictionary<string, List<string>> Load()
        {
            if (_cache != null)
            {
                return _cache;
            }
            try
            {
                if (File.Exists(FilePath))
                {
                    // A missing file, a failed read or a JSON null leaves _cache null, which the
                    // return below replaces with an empty map; the file is not read again.
                    _cache = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(FilePath));
                }
            }
            catch
            {
                // corrupt/unreadable history file: start fresh rather than crash the canvas.
            }
            return _cache ?? (_cache = new Dictionary<string, List<string>>());
        }

        private static void Save()
        {
            try
            {
                string dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // Serializes the entire map and overwrites the file; _cache is already set because
                // every caller goes through Load first.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(_cache));
            }
            catch
            {
                // best-effort persistence; losing one history entry is harmless.
            }
        }

        public static List<string> Get(string fieldKey)
        {
            // Returns a copy, so callers can't change the cached list.
            return Load().TryGetValue(fieldKey, out List<string> values)
                ? new List<string>(values)
                : new List<string>();
        }

        public static void Remember(string fieldKey, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }
            Dictionary<string, List<string>> map = Load();
            if (!map.TryGetValue(fieldKey, out List<string> values))
            {
                map[fieldKey] = values = new List<string>();
            }
            // Removing before inserting moves an existing value to the front without duplicating
            // it: [a, b, c] plus c gives [c, a, b].
            values.Remove(value);
            values.Insert(0, value);
            if (values.Count > MaxEntriesPerField)
            {
                values.RemoveRange(MaxEntriesPerField, values.Count - MaxEntriesPerField);
            }
            Save();
        }

        public static void Forget(string fieldKey, string value)
        {
            // Only rewrites the file when a value was actually removed.
            if (Load().TryGetValue(fieldKey, out List<string> values) && values.Remove(value))
            {
                Save();
            }
        }
    }
}
