namespace Cordyceps.Core.Batch;

/// <summary>A port as the lookups see it: its name and nickname.</summary>
public sealed class ParamIdentity
{
    public ParamIdentity(string name, string nickName)
    {
        Name = name ?? string.Empty;
        NickName = nickName ?? string.Empty;
    }

    public string Name { get; }
    public string NickName { get; }
}

/// <summary>A port lookup's outcome: the index it found, or why it found none.</summary>
public sealed class ParamLookupResult
{
    private ParamLookupResult(int index, string error)
    {
        Index = index;
        Error = error;
    }

    public bool IsResolved => Error == null;
    public int Index { get; }
    public string Error { get; }

    public static ParamLookupResult Resolved(int index) => new ParamLookupResult(index, null);
    public static ParamLookupResult Failed(string error) => new ParamLookupResult(-1, error);
}

/// <summary>The index lookup: a port named by its position on the object.</summary>
public static class ParamSpecLookup
{
    public static ParamLookupResult Resolve(string spec, IReadOnlyList<ParamIdentity> ports, bool isInput, string ownerLabel, string field)
    {
        string side = isInput ? "input" : "output";
        if (!int.TryParse((spec ?? string.Empty).Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int index))
            return ParamLookupResult.Failed($"{field}: '{spec}' isn't a {side} index");
        return index >= 0 && index < ports.Count
            ? ParamLookupResult.Resolved(index)
            : ParamLookupResult.Failed($"{field}: {ownerLabel} has no {side} {index}");
    }
}
