/*
 * Identifies Thallus groups and their hidden T endpoint params purely by fixed ComponentGuid
 * values, finds which Thallus owns a given endpoint, and reads a Thallus's description and
 * key/value properties by serialising the group into a loose chunk and reading those keys back.
 * Fixed refusal texts for edits to a Thallus or its endpoint live here too. Every method only
 * inspects the objects it is handed and changes nothing.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Cordyceps.Core;

/// <summary>
/// Recognition and metadata reading for Lichen's Thallus grouping: a Thallus is a native Grasshopper group
/// whose ComponentGuid is a fixed registered id, with a hidden T output param.
/// It is detected by guid rather than by type. The refusal messages for Thallus edits live here too.
/// </summary>
public static class LichenThallus
{
    /// <summary>Fixed guid the Thallus type is registered under.</summary>
    public static readonly Guid ThallusId = new("4ae5a7b2-c93d-47d2-9f18-a924e1d5fd63");

    /// <summary>Fixed guid of the hidden T output param of a Thallus.</summary>
    public static readonly Guid EndpointId = new("f478f97d-34d4-405d-bc4f-e739dc04b9f7");

    // GH_LooseChunk keys the Thallus's text payload is stored under.
    private const string DescriptionKey = "LichenThallusDescription";
    /// <summary>
    /// The count key gives N, and entries 0 to N-1 are stored as indexed items under the key and
    /// value names.
    /// </summary>
    private const string PropertyCountKey = "LichenThallusPropertyCount";
    private const string PropertyKey = "LichenThallusPropertyKey";
    private const string PropertyValueKey = "LichenThallusPropertyValue";

    /// <summary>True when <paramref name="obj"/> is Lichen's Thallus group: recognised by registered ComponentGuid, not by type.</summary>
    public static bool IsThallus(IGH_DocumentObject obj)
        => obj is GH_Group && obj.ComponentGuid == ThallusId;

    /// <summary>True when <paramref name="obj"/> is a Thallus's hidden T output param.</summary>
    public static bool IsEndpoint(IGH_DocumentObject? obj)
        => obj != null && obj.ComponentGuid == EndpointId;

    /// <summary>The Thallus containing the endpoint <paramref name="endpointId"/>, or <c>null</c> for a normal object.</summary>
    public static GH_Group? Owner(IEnumerable<IGH_DocumentObject> objects, Guid endpointId)
        => objects.OfType<GH_Group>().FirstOrDefault(g => IsThallus(g) && g.ObjectIDs.Contains(endpointId));

    /// <summary>
    /// Reads a Thallus's user-visible metadata straight out of Lichen's own serialisation
    /// (<c>GH_Group.Write</c> -&gt; keys above).
    /// </summary>
    public static bool TryReadMetadata(GH_Group? thallus, out string? description,
                                       out List<KeyValuePair<string, string>> properties)
    {
        // Outputs are reset first, so a false return leaves a null description and, unless an
        // exception struck mid-loop, an empty list.
        description = null;
        properties = new List<KeyValuePair<string, string>>();

        try
        {
            var chunk = new GH_IO.Serialization.GH_LooseChunk("thallus");
            // The group writes its own state, including the extra Thallus keys, into a fresh
            // throwaway chunk; if Write reports failure nothing is read.
            if (!thallus!.Write(chunk)) return false;

            string? d = null;
            // A missing or whitespace-only description stays null; otherwise it is trimmed.
            if (chunk.TryGetString(DescriptionKey, ref d) && !string.IsNullOrWhiteSpace(d))
                description = d.Trim();

            int count = 0;
            // Without a count key the list stays empty and the method still returns true.
            if (chunk.TryGetInt32(PropertyCountKey, ref count))
            {
                for (int i = 0; i < count; i++)
                {
                    string? key = null;
                    string? value = null;
                    // Entries with a missing or blank key are skipped, and a missing value becomes
                    // an empty string, so an entry with key " Size " and no value yields ("Size",
                    // "").
                    if (chunk.TryGetString(PropertyKey, i, ref key) && !string.IsNullOrWhiteSpace(key))
                    {
                        chunk.TryGetString(PropertyValueKey, i, ref value);
                        properties.Add(new KeyValuePair<string, string>(key.Trim(), (value ?? "").Trim()));
                    }
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            // Any failure while writing or reading is logged as a warning and reported as false
            // instead of thrown.
            DebugLog.Warn($"Could not read Lichen Thallus '{thallus?.NickName}': {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Refusal text naming the Thallus in quotes and pointing membership changes back to
    /// Grasshopper.
    /// </summary>
    public static string MembershipRefusal(string name)
        => $"'{name}' is a Lichen Thallus. Hyperceps doesn't change Thallus membership: select " +
           "the objects in Grasshopper and use the Thallus's right-click menu (Add selected objects to " +
           "Thallus / Remove selected objects from Thallus), or put them in a separate group";

    public static string EditRefusal(string name)
        => $"'{name}' is a Lichen Thallus. Hyperceps doesn't rename, recolour or delete Thalli; do it in " +
           "Grasshopper with Lichen (double-click the Thallus border to edit its name and description)";

    /// <summary>
    /// The label is inserted as given, without quotes, unlike the two messages above.
    /// </summary>
    public static string EndpointRefusal(string label)
        => $"{label} is the hidden T output of a Lichen Thallus. Hyperceps doesn't delete or group " +
           "it; Lichen manages it together with its Thallus";
}
