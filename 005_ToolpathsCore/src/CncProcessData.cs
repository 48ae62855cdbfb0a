/*
 * Holds per-process cutting settings fixed at construction; each out-of-range argument is replaced
 * by a constant default rather than rejected.
 */
namespace Toolpaths.Core
{
    public sealed class CncProcessData : SettingsData
    {
        public double Feedrate { get; }
        public double SafeClearance { get; }
        public double EntryFeedrate { get; }
        public string EntryStrategy { get; }
        public string ExitStrategy { get; }
        public double RampAngle { get; }
        public double RampLength { get; }
        public double ExtendAtStart { get; }
        public double ExtendAtEnd { get; }
        public CncProcessData(
            double feedrate = 6000,
            double safeClearance = 20,
            double entryFeedrate = 6000,
            string entryStrategy = "Plunge",
            string exitStrategy = "None",
            double rampAngle = 3,
            double rampLength = 5,
            double extendAtStart = 0,
            double extendAtEnd = 0)
        {
            Feedrate = feedrate > 0 ? feedrate : 6000;
            SafeClearance = safeClearance >= 0 ? safeClearance : 20;
            // Falls back to the already validated Feedrate, so this line must follow it; for
            // example feedrate 3000 with entryFeedrate 0 gives 3000.
            EntryFeedrate = entryFeedrate > 0 ? entryFeedrate : Feedrate;
            EntryStrategy = string.IsNullOrWhiteSpace(entryStrategy) ? "Plunge" : entryStrategy;
            ExitStrategy = string.IsNullOrWhiteSpace(exitStrategy) ? "None" : exitStrategy;
            // Ramp angle must be strictly positive, while ramp length, clearance and extensions
            // may be zero.
            RampAngle = rampAngle > 0 ? rampAngle : 3;
            RampLength = rampLength >= 0 ? rampLength : 5;
            ExtendAtStart = extendAtStart >= 0 ? extendAtStart : 0;
            ExtendAtEnd = extendAtEnd >= 0 ? extendAtEnd : 0;
        }
    }
}
