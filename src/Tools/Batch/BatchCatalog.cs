/*
 * Builds a catalog of every component type Grasshopper's component server offers, marking each as
 * deprecated or not and naming the plugin it comes from, and provides small helpers that create
 * objects and classify objects on the canvas. Get builds the catalog under a lock and keeps it
 * until the proxy count changes, so all callers share one instance; PathOf and PortSettingFor look
 * types up in it.
 */
using System;
using System.Collections.Generic;
using Cordyceps.Core;
using Cordyceps.Core.Batch;
using static Grasshopper.Instances;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Cordyceps.Tools.Batch
{
    internal static class BatchCatalog
    {
        private static readonly object _lock = new object();
        private static TypeCatalog _cached;
        /// <summary>
        /// Starts at -1 so the first call to Get always builds, because a real count is never
        /// negative.
        /// </summary>
        private static int _cachedCount = -1;

        /// <summary>
        /// Grasshopper's components, built once and rebuilt when Grasshopper picks up a plugin, which
        /// changes the proxy count.
        /// </summary>
        public static TypeCatalog Get()
        {
            IList<IGH_ObjectProxy> proxies = ComponentServer.ObjectProxies;
            lock (_lock)
            {
                // The cached catalog is reused only when the current proxy count equals the count
                // recorded at the last build.
                if (_cached != null && _cachedCount == proxies.Count) return _cached;

                var plugins = new Dictionary<Guid, string>();
                DeprecationRegistry deprecated = DeprecationRegistry.Instance;
                var candidates = new List<TypeCandidate>(proxies.Count);
                foreach (IGH_ObjectProxy p in proxies)
                {
                    // Proxies without a description are skipped, so they never appear in the
                    // catalog.
                    if (p == null || p.Desc == null) continue;
                    bool obsolete = p.Obsolete || deprecated.IsDeprecated(p.Guid);
                    if (!obsolete)
                    {
                        // Third test after the proxy flag and the registry: a type name containing
                        // OBSOLETE in any case. If reading the type throws, obsolete stays false.
                        try { obsolete = p.Type?.Name.IndexOf("OBSOLETE", StringComparison.OrdinalIgnoreCase) >= 0; }
                        catch (Exception) { /* proxy types touch the plugin's assembly at load; a missing
                                               dependency is an unusable proxy, not a crash */ }
                    }

                    // Plugin names are cached per library GUID within one build, so FindAssembly
                    // runs once per library; a null result is cached too and not looked up again.
                    if (!plugins.TryGetValue(p.LibraryGuid, out string plugin))
                    {
                        GH_AssemblyInfo a = ComponentServer.FindAssembly(p.LibraryGuid);
                        // The core library is reported as "Grasshopper", and an unknown library as
                        // null.
                        plugin = a == null ? null : a.IsCoreLibrary ? "Grasshopper" : a.Name;
                        plugins[p.LibraryGuid] = plugin;
                    }

                    candidates.Add(new TypeCandidate
                    {
                        Name = p.Desc.Name,
                        Category = p.Desc.Category,
                        SubCategory = p.Desc.SubCategory,
                        Guid = p.Guid,
                        Deprecated = obsolete,
                        Plugin = plugin,
                    });
                }
                _cached = new TypeCatalog(candidates);
                // The count is recorded only after the new catalog exists, so an exception during
                // the build leaves the previous cache and count as they were.
                _cachedCount = proxies.Count;
                return _cached;
            }
        }

        public static IGH_DocumentObject Emit(Guid componentGuid)
        {
            return ComponentServer.EmitObject(componentGuid);
        }

        public static readonly Guid PanelGuid = new Guid("59e0b89a-e487-49f8-bab8-b5bab16be14c");
        public static readonly Guid SliderGuid = new Guid("57da07bd-ecab-415d-9d86-af36d7073abc");
        public static readonly Guid ValueListGuid = new Guid("00027467-0d24-4fa7-b178-8dc0ac5f42ec");
        public static readonly Guid ToggleGuid = new Guid("2e78987b-9dfb-42a2-8b76-3923ac8bd91a");

        public static GH_NumberSlider NewSlider()
        {
            var s = new GH_NumberSlider();
            // Init code has the form min < value < max, so the slider spans 0 to 1 and starts at
            // 0.5.
            s.SetInitCode("0.0 < 0.5 < 1.0");
            return s;
        }

        public static string PathOf(IGH_DocumentObject obj)
        {
            TypeCandidate t = Get().ByGuid(obj.ComponentGuid);
            // Falls back to the object's own name when the catalog has no entry for its component
            // GUID.
            return t != null ? t.PathText : obj.Name;
        }

        /// <summary>
        /// Whether the object is a user script component.
        /// </summary>
        public static bool IsScriptComponent(IGH_DocumentObject obj)
        {
            string ns = obj.GetType().Namespace ?? string.Empty;
            // Either the namespace starts with RhinoCodePlugin, or the type name contains "Script"
            // and the object has variable parameters.
            return ns.StartsWith("RhinoCodePlugin", StringComparison.Ordinal) ||
                   (obj.GetType().Name.IndexOf("Script", StringComparison.OrdinalIgnoreCase) >= 0 && obj is IGH_VariableParameterComponent);
        }

        /// <summary>
        /// The port setting a tree component of the Sets category stands for, or null. The catalog's
        /// category is consulted when the object's own is not Sets.
        /// </summary>
        public static string PortSettingFor(IGH_DocumentObject obj)
        {
            string category = obj.Category;
            if (!string.Equals(category, "Sets", StringComparison.OrdinalIgnoreCase))
            {
                TypeCandidate type = Get().ByGuid(obj.ComponentGuid);
                if (!string.Equals(type?.Category, "Sets", StringComparison.OrdinalIgnoreCase)) return null;
            }
            // Names are matched exactly and case-sensitively; any other Sets component yields
            // null.
            switch (obj.Name)
            {
                case "Graft Tree": return "graft";
                case "Flatten Tree": return "flatten";
                case "Simplify Tree": return "simplify";
                case "Reverse List": return "reverse";
            }
            return null;
        }
    }

    internal sealed class BatchTimeoutException : Exception
    {
        public BatchTimeoutException(double seconds) : base("the batch took longer than its time limit") { }
    }
}
