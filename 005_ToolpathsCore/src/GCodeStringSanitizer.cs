/*
 * Cleans arbitrary text so it can be embedded in G-code output. The two comment sanitisers keep
 * only printable ASCII, strip the characters that would end their comment form, collapse spaces
 * and cap the result at 240 characters. The token sanitiser builds an upper-case identifier from
 * letters, digits, '_', '-' and '.'. All three return an empty string for null or whitespace-only
 * input and keep no state between calls.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Toolpaths.Core
{
    /// <summary>
    /// Centralises sanitisation rules for user supplied text that is emitted into G-code.
    /// </summary>
    public static class GCodeStringSanitizer
    {
        /// <summary>
        /// Both comment sanitisers apply this cap after whitespace is collapsed, so it counts the
        /// final text.
        /// </summary>
        private const int MaxCommentLength = 240;

        /// <summary>
        /// Sanitises text for use inside a parenthetical G-code comment.
        /// </summary>
        public static string SanitizeParenthetical(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return string.Empty;

            var sb = new StringBuilder(input.Length);
            foreach (var c in input)
            {
                // Tabs, newlines and all non-ASCII characters are dropped here rather than turned
                // into spaces, so "a\tb" becomes "ab" and the output never contains a line break.
                if (!IsPrintableAscii(c))
                    continue;

                if (c == '(' || c == ')')
                    continue; // Skip parentheses that would break the comment syntax

                sb.Append(c);
            }

            // Example: "Tool (6mm)  end" loses its parentheses, then the run of spaces collapses
            // and the ends are trimmed, giving "Tool 6mm end".
            var sanitised = CollapseWhitespace(sb.ToString());
            if (sanitised.Length > MaxCommentLength)
                sanitised = sanitised.Substring(0, MaxCommentLength);

            return sanitised;
        }

        /// <summary>
        /// Sanitises text for insertion after a semicolon using GRBL syntax.
        /// </summary>
        public static string SanitizeInline(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return string.Empty;

            var sb = new StringBuilder(input.Length);
            foreach (var c in input)
            {
                if (!IsPrintableAscii(c))
                    continue;

                // A semicolon is removed as well as parentheses, so the text cannot add another
                // semicolon to the line it follows.
                if (c == ';' || c == '(' || c == ')')
                    continue;

                sb.Append(c);
            }

            var sanitised = CollapseWhitespace(sb.ToString());
            if (sanitised.Length > MaxCommentLength)
                sanitised = sanitised.Substring(0, MaxCommentLength);

            return sanitised;
        }

        /// <summary>
        /// Produces a compact token safe for placeholders and logging.
        /// </summary>
        public static string SanitizeToken(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return string.Empty;

            var sb = new StringBuilder(input.Length);
            // Upper-casing comes first, and char.IsLetterOrDigit also accepts non-ASCII letters
            // and digits. Example: "  my tool #2 " builds "MY_TOOL_2_", with '#' dropped, and
            // trims to "MY_TOOL_2".
            foreach (var c in input.ToUpperInvariant())
            {
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.')
                {
                    sb.Append(c);
                }
                else if (char.IsWhiteSpace(c))
                {
                    // A run of whitespace becomes one underscore, and leading whitespace adds none
                    // because the builder is still empty.
                    if (sb.Length > 0 && sb[sb.Length - 1] != '_')
                        sb.Append('_');
                }
            }

            // Trim also removes underscores that came from the input itself, and the token is then
            // cut to 64 characters.
            var result = sb.ToString().Trim('_');
            if (result.Length > 64)
                result = result.Substring(0, 64);
            return result;
        }

        private static bool IsPrintableAscii(char c)
        {
            return c >= 0x20 && c <= 0x7E;
        }

        private static string CollapseWhitespace(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            return Regex.Replace(value, "\\s+", " ").Trim();
        }
    }
}
