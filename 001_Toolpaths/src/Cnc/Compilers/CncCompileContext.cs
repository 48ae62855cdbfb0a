/*
 * Carries a tool library and CNC settings together; both are set once by the constructor and
 * exposed read-only.
 */
using Toolpaths.Core;

namespace Toolpaths.Cnc.Compilers
{
    public class CncCompileContext
    {
        public ToolLibrary ToolLibrary { get; }
        public CncSettingsData Settings { get; }
        
        /// <summary>
        /// Arguments are stored as given, without null checks.
        /// </summary>
        public CncCompileContext(ToolLibrary toolLibrary, CncSettingsData settings)
        {
            ToolLibrary = toolLibrary;
            Settings = settings;
        }
    }
}
