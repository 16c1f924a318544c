/*
 * Stands in for the host's component server (Grasshopper.Kernel.GH_ComponentServer): the proxies of
 * every installed object, the assemblies that provide them, and the upgrade objects that map an
 * old component to its successor. It starts with the small standard library in StandardLibrary.cs.
 */
using System.Drawing;
using System.Reflection;

namespace Grasshopper.Kernel
{
    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => GetType().Assembly.GetName().Name;
        public virtual Bitmap Icon => null;
        public virtual string Description => string.Empty;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => string.Empty;
        public virtual string AuthorContact => string.Empty;
        public virtual string AssemblyVersion => GetType().Assembly.GetName().Version?.ToString();

        /// <summary>True for Grasshopper's own library.</summary>
        public bool IsCoreLibrary { get; internal set; }
    }

    public sealed class GH_InstanceDescription
    {
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
    }

    public interface IGH_ObjectProxy
    {
        GH_InstanceDescription Desc { get; }
        Guid Guid { get; }
        bool Obsolete { get; }
        Type Type { get; }
        Guid LibraryGuid { get; }
        IGH_DocumentObject CreateInstance();
    }

    public interface IGH_UpgradeObject
    {
        Guid UpgradeFrom { get; }
        Guid UpgradeTo { get; }
        DateTime Version { get; }
    }

    /// <summary>Makes one kind of object; its description is read off a sample instance.</summary>
    public sealed class GH_ObjectProxy : IGH_ObjectProxy
    {
        private readonly Func<IGH_DocumentObject> _create;

        public GH_ObjectProxy(Func<IGH_DocumentObject> create, Guid libraryGuid, bool obsolete = false)
        {
            _create = create;
            var sample = create();
            Desc = new GH_InstanceDescription
            {
                Name = sample.Name, NickName = sample.NickName, Description = sample.Description,
                Category = sample.Category, SubCategory = sample.SubCategory,
            };
            Guid = sample.ComponentGuid;
            Type = sample.GetType();
            LibraryGuid = libraryGuid;
            Obsolete = obsolete;
        }

        public GH_InstanceDescription Desc { get; }
        public Guid Guid { get; }
        public bool Obsolete { get; }
        public Type Type { get; }
        public Guid LibraryGuid { get; }
        public IGH_DocumentObject CreateInstance() => _create();
    }

    public sealed class GH_ComponentServer
    {
        private readonly List<IGH_ObjectProxy> _proxies = new();
        private readonly List<GH_AssemblyInfo> _assemblies = new();
        private readonly List<IGH_UpgradeObject> _upgraders = new();

        internal GH_ComponentServer() => StandardLibrary.Register(this);

        public IList<IGH_ObjectProxy> ObjectProxies => _proxies.AsReadOnly();
        public IList<IGH_UpgradeObject> Upgraders => _upgraders.AsReadOnly();

        public IGH_DocumentObject EmitObject(Guid id)
        {
            var obj = _proxies.FirstOrDefault(p => p.Guid == id)?.CreateInstance();
            obj?.CreateAttributes();
            return obj;
        }

        public GH_AssemblyInfo FindAssembly(Guid id) => _assemblies.FirstOrDefault(a => a.Id == id);

        internal void AddAssembly(GH_AssemblyInfo info, bool core)
        {
            info.IsCoreLibrary = core;
            _assemblies.Add(info);
        }

        internal void AddProxy(IGH_ObjectProxy proxy) => _proxies.Add(proxy);
        internal void AddUpgrader(IGH_UpgradeObject upgrader) => _upgraders.Add(upgrader);

        /// <summary>What the host does with a plug-in it finds: registers its assembly info and every
        /// public object type in it that can be made without arguments.</summary>
        public void LoadAssembly(Assembly assembly)
        {
            var infoType = assembly.GetTypes().First(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t) && !t.IsAbstract);
            var info = (GH_AssemblyInfo)Activator.CreateInstance(infoType);
            AddAssembly(info, false);
            // Only document object types are collected. Any IGH_UpgradeObject types in the
            // assembly are not added to Upgraders here, whereas the host also picks up upgrade
            // objects from a loaded plug-in.
            foreach (var type in assembly.GetTypes().Where(t => t.IsPublic && !t.IsAbstract
                && typeof(IGH_DocumentObject).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null))
                AddProxy(new GH_ObjectProxy(() => (IGH_DocumentObject)Activator.CreateInstance(type), info.Id));
        }
    }
}
