/*
 * Resolves an optional machine description and an optional process description into one flat set
 * of FDM print settings. The first constructor substitutes default Machine/Process objects when
 * either is null. It copies their values, replacing non-positive or out-of-range inputs with
 * fallbacks and enforcing Z-hop and layer-height ordering. It then rebuilds the Machine and
 * Process views from the resolved values so that both views match the flat properties. The second
 * constructor maps a long flat argument list into the two parts and delegates to the first. Equals
 * and GetHashCode compare instances field by field, using a private element-wise helper for the
 * lists.
 */
namespace Toolpaths.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Rhino.Geometry;

    /// <summary>
    /// Unified FDM settings (optionally linked to Machine and Process).
    /// Exposes a single global nozzle diameter and global filament diameter.
    /// </summary>
    public class FdmSettingsData : SettingsData
    {
        /// <summary>Machine-centric view (pure machine attributes).</summary>
        public FdmMachineData Machine { get; }

        /// <summary>Process-centric view (print tunables).</summary>
        public FdmProcessData Process { get; }

        // Core - approach/retract speed
        public double RapidSpeed { get; }
        /// <summary>
        /// Resolved to 100 when the process supplies zero or a negative value.
        /// </summary>
        public double Feedrate { get; }
        public double ZAxisSpeed { get; }

        /// <summary>Safe clearance above printed area (mm). Used as Z_safe.</summary>
        public double SafeClearance { get; }

        // Thermal
        public double ExtruderTemperature { get; }
        public double BedTemperature { get; }

        // Z-hop
        public double ZHop { get; }
        /// <summary>
        /// Non-positive input is stored as 0, and the Z-hop strategies treat 0 as "no lower bound".
        /// </summary>
        public double MinZHopHeight { get; }
        /// <summary>
        /// Also 0 for "no upper bound"; when both bounds are set, this is never below
        /// MinZHopHeight.
        /// </summary>
        public double MaxZHopHeight { get; }
        
        // Global material properties mapped from Primary Extruder (for solver compatibility)
        public double FilamentDiameter { get; }
        /// <summary>
        /// Taken from the primary extruder only, and also drives the default maximum layer height
        /// and the max/min gap repair in the constructor.
        /// </summary>
        public double NozzleDiameter { get; }

        // Extruders
        public IReadOnlyList<FdmExtruderData> Extruders { get; }

        // Positioning / modes
        public int Mode { get; }
        /// <summary>
        /// Copied unchanged from the process; the default process uses "ZHop" for both entry and
        /// exit.
        /// </summary>
        public string EntryStrategy { get; }
        public string ExitStrategy { get; }
        public EPosMode ExtrusionCoordinateMode { get; }
        /// <summary>
        /// Never null after construction: a null list from the machine becomes an empty list.
        /// </summary>
        public List<string> StartGcode { get; }
        public List<string> EndGcode { get; }
        public List<string> ExtruderChangeGcode { get; }

        // Simulation / Height Field
        public double HeightfieldResolution { get; }
        public double ShadowMarginMm { get; }
        public bool EnableHeightfieldShadowStamping { get; }
        public bool HeightfieldSampleMaxOfFour { get; }

        // Mesher / Degenerate Handling
        public int DegenerateEdgePadVerts { get; }

        /// <summary>Mesh resolution in mm per triangle.</summary>
        public double MeshingResolutionMm { get; set; } = 1.0;
        
        public bool SortCurves { get; }
        public bool EnableDegenerateHandling { get; }

        /// <summary>Target height rise per inset iteration (0.0 to 1.0).</summary>
        public double DegenerateHeightFactor { get; }

        /// <summary>Max height target in multiples of nozzle radius.</summary>
        public double DegenerateTaperNozzleMultiples { get; }

        /// <summary>
        /// Resolved to 0.1 when the process gives zero or a negative value.
        /// </summary>
        public double MinLayerHeightMm { get; }
        public double DegenerateAspectRatioLimit { get; }
        public double WidthClampNozzleFactor { get; }
        /// <summary>
        /// Only 0 or 1 after construction; any other input becomes 0.
        /// </summary>
        public int DegenerateBehaviorMode { get; }
        /// <summary>
        /// Always strictly greater than MinLayerHeightMm once the constructor finishes.
        /// </summary>
        public double MaxLayerHeightMm { get; }
        public double ExtendAtStart { get; }
        public double ExtendAtEnd { get; }
        public bool AllowFlipCurves { get; }
        public double RetractionExtraRestartAmount { get; }
        public double RetractionSpeed { get; }
        /// <summary>
        /// Falls back to the resolved RetractionSpeed when not positive.
        /// </summary>
        public double UnretractionSpeed { get; }
        public double RetractionAmount { get; }
        public bool HomeBeforePrint { get; }

        /// <summary>Path smoothing window size (0 disables).</summary>
        public int SmoothingWindow { get; }

        /// <summary>Creates the unified FDM settings, optionally linked to existing Machine and/or Process instances.</summary>
        public FdmSettingsData(FdmMachineData machine = null, FdmProcessData process = null)
        {
            // Ensure referenced Machine/Process instances are non-null: create sensible defaults if missing.
            // These defaults are used both to expose Machine/Process properties and to populate the FdmSettingsData surface.
            machine = machine ?? new FdmMachineData(
                rapidSpeed: 200.0,
                zAxisSpeed: 6.0,
                extruders: null,
                buildVolume: null,
                centerPrintXY: false,
                extrusionCoordinateMode: EPosMode.Absolute,
                startGcode: null,
                endGcode: null,
                extruderChangeGcode: null,
                homeBeforePrint: false);

            // The default process leaves temperatures, Z-hop, layer heights and retraction amounts
            // at 0. Several of these zeros are then replaced by the fallbacks below; for example,
            // layer heights become 0.1 and a nozzle-derived maximum. Likewise, the default machine
            // passes null extruders, which triggers the single-extruder fallback.
            process = process ?? new FdmProcessData(
                feedrate: 100.0,
                safeClearance: 20.0,
                extruderTemperature: 0.0,
                bedTemperature: 0.0,
                zHop: 0.0,
                minZHopHeight: 0.0,
                maxZHopHeight: 0.0,
                mode: 0,
                entryStrategy: "ZHop",
                exitStrategy: "ZHop",
                heightfieldResolution: 1.0,
                shadowMarginMm: 0.0,
                enableHeightfieldShadowStamping: true,
                enableDegenerateHandling: true,
                degenerateHeightFactor: 1.0/7.0,
                degenerateTaperNozzleMultiples: 4.0,
                heightfieldSampleMaxOfFour: false,
                minLayerHeightMm: 0.0,
                maxLayerHeightMm: 0.0,
                extendAtStart: 0.0,
                extendAtEnd: 0.0,
                allowFlipCurves: true,
                sortCurves: false,
                retractionAmount: 0.0,
                retractionExtraRestartAmount: 0.0,
                retractionSpeed: 30.0,
                unretractionSpeed: 0.0,
                smoothingWindow: 3,
                degenerateAspectRatioLimit: 15.0,
                widthClampNozzleFactor: 0.0,
                degenerateBehaviorMode: 0,
                meshingResolutionMm: 1.0,
                degenerateEdgePadVerts: 1);

            // Extract primary extruder
            var primary = machine.PrimaryExtruder ?? new FdmExtruderData(0, 0.4, 1.75, null);

            // Expose Machine-owned attributes directly
            this.RapidSpeed = machine.RapidSpeed;
            this.ZAxisSpeed = machine.ZAxisSpeed;
            // This fallback extruder (index 0, nozzle 0.4, filament 1.75) matches the fallback
            // primary used just above. A machine without extruders therefore reports the same
            // global diameters as its extruder list.
            this.Extruders = machine.Extruders ?? new List<FdmExtruderData> { new FdmExtruderData(0, 0.4, 1.75, null) };
            
            // Expose primary extruder properties globally for solvers
            this.FilamentDiameter = primary.FilamentDiameter;
            // When the machine lists several extruders, only the primary one feeds these two
            // global values.
            this.NozzleDiameter = primary.NozzleDiameter;
            
            this.ExtrusionCoordinateMode = machine.ExtrusionCoordinateMode;
            // Null G-code lists are replaced with empty lists so that Equals, GetHashCode and any
            // consumer can iterate without null checks.
            this.StartGcode = machine.StartGcode ?? new List<string>();
            this.EndGcode = machine.EndGcode ?? new List<string>();
            this.ExtruderChangeGcode = machine.ExtruderChangeGcode ?? new List<string>();
            this.HomeBeforePrint = machine.HomeBeforePrint;

            // Expose Process-owned attributes directly
            this.Feedrate = process.Feedrate > 0.0 ? process.Feedrate : 100.0;
            this.SafeClearance = process.SafeClearance;
            this.ExtruderTemperature = process.ExtruderTemperature;
            this.BedTemperature = process.BedTemperature;
            this.ZHop = process.ZHop;
            // Negative bounds collapse to 0 (unbounded), so only a positive value acts as a limit.
            this.MinZHopHeight = process.MinZHopHeight > 0.0 ? process.MinZHopHeight : 0.0;
            this.MaxZHopHeight = process.MaxZHopHeight > 0.0 ? process.MaxZHopHeight : 0.0;
            // When both bounds are set but inverted, the maximum is raised to the minimum. For
            // example, min 5 and max 3 give max 5, which pins any hop height to exactly 5. The
            // Z-hop strategies repeat this repair on their own parameters.
            if (this.MaxZHopHeight > 0.0 && this.MinZHopHeight > 0.0 && this.MaxZHopHeight < this.MinZHopHeight)
            {
                this.MaxZHopHeight = this.MinZHopHeight;
            }
            this.Mode = process.Mode;
            this.EntryStrategy = process.EntryStrategy;
            this.ExitStrategy = process.ExitStrategy;
            // A non-positive grid resolution falls back to 1.0.
            this.HeightfieldResolution = process.HeightfieldResolution <= 0.0 ? 1.0 : process.HeightfieldResolution;
            this.ShadowMarginMm = process.ShadowMarginMm;
            this.EnableHeightfieldShadowStamping = process.EnableHeightfieldShadowStamping;
            this.EnableDegenerateHandling = process.EnableDegenerateHandling;
            // The fallback 1/7 (about 0.143) matches the default process value, so a zero or
            // negative factor behaves like the default.
            this.DegenerateHeightFactor = process.DegenerateHeightFactor <= 0.0 ? (1.0/7.0) : process.DegenerateHeightFactor;
            this.DegenerateTaperNozzleMultiples = process.DegenerateTaperNozzleMultiples <= 0.0 ? 4.0 : process.DegenerateTaperNozzleMultiples;
            this.HeightfieldSampleMaxOfFour = process.HeightfieldSampleMaxOfFour;
            // At least one pad vertex is kept; zero or a negative count becomes 1.
            this.DegenerateEdgePadVerts = process.DegenerateEdgePadVerts <= 0 ? 1 : process.DegenerateEdgePadVerts;
            // A non-positive mesh resolution falls back to 1.0 mm.
            this.MeshingResolutionMm = process.MeshingResolutionMm <= 0.0 ? 1.0 : process.MeshingResolutionMm; 
            this.ExtendAtStart = process.ExtendAtStart;
            this.ExtendAtEnd = process.ExtendAtEnd;

            // Respect Process-provided min/max layer heights (fall back to sensible defaults)
            double defaultMin = 0.1;
            // The default maximum is the larger of 0.15 and 2.5 nozzle diameters. For example, a
            // 0.4 nozzle gives 1.0, while a 0.04 nozzle gives 0.1, which is raised to 0.15.
            double defaultMax = Math.Max(defaultMin + 0.05, this.NozzleDiameter * 2.5); // reasonable cap
            // Each bound is resolved independently, so a positive max with no min still pairs with
            // the 0.1 default min.
            this.MinLayerHeightMm = process.MinLayerHeightMm > 0.0 ? process.MinLayerHeightMm : defaultMin;
            this.MaxLayerHeightMm = process.MaxLayerHeightMm > 0.0 ? process.MaxLayerHeightMm : defaultMax;

            // final sanity: ensure max > min
            if (this.MaxLayerHeightMm <= this.MinLayerHeightMm)
            {
                // Repairs max ≤ min by adding the larger of 0.05 and half a nozzle diameter. For
                // example, min 0.3, max 0.2 and nozzle 0.4 give max 0.3 + 0.2 = 0.5.
                this.MaxLayerHeightMm = this.MinLayerHeightMm + Math.Max(0.05, 0.5 * this.NozzleDiameter);
            }

            // Curve handling
            this.AllowFlipCurves = process.AllowFlipCurves;
            this.SortCurves = process.SortCurves;
            
            // Retraction
            this.RetractionAmount = process.RetractionAmount;
            this.RetractionExtraRestartAmount = process.RetractionExtraRestartAmount;
            // Must be resolved before UnretractionSpeed, because that fallback reads this resolved
            // value rather than the raw process value.
            this.RetractionSpeed = process.RetractionSpeed > 0.0 ? process.RetractionSpeed : 30.0;
            // For example, retraction 0 and unretraction 0 resolve to 30 and 30, while retraction
            // 40 and unretraction 0 give 40 and 40.
            this.UnretractionSpeed = process.UnretractionSpeed > 0.0 ? process.UnretractionSpeed : this.RetractionSpeed;

            // Smoothing
            this.SmoothingWindow = process.SmoothingWindow;
            
            // Degenerate handling controls
            this.DegenerateAspectRatioLimit = process.DegenerateAspectRatioLimit > 0.0 ? process.DegenerateAspectRatioLimit : 15.0;
            // Negative factors collapse to 0.
            this.WidthClampNozzleFactor = process.WidthClampNozzleFactor > 0.0 ? process.WidthClampNozzleFactor : 0.0;
            // Values outside the range 0..1 fall back to mode 0.
            this.DegenerateBehaviorMode = (process.DegenerateBehaviorMode >= 0 && process.DegenerateBehaviorMode <= 1) ? process.DegenerateBehaviorMode : 0;
            
            // Rebuild the Machine/Process views so they reflect the resolved values.
            this.Machine = new FdmMachineData(
                rapidSpeed: this.RapidSpeed, 
                zAxisSpeed: this.ZAxisSpeed, 
                extruders: this.Extruders.ToList(),
                buildVolume: machine.BuildVolume, 
                centerPrintXY: machine.CenterPrintXY, 
                extrusionCoordinateMode: this.ExtrusionCoordinateMode,
                startGcode: this.StartGcode, 
                endGcode: this.EndGcode, 
                extruderChangeGcode: this.ExtruderChangeGcode,
                 homeBeforePrint: this.HomeBeforePrint);

            // Process is built from the resolved flat values, so process.Feedrate 0 reads back as
            // 100 here. MeshingResolutionMm is passed as a double value, so assigning the public
            // setter later leaves Process unchanged.
            this.Process = new FdmProcessData(
                feedrate: this.Feedrate,
                safeClearance: this.SafeClearance,
                extruderTemperature: this.ExtruderTemperature,
                bedTemperature: this.BedTemperature,
                zHop: this.ZHop,
                minZHopHeight: this.MinZHopHeight,
                maxZHopHeight: this.MaxZHopHeight,
                mode: this.Mode,
                entryStrategy: this.EntryStrategy,
                exitStrategy: this.ExitStrategy,
                heightfieldResolution: this.HeightfieldResolution,
                shadowMarginMm: this.ShadowMarginMm,
                enableHeightfieldShadowStamping: this.EnableHeightfieldShadowStamping,
                enableDegenerateHandling: this.EnableDegenerateHandling,
                degenerateHeightFactor: this.DegenerateHeightFactor,
                degenerateTaperNozzleMultiples: this.DegenerateTaperNozzleMultiples,
                heightfieldSampleMaxOfFour: this.HeightfieldSampleMaxOfFour,
                minLayerHeightMm: this.MinLayerHeightMm,
                maxLayerHeightMm: this.MaxLayerHeightMm,
                extendAtStart: this.ExtendAtStart,
                extendAtEnd: this.ExtendAtEnd,
                allowFlipCurves: this.AllowFlipCurves,
                sortCurves: this.SortCurves,
                retractionAmount: this.RetractionAmount,
                retractionExtraRestartAmount: this.RetractionExtraRestartAmount,
                retractionSpeed: this.RetractionSpeed,
                unretractionSpeed: this.UnretractionSpeed,
                smoothingWindow: this.SmoothingWindow,
                degenerateAspectRatioLimit: this.DegenerateAspectRatioLimit,
                widthClampNozzleFactor: this.WidthClampNozzleFactor,
                degenerateBehaviorMode: this.DegenerateBehaviorMode,
                meshingResolutionMm: this.MeshingResolutionMm,
                degenerateEdgePadVerts: this.DegenerateEdgePadVerts);

            // Logs the values most affected by fallback resolution (nozzle, layer-height bounds
            // and degenerate limits) after all the repairs above.
            GlobalDebugger.Log($"[FdmSettings] Constructed: Nozzle={this.NozzleDiameter:F4}, MinH={this.MinLayerHeightMm:F4}, MaxH={this.MaxLayerHeightMm:F4}, AspectLim={this.DegenerateAspectRatioLimit:F2}, WidthClampNozzleFactor={this.WidthClampNozzleFactor:F2}", false);
        }

        /// <summary>
        /// Flat form built by the FDM Defaults component (argument names as its inputs); the values
        /// go to the Machine and Process parts. The legacy pairs (allowFlipCurves/sortCurves,
        /// retractDistance..unretractSpeed), layerHeightAdjustment and specificSpeedActive are
        /// superseded by allowFlip/sort and the *Mm/*Speed values.
        /// </summary>
        public FdmSettingsData(double kRapidSpeed, double kSpeed, double initZHeight, double temp, double bedTemp,
            double safeZHeight, double kZAxisSpeed, double filamentDiameter, double nozzleDiameter, int eMode,
            string zHopMode, string zHopKeyword, double heightfieldResolution, double layerHeightAdjustment,
            bool allowFlipCurves, bool sortCurves, double extrusionRatio, double extrusionLengthFactor,
            bool specificSpeedActive, double retractDistance, double unretractExtra, double retractSpeed,
            double unretractSpeed, List<string> startGCode, List<string> endGCode, bool allowFlip, bool sort,
            EPosMode ePos, double retractDistanceMm, double unretractExtraMm, double retractionSpeed,
            double unretractionSpeed, double zHopMin, double zHopMax, bool homeBeforePrint,
            double minLayerHeightMm = 0.0, double maxLayerHeightMm = 0.0, double meshingResolutionMm = 1.0)
            : this(
                new FdmMachineData(kRapidSpeed, kZAxisSpeed, new[] { new FdmExtruderData(0, nozzleDiameter, filamentDiameter) },
                    null, false, ePos, startGCode, endGCode, null, homeBeforePrint),
                new FdmProcessData(feedrate: kSpeed, safeClearance: initZHeight, extruderTemperature: temp,
                    bedTemperature: bedTemp, zHop: safeZHeight, minZHopHeight: zHopMin, maxZHopHeight: zHopMax,
                    mode: eMode, entryStrategy: zHopMode, exitStrategy: zHopKeyword,
                    heightfieldResolution: heightfieldResolution, degenerateHeightFactor: extrusionRatio,
                    degenerateTaperNozzleMultiples: extrusionLengthFactor, allowFlipCurves: allowFlip, sortCurves: sort,
                    retractionAmount: retractDistanceMm, retractionExtraRestartAmount: unretractExtraMm,
                    retractionSpeed: retractionSpeed, unretractionSpeed: unretractionSpeed,
                    minLayerHeightMm: minLayerHeightMm, maxLayerHeightMm: maxLayerHeightMm, meshingResolutionMm: meshingResolutionMm))
        {
        }

        /// <summary>
        /// The `as` cast turns any non-FdmSettingsData argument into null, which the typed overload
        /// rejects.
        /// </summary>
        public override bool Equals(object obj) => Equals(obj as FdmSettingsData);

        public bool Equals(FdmSettingsData other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            // Build volume and XY centring have no flat property, so they are compared through
            // Machine. Doubles are compared exactly with Equals, so 0.1 and 0.1000001 differ,
            // while NaN equals NaN.
            return RapidSpeed.Equals(other.RapidSpeed)
                && Feedrate.Equals(other.Feedrate)
                && ZAxisSpeed.Equals(other.ZAxisSpeed)
                && SafeClearance.Equals(other.SafeClearance)
                && ExtruderTemperature.Equals(other.ExtruderTemperature)
                && BedTemperature.Equals(other.BedTemperature)
                && ZHop.Equals(other.ZHop)
                && MinZHopHeight.Equals(other.MinZHopHeight)
                && MaxZHopHeight.Equals(other.MaxZHopHeight)
                && FilamentDiameter.Equals(other.FilamentDiameter)
                && NozzleDiameter.Equals(other.NozzleDiameter)
                && SequenceEqual(Extruders, other.Extruders)
                && Machine.BuildVolume.Equals(other.Machine.BuildVolume)
                && Machine.CenterPrintXY == other.Machine.CenterPrintXY
                && Mode == other.Mode
                && string.Equals(EntryStrategy, other.EntryStrategy)
                && string.Equals(ExitStrategy, other.ExitStrategy)
                && ExtrusionCoordinateMode == other.ExtrusionCoordinateMode
                && SequenceEqual(StartGcode, other.StartGcode)
                && SequenceEqual(EndGcode, other.EndGcode)
                && SequenceEqual(ExtruderChangeGcode, other.ExtruderChangeGcode)
                && HeightfieldResolution.Equals(other.HeightfieldResolution)
                && ShadowMarginMm.Equals(other.ShadowMarginMm)
                && EnableHeightfieldShadowStamping == other.EnableHeightfieldShadowStamping
                && HeightfieldSampleMaxOfFour == other.HeightfieldSampleMaxOfFour
                && DegenerateEdgePadVerts == other.DegenerateEdgePadVerts
                && SortCurves == other.SortCurves
                && EnableDegenerateHandling == other.EnableDegenerateHandling
                && DegenerateHeightFactor.Equals(other.DegenerateHeightFactor)
                && DegenerateTaperNozzleMultiples.Equals(other.DegenerateTaperNozzleMultiples)
                && MeshingResolutionMm.Equals(other.MeshingResolutionMm)
                && MinLayerHeightMm.Equals(other.MinLayerHeightMm)
                && WidthClampNozzleFactor.Equals(other.WidthClampNozzleFactor)
                && DegenerateAspectRatioLimit.Equals(other.DegenerateAspectRatioLimit)
                && DegenerateBehaviorMode == other.DegenerateBehaviorMode
                && MaxLayerHeightMm.Equals(other.MaxLayerHeightMm)
                && ExtendAtStart.Equals(other.ExtendAtStart)
                && ExtendAtEnd.Equals(other.ExtendAtEnd)
                && AllowFlipCurves == other.AllowFlipCurves
                && RetractionExtraRestartAmount.Equals(other.RetractionExtraRestartAmount)
                && RetractionSpeed.Equals(other.RetractionSpeed)
                && UnretractionSpeed.Equals(other.UnretractionSpeed)
                && RetractionAmount.Equals(other.RetractionAmount)
                && HomeBeforePrint == other.HomeBeforePrint
                && SmoothingWindow == other.SmoothingWindow;
        }

        /// <summary>
        /// Folds the same fields that Equals compares, multiplying by 397 and XORing at each step.
        /// The unchecked block lets the multiplication wrap on overflow instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = RapidSpeed.GetHashCode();
                hashCode = (hashCode * 397) ^ Feedrate.GetHashCode();
                hashCode = (hashCode * 397) ^ ZAxisSpeed.GetHashCode();
                hashCode = (hashCode * 397) ^ SafeClearance.GetHashCode();
                hashCode = (hashCode * 397) ^ ExtruderTemperature.GetHashCode();
                hashCode = (hashCode * 397) ^ BedTemperature.GetHashCode();
                hashCode = (hashCode * 397) ^ ZHop.GetHashCode();
                hashCode = (hashCode * 397) ^ MinZHopHeight.GetHashCode();
                hashCode = (hashCode * 397) ^ MaxZHopHeight.GetHashCode();
                hashCode = (hashCode * 397) ^ FilamentDiameter.GetHashCode();
                hashCode = (hashCode * 397) ^ NozzleDiameter.GetHashCode();
                if (Extruders != null)
                {
                    // Lists are folded element by element in order, which agrees with the
                    // order-sensitive SequenceEqual used by Equals.
                    for (int i = 0; i < Extruders.Count; i++)
                        hashCode = (hashCode * 397) ^ (Extruders[i]?.GetHashCode() ?? 0);
                }
                hashCode = (hashCode * 397) ^ Machine.BuildVolume.GetHashCode();
                hashCode = (hashCode * 397) ^ Machine.CenterPrintXY.GetHashCode();
                // Integer and enum fields are XORed in directly rather than through GetHashCode.
                hashCode = (hashCode * 397) ^ Mode;
                hashCode = (hashCode * 397) ^ (EntryStrategy != null ? EntryStrategy.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (ExitStrategy != null ? ExitStrategy.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (int)ExtrusionCoordinateMode;
                // Empty lists contribute nothing, so an empty and an absent list hash the same;
                // Equals still tells them apart.
                if (StartGcode != null && StartGcode.Count > 0)
                {
                    for (int i = 0; i < StartGcode.Count; i++)
                        hashCode = (hashCode * 397) ^ (StartGcode[i]?.GetHashCode() ?? 0);
                }
                if (EndGcode != null && EndGcode.Count > 0)
                {
                    for (int i = 0; i < EndGcode.Count; i++)
                        hashCode = (hashCode * 397) ^ (EndGcode[i]?.GetHashCode() ?? 0);
                }
                if (ExtruderChangeGcode != null && ExtruderChangeGcode.Count > 0)
                {
                    for (int i = 0; i < ExtruderChangeGcode.Count; i++)
                        hashCode = (hashCode * 397) ^ (ExtruderChangeGcode[i]?.GetHashCode() ?? 0);
                }
                hashCode = (hashCode * 397) ^ HeightfieldResolution.GetHashCode();
                hashCode = (hashCode * 397) ^ ShadowMarginMm.GetHashCode();
                hashCode = (hashCode * 397) ^ EnableHeightfieldShadowStamping.GetHashCode();
                hashCode = (hashCode * 397) ^ HeightfieldSampleMaxOfFour.GetHashCode();
                hashCode = (hashCode * 397) ^ DegenerateEdgePadVerts;
                hashCode = (hashCode * 397) ^ SortCurves.GetHashCode();
                hashCode = (hashCode * 397) ^ EnableDegenerateHandling.GetHashCode();
                hashCode = (hashCode * 397) ^ DegenerateHeightFactor.GetHashCode();
                hashCode = (hashCode * 397) ^ DegenerateTaperNozzleMultiples.GetHashCode();
                // MeshingResolutionMm has a public setter, so assigning it changes this hash. An
                // instance held in a hash-based collection would then sit under a stale hash.
                hashCode = (hashCode * 397) ^ MeshingResolutionMm.GetHashCode();
                hashCode = (hashCode * 397) ^ MinLayerHeightMm.GetHashCode();
                hashCode = (hashCode * 397) ^ WidthClampNozzleFactor.GetHashCode();
                hashCode = (hashCode * 397) ^ DegenerateAspectRatioLimit.GetHashCode();
                hashCode = (hashCode * 397) ^ DegenerateBehaviorMode;
                hashCode = (hashCode * 397) ^ MaxLayerHeightMm.GetHashCode();
                hashCode = (hashCode * 397) ^ ExtendAtStart.GetHashCode();
                hashCode = (hashCode * 397) ^ ExtendAtEnd.GetHashCode();
                hashCode = (hashCode * 397) ^ AllowFlipCurves.GetHashCode();
                hashCode = (hashCode * 397) ^ RetractionExtraRestartAmount.GetHashCode();
                hashCode = (hashCode * 397) ^ RetractionSpeed.GetHashCode();
                hashCode = (hashCode * 397) ^ UnretractionSpeed.GetHashCode();
                hashCode = (hashCode * 397) ^ RetractionAmount.GetHashCode();
                hashCode = (hashCode * 397) ^ HomeBeforePrint.GetHashCode();
                hashCode = (hashCode * 397) ^ SmoothingWindow;
                return hashCode;
            }
        }

        /// <summary>
        /// Order-sensitive list comparison. The same reference (including both null) is equal, and
        /// exactly one null is unequal. Otherwise the lists are equal only if the counts match and
        /// each position matches under the default comparer. For example, ["G28","G1"] and
        /// ["G1","G28"] are unequal.
        /// </summary>
        private static bool SequenceEqual<T>(IReadOnlyList<T> a, IReadOnlyList<T> b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            if (a.Count != b.Count) return false;
            var comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < a.Count; i++)
            {
                if (!comparer.Equals(a[i], b[i])) return false;
            }
            return true;
        }
    }
}
