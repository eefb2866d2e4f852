using System.Collections.Generic;

namespace JalvaTor.SentrySkinCompat.Pure
{
    /// <summary>
    /// One method that may satisfy the skin loader's required
    /// <c>Load(string[, TextureOptions[, bool]])</c> member, with its
    /// parameter types already rendered as type-name strings.
    ///
    /// No <c>System.Type</c> appears here: the runtime projects each
    /// candidate down to this shape before calling the helpers below.
    /// </summary>
    public readonly struct LoadCandidate
    {
        public LoadCandidate(
            bool isStatic,
            bool isPublic,
            string? name,
            bool returnsTexture,
            string?[]? parameterTypes,
            int ordinal)
        {
            IsStatic = isStatic;
            IsPublic = isPublic;
            Name = name;
            ReturnsTexture = returnsTexture;
            ParameterTypes = parameterTypes;
            // Ordinal is only carried for the caller. SelectLoad reports the list position, not
            // this value.
            Ordinal = ordinal;
        }

        public bool IsStatic { get; }

        public bool IsPublic { get; }

        public string? Name { get; }

        public bool ReturnsTexture { get; }

        public string?[]? ParameterTypes { get; }

        /// <summary>
        /// Position in the type's method list.
        /// </summary>
        public int Ordinal { get; }

        /// <summary>
        /// A stable description of the method for the failure log: the
        /// name and its parameter types in declaration order.
        /// </summary>
        public string Signature
        {
            get
            {
                // Example: a candidate with null parameter types renders as "Load(<null>)", and
                // one with no parameters as "Load()".
                string list = (Name ?? "<null>") + "(";
                if (ParameterTypes is null)
                {
                    return list + "<null>)";
                }
                for (int i = 0; i < ParameterTypes.Length; i++)
                {
                    if (i > 0)
                    {
                        list += ", ";
                    }
                    list += ParameterTypes[i] ?? "<null>";
                }
                return list + ")";
            }
        }
    }

    /// <summary>
    /// The outcome of selecting among <see cref="LoadCandidate" />s.
    ///
    /// Every candidate that does NOT match the required signature is
    /// excluded before the comparison.
    /// </summary>
    public readonly struct LoadSelection
    {
        public LoadSelection(int index, int rank, int usableCandidates, bool optionsParameterMissing)
        {
            Index = index;
            Rank = rank;
            UsableCandidates = usableCandidates;
            OptionsParameterMissing = optionsParameterMissing;
        }

        /// <summary>
        /// The chosen candidate's position, or -1 when none is usable.
        /// </summary>
        public int Index { get; }

        /// <summary>
        /// The winner's <see cref="SentryMemberBinding.RankLoadOverload" />
        /// rank: 3 is the full triple, 2 the (path, options) pair, 1 the
        /// single-path overload. Highest rank wins; equal ranks tie on
        /// the ordinally lowest signature. Zero when nothing matched.
        /// </summary>
        public int Rank { get; }

        public int UsableCandidates { get; }

        /// <summary>
        /// True when the supplied options type had no resolvable name, so
        /// no overload involving options was rankable. Reported separately
        /// from a genuine no-match because it is a missing-assembly
        /// condition.
        /// </summary>
        public bool OptionsParameterMissing { get; }

        public bool Bound => Index >= 0;
    }

    /// <summary>
    /// Load-member binding support.
    ///
    /// The rank below distinguishes by exact parameter type names:
    /// (string), (string, options), and (string, options, bool) are the
    /// only usable shapes, and longer forms outrank their prefixes.
    /// </summary>
    public static class SentryMemberBinding
    {
        /// <summary>
        /// No match. Usable ranks are the parameter count, 1 to 3.
        /// </summary>
        public const int NotUsable = 0;

        /// <summary>
        /// Full name of a <c>System.String</c> parameter.
        /// </summary>
        public const string PathParameter = "System.String";

        /// <summary>
        /// Full name of the third <c>Load</c> overload's boolean
        /// parameter.
        /// </summary>
        public const string ManagedParameter = "System.Boolean";

        /// <summary>
        /// Rank of a candidate overload for the texture-load path: 3 for
        /// the full <c>Load(string, Options, bool)</c> triple, 2 for
        /// <c>Load(string, Options)</c>, 1 for a single <c>string</c>
        /// parameter, and <see cref="NotUsable" /> for everything else.
        ///
        /// Public, static and texture-returning are hard requirements.
        ///
        /// An empty or null <paramref name="optionsParameter" /> (the
        /// options type's FullName could not be resolved) disables the
        /// two overloads that involve an options value, leaving the
        /// single-argument binding in place.
        /// </summary>
        public static int RankLoadOverload(
            bool isStatic,
            bool isPublic,
            string? name,
            bool returnsTexture,
            string?[]? parameterTypes,
            string? optionsParameter)
        {
            // Each hard requirement returns NotUsable on its own, so the order of these checks
            // does not change the result.
            if (!isStatic || !isPublic)
            {
                return NotUsable;
            }

            if (!string.Equals(name, "Load", System.StringComparison.Ordinal))
            {
                return NotUsable;
            }

            if (!returnsTexture || parameterTypes is null)
            {
                return NotUsable;
            }

            // Overloads with no parameters, or with four or more, are never usable.
            int count = parameterTypes.Length;
            if (count < 1 || count > 3)
            {
                return NotUsable;
            }

            // Type names are compared by exact full name with ordinal rules, so "string" or
            // "String" never matches.
            if (!string.Equals(parameterTypes[0], PathParameter, System.StringComparison.Ordinal))
            {
                return NotUsable;
            }

            if (count >= 2)
            {
                // Without a resolvable options type, every two- or three-parameter overload
                // returns 0 here, and only Load(string) can bind.
                if (string.IsNullOrEmpty(optionsParameter) ||
                    !string.Equals(parameterTypes[1], optionsParameter, System.StringComparison.Ordinal))
                {
                    return NotUsable;
                }
            }

            if (count == 3 && !string.Equals(
                    parameterTypes[2],
                    ManagedParameter,
                    System.StringComparison.Ordinal))
            {
                return NotUsable;
            }

            // The rank is the parameter count. Example: (System.String, options, System.Boolean)
            // ranks 3, and (System.String, System.Int32) ranks 0.
            return count;
        }

        /// <summary>
        /// The higher of the current best rank and a candidate's rank;
        /// unusable candidates never replace the current best.
        /// </summary>
        public static int BestRank(int currentBest, int candidate)
        {
            // A zero or negative rank never replaces the current best.
            if (candidate <= 0)
            {
                return currentBest;
            }

            return candidate > currentBest ? candidate : currentBest;
        }

        /// <summary>
        /// Selects the winning overload among <paramref name="candidates" />:
        /// the highest rank wins and equal ranks tie on the ordinally lowest
        /// signature.
        ///
        /// Candidates that do not match the required signature are excluded
        /// BEFORE the comparison.
        /// </summary>
        public static LoadSelection SelectLoad(
            string? optionsParameter,
            IReadOnlyList<LoadCandidate>? candidates)
        {
            // Reported even when candidates exist, so the log can tell a missing options type from
            // a plain no-match.
            bool optionsMissing = string.IsNullOrEmpty(optionsParameter);
            if (candidates is null || candidates.Count == 0)
            {
                // An empty or null list gives Index -1, Rank 0 and no usable candidates.
                return new LoadSelection(-1, 0, 0, optionsMissing);
            }

            int bestRank = 0;
            int usable = 0;
            int bestIndex = -1;
            string? bestSignature = null;
            for (int i = 0; i < candidates.Count; i++)
            {
                LoadCandidate candidate = candidates[i];
                int rank = RankLoadOverload(
                    candidate.IsStatic,
                    candidate.IsPublic,
                    candidate.Name,
                    candidate.ReturnsTexture,
                    candidate.ParameterTypes,
                    optionsParameter);
                if (!ShouldBind(rank))
                {
                    continue;
                }

                usable++;
                string signature = candidate.Signature;
                // bestIndex < 0 short-circuits first, so the null bestSignature is never compared.
                // An equal rank requires the same name and the same parameter types, so a tie
                // means identical signatures and the earlier candidate is kept.
                if (bestIndex < 0 || rank > bestRank ||
                    (rank == bestRank && string.CompareOrdinal(signature, bestSignature) < 0))
                {
                    bestRank = rank;
                    bestIndex = i;
                    bestSignature = signature;
                }
            }

            // Rank is reported as 0 whenever nothing bound.
            return new LoadSelection(
                bestIndex,
                bestIndex < 0 ? 0 : bestRank,
                usable,
                optionsMissing);
        }

        /// <summary>
        /// A readable account of every method named Load the type exposed,
        /// for the failure log line.
        /// </summary>
        public static string DescribeCandidates(IReadOnlyList<LoadCandidate>? candidates)
        {
            if (candidates is null || candidates.Count == 0)
            {
                return "<none>";
            }

            var described = new List<string>(candidates.Count);
            for (int i = 0; i < candidates.Count; i++)
            {
                LoadCandidate candidate = candidates[i];
                // Methods with any other name are left out of the log line.
                if (!string.Equals(candidate.Name, "Load", System.StringComparison.Ordinal))
                {
                    continue;
                }

                described.Add(
                    (candidate.IsPublic ? "public " : "non-public ")
                        + (candidate.IsStatic ? "static " : "instance ")
                        + (candidate.ReturnsTexture ? "Texture2D " : "<not Texture2D> ")
                        + candidate.Signature);
            }

            return described.Count == 0
                ? "<no method named Load>"
                : string.Join("; ", described);
        }

        /// <summary>
        /// The single line the compat logs when a member could not be
        /// bound: which member stayed unbound, why, and what the compat
        /// does instead. Lives in Pure so the message contract is
        /// unit-tested.
        /// </summary>
        public static string DescribeFailure(string? member, int usableCandidates, string? reason)
        {
            // Example: member "Load", 0 usable candidates and reason "x" give "[SentrySkinCompat]
            // Load could not be bound (x); usable candidate overloads=0. That member stays null,
            // ...".
            string text = "[SentrySkinCompat] "
                + (string.IsNullOrEmpty(member) ? "<member>" : member)
                + " could not be bound";
            if (!string.IsNullOrEmpty(reason))
            {
                text += " (" + reason + ")";
            }

            return text
                + "; usable candidate overloads=" + usableCandidates.ToString()
                + ". That member stays null, the other members keep their own binding"
                + ", and every path that needs it refuses to run instead of guessing.";
        }

        /// <summary>
        /// The reason string for a load-member bind that selected nothing.
        /// </summary>
        public static string DescribeLoadFailure(
            string? optionsParameter,
            LoadSelection selection,
            IReadOnlyList<LoadCandidate>? candidates)
        {
            string text = "no public static Load(string[, TextureOptions[, bool]]) returning Texture2D";
            if (selection.UsableCandidates > 0)
            {
                text = "no overload could be selected among " + selection.UsableCandidates.ToString() + " usable candidate(s)";
            }

            // A null or empty options name is logged as "<unresolved>".
            text += "; optionsType=" + (string.IsNullOrEmpty(optionsParameter)
                    ? "<unresolved>"
                    : optionsParameter);
            if (selection.OptionsParameterMissing)
            {
                text += " (the referenced Skins.Textures.TextureOptions type reported no FullName, so no"
                    + " overload can be matched; the bind stays closed instead of guessing)";
            }

            return text + "; candidates=[" + DescribeCandidates(candidates) + "]";
        }

        /// <summary>
        /// True for any usable rank.
        /// </summary>
        public static bool ShouldBind(int rank)
        {
            // Consistent with NotUsable being 0: any positive rank binds.
            return rank > 0;
        }
    }
}
