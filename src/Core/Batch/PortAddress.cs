namespace Cordyceps.Core.Batch;

/// <summary>
/// The vocabulary an AI writes for a parameter: "split.0" or {"obj": "split", "port": 0}, where the port is an index or a name.
/// The address is kept as written, not resolved.
/// </summary>
public sealed class PortAddress
{
    private PortAddress(string obj, string port, bool wildcard, string text)
    {
        Obj = obj;
        Port = port;
        IsWildcard = wildcard;
        Text = text;
    }

    /// <summary>Object name or GUID prefix. Null only for the wildcard.</summary>
    public string Obj { get; }
    /// <summary>Port index or name; null when the address names only the object.</summary>
    public string Port { get; }
    public bool IsWildcard { get; }
    /// <summary>The written form, for messages and the report.</summary>
    public string Text { get; }

    public static PortAddress Wildcard() => new PortAddress(null, null, true, "*");
    public static PortAddress Of(string obj, string port, string text) => new PortAddress(obj, port, false, text);

    /// <summary>"src.0", "src.red_weight" or "src.*". The object part may itself contain dots; only the last is the separator.</summary>
    public static PortAddress Parse(string text, out string error)
    {
        error = null;
        var t = (text ?? string.Empty).Trim();
        if (t.Length == 0) { error = "empty port address"; return null; }
        if (t == "*") return Wildcard();
        var sep = t.LastIndexOf('.');
        if (sep < 0) return Of(t, null, t);
        var obj = t.Substring(0, sep).Trim();
        var port = t.Substring(sep + 1).Trim();
        if (obj.Length == 0 || port.Length == 0)
        {
            error = "'" + t + "' is not 'obj.port'. Write the object and the port, e.g. 'split.0', or use {\"obj\": ..., \"port\": ...}";
            return null;
        }
        return Of(obj, port, t);
    }
}
