using System.Collections.Generic;

namespace Cordyceps.Core.Batch;

/// <summary>The flag form of data modifiers, as spec op keys carry them: "graft":true, "flatten":true. No "mapping" string in ops — the flags are the vocabulary.</summary>
public sealed class ModifierSet
{
    public bool Graft { get; set; }
    public bool Flatten { get; set; }
    public bool Simplify { get; set; }
    public bool Reverse { get; set; }

    /// <summary>Graft and flatten are mutually exclusive; graft wins when both are set.</summary>
    public DataMappingChoice Mapping => Graft ? DataMappingChoice.Graft : Flatten ? DataMappingChoice.Flatten : DataMappingChoice.None;

    public bool IsEmpty => !Graft && !Flatten && !Simplify && !Reverse;

    public override string ToString()
    {
        var list = new List<string>();
        if (Graft) list.Add("graft");
        if (Flatten) list.Add("flatten");
        if (Simplify) list.Add("simplify");
        if (Reverse) list.Add("reverse");
        return list.Count == 0 ? "none" : string.Join("+", list);
    }
}
