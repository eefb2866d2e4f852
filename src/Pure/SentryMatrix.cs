using System;
using System.Collections.Generic;

namespace JalvaTor.SentrySkinCompat.Pure
{
    /// <summary>
    /// One simple sentry's stable gear identity: its display name, its
    /// gear persistent id, and its shared group GUID.
    /// </summary>
    public sealed class SentryBinding
    {
        public SentryBinding(string displayName, uint gearPersistentId, string groupGuid)
        {
            // A null name or GUID throws, so every binding in the table has both.
            DisplayName = displayName ?? throw new ArgumentNullException(nameof(displayName));
            GearPersistentId = gearPersistentId;
            GroupGuid = groupGuid ?? throw new ArgumentNullException(nameof(groupGuid));
        }

        /// <summary>
        /// The sentry's display name, as it appears in holder names.
        /// </summary>
        public string DisplayName { get; }

        /// <summary>
        /// GearIDRange persistent id.
        /// </summary>
        public uint GearPersistentId { get; }

        /// <summary>
        /// The shared group GUID for this sentry.
        /// </summary>
        public string GroupGuid { get; }

        public override string ToString() =>
            $"{DisplayName} (gear {GearPersistentId} -> {GroupGuid})";
    }

    /// <summary>
    /// The stable four-sentry matrix. Pure and side-effect free: no
    /// Unity, no IL2CPP, no global mutation -- safe to call from
    /// unit tests and from the Il2Cpp-independent registry helpers.
    /// </summary>
    public static class SentryMatrix
    {
        /// <summary>
        /// Prefix the engine puts on every simple-sentry holder name.
        /// </summary>
        public const string HolderPrefix = "GearPartHolder_";

        private static readonly SentryBinding[] BindingTable =
        {
            new SentryBinding(
                "Mechatronic SGB3",
                24u,
                "jalvator.sentry-sgb3"),
            new SentryBinding(
                "RAD Labs Meduza",
                6u,
                "jalvator.sentry-meduza"),
            new SentryBinding(
                "Mechatronic B5 LFR",
                25u,
                "jalvator.sentry-b5lfr"),
            new SentryBinding(
                "Autotek 51 RSG",
                23u,
                "jalvator.sentry-rsg")
        };

        /// <summary>
        /// The full stable matrix, in discovery order.
        /// </summary>
        public static IReadOnlyList<SentryBinding> Bindings => BindingTable;

        /// <summary>
        /// Maps a raw holder GameObject name to its display name, or
        /// returns the trimmed input for non-holder names. Tolerates
        /// surrounding whitespace, the Unity clone suffix, and a short
        /// numeric instance counter ("GearPartHolder_...(1)"). Pure and
        /// callable from unit tests without Unity.
        /// </summary>
        public static string NormalizeHolderName(string? rawHolderName)
        {
            if (string.IsNullOrEmpty(rawHolderName))
            {
                return string.Empty;
            }

            string working = rawHolderName!.Trim();
            // The prefix is optional and matched case-insensitively, so a bare display name
            // normalizes to itself and still resolves.
            if (working.StartsWith(HolderPrefix, StringComparison.OrdinalIgnoreCase))
            {
                working = working.Substring(HolderPrefix.Length);
            }

            working = working.Trim();
            // Unity may leave "(Clone)" plus a space; trimming after
            // each removal handles both clone and instance forms.
            bool removed;
            // Suffixes are stripped repeatedly from the end, in any order. Example: "
            // GearPartHolder_Autotek 51 RSG(Clone) (1) " becomes "Autotek 51 RSG".
            do
            {
                removed = false;
                if (working.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
                {
                    working = working.Substring(0, working.Length - "(Clone)".Length).Trim();
                    removed = true;
                    continue;
                }

                int open = working.LastIndexOf('(');
                // open > 0 keeps a name that is only a parenthesized number, such as "(3)", from
                // being stripped to nothing. The substring is the text between the two
                // parentheses.
                if (open > 0 && working.EndsWith(")", StringComparison.Ordinal) &&
                    IsPositiveInteger(working.Substring(open + 1, working.Length - open - 2).Trim()))
                {
                    working = working.Substring(0, open).Trim();
                    removed = true;
                }
            } while (removed);

            return working;
        }

        private static bool IsPositiveInteger(string value)
        {
            // Accepts 1 to 4 ASCII digits, zero included. "(12345)" or "(-1)" stays on the name,
            // and the name then fails to resolve.
            if (value.Length == 0 || value.Length > 4)
            {
                return false;
            }

            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] < '0' || value[i] > '9')
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Resolves the binding for a raw holder GameObject name, or
        /// returns false for any other name. Case-insensitive on the
        /// display name.
        /// </summary>
        public static bool TryResolve(string? rawHolderName, out SentryBinding? binding)
        {
            string normalized = NormalizeHolderName(rawHolderName);
            // Blank or whitespace-only input never resolves.
            if (normalized.Length == 0)
            {
                binding = null;
                return false;
            }

            // Display names in the table are distinct even ignoring case, so at most one entry can
            // match.
            for (int i = 0; i < BindingTable.Length; i++)
            {
                if (string.Equals(
                        BindingTable[i].DisplayName,
                        normalized,
                        StringComparison.OrdinalIgnoreCase))
                {
                    binding = BindingTable[i];
                    return true;
                }
            }

            binding = null;
            return false;
        }

        /// <summary>
        /// Verifies whether a given GearIDRange persistent id corresponds
        /// to one of the four simple sentries.
        /// </summary>
        public static bool TryGetByGearId(uint gearPersistentId, out SentryBinding? binding)
        {
            for (int i = 0; i < BindingTable.Length; i++)
            {
                // Gear ids in the table are distinct, so the first match is the only one.
                if (BindingTable[i].GearPersistentId == gearPersistentId)
                {
                    binding = BindingTable[i];
                    return true;
                }
            }

            binding = null;
            return false;
        }
    }
}
