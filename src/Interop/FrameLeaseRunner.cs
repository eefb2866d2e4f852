/*
 * Keeps a hidden, persistent Unity component that holds texture leases for gear part holders.
 * Apply records a holder's keys in the static SentryLeaseTable and acquires them through
 * TextureLibraryBridge, then releases whatever the table says is no longer needed. Drop forgets a
 * holder and releases everything it owns. Each frame, Update ticks the flush queue and re-acquires
 * every tracked owner's keys, dropping owners the game destroyed or whose acquire fails. The key
 * table is static, but the holder-to-owner map lives on the instance, so owners are only tracked
 * once Ensure has created the host.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JalvaTor.SentrySkinCompat.Pure;
using Gear;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace JalvaTor.SentrySkinCompat.Interop;

internal sealed class FrameLeaseRunner : MonoBehaviour
{
    private static FrameLeaseRunner? _instance;

    /// <summary>
    /// Static, so the key table outlives any single instance, while _owners exists only per
    /// instance.
    /// </summary>
    private static readonly SentryLeaseTable Table = new();
    private readonly Dictionary<int, GearPartHolder> _owners = new();

    /// <summary>
    /// Empty after a successful Ensure; after a failure it holds "ExceptionType: message".
    /// </summary>
    public static string LastError { get; private set; } = string.Empty;

    /// <summary>
    /// Set only after registration succeeds, so a failed registration is retried on the next Ensure
    /// call.
    /// </summary>
    private static bool _registered;
    public static SentryLeaseTable Lease => Table;

    public static bool IsReady => _instance != null;

    /// <summary>Creates the runner host if it does not exist yet. Registers the Il2Cpp type once.</summary>
    public static bool Ensure()
    {
        if (_instance != null)
        {
            return true;
        }
        GameObject? host = null;
        try
        {
            if (!_registered)
            {
                ClassInjector.RegisterTypeInIl2Cpp<FrameLeaseRunner>();
                _registered = true;
            }
            // A host whose AddComponent fails must not leave a rooted DontDestroyOnLoad orphan behind.
            host = new GameObject("JalvaTor.FrameLease");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideAndDontSave;
            FrameLeaseRunner? created = host.AddComponent<FrameLeaseRunner>();
            if (created is null)
            {
                throw new InvalidOperationException("AddComponent<FrameLeaseRunner>() returned null");
            }
            _instance = created;
            // Cleared once the component exists, so the catch below only destroys a host that
            // never got a working runner.
            host = null;
            LastError = string.Empty;
        }
        catch (Exception ex)
        {
            _instance = null;
            LastError = ex.GetType().Name + ": " + ex.Message;
            DestroyHost(host);
            Plugin.LogSource?.LogError("[SentrySkinCompat] FrameLease runner could not be created: " + ex);
            return false;
        }
        Plugin.LogSource?.LogInfo("[SentrySkinCompat] FrameLease runner created (owner-wide re-lease, bounded table " + SentryLeaseTable.MaxHolders + " holders x " + SentryLeaseTable.MaxKeysPerHolder + " keys).");
        return true;
    }

    /// <summary>
    /// Tries Destroy first and falls back to DestroyImmediate. If both throw, the object is left in
    /// place and only a warning is logged.
    /// </summary>
    private static void DestroyHost(GameObject? host)
    {
        if (host is null)
        {
            return;
        }
        try
        {
            UnityEngine.Object.Destroy(host);
        }
        catch (Exception destroyEx)
        {
            try
            {
                UnityEngine.Object.DestroyImmediate(host);
            }
            catch (Exception immEx)
            {
                Plugin.LogSource?.LogWarning("[SentrySkinCompat] an unused FrameLease host leaked (" + destroyEx.Message + " / " + immEx.Message + ").");
            }
        }
    }

    public static LeaseRegisterResult Apply(int holderId, GearPartHolder holder, string groupGuid, IReadOnlyList<string> cacheKeys)
    {
        if (holder == null)
        {
            return new LeaseRegisterResult([], [], false);
        }
        if (_instance == null && !Plugin.EnsureRunnerHost())
        {
            return new LeaseRegisterResult([], [], false);
        }
        // Covers EnsureRunnerHost reporting success without an instance having been set.
        if (_instance == null)
        {
            return new LeaseRegisterResult([], [], false);
        }
        LeaseRegisterResult registered = Table.ReplaceKeys(holderId, groupGuid, cacheKeys, false);
        // The holder is only recorded and acquired when the table reports Added. If acquiring
        // fails, the table entry and the owner are both removed. The result then carries the held
        // keys as Release, with Added false.
        if (registered.Added)
        {
            _instance._owners[holderId] = holder;
            if (!TextureLibraryBridge.AcquireAll(registered.Held, holder))
            {
                Table.Forget(holderId);
                _instance._owners.Remove(holderId);
                return new LeaseRegisterResult([], registered.Held, false);
            }
        }
        if (registered.Release.Count > 0)
        {
            _instance.ReleaseKeys(holderId, holder, registered.Release);
        }
        return registered;
    }

    public static IReadOnlyList<string> Drop(int holderId)
    {
        IReadOnlyList<string> released = Table.Forget(holderId);
        if (_instance == null)
        {
            return released;
        }
        if (_instance._owners.TryGetValue(holderId, out GearPartHolder? holder))
        {
            _instance._owners.Remove(holderId);
            _instance.ReleaseOwnerSafely(holder);
        }
        return released;
    }

    public static int LeasedHolders => Table.HolderCount;

    /// <summary>
    /// ReleaseOwner frees everything the holder owns, not only the listed keys, which are just
    /// logged. Re-adding the owner lets the next Update re-acquire the keys the table still holds
    /// for it.
    /// </summary>
    private void ReleaseKeys(int holderId, GearPartHolder holder, IReadOnlyList<string> keys)
    {
        ReleaseOwnerSafely(holder);
        if (!_owners.ContainsKey(holderId))
        {
            _owners[holderId] = holder;
        }
        Plugin.LogSource?.LogInfo("[SentrySkinCompat] FrameLease released " + keys.Count + " key(s) for holder instance " + holderId + ": " + Join(keys));
    }

    /// <summary>
    /// Exceptions are logged rather than thrown, so Drop and ReleaseKeys always finish their
    /// bookkeeping.
    /// </summary>
    private void ReleaseOwnerSafely(GearPartHolder holder)
    {
        try
        {
            TextureLibraryBridge.ReleaseOwner(holder);
        }
        catch (Exception ex)
        {
            Plugin.LogSource?.LogError("[SentrySkinCompat] FrameLease ReleaseOwner failed: " + ex.Message);
        }
    }

    public void Update()
    {
        try
        {
            // A failure here is reported but does not stop the lease refresh below.
            SentryFlushQueue.Tick();
        }
        catch (Exception ex)
        {
            SentrySkinApplier.ReportInternalError(ex);
        }
        if (Table.HolderCount == 0)
        {
            return;
        }
        // Iterates over a copy because Drop removes entries from _owners during the loop.
        foreach (KeyValuePair<int, GearPartHolder> entry in new List<KeyValuePair<int, GearPartHolder>>(_owners))
        {
            // Unity's comparison, so a holder the game destroyed is dropped, not re-leased.
            if (entry.Value == null)
            {
                Drop(entry.Key);
                continue;
            }
            if (!TextureLibraryBridge.AcquireAll(Table.KeysOf(entry.Key), entry.Value))
            {
                Drop(entry.Key);
            }
        }
        // _pruneScheduled is never reset, so pruning runs once per instance, on the first frame
        // that has owners. The predicate keeps only ids that have a non-null owner entry.
        if (!_pruneScheduled && _owners.Count > 0)
        {
            _pruneScheduled = true;
            IReadOnlyList<string> pruned = Table.Prune(delegate(int id) { return _owners.ContainsKey(id) && _owners[id] is not null; });
            if (pruned.Count > 0)
            {
                Plugin.LogSource?.LogInfo("[SentrySkinCompat] FrameLease pruned " + pruned.Count + " dead key(s).");
            }
        }
    }

    private bool _pruneScheduled;

    /// <summary>
    /// Produces a log excerpt of at most 8 keys, each cut to 48 characters and joined by " | ". For
    /// example, 10 keys of 60 characters become 8 pieces of 48.
    /// </summary>
    private static string Join(IReadOnlyList<string> keys)
    {
        StringBuilder builder = new();
        for (int i = 0; i < keys.Count && i < 8; i++)
        {
            if (i > 0)
            {
                builder.Append(" | ");
            }
            string key = keys[i];
            int take = key.Length > 48 ? 48 : key.Length;
            builder.Append(key.Substring(0, take));
        }
        return builder.ToString();
    }
}
