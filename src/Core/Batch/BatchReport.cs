using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cordyceps.Core.Batch;

/// <summary>A runtime notification from an object: who, what, how bad.</summary>
public sealed class RuntimeNote
{
    /// <summary>The ref the op created or resolved. Null means Obj is reported instead.</summary>
    public string Ref { get; set; }
    /// <summary>The object's guid prefix when there is no ref.</summary>
    public string Obj { get; set; }
    public string Level { get; set; }
    public string Message { get; set; }
}

/// <summary>
/// What a batch call reports back, and what keeps the response small: capped lists with a count of what was cut, and messages cut to a maximum length.
/// </summary>
public sealed class BatchReport
{
    public const int MaxErrors = 50;
    public const int MaxWarnings = 20;
    public const int MaxRuntime = 20;
    public const int MaxHints = 5;
    public const int MaxCreated = 40;
    /// <summary>Errors are cut at 400 characters, all other messages at 200.</summary>
    public const int MaxErrorLength = 400;
    public const int MaxMessageLength = 200;

    public List<string> Errors { get; } = new List<string>();
    public List<string> Warnings { get; } = new List<string>();
    public List<string> Hints { get; } = new List<string>();
    public List<RuntimeNote> Runtime { get; } = new List<RuntimeNote>();
    /// <summary>Refs the document created, in call order: (ref, guid).</summary>
    public List<KeyValuePair<string, string>> Created { get; } = new List<KeyValuePair<string, string>>();
    public List<KeyValuePair<string, string>> Resolved { get; } = new List<KeyValuePair<string, string>>();
    public List<KeyValuePair<string, string>> Existing { get; } = new List<KeyValuePair<string, string>>();
    public BatchCounts Counts { get; } = new BatchCounts();

    public bool DryRun { get; set; }
    public bool Changed { get; set; }
    public bool RolledBack { get; set; }
    public bool? Solved { get; set; }
    public long? ApplyMs { get; set; }
    public long? SolveMs { get; set; }

    /// <summary>True when there are no errors. Warnings do not make it false.</summary>
    public bool Ok => Errors.Count == 0;

    public string ToJson()
    {
        var o = new JObject { ["success"] = Ok, ["ok"] = Ok };
        if (DryRun) o["dryRun"] = true;
        o["changed"] = Changed;
        if (RolledBack) o["rolledBack"] = true;

        if (Created.Count > 0)
        {
            o["created"] = Map(Created.Take(MaxCreated).ToList());
            if (Created.Count > MaxCreated) o["createdMore"] = Created.Count - MaxCreated;
        }
        if (Resolved.Count > 0) o["resolved"] = Map(Resolved);
        if (Existing.Count > 0) o["existing"] = Map(Existing);
        if (Ok || Changed) o["counts"] = Counts.ToJson();
        if (Solved.HasValue) o["solved"] = Solved.Value;

        o["errors"] = Capped(Errors, MaxErrors, MaxErrorLength, "errors");
        o["warnings"] = Capped(Warnings, MaxWarnings, MaxMessageLength, "warnings");
        if (Runtime.Count > 0)
        {
            var rt = new JArray();
            foreach (var n in Runtime.Take(MaxRuntime))
            {
                var note = new JObject();
                if (n.Ref != null) note["ref"] = n.Ref; else note["obj"] = n.Obj;
                note["level"] = n.Level;
                note["message"] = Cut(n.Message, MaxMessageLength);
                rt.Add(note);
            }
            if (Runtime.Count > MaxRuntime) rt.Add(new JObject { ["more"] = Runtime.Count - MaxRuntime });
            o["runtime"] = rt;
        }
        o["hints"] = Capped(Hints, MaxHints, MaxMessageLength, "hints");

        if (ApplyMs.HasValue || SolveMs.HasValue)
        {
            var timing = new JObject();
            if (ApplyMs.HasValue) timing["apply"] = ApplyMs.Value;
            if (SolveMs.HasValue) timing["solve"] = SolveMs.Value;
            o["ms"] = timing;
        }

        return o.ToString(Formatting.None);
    }

    private static JObject Map(List<KeyValuePair<string, string>> pairs)
    {
        var o = new JObject();
        foreach (var p in pairs) o[p.Key] = p.Value;
        return o;
    }

    private static JArray Capped(List<string> items, int max, int length, string what)
    {
        var a = new JArray();
        foreach (var s in items.Take(max)) a.Add(Cut(s, length));
        if (items.Count > max) a.Add($"(+{items.Count - max} more {what})");
        return a;
    }

    public static string Cut(string s, int length) => s == null ? string.Empty : s.Length <= length ? s : s.Substring(0, length - 1) + "…";
}

/// <summary>How many of what the document asked for actually happened.</summary>
public sealed class BatchCounts
{
    public int Components { get; set; }
    public int Set { get; set; }
    public int Inserts { get; set; }
    public int Wires { get; set; }
    public int Disconnected { get; set; }
    public int Deleted { get; set; }
    public int Groups { get; set; }

    public JObject ToJson() => new JObject
    {
        ["components"] = Components,
        ["set"] = Set,
        ["inserts"] = Inserts,
        ["wires"] = Wires,
        ["disconnected"] = Disconnected,
        ["deleted"] = Deleted,
        ["groups"] = Groups,
    };
}
