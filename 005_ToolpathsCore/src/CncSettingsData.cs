/*
 * Holds CNC machining settings (speeds, safe Z height, entry and exit strategy names, start and
 * end extensions, G-code line lists and curve ordering flags) in get-only properties. The
 * constructor sets every value once, and its optional parameters supply the defaults.
 */
namespace Toolpaths.Core
{
    /// <summary>
    /// CNC-specific settings with safety and curve preferences.
    /// </summary>
    public class CncSettingsData : SettingsData
    {
        public double RapidSpeed { get; }
        public double SafeZHeight { get; }
        public double EntryFeedrate { get; }
        /// <summary>
        /// Strategy names are free-form strings that this class stores without checking them
        /// against any set of allowed values.
        /// </summary>
        public string EntryStrategy { get; }
        public string ExitStrategy { get; }
        public double ExtendAtStart { get; }
        public double ExtendAtEnd { get; }
        /// <summary>
        /// The list is stored by reference and not copied, so later changes the caller makes to a
        /// passed list are visible here.
        /// </summary>
        public System.Collections.Generic.List<string> StartGcode { get; }
        public System.Collections.Generic.List<string> EndGcode { get; }
        
        // Curve preferences
        public bool AllowFlipCurves { get; }
        public bool SortCurves { get; }

        public CncSettingsData(
            double rapidSpeed = ToolpathDefaults.CncRapidSpeed,
            double safeZHeight = ToolpathDefaults.ZSafeHeight,
            double entryFeedrate = 6000,
            string entryStrategy = "Plunge",
            string exitStrategy = "None",
            double extendAtStart = 0,
            double extendAtEnd = 0,
            System.Collections.Generic.List<string> startGcode = null,
            System.Collections.Generic.List<string> endGcode = null,
            bool allowFlipCurves = true,
            bool sortCurves = false) : base()
        {
            RapidSpeed = rapidSpeed;
            SafeZHeight = safeZHeight;
            EntryFeedrate = entryFeedrate;
            EntryStrategy = entryStrategy;
            ExitStrategy = exitStrategy;
            ExtendAtStart = extendAtStart;
            ExtendAtEnd = extendAtEnd;
            // A null list becomes a new empty list, so StartGcode and EndGcode are never null and
            // can be iterated without checks.
            StartGcode = startGcode ?? new System.Collections.Generic.List<string>();
            EndGcode = endGcode ?? new System.Collections.Generic.List<string>();
            AllowFlipCurves = allowFlipCurves;
            SortCurves = sortCurves;
        }
    }
}
