/*
 * Plain data record pairing a source guid and name with a target guid and name, plus a DateTime
 * version marker.
 */
namespace Cordyceps.Core;

/// <summary>Upgrade map info.</summary>
public class UpgradeInfo
{
    public Guid FromGuid { get; set; }
    public string FromName { get; set; }
    public Guid ToGuid { get; set; }
    public string ToName { get; set; }
    /// <summary>Upgrade version marker.</summary>
    public DateTime Version { get; set; }
}
