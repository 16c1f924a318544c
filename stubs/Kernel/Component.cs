/*
 * Stands in for the host's components (Grasshopper.Kernel.GH_Component): registered ports, and a
 * solve that runs the component once per item over its input trees, branch against branch and
 * item against item, the shorter list repeating its last entry.
 */
using System.Collections;
using System.Drawing;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public sealed class GH_ComponentParamServer
    {
        private readonly GH_Component _owner;

        internal GH_ComponentParamServer(GH_Component owner) => _owner = owner;

        public List<IGH_Param> Input { get; } = new();
        public List<IGH_Param> Output { get; } = new();

        public bool RegisterInputParam(IGH_Param p) => RegisterInputParam(p, Input.Count);

        public bool RegisterInputParam(IGH_Param p, int index) => Register(Input, p, index);

        public bool RegisterOutputParam(IGH_Param p) => RegisterOutputParam(p, Output.Count);

        public bool RegisterOutputParam(IGH_Param p, int index) => Register(Output, p, index);

        public bool UnregisterInputParameter(IGH_Param p) => Unregister(Input, p);

        public bool UnregisterOutputParameter(IGH_Param p) => Unregister(Output, p);

        public void OnParametersChanged() => _owner.ExpireSolution(false);

        private bool Register(List<IGH_Param> side, IGH_Param p, int index)
        {
            if (side.Contains(p)) return false;
            side.Insert(Math.Min(Math.Max(index, 0), side.Count), p);
            if (p is GH_DocumentObject d) p.Attributes = new GH_Attributes(d, _owner);
            return true;
        }

        private static bool Unregister(List<IGH_Param> side, IGH_Param p)
        {
            if (!side.Remove(p)) return false;
            p.RemoveAllSources();
            foreach (var r in p.Recipients.ToList()) r.RemoveSource(p);
            return true;
        }
    }

    public interface IGH_DataAccess
    {
        int Iteration { get; }
        bool GetData<T>(int index, ref T destination);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : class, IGH_Goo;
        bool SetData(int index, object data);
        bool SetDataList(int index, IEnumerable data);
        bool SetDataTree(int index, IGH_Structure tree);
    }

    public abstract class GH_Component : GH_ActiveObject, IGH_Component
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer(this);
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        internal override IEnumerable<IGH_Param> InputParams => Params.Input;
        internal override IEnumerable<IGH_Param> OutputParams => Params.Output;
        /// <summary>
        /// The size is fixed here at 90 wide and 20 per row of the longer port list plus 10, so 3
        /// inputs and 1 output give 70 tall. The host's component attributes size the box from the
        /// measured port names and the body instead.
        /// </summary>
        internal override SizeF LayoutSize => new SizeF(90, 20 * Math.Max(1, Math.Max(Params.Input.Count, Params.Output.Count)) + 10);

        internal override object CaptureState() => (Params.Input.ToList(), Params.Output.ToList());

        internal override void RestoreState(object state)
        {
            var (inputs, outputs) = ((List<IGH_Param>, List<IGH_Param>))state;
            foreach (var p in Params.Input.Except(inputs).ToList()) Params.UnregisterInputParameter(p);
            foreach (var p in Params.Output.Except(outputs).ToList()) Params.UnregisterOutputParameter(p);
            for (int i = 0; i < inputs.Count; i++) Params.RegisterInputParam(inputs[i], i);
            for (int i = 0; i < outputs.Count; i++) Params.RegisterOutputParam(outputs[i], i);
            (this as IGH_VariableParameterComponent)?.VariableParameterMaintenance();
        }

        internal override void ComputeData()
        {
            ClearRuntimeMessages();
            foreach (var p in Params.Input.OfType<IGH_ParamData>()) p.CollectData();
            foreach (var p in Params.Output.OfType<IGH_ParamData>()) p.ClearData();

            var missing = Params.Input.Where(p => !p.Optional && p.VolatileDataCount == 0).ToList();
            foreach (var p in missing)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {p.NickName} failed to collect data");
            if (missing.Count == 0)
            {
                try { Iterate(); }
                catch (Exception error) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error.Message); }
            }
            foreach (var p in Params.Output.OfType<IGH_ParamData>()) p.PostProcessData();
        }

        private void Iterate()
        {
            var matched = Params.Input.Where(p => p.Access != GH_ParamAccess.tree).ToList();
            if (matched.Count == 0)
            {
                SolveInstance(new DataAccess(this, null, 0, 1, new GH_Path(0)));
                return;
            }
            var longest = matched.OrderByDescending(p => p.VolatileData.PathCount).First().VolatileData;
            for (int b = 0; b < longest.PathCount; b++)
            {
                var branches = Params.Input.Select(p => p.VolatileData.PathCount == 0 ? new List<IGH_Goo>()
                    : p.VolatileData.get_Branch(p.VolatileData.Paths[Math.Min(b, p.VolatileData.PathCount - 1)]).Cast<IGH_Goo>().ToList()).ToList();
                int items = Params.Input.Select((p, i) => p.Access == GH_ParamAccess.item ? branches[i].Count : 1).DefaultIfEmpty(1).Max();
                for (int i = 0; i < items; i++)
                    SolveInstance(new DataAccess(this, branches, i, items, longest.Paths[b]));
            }
        }

        private sealed class DataAccess : IGH_DataAccess
        {
            private readonly GH_Component _owner;
            private readonly List<List<IGH_Goo>> _branches;
            private readonly int _items;
            private readonly GH_Path _path;

            public DataAccess(GH_Component owner, List<List<IGH_Goo>> branches, int iteration, int items, GH_Path path)
            {
                _owner = owner;
                _branches = branches;
                Iteration = iteration;
                _items = items;
                _path = path;
            }

            public int Iteration { get; }

            private GH_Path OutPath => _items > 1 ? _path.AppendElement(Iteration) : _path;

            public bool GetData<T>(int index, ref T destination)
            {
                var branch = _branches?[index];
                if (branch == null || branch.Count == 0) return false;
                return TryUnwrap(branch[Math.Min(Iteration, branch.Count - 1)], out destination);
            }

            public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : class, IGH_Goo
            {
                tree = new GH_Structure<T>();
                var data = _owner.Params.Input[index].VolatileData;
                foreach (var path in data.Paths)
                {
                    var branch = tree.EnsurePath(path);
                    foreach (IGH_Goo goo in data.get_Branch(path)) branch.Add(goo as T);
                }
                return true;
            }

            public bool SetData(int index, object data)
            {
                Output(index).AddItem(data, _path);
                return true;
            }

            public bool SetDataList(int index, IEnumerable data)
            {
                foreach (object item in data) Output(index).AddItem(item, OutPath);
                return true;
            }

            public bool SetDataTree(int index, IGH_Structure tree)
            {
                foreach (var path in tree.Paths)
                    foreach (object item in tree.get_Branch(path)) Output(index).AddItem(item, path);
                return true;
            }

            private IGH_ParamData Output(int index) => (IGH_ParamData)_owner.Params.Output[index];

            private static bool TryUnwrap<T>(IGH_Goo goo, out T value)
            {
                value = default;
                if (goo == null) return false;
                if (goo is T same) { value = same; return true; }
                object raw = goo.ScriptVariable();
                if (raw is T plain) { value = plain; return true; }
                try { value = (T)Convert.ChangeType(raw, typeof(T), System.Globalization.CultureInfo.InvariantCulture); return true; }
                catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// The description argument of the parameter managers never reaches the parameter here,
        /// while the host's AddNumberParameter and the like set it as the parameter's Description.
        /// </summary>
        private static IGH_Param Named(IGH_Param p, string name, string nickname, GH_ParamAccess access)
        {
            p.Name = name;
            p.NickName = nickname;
            p.Access = access;
            return p;
        }

        public sealed class GH_InputParamManager
        {
            private readonly GH_Component _owner;

            internal GH_InputParamManager(GH_Component owner) => _owner = owner;

            public IGH_Param this[int index] => _owner.Params.Input[index];

            private int AddParameter(IGH_Param p, string name, string nickname, string description, GH_ParamAccess access)
            {
                _owner.Params.RegisterInputParam(Named(p, name, nickname, access));
                return _owner.Params.Input.Count - 1;
            }

            private int Add<TGoo>(GH_PersistentParam<TGoo> p, string name, string nickname, string description, GH_ParamAccess access, object[] defaults)
                where TGoo : class, IGH_Goo
            {
                if (defaults.Length > 0) p.SetPersistentData(defaults);
                return AddParameter(p, name, nickname, description, access);
            }

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, params object[] defaults)
                => Add(new Param_Number(), name, nickname, description, access, defaults);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, params object[] defaults)
                => Add(new Param_Integer(), name, nickname, description, access, defaults);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, params object[] defaults)
                => Add(new Param_String(), name, nickname, description, access, defaults);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, params object[] defaults)
                => Add(new Param_Boolean(), name, nickname, description, access, defaults);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_GenericObject(), name, nickname, description, access, Array.Empty<object>());
        }

        public sealed class GH_OutputParamManager
        {
            private readonly GH_Component _owner;

            internal GH_OutputParamManager(GH_Component owner) => _owner = owner;

            private int AddParameter(IGH_Param p, string name, string nickname, string description, GH_ParamAccess access)
            {
                _owner.Params.RegisterOutputParam(Named(p, name, nickname, access));
                return _owner.Params.Output.Count - 1;
            }

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access)
                => AddParameter(new Param_Number(), name, nickname, description, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access)
                => AddParameter(new Param_String(), name, nickname, description, access);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access)
                => AddParameter(new Param_Point(), name, nickname, description, access);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access)
                => AddParameter(new Param_GenericObject(), name, nickname, description, access);
        }
    }
}
