using Cordyceps.Tools;
using Grasshopper;
using Grasshopper.Kernel;

// The host is one process-wide canvas, so tests that use it run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Cordyceps.Tests;

/// <summary>A fresh empty document on the active canvas, as the example program opens one.</summary>
internal static class TestCanvas
{
    public static GH_Document Open()
    {
        var doc = new GH_Document();
        Instances.DocumentServer.AddDocument(doc);
        Instances.ActiveCanvas = new GH_Canvas { Document = doc };
        SolverState.Shared.Watch(doc);
        return doc;
    }

    public static GrasshopperContext Context() => new GrasshopperContext();
}
