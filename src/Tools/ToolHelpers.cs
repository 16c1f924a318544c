/*
 * Document helpers the tools share: the plug-in's own objects on the canvas (left out of every edit
 * and read), the active document, data mappings and colours.
 */
using System.Drawing;
using System.Globalization;
using Cordyceps.Core;
using Grasshopper;
using Grasshopper.Kernel;

namespace Cordyceps.Tools;

internal static class ToolHelpers
{
    /// <summary>The plug-in's own objects on the canvas: those whose type comes from this assembly.</summary>
    public static HashSet<Guid> GetCordycepsInfrastructureIds(GH_Document doc) =>
        new(doc.Objects.Where(o => o.GetType().Assembly == typeof(ToolHelpers).Assembly).Select(o => o.InstanceGuid));

    public static IEnumerable<IGH_DocumentObject> GetActiveObjects(GH_Document doc, HashSet<Guid> infrastructure) =>
        doc.Objects.Where(o => !infrastructure.Contains(o.InstanceGuid));

    public static GH_Document GetOwnerDocument(IGH_DocumentObject obj, GH_Document fallback) => obj.OnPingDocument() ?? fallback;

    public static GH_DataMapping ToGhDataMapping(DataMappingChoice choice) => choice switch
    {
        DataMappingChoice.Graft => GH_DataMapping.Graft,
        DataMappingChoice.Flatten => GH_DataMapping.Flatten,
        _ => GH_DataMapping.None,
    };

    /// <summary>"#RRGGBB", "RRGGBB" or a colour name.</summary>
    public static bool TryParseColor(string text, out Color colour)
    {
        string t = (text ?? string.Empty).Trim();
        string hex = t.TrimStart('#');
        if (hex.Length == 6 && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
        {
            colour = Color.FromArgb(255, Color.FromArgb(rgb));
            return true;
        }
        colour = Color.FromName(t);
        return colour.IsKnownColor;
    }

    /// <summary>The document on the active canvas, or why there is none.</summary>
    public static bool TryGetActiveDocument(GrasshopperContext context, out GH_Document doc, out string error)
    {
        doc = Instances.ActiveCanvas?.Document;
        error = doc == null ? "no Grasshopper document is open; open or create one in Grasshopper first" : null;
        return doc != null;
    }
}
