/*
 * Stands in for the host's own library: a few parameters, the input objects, and components that
 * compute for real (maths, points, sequences, text and tree tools), registered with the component
 * server as Grasshopper's core library, with one component that an upgrade object retires.
 */
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Only these twenty-two parameters, input objects and components are registered here; the
    /// library's own core holds far more.
    /// </summary>
    internal static class StandardLibrary
    {
        private sealed class CoreInfo : GH_AssemblyInfo
        {
            public override string Name => "Grasshopper";
            public override Guid Id => new("00000000-6768-0000-0000-000000000001");
        }

        private sealed class Upgrade : IGH_UpgradeObject
        {
            public Guid UpgradeFrom { get; init; }
            public Guid UpgradeTo { get; init; }
            public DateTime Version { get; init; }
        }

        public static void Register(GH_ComponentServer server)
        {
            var core = new CoreInfo();
            server.AddAssembly(core, true);
            Func<IGH_DocumentObject>[] all =
            {
                () => new Param_Number(), () => new Param_Integer(), () => new Param_String(), () => new Param_Boolean(),
                () => new Param_Point(), () => new Param_Vector(), () => new Param_Interval(), () => new Param_GenericObject(),
                () => new GH_Panel(), () => new GH_NumberSlider(), () => new GH_ValueList(), () => new GH_BooleanToggle(),
                () => new AdditionComponent(), () => new DivisionComponent(), () => new ConstructPointComponent(),
                () => new SeriesComponent(), () => new OldSeriesComponent(), () => new TextSplitComponent(),
                () => new GraftTreeComponent(), () => new FlattenTreeComponent(), () => new SimplifyTreeComponent(),
                () => new ReverseListComponent(),
            };
            foreach (var create in all) server.AddProxy(new GH_ObjectProxy(create, core.Id));
            server.AddUpgrader(new Upgrade
            {
                UpgradeFrom = new OldSeriesComponent().ComponentGuid,
                UpgradeTo = new SeriesComponent().ComponentGuid,
                Version = new DateTime(2020, 1, 1),
            });
        }
    }

    internal sealed class AdditionComponent : GH_Component, IGH_VariableParameterComponent
    {
        public AdditionComponent() : base("Addition", "A+B", "Mathematical addition", "Maths", "Operators") { }

        public override Guid ComponentGuid => new("a0d62394-a118-422d-abb3-6af115c75b25");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("A", "A", "First item for addition", GH_ParamAccess.item);
            pManager.AddNumberParameter("B", "B", "Second item for addition", GH_ParamAccess.item);
            pManager[0].Optional = pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
            => pManager.AddNumberParameter("Result", "R", "Result of addition", GH_ParamAccess.item);

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double sum = 0, value = 0;
            bool any = false;
            for (int i = 0; i < Params.Input.Count; i++)
                if (DA.GetData(i, ref value)) { sum += value; any = true; }
            if (any) DA.SetData(0, sum);
        }

        public bool CanInsertParameter(GH_ParameterSide side, int index) => side == GH_ParameterSide.Input;
        public bool CanRemoveParameter(GH_ParameterSide side, int index) => side == GH_ParameterSide.Input && Params.Input.Count > 2;
        public IGH_Param CreateParameter(GH_ParameterSide side, int index) => new Param_Number { Optional = true };
        public bool DestroyParameter(GH_ParameterSide side, int index) => true;

        public void VariableParameterMaintenance()
        {
            for (int i = 0; i < Params.Input.Count; i++)
                Params.Input[i].Name = Params.Input[i].NickName = ((char)('A' + i)).ToString();
        }
    }

    internal sealed class DivisionComponent : GH_Component
    {
        public DivisionComponent() : base("Division", "A/B", "Mathematical division", "Maths", "Operators") { }

        public override Guid ComponentGuid => new("9c85271f-89fa-4e9f-9f4a-d75802120ccc");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("A", "A", "Item to divide (dividend)", GH_ParamAccess.item);
            pManager.AddNumberParameter("B", "B", "Item to divide by (divisor)", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
            => pManager.AddNumberParameter("Result", "R", "The result of the Division", GH_ParamAccess.item);

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double a = 0, b = 0;
            if (!DA.GetData(0, ref a) || !DA.GetData(1, ref b)) return;
            if (b == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Division by zero");
                DA.SetData(0, null);
                return;
            }
            DA.SetData(0, a / b);
        }
    }

    internal sealed class ConstructPointComponent : GH_Component
    {
        public ConstructPointComponent() : base("Construct Point", "Pt", "Construct a point from {xyz} coordinates.", "Vector", "Point") { }

        public override Guid ComponentGuid => new("3581f42a-9592-4549-bd6b-1c0fc39d067b");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("X coordinate", "X", "{x} coordinate", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Y coordinate", "Y", "{y} coordinate", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Z coordinate", "Z", "{z} coordinate", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
            => pManager.AddPointParameter("Point", "Pt", "Point coordinate", GH_ParamAccess.item);

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double x = 0, y = 0, z = 0;
            DA.GetData(0, ref x);
            DA.GetData(1, ref y);
            DA.GetData(2, ref z);
            DA.SetData(0, new Point3d(x, y, z));
        }
    }

    internal class SeriesComponent : GH_Component
    {
        public SeriesComponent() : base("Series", "Series", "Create a series of numbers.", "Sets", "Sequence") { }

        public override Guid ComponentGuid => new("e64c5fb1-845c-4ab1-8911-5f338516ba67");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Start", "S", "First number in the series", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Step", "N", "Step size for each successive number", GH_ParamAccess.item, 1.0);
            pManager.AddIntegerParameter("Count", "C", "Number of values in the series", GH_ParamAccess.item, 10);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
            => pManager.AddNumberParameter("Series", "S", "Series of numbers", GH_ParamAccess.list);

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double start = 0, step = 1;
            int count = 0;
            DA.GetData(0, ref start);
            DA.GetData(1, ref step);
            DA.GetData(2, ref count);
            DA.SetDataList(0, Enumerable.Range(0, Math.Max(0, count)).Select(i => start + i * step));
        }
    }

    /// <summary>An older Series, retired by an upgrade object.</summary>
    internal sealed class OldSeriesComponent : SeriesComponent
    {
        public override Guid ComponentGuid => new("651c4fa5-dff4-4be6-ba31-6dc267d3ab47");
    }

    internal sealed class TextSplitComponent : GH_Component
    {
        public TextSplitComponent() : base("Text Split", "Split", "Split some text into fragments using separators", "Sets", "Text") { }

        public override Guid ComponentGuid => new("04887d01-504c-480e-b2a2-01ea19cc5922");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Text", "T", "Text to split", GH_ParamAccess.item);
            pManager.AddTextParameter("Separators", "C", "Separator characters", GH_ParamAccess.item, ",");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
            => pManager.AddTextParameter("Result", "R", "Split result", GH_ParamAccess.list);

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string text = null, separators = null;
            if (!DA.GetData(0, ref text) || !DA.GetData(1, ref separators)) return;
            DA.SetDataList(0, text.Split(separators.ToCharArray(), StringSplitOptions.RemoveEmptyEntries));
        }
    }

    /// <summary>A Sets/Tree component that reshapes its one input tree as a whole.</summary>
    internal abstract class TreeComponent : GH_Component
    {
        protected TreeComponent(string name, string nickname, string description, string subCategory)
            : base(name, nickname, description, "Sets", subCategory) { }

        protected virtual GH_ParamAccess Access => GH_ParamAccess.tree;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
            => pManager.AddGenericParameter("Tree", "T", "Data tree", Access);

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
            => pManager.AddGenericParameter("Tree", "T", "Result tree", GH_ParamAccess.tree);

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            DA.GetDataTree(0, out GH_Structure<IGH_Goo> tree);
            Reshape(tree);
            DA.SetDataTree(0, tree);
        }

        protected abstract void Reshape(GH_Structure<IGH_Goo> tree);
    }

    internal sealed class GraftTreeComponent : TreeComponent
    {
        public GraftTreeComponent() : base("Graft Tree", "Graft", "Graft a data tree by adding an extra branch for every item.", "Tree") { }
        public override Guid ComponentGuid => new("87e1d9ef-088b-4d30-9dda-8a7448a17329");
        protected override void Reshape(GH_Structure<IGH_Goo> tree) => tree.Graft();
    }

    internal sealed class FlattenTreeComponent : TreeComponent
    {
        public FlattenTreeComponent() : base("Flatten Tree", "Flatten", "Flatten a data tree by removing all branching information.", "Tree") { }
        public override Guid ComponentGuid => new("174f8d2d-f6bd-4ea3-a5ab-ae92b2e1e0e5");
        protected override void Reshape(GH_Structure<IGH_Goo> tree) => tree.Flatten();
    }

    internal sealed class SimplifyTreeComponent : TreeComponent
    {
        public SimplifyTreeComponent() : base("Simplify Tree", "Simplify", "Simplify a data tree by removing the overlap shared amongst all branches.", "Tree") { }
        public override Guid ComponentGuid => new("06b3086c-1e9d-4323-bb1a-b8d4e3c6db8e");
        protected override void Reshape(GH_Structure<IGH_Goo> tree) => tree.Simplify();
    }

    internal sealed class ReverseListComponent : TreeComponent
    {
        public ReverseListComponent() : base("Reverse List", "Rev", "Reverse the order of a list.", "List") { }
        public override Guid ComponentGuid => new("6ec97ea8-c559-47a2-8d0f-ce80c794d1f4");
        /// <summary>
        /// This gets the whole tree in one call because TreeComponent reads its input with tree
        /// access. The library's Reverse List takes its input with list access instead, one list
        /// per solve.
        /// </summary>
        protected override void Reshape(GH_Structure<IGH_Goo> tree) => tree.ReverseBranches();
    }
}
