using System;
using System.Collections.Generic;
using System.Linq;

namespace Cordyceps.Core.Batch;

/// <summary>
/// Resolves guid prefixes against a set of guids, and mints the shortest unambiguous prefix for a guid.
/// Minting sorts the existing guids once and works out, per guid, the longest prefix it shares with its neighbours in that order: any string comparison puts the real common prefixes next to each other, so any prefix that distinguishes the guid from those neighbours distinguishes it from all of them.
/// </summary>
public sealed class GuidPrefixIndex
{
    /// <summary>Lowest minting length.</summary>
    public const int MinimumLength = 8;

    private readonly string[] _sorted; // canonical "D", ordinal, distinct

    public GuidPrefixIndex(IEnumerable<Guid> ids)
    {
        _sorted = ids.Select(g => g.ToString("D")).Distinct()
            .OrderBy(s => s, StringComparer.Ordinal).ToArray();
    }

    /// <summary>The shortest prefix, at least <see cref="MinimumLength"/>, that names this guid unambiguously among the canonical guids.</summary>
    public string Shortest(Guid id)
    {
        var full = id.ToString("D");
        var at = Array.BinarySearch(_sorted, full, StringComparer.Ordinal);
        var neighbour = 0;
        if (at >= 0)
        {
            if (at > 0) neighbour = Math.Max(neighbour, CommonPrefix(full, _sorted[at - 1]));
            if (at < _sorted.Length - 1) neighbour = Math.Max(neighbour, CommonPrefix(full, _sorted[at + 1]));
        }
        else
        {
            var insertion = ~at;
            if (insertion > 0) neighbour = Math.Max(neighbour, CommonPrefix(full, _sorted[insertion - 1]));
            if (insertion < _sorted.Length) neighbour = Math.Max(neighbour, CommonPrefix(full, _sorted[insertion]));
        }
        // one character past the longest shared prefix distinguishes it
        return full.Substring(0, Math.Min(full.Length, Math.Max(MinimumLength, neighbour + 1)));
    }

    /// <summary>The canonical guids that start with the prefix, in order. Ordinal matching on the trimmed, lower-cased prefix.</summary>
    public List<string> StartingWith(string prefix)
    {
        var needle = prefix.Trim().ToLowerInvariant();
        var found = new List<string>();
        var at = Array.BinarySearch(_sorted, needle, StringComparer.Ordinal);
        if (at < 0) at = ~at;
        for (; at < _sorted.Length && _sorted[at].StartsWith(needle, StringComparison.Ordinal); at++)
            found.Add(_sorted[at]);
        return found;
    }

    private static int CommonPrefix(string a, string b)
    {
        var n = Math.Min(a.Length, b.Length);
        var i = 0;
        while (i < n && a[i] == b[i]) i++;
        return i;
    }
}
