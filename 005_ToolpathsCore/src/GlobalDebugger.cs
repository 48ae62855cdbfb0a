/*
 * Collects diagnostic messages in memory, grouped by flag prefix, while the static IsEnabled
 * switch is on. With FilterFlags empty, a message goes to a "General" list; otherwise it goes to
 * every filter whose text starts the message. Each list is bounded by dropping its oldest entries
 * in batches, with a running count of what was dropped. LogLimited adds per-keyword caps, named
 * stopwatches feed timing lines into the same paths, and readers get copies through
 * GetMessagesSnapshot. Within this class, the dictionaries are read and written only inside the
 * single _lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Toolpaths.Core
{
    public static class GlobalDebugger
    {
        /// <summary>
        /// This is checked before any locking, so turning it off makes every logging and timer call
        /// return immediately, while ResetCounter, Clear and the readers still work.
        /// </summary>
        public static bool IsEnabled = false;

        // Stable diagnostic flag namespaces. Callers should use these constants instead of
        // scattering raw bracket-prefixed strings across unrelated classes and UI panels.
        public const string SimulatorPreviewFlag = "[simulator-preview]";
        public const string VasePitchMathFlag = "[vase-pitch-math]";
        public const string MonotonicInfillDetailFlag = "[monoinfill-detail]";
        public const string MonotonicInfillProfileFlag = "[monoinfill-profile]";
        /// <summary>
        /// With the 2000-entry trim batch, a full list drops from 20000 to 18000 before the new
        /// message is added, so once it first fills it stays between 18001 and 20000 entries.
        /// </summary>
        public const int MaxMessagesPerFlag = 20000;
        private const int MessageTrimBatchSize = 2000;

        // A dictionary to hold message lists keyed by their flag (prefix).
        public static readonly Dictionary<string, List<string>> MessagesByFlag = new Dictionary<string, List<string>>();
        /// <summary>
        /// Matching is a case-insensitive prefix test against the message after its leading
        /// whitespace is removed; a null or empty list sends everything to "General".
        /// </summary>
        public static List<string> FilterFlags = new List<string>();

        private static readonly Dictionary<string, int> MessageCounts = new Dictionary<string, int>();
        private static readonly Dictionary<string, long> DroppedMessageCounts = new Dictionary<string, long>();
        private static readonly Dictionary<string, Stopwatch> Stopwatches = new Dictionary<string, Stopwatch>();
        private static readonly object _lock = new object();

        public static void Log(string message, bool isMultiLine = false, bool isError = false)
        {
            // The error prefix goes before the message, so while filters are set an error is kept
            // only by a filter that matches text beginning "[error] ".
            LogUnlimited(isError ? "[error] " + message : message, isMultiLine);
        }

        public static void LogUnlimited(string message, bool isMultiLine = false)
        {
            if (!IsEnabled) return;

            lock (_lock)
            {
                if (FilterFlags == null || FilterFlags.Count == 0)
                {
                    // No filters applied - use "General" flag
                    AddMessageToFlag("General", message, isMultiLine);
                }
                else
                {
                    // One message can match several filters, for example "[vase" and
                    // "[vase-pitch-math]", and is then stored under each of them.
                    string trimmedMessage = message.TrimStart();

                    foreach (var flag in FilterFlags)
                    {
                        if (trimmedMessage.StartsWith(flag, StringComparison.OrdinalIgnoreCase))
                        {
                            AddMessageToFlag(flag, message, isMultiLine);
                        }
                    }
                }
            }
        }

        private static void AddMessageToFlag(string flag, string message, bool isMultiLine)
        {
            if (!MessagesByFlag.ContainsKey(flag))
            {
                MessagesByFlag[flag] = new List<string>();
            }

            if (isMultiLine)
            {
                // Empty lines are dropped, and each remaining line becomes its own entry indented
                // by two spaces, so one call can add several entries.
                string[] lines = message.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    AddBoundedMessage(flag, MessagesByFlag[flag], "  " + line);
                }
            }
            else
            {
                AddBoundedMessage(flag, MessagesByFlag[flag], message);
            }
        }

        // Each flag stores a bounded list with its most recent messages. Older
        // messages are removed in larger batches to avoid repeatedly shifting a
        // full list on high-volume slicing/G-code diagnostics.
        private static void AddBoundedMessage(string flag, List<string> messages, string message)
        {
            if (messages.Count >= MaxMessagesPerFlag)
            {
                // Trimming happens only when the list is full and before the add; Math.Min keeps
                // the batch from exceeding the list length.
                int removeCount = Math.Min(MessageTrimBatchSize, messages.Count);
                messages.RemoveRange(0, removeCount);

                long dropped;
                DroppedMessageCounts.TryGetValue(flag, out dropped);
                DroppedMessageCounts[flag] = dropped + removeCount;
            }

            messages.Add(message);
        }

        public static void LogLimited(string keyword, string message, int limit = 2000, bool isMultiLine = false, bool includeBacktrace = false)
        {
            if (!IsEnabled) return;
            // StackTrace(1, false) skips this method's own frame and collects no file info; the
            // trace is appended after the text, so prefix matching is unaffected.
            if (includeBacktrace) message += Environment.NewLine + new StackTrace(1, false);

            lock (_lock)
            {
                bool shouldLog = false;
                List<string> flagsToLogTo = new List<string>();

                if (FilterFlags == null || FilterFlags.Count == 0)
                {
                    // No filters - always log to General
                    shouldLog = true;
                    flagsToLogTo.Add("General");
                }
                else
                {
                    string trimmedMessage = message.TrimStart();
                    foreach (var flag in FilterFlags)
                    {
                        if (trimmedMessage.StartsWith(flag, StringComparison.OrdinalIgnoreCase))
                        {
                            shouldLog = true;
                            flagsToLogTo.Add(flag);
                        }
                    }
                }

                if (!shouldLog) return;

                if (!MessageCounts.ContainsKey(keyword))
                {
                    MessageCounts[keyword] = 0;
                }

                // The count is per keyword, not per flag, and rises once per call however many
                // flags received the message; messages rejected by the filters are not counted.
                // Example: with limit 3, four matching calls log the first three and drop the
                // fourth until ResetCounter or Clear.
                if (MessageCounts[keyword] < limit)
                {
                    foreach (var flag in flagsToLogTo)
                    {
                        AddMessageToFlag(flag, message, isMultiLine);
                    }
                    MessageCounts[keyword]++;
                }
            }
        }

        public static void Start(string timerName)
        {
            if (!IsEnabled) return;

            lock (_lock)
            {
                if (!Stopwatches.ContainsKey(timerName))
                {
                    Stopwatches[timerName] = new Stopwatch();
                }
                // Restart zeroes the elapsed time, so a second Start measures from that call.
                Stopwatches[timerName].Restart();
            }
        }

        public static void Stop(string timerName, string messagePrefix)
        {
            if (!IsEnabled) return;

            lock (_lock)
            {
                if (!Stopwatches.ContainsKey(timerName)) return;

                Stopwatches[timerName].Stop();
                // LogUnlimited takes _lock again, which works because Monitor locks are re-entrant
                // on the same thread. The stopwatch stays in the dictionary after stopping.
                LogUnlimited($"{messagePrefix} in {Stopwatches[timerName].Elapsed.TotalMilliseconds:F3}ms.");
            }
        }

        public static void StopLimited(string timerName, string messagePrefix, int limit)
        {
            if (!IsEnabled) return;

            lock (_lock)
            {
                if (!Stopwatches.ContainsKey(timerName)) return;

                Stopwatches[timerName].Stop();
                // The timer name doubles as the LogLimited keyword, so its cap is shared with any
                // LogLimited call that uses the same string.
                LogLimited(timerName, $"{messagePrefix} in {Stopwatches[timerName].Elapsed.TotalMilliseconds:F3}ms.", limit);
            }
        }

        public static void ResetCounter(string keyword)
        {
            lock (_lock)
            {
                // A keyword that has never been logged is left absent rather than created.
                if (MessageCounts.ContainsKey(keyword))
                {
                    MessageCounts[keyword] = 0;
                }
            }
        }

        public static void Clear()
        {
            lock (_lock)
            {
                // FilterFlags and IsEnabled are not reset here.
                MessagesByFlag.Clear();
                MessageCounts.Clear();
                DroppedMessageCounts.Clear();
                Stopwatches.Clear();
            }
        }

        public static bool IsFlagEnabled(string flag)
        {
            if (string.IsNullOrWhiteSpace(flag)) return false;

            lock (_lock)
            {
                // Unlike the logging methods, having no filters means false here, so LogFlag
                // writes nothing in that state.
                if (FilterFlags == null || FilterFlags.Count == 0) return false;

                foreach (var configured in FilterFlags)
                {
                    // This compares for equality after trimming both sides; it is not the prefix
                    // test used by logging.
                    if (string.Equals(configured?.Trim(), flag.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
                }

                return false;
            }
        }

        public static void LogFlag(string flag, string message, bool isMultiLine = false)
        {
            if (!IsFlagEnabled(flag)) return;
            // The flag is prepended with a space so that LogUnlimited's prefix test matches it and
            // stores the message under that flag.
            LogUnlimited(flag + " " + message, isMultiLine);
        }

        /// <summary>
        /// Returns a copy of the current bounded message history for one flag. Empty
        /// when the flag has never logged.
        /// </summary>
        public static List<string> GetMessagesSnapshot(string flag)
        {
            lock (_lock)
            {
                List<string> messages;
                if (string.IsNullOrWhiteSpace(flag) || !MessagesByFlag.TryGetValue(flag, out messages))
                {
                    return new List<string>();
                }

                // Returns a copy, so callers can iterate it while other threads keep logging.
                return new List<string>(messages);
            }
        }

        /// <summary>
        /// Total number of messages trimmed from this flag's bounded message list.
        /// </summary>
        public static long GetDroppedMessageCount(string flag)
        {
            lock (_lock)
            {
                long dropped;
                return !string.IsNullOrWhiteSpace(flag) && DroppedMessageCounts.TryGetValue(flag, out dropped)
                    ? dropped
                    : 0L;
            }
        }
    }
}
