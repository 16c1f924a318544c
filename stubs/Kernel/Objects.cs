/*
 * Stands in for the host (Grasshopper.Kernel): the document objects, their attributes (a pivot and
 * a plain size, no drawing), runtime messages and expiry.
 */
using System.Drawing;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Gives the objects plain attributes and shared behaviour: a runtime message list with its
    /// worst level, and expiry that spreads from an object's top-level owner to every top-level
    /// object downstream of its outputs. An object that was never added itself finds its document
    /// through its owner. Layout is a fixed size per kind, and nothing is drawn.
    /// </summary>
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
    public enum GH_ParameterSide { Input, Output }
    public enum GH_DataMapping { None, Flatten, Graft }
    public enum GH_ProcessStep { PreProcess, Process, PostProcess }
    public enum GH_ParamAccess { item, list, tree }

    public interface IGH_Attributes
    {
        PointF Pivot { get; set; }
        RectangleF Bounds { get; }
        bool HasInputGrip { get; }
        IGH_Attributes GetTopLevel { get; }
        IGH_DocumentObject DocObject { get; }
        void ExpireLayout();
        void PerformLayout();
    }

    public interface IGH_DocumentObject
    {
        Guid InstanceGuid { get; }
        Guid ComponentGuid { get; }
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; }
        string Category { get; }
        string SubCategory { get; }
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
        GH_Document OnPingDocument();
        bool Write(GH_IWriter writer);
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        GH_RuntimeMessageLevel RuntimeMessageLevel { get; }
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
        void ExpireSolution(bool recompute);
    }

    public interface IGH_Param : IGH_ActiveObject
    {
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        int SourceCount { get; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        GH_DataMapping DataMapping { get; set; }
        bool Simplify { get; set; }
        bool Reverse { get; set; }
        string TypeName { get; }
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
        void ReplaceSource(IGH_Param oldSource, IGH_Param newSource);
        void RemoveAllSources();
    }

    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
    }

    public interface IGH_VariableParameterComponent
    {
        bool CanInsertParameter(GH_ParameterSide side, int index);
        bool CanRemoveParameter(GH_ParameterSide side, int index);
        IGH_Param CreateParameter(GH_ParameterSide side, int index);
        bool DestroyParameter(GH_ParameterSide side, int index);
        void VariableParameterMaintenance();
    }

    /// <summary>Where an object sits: a pivot at its top-left corner and a plain size. A port's
    /// attributes hang off the component that owns it.</summary>
    public class GH_Attributes : IGH_Attributes
    {
        private readonly GH_DocumentObject _owner;
        private readonly IGH_DocumentObject _parent;

        public GH_Attributes(GH_DocumentObject owner, IGH_DocumentObject parent = null)
        {
            _owner = owner;
            _parent = parent;
        }

        public PointF Pivot { get; set; }
        /// <summary>
        /// A port answers with its component's whole box in this stub, unlike Grasshopper, where
        /// each port has its own smaller box at the component's edge.
        /// </summary>
        public RectangleF Bounds => _parent?.Attributes?.Bounds ?? _owner.LayoutBounds(Pivot);
        public bool HasInputGrip => _owner.AcceptsInputWires;
        public IGH_Attributes GetTopLevel => _parent?.Attributes ?? this;
        public IGH_DocumentObject DocObject => _owner;
        /// <summary>
        /// Both layout calls do nothing here, since bounds come straight from the pivot and size;
        /// in Grasshopper they rebuild the layout and bounds.
        /// </summary>
        public void ExpireLayout() { }
        public void PerformLayout() { }
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
            CreateAttributes();
        }

        public Guid InstanceGuid { get; } = Guid.NewGuid();
        public abstract Guid ComponentGuid { get; }
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; }
        public string Category { get; }
        public string SubCategory { get; }
        public IGH_Attributes Attributes { get; set; }

        internal GH_Document Document { get; set; }

        public virtual void CreateAttributes() => Attributes = new GH_Attributes(this);

        public GH_Document OnPingDocument()
        {
            var top = Attributes?.GetTopLevel?.DocObject;
            return Document ?? (top != null && top != this ? top.OnPingDocument() : null);
        }

        public virtual bool Write(GH_IWriter writer)
        {
            // Only the two names are written here, while Grasshopper's objects write more of their
            // state.
            writer.SetString("Name", Name);
            writer.SetString("NickName", NickName);
            return true;
        }

        internal virtual bool AcceptsInputWires => false;
        internal virtual SizeF LayoutSize => new SizeF(50, 20);
        internal virtual RectangleF LayoutBounds(PointF pivot) => new RectangleF(pivot, LayoutSize);

        /// <summary>The object's own settings, for an undo event to put back.</summary>
        internal virtual object CaptureState() => null;
        internal virtual void RestoreState(object state) { }
    }

    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private readonly List<(GH_RuntimeMessageLevel Level, string Text)> _messages = new();

        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public GH_RuntimeMessageLevel RuntimeMessageLevel =>
            _messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : _messages.Max(m => m.Level);

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) =>
            _messages.Where(m => m.Level == level).Select(m => m.Text).ToList();

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            if (!_messages.Contains((level, text))) _messages.Add((level, text));
        }

        public void ClearRuntimeMessages() => _messages.Clear();

        /// <summary>True until the next solution computes it again.</summary>
        internal bool Expired { get; set; } = true;

        public void ExpireSolution(bool recompute)
        {
            var top = Attributes?.GetTopLevel?.DocObject as GH_ActiveObject ?? this;
            top.Expire(new HashSet<GH_ActiveObject>());
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        internal void Expire(HashSet<GH_ActiveObject> seen)
        {
            if (!seen.Add(this)) return;
            Expired = true;
            foreach (var output in OutputParams)
                foreach (var recipient in output.Recipients)
                    if (GH_Document.TopLevel(recipient) is GH_ActiveObject downstream)
                        downstream.Expire(seen);
        }

        internal abstract IEnumerable<IGH_Param> InputParams { get; }
        internal abstract IEnumerable<IGH_Param> OutputParams { get; }
        internal abstract void ComputeData();
    }
}
