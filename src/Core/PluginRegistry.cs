/*
 * A small shipped table of well-known Grasshopper plug-in categories, so a type asked for in a
 * category no installed plug-in provides can name the plug-in that does.
 */
namespace Cordyceps.Core;

public sealed class PluginInfo
{
    public PluginInfo(string name, string author, string documentationUrl)
    {
        Name = name;
        Author = author;
        DocumentationUrl = documentationUrl;
    }

    public string Name { get; }
    public string Author { get; }
    public string DocumentationUrl { get; }
}

public sealed class PluginRegistry
{
    public static PluginRegistry Instance { get; } = new PluginRegistry();

    private readonly Dictionary<string, PluginInfo> _byCategory = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Kangaroo2"] = new PluginInfo("Kangaroo2", "Daniel Piker", "https://www.food4rhino.com/app/kangaroo-physics"),
        ["Karamba3D"] = new PluginInfo("Karamba3D", "Karamba3D GmbH", "https://www.karamba3d.com"),
        ["Ladybug"] = new PluginInfo("Ladybug Tools", "Ladybug Tools LLC", "https://www.ladybug.tools"),
        ["Honeybee"] = new PluginInfo("Ladybug Tools", "Ladybug Tools LLC", "https://www.ladybug.tools"),
        ["LunchBox"] = new PluginInfo("LunchBox", "Nathan Miller", "https://www.food4rhino.com/app/lunchbox"),
        ["Weaverbird"] = new PluginInfo("Weaverbird", "Giulio Piacentino", "https://www.food4rhino.com/app/weaverbird"),
        ["Pufferfish"] = new PluginInfo("Pufferfish", "Michael Pryor", "https://www.food4rhino.com/app/pufferfish"),
        ["Human"] = new PluginInfo("Human", "Andrew Heumann", "https://www.food4rhino.com/app/human"),
        ["Elefront"] = new PluginInfo("Elefront", "Ramon van der Heijden", "https://www.food4rhino.com/app/elefront"),
        ["Wombat"] = new PluginInfo("Wombat", "Mark Cichy", "https://www.food4rhino.com/app/wombat"),
        ["Lichen"] = new PluginInfo("Lichen", "Lichen's authors", "https://www.food4rhino.com/app/lichen"),
    };

    /// <summary>The plug-in that provides <paramref name="category"/>, or null for one this table doesn't know.</summary>
    public PluginInfo GetPluginForCategory(string category)
        => category != null && _byCategory.TryGetValue(category.Trim(), out var plugin) ? plugin : null;
}
