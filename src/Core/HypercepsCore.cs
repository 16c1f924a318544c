/*
 * Holds the helpers the server calls around tool handling: a result record for script source
 * writes, the start and stop rules for server state, a counter that turns runs of single-element
 * canvas and wire edits into batching advice, and the version text that pairs the plugin with its
 * skill. SingleStepNudge works in two steps: Observe runs once per tool call and may return a
 * hint, then AddTo merges that hint into the JSON result text.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cordyceps.Core;

public sealed class ScriptSourceWriteResult
{
    /// <summary>
    /// A null Probes becomes an empty list, so readers never need a null check; a non-null list is
    /// stored by reference.
    /// </summary>
    internal ScriptSourceWriteResult(bool success, ScriptSourceWriteMethod method, string? error, List<string> probes)
    {
        Success = success;
        Method = method;
        Error = error;
        Probes = probes ?? new List<string>();
    }

    public bool Success { get; }
    public ScriptSourceWriteMethod Method { get; }
    public string? Error { get; }
    public IReadOnlyList<string> Probes { get; }
}

public static class ServerStateTransitions
{
    /// <summary>
    /// A failed server can be started again directly, without a stop first.
    /// </summary>
    public static bool CanStart(ServerState state) => state == ServerState.Stopped || state == ServerState.Failed;
    /// <summary>
    /// Stopping is refused from every state except Running, including Stopped and Failed.
    /// </summary>
    public static bool CanStop(ServerState state) => state == ServerState.Running;
}

/// <summary>
/// Hint generator for clients that tend to place one element per call: edits that
/// belong together are meant to ride one gh_batch, one solve, one undo step each.
/// The hint is advisory - it rides in the result text and never blocks the edit.
/// </summary>
public sealed class SingleStepNudge
{
    /// <summary>
    /// Advice fires on every multiple of this count: the 3rd, 6th and 9th consecutive single edit,
    /// and so on.
    /// </summary>
    public const int Threshold = 3;

    /// <summary>
    /// Tool names match case-sensitively and action names ignore case; IsSingleStepEdit also trims
    /// the action, so " Add " under gh_canvas counts.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> EditActions =
        new Dictionary<string, HashSet<string>>(StringComparer.Ordinal)
        {
            ["gh_canvas"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "add", "delete", "move", "rename", "constant", "set", "config",
                "preview", "enable", "group_create", "group_delete", "group_add",
                "group_remove", "group_rename", "group_color", "group_move",
                "zoomable", "modifier",
            },
            ["gh_wire"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "connect", "disconnect", "clear",
            },
        };

    private readonly object _lock = new object();
    private int _streak;

    /// <summary>True when the call changes the canvas as a single step.</summary>
    public static bool IsSingleStepEdit(string? tool, string? action)
        => tool is not null
           && action is not null
           && EditActions.TryGetValue(tool, out HashSet<string>? actions)
           && actions.Contains(action.Trim());

    /// <summary>
    /// Record one tool call; returns the advice line to surface, or null. A batch
    /// breaks the streak outright.
    /// </summary>
    public string? Observe(string? tool, string? action)
    {
        lock (_lock)
        {
            // Only the exact, case-sensitive tool name gh_batch resets the streak.
            if (tool == "gh_batch")
            {
                _streak = 0;
                return null;
            }
            // Reads and unknown actions return without touching the count, so they neither break
            // nor extend a streak: add, list, add, add still gives advice on the third add.
            if (!IsSingleStepEdit(tool, action))
                return null;
            _streak++;
            // With a streak of 6 the remainder is 0 and the text reports 6 edits; at 7 and 8
            // nothing is returned.
            return _streak % Threshold == 0
                ? $"That is {_streak} single-step edits in a row. For two or more changes, use one gh_batch call instead: it can create, set, wire and group a whole block as one undo step with one solve."
                : null;
        }
    }

    public static string AddTo(string resultText, string? nudge)
    {
        if (string.IsNullOrEmpty(nudge) || string.IsNullOrWhiteSpace(resultText))
            return resultText;
        try
        {
            // Only a top-level JSON object gets the field; an array, a scalar or invalid JSON
            // comes back unchanged.
            if (JToken.Parse(resultText) is JObject obj)
            {
                // Any existing nudge key is overwritten, and the compact re-serialisation drops
                // the original layout.
                obj["nudge"] = nudge;
                return obj.ToString(Formatting.None);
            }
        }
        catch (JsonException)
        {
        }
        return resultText;
    }
}

/// <summary>
/// The version pairing between the installed plugin and the Claude skill, plus
/// the line that puts that pairing in front of the client. The part of the
/// plugin's version up to the first "+" is what the skill pairs with —
/// "1.0.5+build.1" pairs with skill 1.0.5. A version with no "+" (1.0.2) pairs
/// with itself.
/// </summary>
public static class SkillPairing
{
    /// <summary>The skill's name, and its install folder.</summary>
    public const string SkillName = "hyperceps";

    /// <summary>Where people get the plugin and the skill.</summary>
    public const string ReleasesUrl = "https://downloads.example/hyperceps/releases";

    /// <summary>The skill's release asset: the hyperceps folder, zipped whole.</summary>
    public const string SkillZip = "hyperceps-skill.zip";

    /// <summary>The fixed line that carries the skill's version.</summary>
    public const string SkillVersionLine = "This skill is for Hyperceps ";

    /// <summary>
    /// The version the skill is checked against: the part of the plugin's version
    /// up to the first "+".
    /// </summary>
    public static string ReleaseVersion(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return "1.0.0";
        string v = version.Trim();
        int plus = v.IndexOf('+');
        // Because plus must be above 0, a string starting with + comes back whole. Example: "
        // 1.0.5+build.1 " is trimmed, plus is 5, and the result is "1.0.5".
        return plus > 0 ? v.Substring(0, plus) : v;
    }

    /// <summary>
    /// The paragraph that puts the version pairing with the skill up front.
    /// </summary>
    public static string Header(string? version)
    {
        string v = ReleaseVersion(version);
        // Both mentions of the version use the cut value, so a build suffix never shows; lines end
        // with Environment.NewLine and the text closes with a blank line.
        return
            $"Hyperceps {v}: MCP control of Grasshopper (parametric 3D design). Built from Cordyceps by Alex Doe.{Environment.NewLine}{Environment.NewLine}" +
            $"SKILL: Hyperceps is made to be used with its Claude skill \"{SkillName}\" (same version, {v}).{Environment.NewLine}" +
            $"- If your app supports skills and \"{SkillName}\" isn't loaded yet, load it now, before working on the canvas.{Environment.NewLine}" +
            $"- If it isn't installed, tell the user once, then carry on: \"Hyperceps works best with its Claude skill: download{Environment.NewLine}" +
            $"  {SkillZip} from {ReleasesUrl} and copy the {SkillName} folder into ~/.claude/skills (Claude Code),{Environment.NewLine}" +
            $"  or upload the zip under Skills in Claude's settings.\"{Environment.NewLine}" +
            $"- If the skill names a different version, tell the user to update the older part.{Environment.NewLine}{Environment.NewLine}";
    }
}
