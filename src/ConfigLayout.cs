/*
 * Reorders the key entries inside the "[5 - Wisplight]" section of a config file to follow a fixed
 * list of known keys, leaving other sections untouched. The section is read as blocks, each a key
 * line plus the comment and blank lines above it, so descriptions move with their key; the file is
 * rewritten only when the order changes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MistlandsControl
{
    internal static class ConfigLayout
    {
        // Rewrite the section to our display order.
        internal static void OrderWisplight(string path)
        {
            if (!File.Exists(path))
                return;

            List<string> lines = new List<string>(File.ReadAllLines(path));
            int start = lines.FindIndex(
                (string line) => { return line.Trim() == "[5 - Wisplight]"; });
            if (start < 0)
                return;

            // The section ends at the next line that starts with "[" after leading whitespace, or
            // at the end of the file.
            int end = start + 1;
            while (end < lines.Count &&
                   !lines[end].TrimStart().StartsWith("[", StringComparison.Ordinal))
                end++;

            string[] known = new string[] {
                "Enable Section", "Level 2 Title", "Level 2 Description",
                "Level 2 Recipe", "Level 3 Title", "Level 3 Description",
                "Level 3 Recipe"
            };
            List<KeyValuePair<int, List<string>>> entries =
                new List<KeyValuePair<int, List<string>>>();
            List<string> block = new List<string>();

            for (int i = start + 1; i < end; i++)
            {
                string line = lines[i];
                block.Add(line);
                int split = line.IndexOf('=');
                if (split < 0 || line.TrimStart().StartsWith("#", StringComparison.Ordinal))
                    continue;

                // Keys outside the known list all get rank 7 (known.Length), so they sort after
                // every known key.
                int rank = Array.IndexOf(known, line.Substring(0, split).Trim());
                entries.Add(new KeyValuePair<int, List<string>>(
                    rank < 0 ? known.Length : rank, block));
                block = new List<string>();
            }

            // An already ordered section returns here without writing, so the file is left as it
            // was.
            bool sorted = true;
            for (int i = 1; i < entries.Count; i++)
            {
                if (entries[i - 1].Key > entries[i].Key)
                    sorted = false;
            }
            if (sorted)
                return;

            entries.Sort((
                KeyValuePair<int, List<string>> left,
                KeyValuePair<int, List<string>> right) =>
            {
                return left.Key.CompareTo(right.Key);
            });

            List<string> ordered = new List<string>();
            foreach (KeyValuePair<int, List<string>> entry in entries)
                ordered.AddRange(entry.Value);
            // Lines after the last key, such as trailing blanks, stay at the end of the section.
            ordered.AddRange(block);

            lines.RemoveRange(start + 1, end - start - 1);
            lines.InsertRange(start + 1, ordered);
            File.WriteAllLines(path, lines);
        }
    }
}
