using System;
using System.Collections.Generic;
using System.Linq;

namespace Cordyceps.Core.Batch;

/// <summary>
/// The names an AI writes inside an operation spec: the "ref" of a created or resolved object, the "name" of a group and the "key" of a custom preview mesh. They are restricted to a conservative charset.
/// Distances use the standard dynamic-programming edit distance; candidate lists are short, so the cost is negligible.
/// </summary>
public static class BatchNames
{
    /// <summary>Letters, digits, underscore, hyphen — non-empty. No dots or colons: those are reserved as separators.</summary>
    public static bool IsValidRef(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        foreach (var c in name)
            if (!char.IsLetterOrDigit(c) && c != '_' && c != '-') return false;
        return true;
    }

    /// <summary>A case-insensitive exact match first; otherwise the candidate with the smallest edit distance, but only within a third of the target's length (never fewer than two edits) — a suggestion that is plainly a different word is noise, not help.</summary>
    public static string Closest(string name, IEnumerable<string> candidates)
    {
        if (string.IsNullOrEmpty(name)) return null;
        var byNick = candidates.Where(c => !string.IsNullOrEmpty(c)).Distinct().ToList();
        var exact = byNick.FirstOrDefault(c => c.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;
        var budget = Math.Max(2, name.Length / 3);
        string best = null;
        var bestDistance = int.MaxValue;
        foreach (var c in byNick)
        {
            if (Math.Abs(c.Length - name.Length) > budget) continue;
            var d = EditDistance(name.ToLowerInvariant(), c.ToLowerInvariant());
            if (d <= budget && d < bestDistance) { best = c; bestDistance = d; }
        }
        return best;
    }

    public static int EditDistance(string a, string b)
    {
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) prev[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            var tmp = prev; prev = cur; cur = tmp;
        }
        return prev[b.Length];
    }

    /// <summary>A hex run of at least 8 digits (dashes allowed, at most 36 characters); "status" and "span" stay names.</summary>
    public static bool LooksLikeGuidPrefix(string text)
    {
        if (string.IsNullOrEmpty(text) || text.Length < 8 || text.Length > 36) return false;
        var hex = 0;
        foreach (var c in text)
        {
            if (c == '-') continue;
            if (!Uri.IsHexDigit(c)) return false;
            hex++;
        }
        return hex >= 8;
    }
}
