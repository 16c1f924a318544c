/*
 * Stands in for Lichen, another Grasshopper plug-in the project recognises: its Thallus (a group that
 * carries a description and key/value properties, written under Lichen's keys) and the hidden T
 * endpoint of a Thallus.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Lichen
{
    public sealed class Thallus : GH_Group
    {
        public override Guid ComponentGuid => new("4ae5a7b2-c93d-47d2-9f18-a924e1d5fd63");
        public string Description { get; set; }
        public List<KeyValuePair<string, string>> Properties { get; } = new();

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("LichenThallusDescription", Description);
            writer.SetInt32("LichenThallusPropertyCount", Properties.Count);
            for (int i = 0; i < Properties.Count; i++)
            {
                writer.SetString("LichenThallusPropertyKey", i, Properties[i].Key);
                writer.SetString("LichenThallusPropertyValue", i, Properties[i].Value);
            }
            return true;
        }
    }

    /// <summary>The hidden T output of a Thallus.</summary>
    public sealed class ThallusEndpoint : GH_Component
    {
        public ThallusEndpoint() : base("Thallus Endpoint", "T", "The Thallus's output", "Lichen", "Thallus") { }

        public override Guid ComponentGuid => new("f478f97d-34d4-405d-bc4f-e739dc04b9f7");

        protected override void RegisterInputParams(GH_InputParamManager pManager) { }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
            => pManager.AddGenericParameter("T", "T", "Thallus output", GH_ParamAccess.tree);

        protected override void SolveInstance(IGH_DataAccess DA) { }
    }
}
