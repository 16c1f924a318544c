/*
 * Stands in for the host's serialisation library (GH_IO): a loose chunk is a plain table of named,
 * optionally indexed values that an object writes itself into.
 */
namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetString(string name, string value);
        void SetString(string name, int index, string value);
        void SetInt32(string name, int value);
    }

    /// <summary>
    /// Values are kept only in memory; the host's GH_LooseChunk can also be written out and read
    /// back as XML or binary, which this stub cannot do.
    /// </summary>
    public sealed class GH_LooseChunk : GH_IWriter
    {
        private readonly Dictionary<(string, int), object> _items = new();

        public GH_LooseChunk(string name) => Name = name;

        public string Name { get; }

        public void SetString(string name, string value) => _items[(name, -1)] = value;
        public void SetString(string name, int index, string value) => _items[(name, index)] = value;
        public void SetInt32(string name, int value) => _items[(name, -1)] = value;

        public bool TryGetString(string name, ref string value) => TryGet(name, -1, ref value);
        public bool TryGetString(string name, int index, ref string value) => TryGet(name, index, ref value);
        public bool TryGetInt32(string name, ref int value) => TryGet(name, -1, ref value);

        private bool TryGet<T>(string name, int index, ref T value)
        {
            if (!_items.TryGetValue((name, index), out object found) || found is not T typed) return false;
            value = typed;
            return true;
        }
    }
}
