using System.Text.RegularExpressions;

namespace JalvaTor.SentrySkinCompat.Pure
{
    /// <summary>
    /// The material-name logic shared by the runtime bind and every
    /// off-process proof of the property path. One pattern lives in
    /// exactly one place.
    /// </summary>
    public static class SentryMaterialName
    {
        /// <summary>
        /// Strips everything from the first clone or instance marker to
        /// the end of the name. A material literally named
        /// "(Instance)Whatever" cleans to nothing and so never matches.
        /// </summary>
        private static readonly Regex CleanPattern = new Regex(
            @"\s*(?:\(Clone\)|\(Instance\)|Instance).*$",
            RegexOptions.Compiled);

        public static string Clean(string? name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            // The bare word Instance also matches, with or without parentheses. Example: "Barrel
            // Instance 2" cleans to "Barrel".
            string cleaned = CleanPattern.Replace(name!, string.Empty);
            return cleaned.Length == 0 ? string.Empty : cleaned;
        }

        /// <summary>
        /// Exact match only, on the cleaned names. No substring, suffix,
        /// prefix, underscore-normalized, or priority rule exists to
        /// drift into: this is the whole target-selection surface.
        /// </summary>
        public static bool MatchesTarget(string? materialName, string? targetName)
        {
            string cleaned = Clean(materialName);
            string target = Clean(targetName);
            // The target is cleaned too. An empty cleaned name never matches, even against an
            // empty target. The comparison is case-sensitive.
            return cleaned.Length != 0 &&
                   string.Equals(cleaned, target, System.StringComparison.Ordinal);
        }
    }
}
