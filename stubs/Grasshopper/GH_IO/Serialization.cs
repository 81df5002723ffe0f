// Stand-in for GH_IO (Grasshopper's archive library), written for this project's build and tests.
// Only the writer/reader members the plug-in calls, plus an in-memory chunk that round-trips them.
using System.Collections.Generic;

namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetString(string item_name, string item_value);
        void SetDouble(string item_name, double item_value);
        void SetInt32(string item_name, int item_value);
        void SetSingle(string item_name, float item_value);
    }

    public interface GH_IReader
    {
        bool TryGetString(string item_name, ref string value);
        bool TryGetDouble(string item_name, ref double value);
        bool TryGetInt32(string item_name, ref int value);
        bool TryGetSingle(string item_name, ref float value);
    }

    /// <summary>
    /// An in-memory archive chunk. Each item keeps the type it was written with; a TryGet* of
    /// another type fails, as in Grasshopper.
    /// </summary>
    public class GH_LooseChunk : GH_IWriter, GH_IReader
    {
        private readonly Dictionary<string, object> m_items = new Dictionary<string, object>();

        public GH_LooseChunk(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public void SetString(string item_name, string item_value) => m_items[item_name] = item_value;
        public void SetDouble(string item_name, double item_value) => m_items[item_name] = item_value;
        public void SetInt32(string item_name, int item_value) => m_items[item_name] = item_value;
        public void SetSingle(string item_name, float item_value) => m_items[item_name] = item_value;


        public bool TryGetString(string item_name, ref string value) => TryGet(item_name, ref value);
        public bool TryGetDouble(string item_name, ref double value) => TryGet(item_name, ref value);
        public bool TryGetInt32(string item_name, ref int value) => TryGet(item_name, ref value);
        public bool TryGetSingle(string item_name, ref float value) => TryGet(item_name, ref value);

        private bool TryGet<T>(string name, ref T value)
        {
            if (name == null || !m_items.TryGetValue(name, out object item))
                return false;
            if (item is T typed)
            {
                value = typed;
                return true;
            }
            // A string item written as null still reads back as null.
            if (item == null && default(T) == null)
            {
                value = default;
                return true;
            }
            return false;
        }
    }
}
