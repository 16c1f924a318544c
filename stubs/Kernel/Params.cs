/*
 * Stands in for the host's parameters (Grasshopper.Kernel and Grasshopper.Kernel.Parameters): wires
 * kept on both ends, data collected from sources or persistent data, cast to the parameter's
 * type, and shaped by the data mapping, simplify and reverse settings.
 */
using System.Drawing;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    /// <summary>What the solver does with a parameter's data, whatever its type.</summary>
    internal interface IGH_ParamData
    {
        /// <summary>
        /// Parameters keep each wire in both lists, the source's recipients and the target's
        /// sources. On compute they collect data from every source in order, casting each item to
        /// the parameter's type, or from their own data when nothing is wired in. They then
        /// simplify, flatten or graft, and reverse, in that order. A failed cast becomes a null
        /// item plus an error message rather than a dropped item.
        /// </summary>
        void CollectData();
        void ClearData();
        void AddItem(object value, GH_Path path);
        void PostProcessData();
    }

    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IGH_ParamData where T : class, IGH_Goo
    {
        private readonly List<IGH_Param> _sources = new();
        private readonly List<IGH_Param> _recipients = new();

        protected GH_Param(string name, string nickname, string description, string category, string subCategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subCategory) => Access = access;

        public IList<IGH_Param> Sources => _sources;
        public IList<IGH_Param> Recipients => _recipients;
        public int SourceCount => _sources.Count;
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public GH_DataMapping DataMapping { get; set; }
        public bool Simplify { get; set; }
        public bool Reverse { get; set; }

        public virtual string TypeName =>
            typeof(T).IsAbstract || typeof(T).IsInterface ? "Generic Data" : ((IGH_Goo)Activator.CreateInstance(typeof(T))).TypeName;

        protected GH_Structure<T> Data { get; } = new();
        public IGH_Structure VolatileData => Data;
        public int VolatileDataCount => Data.DataCount;

        public void AddSource(IGH_Param source)
        {
            if (source == null || _sources.Contains(source)) return;
            _sources.Add(source);
            source.Recipients.Add(this);
        }

        public void RemoveSource(IGH_Param source)
        {
            if (_sources.Remove(source)) source.Recipients.Remove(this);
        }

        public void ReplaceSource(IGH_Param oldSource, IGH_Param newSource)
        {
            int at = _sources.IndexOf(oldSource);
            if (at < 0) return;
            oldSource.Recipients.Remove(this);
            _sources[at] = newSource;
            newSource.Recipients.Add(this);
        }

        public void RemoveAllSources()
        {
            foreach (var s in _sources.ToList()) RemoveSource(s);
        }

        internal override bool AcceptsInputWires => true;
        internal override IEnumerable<IGH_Param> InputParams => new IGH_Param[] { this };
        internal override IEnumerable<IGH_Param> OutputParams => new IGH_Param[] { this };

        internal override void ComputeData()
        {
            ClearRuntimeMessages();
            CollectData();
        }

        /// <summary>Gathers the data from the sources, or the object's own data where nothing is wired.</summary>
        void IGH_ParamData.ClearData() => Data.Clear();

        void IGH_ParamData.CollectData() => CollectData();

        private void CollectData()
        {
            Data.Clear();
            if (_sources.Count == 0) CollectOwnData();
            foreach (var source in _sources)
                foreach (var path in source.VolatileData.Paths)
                    foreach (IGH_Goo item in source.VolatileData.get_Branch(path))
                        Data.Append(Cast(item), path);
            PostProcessData();
        }

        protected virtual void CollectOwnData() { }

        void IGH_ParamData.AddItem(object value, GH_Path path) => Data.Append(Cast(GH_Convert.ToGoo(value)), path);

        void IGH_ParamData.PostProcessData() => PostProcessData();

        private void PostProcessData()
        {
            if (Simplify) Data.Simplify();
            if (DataMapping == GH_DataMapping.Flatten) Data.Flatten();
            if (DataMapping == GH_DataMapping.Graft) Data.Graft();
            if (Reverse) Data.ReverseBranches();
        }

        protected T Cast(IGH_Goo item)
        {
            if (item == null || item is T same) return (T)item;
            if (!typeof(T).IsAbstract && !typeof(T).IsInterface)
            {
                var cast = (T)Activator.CreateInstance(typeof(T));
                if (cast.CastFrom(item)) return cast;
            }
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {item.TypeName} to {TypeName}");
            return null;
        }
    }

    public abstract class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        protected GH_PersistentParam(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory, GH_ParamAccess.item) { }

        public GH_Structure<T> PersistentData { get; internal set; } = new();

        public void SetPersistentData(params object[] values)
        {
            PersistentData.Clear();
            foreach (var value in values) PersistentData.Append(Cast(GH_Convert.ToGoo(value)), new GH_Path(0));
        }

        protected override void CollectOwnData()
        {
            foreach (var path in PersistentData.Paths)
                foreach (T item in PersistentData.get_Branch(path))
                    Data.Append(item, path);
        }

        internal override SizeF LayoutSize => new SizeF(60, 20);
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public sealed class Param_Number : GH_PersistentParam<GH_Number>
    {
        public Param_Number() : base("Number", "Num", "Contains a collection of floating point numbers", "Params", "Primitive") { }
        public override Guid ComponentGuid => new("3e8ca6be-fda8-4aaf-b5c0-3c54c8bb7312");
    }

    public sealed class Param_Integer : GH_PersistentParam<GH_Integer>
    {
        public Param_Integer() : base("Integer", "Int", "Contains a collection of integer numbers", "Params", "Primitive") { }
        public override Guid ComponentGuid => new("2e3ab970-8545-46bb-836c-1c11e5610bce");
    }

    public sealed class Param_String : GH_PersistentParam<GH_String>
    {
        public Param_String() : base("Text", "Txt", "Contains a collection of text fragments", "Params", "Primitive") { }
        public override Guid ComponentGuid => new("3ede854e-c753-40eb-84cb-b48008f14fd4");
    }

    public sealed class Param_Boolean : GH_PersistentParam<GH_Boolean>
    {
        public Param_Boolean() : base("Boolean", "Bool", "Contains a collection of boolean values", "Params", "Primitive") { }
        public override Guid ComponentGuid => new("cb95db89-6165-43b6-9c41-5702bc5bf137");
    }

    public sealed class Param_Point : GH_PersistentParam<GH_Point>
    {
        public Param_Point() : base("Point", "Pt", "Contains a collection of three-dimensional points", "Params", "Geometry") { }
        public override Guid ComponentGuid => new("fbac3e32-f100-4292-8692-77240a42fd1a");
    }

    public sealed class Param_Vector : GH_PersistentParam<GH_Vector>
    {
        public Param_Vector() : base("Vector", "Vec", "Contains a collection of three-dimensional vectors", "Params", "Geometry") { }
        public override Guid ComponentGuid => new("16ef3e75-e315-4899-b531-d3166b42dac9");
    }

    public sealed class Param_Interval : GH_PersistentParam<GH_Interval>
    {
        public Param_Interval() : base("Domain", "Dom", "Contains a collection of one-dimensional domains", "Params", "Primitive") { }
        public override Guid ComponentGuid => new("15b7afe5-d0d0-43e1-b894-34fcfe3be384");
    }

    public sealed class Param_GenericObject : GH_PersistentParam<IGH_Goo>
    {
        public Param_GenericObject() : base("Data", "Data", "Contains a collection of generic data", "Params", "Primitive") { }
        public override Guid ComponentGuid => new("8ec86459-bf01-4409-baee-174d0d2b13d0");
    }
}
