/*
 * Stands in for the host's document (Grasshopper.Kernel.GH_Document): the objects on a canvas, and
 * the solver that computes the expired ones in wire order.
 */
using System.Collections.ObjectModel;
using Grasshopper.Kernel.Undo;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Keeps the canvas objects in one list and solves them in place. NewSolution walks the expired
    /// active objects, and Compute first solves each expired top-level object wired into an input,
    /// recursively, and then computes the object and clears its expiry. Wire order therefore wins
    /// over list order, and a visited set stops loops. Adding or removing an object with update set
    /// starts a solution at once.
    /// </summary>
    public sealed class GH_Document
    {
        private readonly List<IGH_DocumentObject> _objects = new();

        public GH_Document()
        {
            UndoUtil = new GH_UndoUtil(this);
            UndoServer = new GH_UndoServer(this);
        }

        /// <summary>Whether any document may solve; the host's global solver switch.</summary>
        public static bool EnableSolutions { get; set; } = true;

        public Guid DocumentID { get; } = Guid.NewGuid();
        public string DisplayName { get; set; } = "unnamed";
        public bool Enabled { get; set; } = true;
        public GH_ProcessStep SolutionState { get; private set; } = GH_ProcessStep.PostProcess;
        public ReadOnlyCollection<IGH_DocumentObject> Objects => _objects.AsReadOnly();
        public GH_UndoUtil UndoUtil { get; }
        public GH_UndoServer UndoServer { get; }

        public event EventHandler SolutionStart;
        public event EventHandler SolutionEnd;

        internal static IGH_DocumentObject TopLevel(IGH_DocumentObject obj) => obj.Attributes?.GetTopLevel?.DocObject ?? obj;

        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly)
        {
            foreach (var obj in _objects)
            {
                if (obj.InstanceGuid == id) return obj;
                if (!topLevelOnly && obj is IGH_Component c)
                {
                    var port = c.Params.Input.Concat(c.Params.Output).FirstOrDefault(p => p.InstanceGuid == id);
                    if (port != null) return port;
                }
            }
            return null;
        }

        public bool AddObject(IGH_DocumentObject obj, bool update, int index = -1)
        {
            if (obj == null || _objects.Contains(obj)) return false;
            _objects.Insert(index < 0 || index > _objects.Count ? _objects.Count : index, obj);
            if (obj is GH_DocumentObject d) d.Document = this;
            if (obj is GH_ActiveObject a) a.Expired = true;
            if (update) NewSolution(false);
            return true;
        }

        /// <summary>Takes an object off the canvas, with every wire into or out of it.</summary>
        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (!_objects.Remove(obj)) return false;
            if (obj is GH_ActiveObject active)
            {
                foreach (var input in active.InputParams) input.RemoveAllSources();
                foreach (var output in active.OutputParams)
                {
                    foreach (var recipient in output.Recipients.ToList())
                    {
                        recipient.RemoveSource(output);
                        recipient.ExpireSolution(false);
                    }
                }
            }
            if (obj is GH_DocumentObject d) d.Document = null;
            if (update) NewSolution(false);
            return true;
        }

        /// <summary>Solves every expired object, each after the objects that feed it.</summary>
        public void NewSolution(bool expireAllObjects)
        {
            if (!EnableSolutions || !Enabled) return;
            SolutionState = GH_ProcessStep.Process;
            SolutionStart?.Invoke(this, EventArgs.Empty);
            try
            {
                var active = _objects.OfType<GH_ActiveObject>().ToList();
                if (expireAllObjects) active.ForEach(a => a.Expired = true);
                var visited = new HashSet<GH_ActiveObject>();
                foreach (var obj in active) Compute(obj, visited);
            }
            finally
            {
                SolutionState = GH_ProcessStep.PostProcess;
                SolutionEnd?.Invoke(this, EventArgs.Empty);
            }
        }

        private void Compute(GH_ActiveObject obj, HashSet<GH_ActiveObject> visited)
        {
            if (!obj.Expired || !visited.Add(obj)) return;
            foreach (var input in obj.InputParams)
                foreach (var source in input.Sources)
                    if (TopLevel(source) is GH_ActiveObject upstream && _objects.Contains(upstream))
                        Compute(upstream, visited);
            obj.ComputeData();
            obj.Expired = false;
        }
    }
}
