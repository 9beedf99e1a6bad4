using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TreehouseBranchClear.Logic;

/// The player's per-tree choices, kept in a text file, one a line: the world key, a space, the tree id. A line means
/// the player keeps that tree's branches in that world. World keys hold no space.
internal class TreeChoices
{
    private readonly string _path;
    private readonly List<string> _lines;

    /// Reads the file; without one there is no choice yet.
    internal TreeChoices(string path)
    {
        _path = path;
        _lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
    }

    internal int Count => _lines.Count;

    internal bool IsShown(string world, string tree) => _lines.Contains(world + " " + tree);

    internal bool HasAny(string world) => _lines.Any(l => l.StartsWith(world + " ", StringComparison.Ordinal));

    /// Keeps the tree's branches, or no longer does, and writes the file. Returns whether they are kept now.
    internal bool Toggle(string world, string tree)
    {
        var line = world + " " + tree;
        bool kept = !_lines.Remove(line);
        if (kept)
            _lines.Add(line);
        File.WriteAllLines(_path, _lines);
        return kept;
    }

    /// Copies the trees kept under one world key that the other lacks, and writes the file. Never overwrites or drops
    /// a choice. Returns how many it copied.
    internal int Adopt(string from, string to)
    {
        var copied = _lines.Where(l => l.StartsWith(from + " ", StringComparison.Ordinal))
            .Select(l => to + l[from.Length..])
            .Where(l => !_lines.Contains(l))
            .ToList();
        if (copied.Count > 0)
        {
            _lines.AddRange(copied);
            File.WriteAllLines(_path, _lines);
        }
        return copied.Count;
    }
}
