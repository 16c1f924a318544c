/*
 * Which installed components are deprecated: built once from the upgrade objects Grasshopper keeps,
 * as UpgradeInfo records. A component that an upgrade moves away from is deprecated.
 */
using Grasshopper;

namespace Cordyceps.Core;

public sealed class DeprecationRegistry
{
    private static readonly Lazy<DeprecationRegistry> _instance = new(() => new DeprecationRegistry());

    private readonly Dictionary<Guid, UpgradeInfo> _byFrom = new();

    private DeprecationRegistry()
    {
        var names = Instances.ComponentServer.ObjectProxies
            .GroupBy(p => p.Guid).ToDictionary(g => g.Key, g => g.First().Desc?.Name);
        foreach (var upgrade in Instances.ComponentServer.Upgraders)
        {
            _byFrom[upgrade.UpgradeFrom] = new UpgradeInfo
            {
                FromGuid = upgrade.UpgradeFrom,
                FromName = names.GetValueOrDefault(upgrade.UpgradeFrom),
                ToGuid = upgrade.UpgradeTo,
                ToName = names.GetValueOrDefault(upgrade.UpgradeTo),
                Version = upgrade.Version,
            };
        }
    }

    public static DeprecationRegistry Instance => _instance.Value;

    public bool IsDeprecated(Guid componentGuid) => _byFrom.ContainsKey(componentGuid);
}
