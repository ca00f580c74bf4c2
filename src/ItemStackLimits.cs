/*
 * Looks up a per-item stack count from free text made of bracketed "[key: number]" tokens, where a
 * key is either an item ID or an item name. Parsed tokens sit in a shared list guarded by one lock
 * and are rebuilt only when the text differs from the previous call, so repeated lookups with the
 * same text skip the regex. Null text yields no entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace lordaTix
{
    internal static class ItemStackLimits
    {
        private static readonly object gate = new object();
        private static readonly Regex pattern = new Regex(@"\[([^\[\]]+):\s*([0-9]+)\s*\]");
        private static string cached;
        private static readonly List<Entry> entries = new List<Entry>();
        private struct Entry { internal string key; internal int stacks; }
        internal static bool TryGet(string text, ItemProto item, out int stacks)
        {
            stacks = 0;
            if (item == null) return false;
            lock (gate)
            {
                if (cached != text)
                {
                    cached = text;
                    entries.Clear();
                    foreach (Match match in pattern.Matches(text ?? ""))
                    {
                        int value;
                        // NumberStyles.None accepts digits only, so signs are rejected; values
                        // above 1,000,000 or too large for int are dropped.
                        if (!int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out value) || value > 1000000) continue;
                        string key = match.Groups[1].Value.Trim();
                        if (key.Length > 0) entries.Add(new Entry { key = key, stacks = value });
                    }
                }
                bool found = false;
                foreach (Entry entry in entries)
                {
                    int id;
                    // Every entry is checked and the last match wins: with "[7: 5] [gear: 20]", an
                    // item with ID 7 named Gear gets 20.
                    bool match = int.TryParse(entry.key, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) ? id == item.ID : string.Equals(entry.key, item.name, StringComparison.OrdinalIgnoreCase) || string.Equals(entry.key, item.Name, StringComparison.OrdinalIgnoreCase);
                    if (match) { stacks = entry.stacks; found = true; }
                }
                return found;
            }
        }
    }
}
