/*
 * Defines extruder, machine and process settings objects, with the machine and process classes
 * deriving from an empty abstract base. The extruder and machine constructors replace non-positive
 * inputs with defaults and fill absent lists, so later code can read them without null checks,
 * while the process constructor stores its arguments as given. Extruder and machine data compare
 * by value, and machine equality walks its extruder list using the extruder Equals. Apart from one
 * meshing setting, all properties are get-only, though the machine's G-code lists stay mutable.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;

namespace Toolpaths.Core
{
    public abstract class SettingsData
    {
        protected SettingsData()
        {
        }
    }

    /// <summary>
    /// Immutable per-extruder values compared by value, so an instance can serve as a dictionary
    /// key or be matched across machine instances.
    /// </summary>
    public class FdmExtruderData : IEquatable<FdmExtruderData>
    {
        public int ExtruderNumber { get; }
        public double NozzleDiameter { get; }
        public double FilamentDiameter { get; }
        public Color PrintMaterialColor { get; }

        public FdmExtruderData(
            int extruderNumber = 0,
            double nozzleDiameter = 0.4,
            double filamentDiameter = 1.75,
            Color? printMaterialColor = null)
        {
            ExtruderNumber = extruderNumber;
            // Zero, negative or NaN fails the > 0 test and falls back to the default; for example,
            // a nozzleDiameter of -1 yields 0.4.
            NozzleDiameter = nozzleDiameter > 0 ? nozzleDiameter : 0.4;
            FilamentDiameter = filamentDiameter > 0 ? filamentDiameter : 1.75;
            // A null colour becomes CornflowerBlue, so callers may omit it.
            PrintMaterialColor = printMaterialColor ?? Color.CornflowerBlue;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as FdmExtruderData);
        }

        public bool Equals(FdmExtruderData other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;

            // Colours compare by ARGB value, so two colours with the same channels are equal
            // however they were created. Doubles use exact equality, so 0.4 and 0.40000001 differ.
            return ExtruderNumber == other.ExtruderNumber &&
                   NozzleDiameter.Equals(other.NozzleDiameter) &&
                   FilamentDiameter.Equals(other.FilamentDiameter) &&
                   PrintMaterialColor.ToArgb() == other.PrintMaterialColor.ToArgb();
        }

        public override int GetHashCode()
        {
            // Folds in the same four fields that Equals compares, so equal instances hash alike.
            int hash = ExtruderNumber;
            hash = (hash * 397) ^ NozzleDiameter.GetHashCode();
            hash = (hash * 397) ^ FilamentDiameter.GetHashCode();
            hash = (hash * 397) ^ PrintMaterialColor.ToArgb();
            return hash;
        }
    }

    /// <summary>
    /// Machine-level settings; two machines are equal only if every property matches, including the
    /// full extruder and G-code lists.
    /// </summary>
    public class FdmMachineData : SettingsData
    {
        public double RapidSpeed { get; }
        public double ZAxisSpeed { get; }
        public IReadOnlyList<FdmExtruderData> Extruders { get; }
        /// <summary>
        /// NormalizeExtruders always leaves at least one entry, so for any instance built by the
        /// constructor this returns Extruders[0], the first extruder kept after de-duplication.
        /// </summary>
        public FdmExtruderData PrimaryExtruder =>
            Extruders != null && Extruders.Count > 0 ? Extruders[0] : new FdmExtruderData();
        public BoundingBox BuildVolume { get; }
        public bool CenterPrintXY { get; }
        public EPosMode ExtrusionCoordinateMode { get; }
        public List<string> StartGcode { get; }
        public List<string> EndGcode { get; }
        public List<string> ExtruderChangeGcode { get; }
        public bool HomeBeforePrint { get; }

        public FdmMachineData(
            double rapidSpeed = 200,
            double zAxisSpeed = 6,
            IEnumerable<FdmExtruderData> extruders = null,
            BoundingBox? buildVolume = null,
            bool centerPrintXY = false,
            EPosMode extrusionCoordinateMode = EPosMode.Absolute,
            List<string> startGcode = null,
            List<string> endGcode = null,
            List<string> extruderChangeGcode = null,
            bool homeBeforePrint = false)
        {
            // Same fallback rule as the extruder data: only strictly positive speeds are kept, so
            // a rapidSpeed of 0 gives 200.
            RapidSpeed = rapidSpeed > 0 ? rapidSpeed : 200;
            ZAxisSpeed = zAxisSpeed > 0 ? zAxisSpeed : 6;
            Extruders = NormalizeExtruders(extruders);
            BuildVolume = buildVolume ?? BoundingBox.Empty;
            CenterPrintXY = centerPrintXY;
            ExtrusionCoordinateMode = extrusionCoordinateMode;
            // A null list becomes a new empty list. A supplied list is stored as is, not copied,
            // so later changes made by the caller show through and alter Equals and GetHashCode
            // results.
            StartGcode = startGcode ?? new List<string>();
            EndGcode = endGcode ?? new List<string>();
            ExtruderChangeGcode = extruderChangeGcode ?? new List<string>();
            HomeBeforePrint = homeBeforePrint;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as FdmMachineData);
        }

        /// <summary>
        /// Null returns false, and the same reference returns true at once without walking the
        /// lists.
        /// </summary>
        public bool Equals(FdmMachineData other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;

            // Lists compare element by element in order, so the same G-code lines in a different
            // order make the objects unequal; extruders use their own value Equals.
            return RapidSpeed.Equals(other.RapidSpeed) &&
                   ZAxisSpeed.Equals(other.ZAxisSpeed) &&
                   SequenceEqual(Extruders, other.Extruders) &&
                   BuildVolume.Equals(other.BuildVolume) &&
                   CenterPrintXY == other.CenterPrintXY &&
                   ExtrusionCoordinateMode == other.ExtrusionCoordinateMode &&
                   SequenceEqual(StartGcode, other.StartGcode) &&
                   SequenceEqual(EndGcode, other.EndGcode) &&
                   SequenceEqual(ExtruderChangeGcode, other.ExtruderChangeGcode) &&
                   HomeBeforePrint == other.HomeBeforePrint;
        }

        public override int GetHashCode()
        {
            // Mixes in every field that Equals checks, including each list element in order, so
            // equal objects get equal hashes; a null element contributes 0.
            int hash = RapidSpeed.GetHashCode();
            hash = (hash * 397) ^ ZAxisSpeed.GetHashCode();
            if (Extruders != null)
            {
                for (int i = 0; i < Extruders.Count; i++)
                {
                    hash = (hash * 397) ^ (Extruders[i]?.GetHashCode() ?? 0);
                }
            }
            hash = (hash * 397) ^ BuildVolume.GetHashCode();
            hash = (hash * 397) ^ CenterPrintXY.GetHashCode();
            hash = (hash * 397) ^ (int)ExtrusionCoordinateMode;
            if (StartGcode != null)
            {
                for (int i = 0; i < StartGcode.Count; i++)
                {
                    hash = (hash * 397) ^ (StartGcode[i]?.GetHashCode() ?? 0);
                }
            }
            if (EndGcode != null)
            {
                for (int i = 0; i < EndGcode.Count; i++)
                {
                    hash = (hash * 397) ^ (EndGcode[i]?.GetHashCode() ?? 0);
                }
            }
            if (ExtruderChangeGcode != null)
            {
                for (int i = 0; i < ExtruderChangeGcode.Count; i++)
                {
                    hash = (hash * 397) ^ (ExtruderChangeGcode[i]?.GetHashCode() ?? 0);
                }
            }
            hash = (hash * 397) ^ HomeBeforePrint.GetHashCode();
            return hash;
        }

        /// <summary>
        /// Builds the stored extruder list: null entries are skipped, the first extruder for each
        /// ExtruderNumber wins, and each kept one is rebuilt through the constructor. Example: [E0
        /// nozzle 0.4, null, E0 nozzle 0.6, E1 nozzle 0.8] becomes [E0 0.4, E1 0.8].
        /// </summary>
        private static IReadOnlyList<FdmExtruderData> NormalizeExtruders(IEnumerable<FdmExtruderData> extruders)
        {
            var normalized = new List<FdmExtruderData>();
            var seen = new HashSet<int>();

            if (extruders != null)
            {
                foreach (var extruder in extruders)
                {
                    if (extruder == null)
                        continue;

                    if (!seen.Add(extruder.ExtruderNumber))
                        continue;

                    // Copying through the constructor reapplies its defaults and detaches the
                    // stored list from the caller's instances.
                    normalized.Add(new FdmExtruderData(
                        extruder.ExtruderNumber,
                        extruder.NozzleDiameter,
                        extruder.FilamentDiameter,
                        extruder.PrintMaterialColor));
                }
            }

            // A null or fully filtered input yields one default extruder numbered 0, which is why
            // Extruders is never empty.
            if (normalized.Count == 0)
            {
                normalized.Add(new FdmExtruderData());
            }

            return normalized;
        }

        /// <summary>
        /// Order-sensitive comparison using the element type's default equality. The reference
        /// check makes two null lists equal, and one null list is unequal to any list.
        /// </summary>
        private static bool SequenceEqual<T>(IReadOnlyList<T> a, IReadOnlyList<T> b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            if (a.Count != b.Count) return false;

            var comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < a.Count; i++)
            {
                if (!comparer.Equals(a[i], b[i]))
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Unlike the other settings classes, this does not override Equals, so two instances are equal
    /// only when they are the same object.
    /// </summary>
    public class FdmProcessData : SettingsData
    {
        public double Feedrate { get; }
        public double SafeClearance { get; }
        public double ExtruderTemperature { get; }
        public double BedTemperature { get; }
        public double ZHop { get; }
        public double MinZHopHeight { get; }
        public double MaxZHopHeight { get; }
        public int Mode { get; }
        /// <summary>
        /// Strategies are free-form strings with "ZHop" as the default, and no check limits them to
        /// known values.
        /// </summary>
        public string EntryStrategy { get; }
        public string ExitStrategy { get; }
        public double HeightfieldResolution { get; }
        public double ShadowMarginMm { get; }
        public bool EnableHeightfieldShadowStamping { get; }
        public bool HeightfieldSampleMaxOfFour { get; }
        public int DegenerateEdgePadVerts { get; }
        public bool SortCurves { get; }
        public bool EnableDegenerateHandling { get; }
        public double DegenerateHeightFactor { get; }
        public double DegenerateTaperNozzleMultiples { get; }
        public double MinLayerHeightMm { get; }
        public double DegenerateAspectRatioLimit { get; }
        public double WidthClampNozzleFactor { get; }
        public int DegenerateBehaviorMode { get; }
        public double MaxLayerHeightMm { get; }
        public double ExtendAtStart { get; }
        public double ExtendAtEnd { get; }
        public bool AllowFlipCurves { get; }
        public double RetractionExtraRestartAmount { get; }
        public double RetractionSpeed { get; }
        public double UnretractionSpeed { get; }
        public double RetractionAmount { get; }
        public int SmoothingWindow { get; }
        
        /// <summary>
        /// Meshing resolution in millimeters.
        /// Default: 1.0mm
        /// </summary>
        public double MeshingResolutionMm { get; set; } = 1.0;

        /// <summary>
        /// Stores every argument as given: unlike the machine and extruder constructors, no range
        /// checks or default substitution happen here, so zero or negative values reach callers
        /// unchanged.
        /// </summary>
        public FdmProcessData(
            double feedrate = 100,
            double safeClearance = 20,
            double extruderTemperature = 0,
            double bedTemperature = 0,
            double zHop = 0,
            double minZHopHeight = 0,
            double maxZHopHeight = 0,
            int mode = 0,
            string entryStrategy = "ZHop",
            string exitStrategy = "ZHop",
            double heightfieldResolution = 1,
            double shadowMarginMm = 0,
            bool enableHeightfieldShadowStamping = true,
            bool enableDegenerateHandling = true,
            double degenerateHeightFactor = 0.14285714285714285,
            double degenerateTaperNozzleMultiples = 4,
            bool heightfieldSampleMaxOfFour = false,
            double minLayerHeightMm = 0,
            double maxLayerHeightMm = 0,
            double extendAtStart = 0,
            double extendAtEnd = 0,
            bool allowFlipCurves = true,
            bool sortCurves = false,
            double retractionAmount = 0,
            double retractionExtraRestartAmount = 0,
            double retractionSpeed = 30,
            double unretractionSpeed = 0,
            int smoothingWindow = 3,
            double degenerateAspectRatioLimit = 15,
            double widthClampNozzleFactor = 0,
            int degenerateBehaviorMode = 0,
            double meshingResolutionMm = 1.0,
            int degenerateEdgePadVerts = 1)
        {
            Feedrate = feedrate;
            SafeClearance = safeClearance;
            ExtruderTemperature = extruderTemperature;
            BedTemperature = bedTemperature;
            ZHop = zHop;
            MinZHopHeight = minZHopHeight;
            MaxZHopHeight = maxZHopHeight;

            // Mode and DegenerateBehaviorMode are plain ints with no range check.
            Mode = mode;

            EntryStrategy = entryStrategy;
            ExitStrategy = exitStrategy;

            HeightfieldResolution = heightfieldResolution;
            ShadowMarginMm = shadowMarginMm;
            EnableHeightfieldShadowStamping = enableHeightfieldShadowStamping;
            EnableDegenerateHandling = enableDegenerateHandling;
            DegenerateHeightFactor = degenerateHeightFactor;
            DegenerateTaperNozzleMultiples = degenerateTaperNozzleMultiples;
            HeightfieldSampleMaxOfFour = heightfieldSampleMaxOfFour;
            MinLayerHeightMm = minLayerHeightMm;
            MaxLayerHeightMm = maxLayerHeightMm;
            ExtendAtStart = extendAtStart;
            ExtendAtEnd = extendAtEnd;
            AllowFlipCurves = allowFlipCurves;
            SortCurves = sortCurves;
            RetractionAmount = retractionAmount;
            RetractionExtraRestartAmount = retractionExtraRestartAmount;
            RetractionSpeed = retractionSpeed;
            UnretractionSpeed = unretractionSpeed;
            SmoothingWindow = smoothingWindow;
            DegenerateAspectRatioLimit = degenerateAspectRatioLimit;
            WidthClampNozzleFactor = widthClampNozzleFactor;
            DegenerateBehaviorMode = degenerateBehaviorMode;
            // This overwrites the 1.0 property initializer. MeshingResolutionMm is the only
            // property with a public setter, so it can still be changed after construction.
            MeshingResolutionMm = meshingResolutionMm;
            DegenerateEdgePadVerts = degenerateEdgePadVerts;
        }
    }
}
