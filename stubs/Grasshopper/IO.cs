// Stand-in for Grasshopper (not the product): GH_IO writer/reader, kept in memory.
using System;
using System.Collections.Generic;

namespace GH_IO
{
    public interface GH_ISerializable
    {
        bool Write(Serialization.GH_IWriter writer);
        bool Read(Serialization.GH_IReader reader);
    }
}

namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        string ArchiveLocation { get; }
        void SetBoolean(string name, bool value);
        void SetInt32(string name, int value);
        void SetDouble(string name, double value);
        void SetString(string name, string value);
        void SetGuid(string name, Guid value);
        void SetByteArray(string name, byte[] value);
        GH_IWriter CreateChunk(string name);
    }

    public interface GH_IReader
    {
        string ArchiveLocation { get; }
        bool ItemExists(string name);
        bool GetBoolean(string name);
        int GetInt32(string name);
        double GetDouble(string name);
        string GetString(string name);
        Guid GetGuid(string name);
        byte[] GetByteArray(string name);
        bool TryGetBoolean(string name, ref bool value);
        bool TryGetInt32(string name, ref int value);
        bool TryGetDouble(string name, ref double value);
        bool TryGetString(string name, ref string value);
        bool TryGetGuid(string name, ref Guid value);
        GH_IReader FindChunk(string name);
    }

    /// <summary>A named chunk of values and child chunks, written and read back in memory.</summary>
    public class GH_LooseChunk : GH_IWriter, GH_IReader
    {
        private readonly Dictionary<string, object> _items = new Dictionary<string, object>();
        private readonly Dictionary<string, GH_LooseChunk> _chunks = new Dictionary<string, GH_LooseChunk>();
        public GH_LooseChunk(string name) { Name = name; }
        public string Name { get; }
        public string ArchiveLocation { get; set; }
        public int ItemCount => _items.Count;
        public void SetBoolean(string name, bool value) => _items[name] = value;
        public void SetInt32(string name, int value) => _items[name] = value;
        public void SetDouble(string name, double value) => _items[name] = value;
        public void SetString(string name, string value) => _items[name] = value;
        public void SetGuid(string name, Guid value) => _items[name] = value;
        public void SetByteArray(string name, byte[] value) => _items[name] = value;
        public GH_IWriter CreateChunk(string name) => _chunks[name] = new GH_LooseChunk(name) { ArchiveLocation = ArchiveLocation };
        public bool ItemExists(string name) => _items.ContainsKey(name);
        private T Get<T>(string name) => _items.TryGetValue(name, out var v) && v is T t ? t : throw new KeyNotFoundException($"Item '{name}' of type {typeof(T).Name} not found in chunk '{Name}'");
        private bool TryGet<T>(string name, ref T value) { if (_items.TryGetValue(name, out var v) && v is T t) { value = t; return true; } return false; }
        public bool GetBoolean(string name) => Get<bool>(name);
        public int GetInt32(string name) => Get<int>(name);
        public double GetDouble(string name) => Get<double>(name);
        public string GetString(string name) => Get<string>(name);
        public Guid GetGuid(string name) => Get<Guid>(name);
        public byte[] GetByteArray(string name) => Get<byte[]>(name);
        public bool TryGetBoolean(string name, ref bool value) => TryGet(name, ref value);
        public bool TryGetInt32(string name, ref int value) => TryGet(name, ref value);
        public bool TryGetDouble(string name, ref double value) => TryGet(name, ref value);
        public bool TryGetString(string name, ref string value) => TryGet(name, ref value);
        public bool TryGetGuid(string name, ref Guid value) => TryGet(name, ref value);
        public GH_IReader FindChunk(string name) => _chunks.TryGetValue(name, out var c) ? c : null;
    }
}
