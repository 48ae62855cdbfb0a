/*
 * Collects named timing statistics across threads and logs them on demand; every public entry
 * point does nothing while the profiler is switched off. Callers wrap a block in a using over
 * Scope, whose Section reads a Stopwatch timestamp at the start and, on Dispose, passes the
 * elapsed ticks to Accumulate, which files them under the name in a shared concurrent dictionary.
 * Dump later sorts the gathered totals and writes one line per name, and Reset empties the
 * dictionary between runs.
 */
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace Toolpaths.Core
{
    public static class PerfProfiler
    {
        /// <summary>
        /// Volatile so that a switch made on one thread is seen by timing code running on other
        /// threads.
        /// </summary>
        private static volatile bool _enabled = false;
        public static void SetEnabled(bool enabled) => _enabled = enabled;
        public static bool Enabled => _enabled;

        private static readonly ConcurrentDictionary<string, Stats> _stats = new();
        private class Stats
        {
            public long TotalTicks;
            public long Count;
            /// <summary>
            /// Starts at the largest long so the first sample always replaces it; Dump treats a
            /// value still at this sentinel as having no samples and prints 0.
            /// </summary>
            public long MinTicks = long.MaxValue; // sentinel
            public long MaxTicks;

            public void Add(long ticks)
            {
                Interlocked.Add(ref TotalTicks, ticks);
                Interlocked.Increment(ref Count);

                // Lock-free minimum: if another thread changes MinTicks between the read and the
                // exchange, the loop reads again. Example: with 500 stored, a sample of 300 swaps
                // in 300; if another thread stored 200 first, the retry sees 200, keeps it and
                // breaks.
                long priorMin, newMin;
                do
                {
                    priorMin = Volatile.Read(ref MinTicks);
                    newMin = ticks < priorMin ? ticks : priorMin;
                    if (newMin == priorMin) break;
                } while (Interlocked.CompareExchange(ref MinTicks, newMin, priorMin) != priorMin);

                long priorMax, newMax;
                do
                {
                    priorMax = Volatile.Read(ref MaxTicks);
                    newMax = ticks > priorMax ? ticks : priorMax;
                    if (newMax == priorMax) break;
                } while (Interlocked.CompareExchange(ref MaxTicks, newMax, priorMax) != priorMax);
            }
        }

        public readonly struct Section : IDisposable
        {
            private readonly bool _active;
            private readonly string _name;
            private readonly long _start;

            internal Section(bool active, string name, long start = 0)
            {
                _active = active;
                _name = name;
                _start = start;
            }

            public void Dispose()
            {
                // An inactive or default Section records nothing.
                if (!_active) return;
                var end = Stopwatch.GetTimestamp();
                var delta = end - _start;
                PerfProfiler.Accumulate(_name, delta);
            }
        }

        public static void Reset()
        {
            _stats.Clear();
        }

        public static Section Scope(string name)
        {
            // Enablement is checked once here, and no timestamp is taken when the profiler is off.
            // A scope opened while it is on still drops its sample if the profiler is off by the
            // time Dispose runs.
            if (!_enabled) return new Section(false, name);
            var start = Stopwatch.GetTimestamp();
            return new Section(true, name, start);
        }

        public static void Accumulate(string name, long elapsedTicks)
        {
            if (!_enabled) return;
            var st = _stats.GetOrAdd(name, _ => new Stats());
            st.Add(elapsedTicks);
        }

        public static void Dump(string title = "Perf Profile", int topN = 50, double minTotalMs = 0)
        {
            if (!_enabled) return;
            try
            {
                var rows = new System.Collections.Generic.List<(string name, Stats st)>();
                long grandTicks = 0;
                foreach (var kv in _stats)
                {
                    if (kv.Value.TotalTicks == 0) continue;
                    var totalMs = TicksToMs(kv.Value.TotalTicks);
                    if (totalMs < minTotalMs) continue;
                    rows.Add((kv.Key, kv.Value));
                    // The grand total covers every row that passes the minTotalMs filter,
                    // including rows later cut by topN, so percentages are shares of the filtered
                    // total.
                    grandTicks += kv.Value.TotalTicks;
                }
                rows.Sort((a, b) => b.st.TotalTicks.CompareTo(a.st.TotalTicks));

                GlobalDebugger.Log($"[perf] {title} - items={rows.Count}, total={TicksToMs(grandTicks):F3} ms", false);
                int shown = 0;
                foreach (var (name, st) in rows)
                {
                    if (shown++ >= topN) break;
                    var totalMs = TicksToMs(st.TotalTicks);
                    // Ticks are averaged with integer division before conversion to milliseconds;
                    // Math.Max guards against a zero count.
                    var avgMs = TicksToMs(st.TotalTicks / Math.Max(1L, st.Count));
                    var minMs = st.MinTicks == long.MaxValue ? 0 : TicksToMs(st.MinTicks);
                    var maxMs = TicksToMs(st.MaxTicks);
                    var pct = grandTicks > 0 ? (st.TotalTicks * 100.0 / grandTicks) : 0;
                    GlobalDebugger.Log($"[perf]  {name,-40} total={totalMs,8:F3} ms  avg={avgMs,6:F3} ms  min={minMs,6:F3}  max={maxMs,7:F3}  n={st.Count,6}  {pct,5:F1}%", false);
                }
            }
            catch
            {
                // ignore errors in dumping
            }
        }

        public static void DumpEnvironment(string title = "Perf Environment")
        {
            if (!_enabled) return; // no-op if profiler disabled
            try
            {
                GlobalDebugger.Log($"[perf] {title}", false);
                GlobalDebugger.Log($"[perf]  Runtime={RuntimeInformation.FrameworkDescription}  OS={RuntimeInformation.OSDescription}  Arch={RuntimeInformation.ProcessArchitecture}", false);
                GlobalDebugger.Log($"[perf]  ProcCount={Environment.ProcessorCount}  ServerGC={System.Runtime.GCSettings.IsServerGC}  LatencyMode={System.Runtime.GCSettings.LatencyMode}", false);
                GlobalDebugger.Log($"[perf]  WorkingSet={Process.GetCurrentProcess().WorkingSet64 / (1024.0 * 1024.0):F1} MB", false);
            }
            catch { }
        }

        private static double TicksToMs(long ticks)
        {
            // Example: with a Frequency of 10,000,000 per second, 25,000 ticks give 2.5 ms.
            return 1000.0 * ticks / Stopwatch.Frequency;
        }
    }
}
