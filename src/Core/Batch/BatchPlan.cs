/*
 * Describes an edit-batch request as plain mutable data: BatchSpec holds one list per kind of
 * operation plus a BatchOptions, and each entry class carries the optional fields for its
 * operation, left null when unset. The totals and flags are computed only from what the lists
 * hold.
 */
using System.Collections.Generic;

namespace Cordyceps.Core.Batch;

/// <summary>A full edit-batch request: new components, set, insert, wire, disconnect,
/// delete and group operations, and the knobs.</summary>
public sealed class BatchSpec
{
    /// <summary>
    /// Counts one per entry across all seven operation lists, so two components, one wire and one
    /// delete give 4. Options is not counted, so a spec with only options set counts zero and
    /// IsEmpty is true.
    /// </summary>
    public int OperationCount =>
        Components.Count + Set.Count + Insert.Count + Wires.Count + Disconnect.Count + Delete.Count + Groups.Count;
    public bool IsEmpty => OperationCount == 0;

    /// <summary>
    /// The lists are get-only and created empty, so callers fill them with Add rather than
    /// assigning new lists.
    /// </summary>
    public List<ComponentEntry> Components { get; } = new();
    public List<SetEntry> Set { get; } = new();
    public List<InsertEntry> Insert { get; } = new();
    public List<WireEntry> Wires { get; } = new();
    /// <summary>
    /// Disconnect entries share WireEntry's shape with Wires, so both carry the same optional from
    /// and to port addresses.
    /// </summary>
    public List<WireEntry> Disconnect { get; } = new();
    public List<DeleteEntry> Delete { get; } = new();
    public List<GroupEntry> Groups { get; } = new();
    public BatchOptions Options { get; set; } = new();
}

/// <summary>Batch knobs.</summary>
public sealed class BatchOptions
{
    /// <summary>
    /// The ceilings are only declared in this class; the MaxOperations and TimeoutSeconds setters
    /// store any value given, including ones above them.
    /// </summary>
    public const int DefaultMaxOperations = 1000;
    public const int MaxOperationsCeiling = 5000;
    public const double DefaultTimeoutSeconds = 60;
    public const double TimeoutCeilingSeconds = 110;

    public bool Atomic { get; set; } = true;
    public bool DryRun { get; set; }
    public bool Solve { get; set; } = true;
    public bool ReturnRuntimeMessages { get; set; } = true;
    public int MaxOperations { get; set; } = DefaultMaxOperations;
    public double TimeoutSeconds { get; set; } = DefaultTimeoutSeconds;
}

/// <summary>A component creation: type, slider, value list, toggle or panel.</summary>
public sealed class ComponentEntry
{
    public string Path { get; set; }
    public string? Ref { get; set; }                   // addressing handle for this batch
    public CreateKind Kind { get; set; }
    public string? TypeText { get; set; }
    public string? PanelText { get; set; }
    public bool? Multiline { get; set; }
    public SliderSpec? Slider { get; set; }
    public ValueListSpec? ValueList { get; set; }
    public bool? Toggle { get; set; }
    public string? Nickname { get; set; }
    public double? X { get; set; }
    public double? Y { get; set; }
    public int? Inputs { get; set; }
    public int? Outputs { get; set; }
    public int? AddOutputs { get; set; }
    public List<ModifierEntry> InputModifiers { get; } = new();
    public List<ModifierEntry> OutputModifiers { get; } = new();
}

public sealed class SliderSpec
{
    public double? Min { get; set; }
    public double? Max { get; set; }
    public double? Value { get; set; }
    public int? Decimals { get; set; }
}

public sealed class ValueListSpec
{
    public List<KeyValuePair<string, string>>? Items { get; set; } // (expression, display name)
    public int? SelectedIndex { get; set; }
    public string? SelectedName { get; set; }
    /// <summary>
    /// True when either selection field is set, even if Items is null; when both are set this
    /// property does not say which one applies.
    /// </summary>
    public bool HasSelection => SelectedIndex != null || SelectedName != null;
}

/// <summary>A set operation on an existing target: value, panel text, control settings,
/// appearance and the modifier grids.</summary>
public sealed class SetEntry
{
    public string Path { get; set; }
    public string Target { get; set; }
    /// <summary>
    /// HasValue is stored apart from Value, so an entry can mark a value as given while Value is
    /// null, which a null check on Value alone cannot tell apart from no value.
    /// </summary>
    public bool HasValue { get; set; }
    public BatchValue? Value { get; set; }
    public string? Panel { get; set; }
    public bool? Multiline { get; set; }
    public SliderSpec? Slider { get; set; }
    public ValueListSpec? ValueList { get; set; }
    public string? Nickname { get; set; }
    public int? Inputs { get; set; }
    public int? Outputs { get; set; }
    public List<ModifierEntry> InputModifiers { get; } = new();
    public List<ModifierEntry> OutputModifiers { get; } = new();
}

public sealed class InsertEntry
{
    /// <summary>
    /// Both default to the string "0" rather than null, so they are non-null even when never
    /// assigned.
    /// </summary>
    public string In { get; set; } = "0";
    public string Out { get; set; } = "0";
    public string Path { get; set; }
    public string? Ref { get; set; }
    public PortAddress? OnFrom { get; set; }
    public PortAddress? OnTo { get; set; }
}

public sealed class WireEntry
{
    public string? Path { get; set; }
    public PortAddress? From { get; set; }
    public PortAddress? To { get; set; }
}

public sealed class DeleteEntry
{
    public string? Path { get; set; }
    public string Name { get; set; }
}

public sealed class GroupEntry
{
    public string? Path { get; set; }
    public string? Name { get; set; }
    public string? Extend { get; set; }
    public string? Color { get; set; }
    public List<string> Members { get; } = new();
}

public sealed class ModifierEntry
{
    /// <summary>
    /// Port and Settings have no setters, so an entry cannot change after construction; both
    /// arguments are stored unchecked.
    /// </summary>
    public ModifierEntry(string port, ModifierSet settings)
    {
        Port = port;
        Settings = settings;
    }
    public string Port { get; }
    public ModifierSet Settings { get; }
}
