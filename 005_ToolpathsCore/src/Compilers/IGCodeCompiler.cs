/*
 * Contract that compiles a Program into one string, given an untyped tool library and a verbose
 * flag.
 */
using Toolpaths.Core;

namespace Toolpaths.Core.Compilers
{
    public interface IGCodeCompiler
    {
        string Compile(Program program, object toolLibrary, bool verbose);
    }
}
