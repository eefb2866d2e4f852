using System;
using System.Collections.Generic;
using JalvaTor.SentrySkinCompat.Pure;
using Skins;
using Skins.Manifest;

namespace JalvaTor.SentrySkinCompat.Interop;

/// <summary>
/// Keeps every asset of an installed skin group acquired under one deliberate owner token
/// for the session. Otherwise Skins' idle sweep could unload what was just applied.
///
/// <para>A pin opens its own owner and acquires each texture cache key and each standalone
/// mesh of the group's lease shape through that owner. The owner is handed to
/// <c>SkinManager.ReleaseOwner</c> only on rollback, or when a pinned group's assets are
/// found no longer resident and the group is pinned again.</para>
///
/// <para>If anything fails, <see cref="Ensure"/> returns false and nothing stays pinned.</para>
/// </summary>
internal static class SentryGroupPins
{
    /// <summary>
    /// Sizes the ledger and the token map's initial capacity.
    /// </summary>
    private const int MaxPinnedGroups = 8;

    private static readonly object Gate = new();

    private static readonly SentryPinLedger Ledger = new(MaxPinnedGroups);
    /// <summary>
    /// GUIDs match exactly, case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, object> Tokens = new(MaxPinnedGroups, StringComparer.Ordinal);

    /// <summary>
    /// Pin <paramref name="group"/> once under a session-scoped owner and hold one reference
    /// per texture cache key and per standalone mesh of its lease shape.
    ///
    /// <para>On any failure, or when the ledger refuses the commit, the owner is released
    /// as a whole, so no partial pin is retained.</para>
    /// </summary>
    public static bool Ensure(SkinGroup group)
    {
        if (group == null)
        {
            return false;
        }

        // Read once, so the checks, the lock body and the log all use the same value.
        string groupGuid = group.Guid;
        if (string.IsNullOrEmpty(groupGuid))
        {
            return false;
        }

        // Main-thread only, but lock defensively rather than trust the calling context.
        lock (Gate)
        {
            if (Ledger.IsPinned(groupGuid))
            {
                // Re-verify that the pinned keys are still resident. If they are gone, drop the
                // stale owner and pin the group again from scratch.
                if (Ledger.Reverify(groupGuid, cacheKey => IsResident(cacheKey)))
                {
                    return true;
                }

                Plugin.LogSource?.LogWarning(
                    $"[SentrySkinCompat] group pin for '{groupGuid}' no longer holds (its atlas is gone from Skins' cache: swept, unloaded or reloaded); re-pinning now.");
                // The stale owner and its token go before Begin, so the group is never held under
                // two owners at once.
                ReleaseStaleOwner(groupGuid);
            }

            // Begin can refuse. In that case no owner exists yet and nothing has been acquired.
            if (!Ledger.Begin(groupGuid))
            {
                return false;
            }

            // A fresh object per attempt. Its identity is the owner, so releasing it drops exactly
            // this pin's references and nobody else's.
            object owner = new();
            bool aborted = false;

            try
            {
                // A null folder is passed on as an empty string.
                string groupFolder = group.FolderPath ?? string.Empty;

                foreach (MaterialTarget target in SkinsLeaseAccessors.MaterialTargetsForLease(group))
                {
                    foreach (KeyValuePair<string, IMaterialProperty> property in target.Properties)
                    {
                        if (property.Value is not Texture2DProperty ownerProperty)
                        {
                            continue;
                        }

                        string cacheKey = SkinsLeaseAccessors.CacheKeyForLease(ownerProperty, groupFolder);
                        // Properties with no cache key are neither acquired nor recorded.
                        if (string.IsNullOrEmpty(cacheKey))
                        {
                            continue;
                        }

                        ownerProperty.Acquire(owner);

                        Ledger.RecordAcquired();
                        Ledger.RecordKey(cacheKey);
                    }
                }
            }
            catch (Exception ex)
            {
                // An in-flight failure overrides any commit; the rollback below releases what was granted.
                aborted = true;
                Plugin.LogSource?.LogError(
                    $"[SentrySkinCompat] group pin (textures) failed for '{groupGuid}': {ex.Message} - the group stays retryable.");
            }

            // Meshes are acquired only when every texture succeeded; otherwise the rollback covers
            // the textures alone.
            if (!aborted)
            {
                try
                {
                    foreach (MeshTarget target in SkinsLeaseAccessors.MeshTargetsForPin(group))
                    {
                        // Only non-null grants count toward the acquired total.
                        if (target.Acquire(owner) is not null)
                        {
                            Ledger.RecordAcquired();
                        }
                    }
                }
                catch (Exception ex)
                {
                    aborted = true;
                    Plugin.LogSource?.LogError(
                        $"[SentrySkinCompat] group pin (meshes) failed for '{groupGuid}': {ex.Message} - the group stays retryable.");
                }
            }

            // Read before the ledger is committed or aborted. It decides below whether the owner
            // must be released and is the count that gets logged.
            int acquired = Ledger.PendingAcquired;

            // Commit is the only place the group becomes pinned; a refused mutation
            // leaves the ledger untouched.
            if (aborted || !Ledger.Commit())
            {
                Ledger.Abort();
                // With no grants the owner was never passed to Skins, so there is nothing to
                // release.
                if (acquired > 0)
                {
                    try
                    {
                        SkinManager.ReleaseOwner(owner);
                    }
                    catch (Exception ex)
                    {
                        Plugin.LogSource?.LogError(
                            $"[SentrySkinCompat] group pin rollback failed for '{groupGuid}': {ex.Message}");
                    }
                }

                return false;
            }

            // The token is stored only after a successful commit, so Reacquire and
            // ReleaseStaleOwner only ever see owners of committed pins.
            Tokens[groupGuid] = owner;

            Plugin.LogSource?.LogInfo(
                $"[SentrySkinCompat] pinned {acquired} asset(s) of '{groupGuid}' for the session (survives GearPartHolder.OnDestroy and Skins idle sweep; re-verified on every apply).");
            return true;
        }
    }

    /// <summary>True while the texture for <paramref name="cacheKey"/> is still alive.</summary>
    private static bool IsResident(string cacheKey)
        => SentryTextureAccess.TryGetAlive(cacheKey) is not null;

    private static void ReleaseStaleOwner(string guid)
    {
        // No token means no owner was handed out for this GUID, so there is nothing to release.
        if (!Tokens.Remove(guid, out object? owner))
        {
            return;
        }

        try
        {
            SkinManager.ReleaseOwner(owner!);
        }
        catch (Exception ex)
        {
            Plugin.LogSource?.LogWarning(
                $"[SentrySkinCompat] stale pin owner for '{guid}' could not be released: {ex.Message}");
        }
    }

    /// <summary>
    /// Re-acquire <paramref name="cacheKey"/> for the already-pinned group's session-held owner.
    /// Returns false if the group has no pin.
    /// </summary>
    public static bool Reacquire(string guid, string cacheKey)
    {
        if (string.IsNullOrEmpty(guid) || string.IsNullOrEmpty(cacheKey))
        {
            return false;
        }

        lock (Gate)
        {
            if (!Tokens.TryGetValue(guid, out object? owner))
            {
                return false;
            }

            // Uses the pin's own owner, so the key is released together with the rest of the
            // group.
            return TextureLibraryBridge.AcquireAll(new[] { cacheKey }, owner);
        }
    }

    /// <summary>Re-resolve <paramref name="guid"/> and pin it; false if unregistered or Skins is gone.</summary>
    public static bool EnsureByGuid(string guid)
    {
        if (string.IsNullOrEmpty(guid))
        {
            return false;
        }

        SkinGroup? group = null;

        try
        {
            if (!SkinManager.TryGetGroup(guid, out group) || group is null)
            {
                Plugin.LogSource?.LogWarning(
                    $"[SentrySkinCompat] pin fallback: group '{guid}' is not registered in Skins any more, so it cannot be re-pinned.");
                return false;
            }
        }
        catch (Exception ex)
        {
            Plugin.LogSource?.LogWarning(
                $"[SentrySkinCompat] pin fallback: SkinManager.TryGetGroup('{guid}') threw {ex.GetType().Name}: {ex.Message}");
            return false;
        }

        // Called outside the try. Ensure handles its own failures, and only the lookup is guarded
        // here.
        return Ensure(group);
    }

    public static int PinnedCount
    {
        get
        {
            lock (Gate)
            {
                return Ledger.PinnedCount;
            }
        }
    }
}
