// Stand-in for Grasshopper (not the product): the GH_IO writer/reader the objects' Write/Read take.
// Nothing saves or opens a document here, so no archive implements them.
namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetBoolean(string name, bool value);
        void SetString(string name, string value);
    }

    public interface GH_IReader
    {
        bool TryGetBoolean(string name, ref bool value);
        bool TryGetString(string name, ref string value);
    }
}
