/*
 * Supplies the metadata Grasshopper reads to identify and describe this plug-in assembly; every
 * value is fixed except the version, which is read from the compiled assembly at runtime.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace Cordyceps
{
    /// <summary>
    /// Assembly metadata shown in the Grasshopper Assemblies info panel.
    /// </summary>
    public class CordycepsInfo : GH_AssemblyInfo
    {
        public override string Name => "Hyperceps";

        // No bundled icon.
        public override Bitmap Icon => null;

        public override string Description =>
            "Lets Claude build and edit Grasshopper definitions in a few validated calls: batch edits, " +
            "a compact canvas outline, data-tree checks and slider sweeps. Use it with the Hyperceps skill for Claude. " +
            "Based on Cordyceps by Jordan Sample (code.example/cordyceps)";

        /// <summary>
        /// A new Guid is parsed on each read, but the value never changes.
        /// </summary>
        public override Guid Id => new Guid("81f40476-2a54-4055-9856-a7976c4395fd");

        public override string AuthorName => "Alex Example; based on Cordyceps by Jordan Sample";

        public override string AuthorContact => "https://code.example/hyperceps";

        /// <summary>
        /// Reflects the version stamped on this assembly at build time, formatted with four parts,
        /// e.g. 1.0.0.0.
        /// </summary>
        public override string AssemblyVersion => GetType().Assembly.GetName().Version.ToString();
    }
}
