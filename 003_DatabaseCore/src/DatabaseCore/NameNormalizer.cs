using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DatabaseCore
{
    /// <summary>
    /// Normalizes person names for storage and display.
    /// </summary>
    public static class NameNormalizer
    {
        /// <summary>
        /// This matches a "quoted" span or a (parenthesized) span, without nesting. Callers replace
        /// each match with a space so the words around it stay apart.
        /// </summary>
        private static readonly Regex QuotedOrParen = new Regex("\"[^\"]*\"|\\([^)]*\\)", RegexOptions.Compiled);
        /// <summary>
        /// This matches forms like "Ancestor #: 12" or "ancestor#12" and removes the note together
        /// with the following non-space token.
        /// </summary>
        private static readonly Regex AncestorNote = new Regex(@"Ancestor\s*#:?\s*\S+", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>True when the string contains at least one alphabetic character.</summary>
        public static bool HasLetter(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return false;
            }

            foreach (char c in s)
            {
                if (char.IsLetter(c))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Extracts a clean, name-like given name from a raw given-name token
        /// which may carry junk: nicknames in quotes or parentheses, an
        /// 'Ancestor #: N' note, or run tokens joined by backslashes.
        /// </summary>
        public static string CleanGiven(string given)
        {
            if (string.IsNullOrEmpty(given))
            {
                return string.Empty;
            }

            // Quotes and parentheses are stripped before the ancestor note is.
            string stripped = QuotedOrParen.Replace(given, " ");
            stripped = AncestorNote.Replace(stripped, " ");

            List<string> fragments = new List<string>();
            // A null separator array splits on any whitespace.
            foreach (string token in stripped.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                if (token.IndexOf('\\') >= 0)
                {
                    // In a backslash run only the first part with a letter is kept, e.g.
                    // "John\Jon" gives "John".
                    foreach (string part in token.Split('\\'))
                    {
                        if (HasLetter(part))
                        {
                            fragments.Add(part);
                            break;
                        }
                    }
                }
                else if (HasLetter(token))
                {
                    fragments.Add(token);
                }
            }

            return string.Join(" ", fragments).Trim();
        }

        /// <summary>
        /// Splits a raw surname into the primary surname plus unique alternate
        /// surnames taken from backslash-separated run tokens; quotes and
        /// parenthesized nicknames are stripped from run tokens.
        /// </summary>
        public static (string primary, List<string> alternates) SplitSurname(string surname)
        {
            List<string> alternates = new List<string>();

            // The alternates list is never null, even for empty input.
            if (string.IsNullOrEmpty(surname))
            {
                return (string.Empty, alternates);
            }

            string primary = string.Empty;

            // The first lettered part becomes the primary. Later ones become alternates,
            // deduplicated case-insensitively with first-seen casing kept, e.g.
            // "Smith\smith\Smyth\SMYTH" gives ("Smith", ["Smyth"]).
            foreach (string raw in surname.Split('\\'))
            {
                string cleaned = QuotedOrParen.Replace(raw, " ").Trim();

                if (!HasLetter(cleaned))
                {
                    continue;
                }

                if (primary.Length == 0)
                {
                    primary = cleaned;
                }
                else if (!cleaned.Equals(primary, StringComparison.OrdinalIgnoreCase) && !alternates.Contains(cleaned, StringComparer.OrdinalIgnoreCase))
                {
                    alternates.Add(cleaned);
                }
            }

            return (primary, alternates);
        }

        /// <summary>Canonical display name: 'First Last' (First and Last are display labels, not semantics).</summary>
        public static string FormatDisplayName(string given, string surname)
        {
            string first = CleanGiven(given);
            (string primary, _) = SplitSurname(surname);

            string full = (first + " " + primary).Trim();
            // "(Unknown)" is returned only when both the given name and the surname clean to
            // nothing.
            return full.Length == 0 ? "(Unknown)" : full;
        }

        /// <summary>Alternate surnames joined with '|' for storage, or null when none.</summary>
        public static string AlternatesString(string surname)
        {
            List<string> alternates = SplitSurname(surname).alternates;
            // This returns null rather than an empty string when there are no alternates.
            return alternates.Count == 0 ? null : string.Join("|", alternates);
        }
    }
}
