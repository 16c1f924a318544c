namespace Cordyceps.Core.Batch;

/// <summary>
/// The raw JSON texts a batch call arrives with, one per section.
/// Null and blank mean the section was not written.
/// </summary>
public sealed class BatchRawInput
{
    public string Components { get; set; }
    public string Set { get; set; }
    public string Insert { get; set; }
    public string Wires { get; set; }
    public string Disconnect { get; set; }
    public string Delete { get; set; }
    public string Groups { get; set; }
    public string Options { get; set; }
}
