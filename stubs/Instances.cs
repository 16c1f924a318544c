/*
 * Stands in for the host (Grasshopper): the static Instances the plug-in reaches the host through,
 * the canvas that shows the active document, and the server that holds the open documents.
 */
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();

        /// <summary>The canvas in front; null until the host shows one.</summary>
        public static GH_Canvas ActiveCanvas { get; set; }

        public static GH_DocumentServer DocumentServer { get; } = new GH_DocumentServer();
    }

    /// <summary>The canvas: it shows one document and draws nothing here.</summary>
    public sealed class GH_Canvas
    {
        public GH_Document Document { get; set; }

        public void Invalidate() { }
    }
}

namespace Grasshopper.Kernel
{
    public delegate void DocumentRemovedEventHandler(GH_DocumentServer sender, GH_Document doc);

    public sealed class GH_DocumentServer
    {
        private readonly List<GH_Document> _documents = new();

        public event DocumentRemovedEventHandler DocumentRemoved;

        public void AddDocument(GH_Document doc)
        {
            if (!_documents.Contains(doc)) _documents.Add(doc);
        }

        public void RemoveDocument(GH_Document doc)
        {
            if (_documents.Remove(doc)) DocumentRemoved?.Invoke(this, doc);
        }
    }
}
