using BepInEx.Logging;
using JalvaTor.SentrySkinCompat.Pure;
using Skins.Textures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace JalvaTor.SentrySkinCompat.Interop;

/// <summary>
/// Reflection access to Skins.Textures.TextureLibrary (the TryGetCached / Load / Unload /
/// CacheKey accessors), which are not reachable through a plain compile-time call.
///
/// Every accessor call is guarded: the caller decides whether to skip the feature.
/// </summary>
internal static class SentryTextureAccess
{
	// Skins' caches are keyed by the path Skins decodes, so a pin or an eviction under a
	// different form of the same file does not match. The rooting and key-source lines name
	// the mismatch, so a run that pinned or evicted under the wrong key says so instead of
	// failing silently.
	private static readonly HashSet<string> LoggedKeyMismatches = new HashSet<string>(StringComparer.Ordinal);

	private static bool _loggedUnavailable;
	private static bool _loggedDeadLoad;
	private static bool _loggedLoadUnbound;
	private static readonly HashSet<string> LoggedDeadKeys = new HashSet<string>(StringComparer.Ordinal);
	private static readonly HashSet<string> LoggedGiveUps = new HashSet<string>(StringComparer.Ordinal);
	private static readonly HashSet<string> LoggedEvictFailures = new HashSet<string>(StringComparer.Ordinal);
	private static readonly HashSet<string> LoggedBindFailures = new HashSet<string>(StringComparer.Ordinal);

	private static bool _resolved;
	private static MethodInfo _tryGetCached;
	private static MethodInfo _load;
	private static MethodInfo _unload;
	private static MethodInfo _cacheKey;

	/// <summary>True when every accessor bound; the caller skips the group otherwise.</summary>
	public static bool Available
	{
		get
		{
			Resolve();
			// Only TryGetCached and Load are required. A missing Unload or CacheKey turns off
			// eviction and key recomputation, and the rest still runs.
			return _tryGetCached != null && _load != null;
		}
	}

	/// <summary>
	/// A decoded-and-cached texture for the key, or null on a miss.
	/// </summary>
	public static Texture2D TryGetCached(string cacheKey)
	{
		if (string.IsNullOrEmpty(cacheKey))
		{
			return null;
		}
		Resolve();
		if (_tryGetCached == null)
		{
			return null;
		}
		try
		{
			// Reflection writes the out Texture2D back into arguments[1]. It is read only when the
			// call returned true.
			var arguments = new object[] { cacheKey, null };
			if (_tryGetCached.Invoke(null, arguments) is bool hit && hit)
			{
				return arguments[1] as Texture2D;
			}
		}
		catch (Exception ex)
		{
			ReportOnce("[SentrySkinCompat] TextureLibrary.TryGetCached threw: " + ex.Message);
		}
		return null;
	}

	/// <summary>
	/// <see cref="TryGetCached"/>, additionally treating a destroyed texture as a miss.
	/// </summary>
	public static Texture2D TryGetAlive(string cacheKey)
	{
		Texture2D cached = TryGetCached(cacheKey);
		if (cached == null)
		{
			return null;
		}
		// Unity's overloaded comparison reports a destroyed object as null. A comparison that
		// throws across interop is also taken as a miss.
		try
		{
			return cached != null ? cached : null;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Decodes the texture for a path and recovers from a destroyed cache entry: a live cached
	/// instance is used when one exists, otherwise the key is evicted once (when a retry slot is
	/// granted) and the path decoded again. The outputs name the eviction outcome, the key
	/// source that was chosen and the key the decode is cached under.
	/// </summary>
	public static Texture2D Resolve(string loadPath, TextureOptions options, string requestedKey, string groupFolder,
		int evictionsSpent, Func<bool> takeRetrySlot, out SentryEvictionOutcome eviction,
		out SentryKeySource keySource, out string effectiveKey)
	{
		// The outputs are set before any early return: nothing attempted, raw key source, and the
		// caller's key until a decode key is known.
		eviction = SentryEvictionOutcome.NotAttempted;
		keySource = SentryKeySource.Raw;
		effectiveKey = requestedKey;
		if (string.IsNullOrEmpty(loadPath))
		{
			return null;
		}
		Resolve();
		if (_load == null)
		{
			ReportLoadUnboundOnce();
			return null;
		}
		string rawPath = loadPath;
		string rawKey = CacheKeyOf(rawPath, options);
		string rootedPath = RootedPath(rawPath, groupFolder);
		bool rootedDiffers = !string.Equals(rootedPath, rawPath, StringComparison.Ordinal);
		// When rooting leaves the path unchanged, the raw key is reused. CacheKey then runs once
		// and the rooted source cannot be chosen.
		string rootedKey = rootedDiffers ? CacheKeyOf(rootedPath, options) : rawKey;
		bool rootedUsable = rootedDiffers
			&& SentryTextureRecovery.RootedPathUsable(File.Exists(rootedPath), requestedKey, rootedKey);
		keySource = SentryTextureRecovery.ChooseKeySource(requestedKey, rawKey, rootedUsable);
		string decodePath = keySource == SentryKeySource.Rooted ? rootedPath : rawPath;
		string decodeKey = keySource == SentryKeySource.Rooted ? rootedKey : rawKey;
		// Falls back to the requested key when CacheKey is unbound or threw, so the probes below
		// still have a key.
		effectiveKey = !string.IsNullOrEmpty(decodeKey) ? decodeKey : requestedKey;
		ReportKeyMismatchOnce(decodePath, requestedKey, decodeKey);
		ReportKeySourceOnce(decodePath, requestedKey, rawKey, rootedKey, rootedUsable, keySource);

		// Load runs before the probes, so presence and liveness describe the entry as Load left
		// it.
		Texture2D loaded = InvokeLoad(decodePath, options);
		bool cachedPresent = TryGetCached(effectiveKey) is not null;
		bool cachedAlive = TryGetAlive(effectiveKey) is not null;
		var action = SentryTextureRecovery.Decide(loaded is not null, cachedPresent, cachedAlive, evictionsSpent);
		if (action == SentryRecoveryAction.UseDecoded)
		{
			return loaded;
		}
		if (action == SentryRecoveryAction.UseCacheEntry)
		{
			ReportDeadKeyOnce(decodePath, SentryTextureRecovery.Describe(false, cachedPresent, true, 0), effectiveKey);
			// Read again by key instead of reusing an instance from the probe.
			return TryGetAlive(effectiveKey);
		}
		if (SentryTextureRecovery.IsEviction(action))
		{
			// A null takeRetrySlot counts as granted. When no retry is reserved, nothing is
			// evicted and the outcome comes from TryReserveRetry.
			if (!SentryEvictionPolicy.TryReserveRetry(takeRetrySlot == null || takeRetrySlot(), out eviction))
			{
				return null;
			}
			// An eviction that cannot be confirmed ends here without a reload, so the destroyed
			// entry is neither decoded over nor handed out.
			if (!Evict(decodePath, options, effectiveKey))
			{
				eviction = SentryEvictionPolicy.Complete(false, false);
				ReportEvictFailureOnce(decodePath, effectiveKey, decodeKey);
				return null;
			}
			// After a confirmed eviction, a reload that returns nothing live still gets one probe
			// by key.
			Texture2D reloaded = InvokeLoad(decodePath, options);
			Texture2D recovered = reloaded is not null ? reloaded : TryGetAlive(effectiveKey);
			eviction = SentryEvictionPolicy.Complete(true, recovered is not null);
			if (!SentryEvictionPolicy.IsGiveUp(eviction))
			{
				ReportDeadKeyOnce(decodePath, SentryTextureRecovery.Describe(false, true, true, 1), effectiveKey);
				return recovered;
			}
			// Presence is probed again for the log line because the eviction may have changed it.
			ReportGiveUpOnce(decodePath,
				SentryTextureRecovery.Describe(false, TryGetCached(effectiveKey) is not null, false, 1), effectiveKey);
			ReportDeadLoadOnce(decodePath);
			return null;
		}
		// Any action that is neither a use nor an eviction gives up without touching the cache.
		ReportGiveUpOnce(decodePath,
			SentryTextureRecovery.Describe(false, cachedPresent, cachedAlive, evictionsSpent), effectiveKey);
		ReportDeadLoadOnce(decodePath);
		return null;
	}

	public static void ReportGiveUpOnce(string loadPath, string variant, string cacheKey)
	{
		// The once-id is path plus variant. The key appears only in the message, so the same path
		// and variant under another key stays silent.
		string id = loadPath + "|" + variant;
		lock (LoggedGiveUps)
		{
			if (!LoggedGiveUps.Add(id))
			{
				return;
			}
		}
		// The id is recorded before the log source is checked, so a line skipped for want of a
		// logger is never written later.
		var log = Plugin.LogSource;
		if (log == null)
		{
			return;
		}
		log.LogWarning("[SentrySkinCompat] texture decode FAILED for '" + loadPath + "'"
			+ " variant=" + variant + " key=" + (cacheKey ?? "<unresolved>")
			+ " -- nothing live is behind this key and no further decode can help:"
			+ " the slot keeps the vanilla atlas (logged once per key).");
	}

	private static Texture2D InvokeLoad(string loadPath, TextureOptions options)
	{
		try
		{
			// Load(path, options, true) when the bound overload takes a third argument.
			var parameters = _load.GetParameters();
			// The argument list follows the bound overload's parameter count. Three or more get
			// path, options and true; two get path and options; fewer get the path alone.
			var arguments = parameters.Length >= 3
				? new object[] { loadPath, options, true }
				: parameters.Length == 2
					? new object[] { loadPath, options }
					: new object[] { loadPath };
			var texture = _load.Invoke(null, arguments) as Texture2D;
			// A destroyed instance comes back as null, so no caller receives one from here.
			return texture == null ? null : texture;
		}
		catch (Exception ex)
		{
			ReportOnce("[SentrySkinCompat] TextureLibrary.Load threw for '" + loadPath + "': " + ex.Message);
			return null;
		}
	}

	private static bool Evict(string loadPath, TextureOptions options, string verifyKey)
	{
		Resolve();
		if (_unload == null)
		{
			ReportBindFailureOnce("TextureLibrary.Unload", "not bound (see the bind diagnostic above)");
			return false;
		}
		try
		{
			// Unload is given the same path and options as Load so that it builds the same cache
			// key.
			_unload.Invoke(null, new object[] { loadPath, options });
		}
		catch (Exception ex)
		{
			ReportOnce("[SentrySkinCompat] TextureLibrary.Unload threw for '" + loadPath + "': " + ex.Message);
			return false;
		}
		// Unload returned, but with no key the removal cannot be checked, so this counts as a
		// failed eviction.
		if (string.IsNullOrEmpty(verifyKey))
		{
			// Without a key there is nothing to confirm was removed.
			ReportEvictFailureOnce(loadPath, null, null);
			return false;
		}
		// Absence is the only true statement that the decode for this key is gone; a present
		// entry, even a destroyed one, means this eviction did not happen.
		return TryGetCached(verifyKey) is null;
	}

	internal static string CacheKeyOf(string loadPath, TextureOptions options)
	{
		Resolve();
		if (_cacheKey == null)
		{
			// Not bound: ReportBindFailureOnce already logs the bind side.
			return null;
		}
		try
		{
			// A non-string result reads as null, the same as an unbound accessor.
			return _cacheKey.Invoke(null, new object[] { loadPath, options }) as string;
		}
		catch (Exception ex)
		{
			ReportOnce("[SentrySkinCompat] TextureLibrary.CacheKey threw: " + ex.Message);
			return null;
		}
	}

	/// <summary>
	/// The path rooted against the group folder when it is relative. This is the path the
	/// eviction must name, or Unload builds a different key than Load did.
	/// </summary>
	private static string RootedPath(string loadPath, string groupFolder)
	{
		try
		{
			// Example: folder C:\Skins\g with "tex\a.png" gives "C:\Skins\g\tex\a.png", and
			// "..\b.png" gives "C:\Skins\b.png" because GetFullPath collapses the parent step.
			if (Path.IsPathRooted(loadPath))
			{
				return loadPath;
			}
			if (string.IsNullOrEmpty(groupFolder))
			{
				ReportVariantOnce("relative-path/no-group-folder|" + loadPath,
					"[SentrySkinCompat] texture path '" + loadPath
					+ "' is relative but the group has no folder, so it is used as-is:"
					+ " the eviction key may differ from Skins' own (D7-4).");
				return loadPath;
			}
			return Path.GetFullPath(Path.Combine(groupFolder, loadPath));
		}
		catch (Exception ex)
		{
			// Path errors such as invalid characters leave the path raw instead of failing the
			// decode.
			ReportVariantOnce("relative-path/root-failed|" + loadPath,
				"[SentrySkinCompat] texture path '" + loadPath + "' could not be rooted against '"
				+ groupFolder + "' (" + ex.GetType().Name + ": " + ex.Message + "); used as-is (D7-4).");
			return loadPath;
		}
	}

	private static void ReportDeadLoadOnce(string loadPath)
	{
		// One flag covers every path, so only the first dead load of the session is named.
		if (_loggedDeadLoad)
		{
			return;
		}
		_loggedDeadLoad = true;
		Plugin.LogSource?.LogWarning(
			"[SentrySkinCompat] TextureLibrary.Load handed back a DESTROYED texture for '" + loadPath + "':"
			+ " treated as a cache miss (retry with backoff, never written into a material). Logged once per session.");
	}

	private static void ReportDeadKeyOnce(string loadPath, string variant, string cacheKey)
	{
		string id = loadPath + "|" + variant;
		lock (LoggedDeadKeys)
		{
			if (!LoggedDeadKeys.Add(id))
			{
				return;
			}
		}
		var log = Plugin.LogSource;
		if (log == null)
		{
			return;
		}
		log.LogWarning("[SentrySkinCompat] texture decode recovered for '" + loadPath + "'"
			+ " variant=" + variant + " key=" + (cacheKey ?? "<unresolved>")
			+ " -- the slot is rewritten from the live instance, or re-decoded after evicting the poisoned cache entry.");
	}

	/// <summary>
	/// Names an eviction that left the destroyed texture in place and then refused to write it.
	/// With no later success line this mode would otherwise be silent.
	/// </summary>
	private static void ReportEvictFailureOnce(string loadPath, string verifyKey, string recomputedKey)
	{
		// The id uses the verify key, then the recomputed key, then a placeholder. All fully
		// keyless failures for one path share a single line.
		string id = loadPath + "|" + (verifyKey ?? recomputedKey ?? "<unresolved>");
		lock (LoggedEvictFailures)
		{
			if (!LoggedEvictFailures.Add(id))
			{
				return;
			}
		}
		var log = Plugin.LogSource;
		if (log == null)
		{
			return;
		}
		log.LogWarning("[SentrySkinCompat] texture cache eviction FAILED for '" + loadPath + "'"
			+ " key=" + (verifyKey ?? "<unresolved>")
			+ (string.IsNullOrEmpty(recomputedKey) ? string.Empty : " recomputed=" + recomputedKey)
			+ " -- TextureLibrary.Unload did not remove the entry (unbound, threw, or still cached),"
			+ " so the slot's one eviction is NOT consumed and this run is not reported as recovered."
			+ " Logged once per key.");
	}

	/// <summary>
	/// Once per distinct probe/eviction mismatch, so a form Skins keys differently is identifiable
	/// in the log. Shares the set with ReportKeyMismatchOnce.
	/// </summary>
	private static void ReportVariantOnce(string id, string message)
	{
		// The reporters sharing this set prefix their ids (relative-path/, key-mismatch|,
		// key-source|), so ids from different reporters do not collide.
		lock (LoggedKeyMismatches)
		{
			if (!LoggedKeyMismatches.Add(id))
			{
				return;
			}
		}
		var log = Plugin.LogSource;
		if (log == null)
		{
			return;
		}
		log.LogWarning(message);
	}

	/// <summary>
	/// The decode cannot run at all, so every queued entry would keep the vanilla atlas. This
	/// line names the runtime consequence once per session.
	/// </summary>
	private static void ReportLoadUnboundOnce()
	{
		if (_loggedLoadUnbound)
		{
			return;
		}
		_loggedLoadUnbound = true;
		Plugin.LogSource?.LogError(
			"[SentrySkinCompat] TextureLibrary.Load is NOT bound, so the flush queue cannot decode any"
			+ " atlas synchronously (every deferred write will time out and keep the vanilla atlas)."
			+ " SentryTextureAccess.Available is false, so applies fail closed. Logged once per session.");
	}

	private static void ReportKeyMismatchOnce(string loadPath, string requestedKey, string recomputedKey)
	{
		var mismatch = SentryTextureRecovery.DescribeKeyMismatch(requestedKey, recomputedKey);
		// Null means there is no mismatch to report.
		if (mismatch == null)
		{
			return;
		}
		ReportVariantOnce("key-mismatch|" + loadPath + "|" + mismatch,
			"[SentrySkinCompat] texture cache key MISMATCH for '" + loadPath + "' (" + mismatch + "):"
			+ " the probe, the eviction and the pin now use the key of the path that was decoded,"
			+ " and the raw path is kept unless its key disagrees with Skins' own, so this line is"
			+ " the one place to see the disagreement (D7-4/D7-8).");
	}

	/// <summary>
	/// The key source chosen for a path, once per distinct (path, source).
	/// </summary>
	private static void ReportKeySourceOnce(string loadPath, string requestedKey, string rawKey,
		string rootedKey, bool rootedUsable, SentryKeySource source)
	{
		// An unresolved source has no key to name, so nothing is logged.
		if (source == SentryKeySource.Unresolved)
		{
			return;
		}
		string description = SentryTextureRecovery.DescribeKeySource(source);
		// The id holds both source and path, so a path whose source changes is logged again.
		ReportVariantOnce("key-source|" + description + "|" + (loadPath ?? string.Empty),
			"[SentrySkinCompat] texture key source=" + description + " for '" + loadPath + "'"
			+ " (requested=" + (requestedKey ?? "<unresolved>")
			+ " raw=" + (rawKey ?? "<unresolved>")
			+ " rooted=" + (rootedKey ?? "<unresolved>")
			+ " rootedUsable=" + (rootedUsable ? "true" : "false") + "):"
			+ " Load, Unload, the probe and the pin all use the key of the path that was decoded, so"
			+ " the texture in use and the pinned key cannot separate (D7-8).");
	}

	/// <summary>
	/// One bind diagnostic per accessor, not one caller-formatted line per failed retry.
	/// </summary>
	private static void ReportBindFailureOnce(string member, string reason)
	{
		lock (LoggedBindFailures)
		{
			if (!LoggedBindFailures.Add(member))
			{
				return;
			}
		}
		var log = Plugin.LogSource;
		if (log == null)
		{
			return;
		}
		log.LogError(SentryMemberBinding.DescribeFailure(member, 0, reason));
	}

	public static void ReportOnce(string message)
	{
		// One flag serves every ReportOnce caller. After the first message from any of them, every
		// later one is dropped, including throws from other accessors.
		if (_loggedUnavailable)
		{
			return;
		}
		_loggedUnavailable = true;
		Plugin.LogSource?.LogError(message);
	}

	private static void Resolve()
	{
		if (_resolved)
		{
			return;
		}
		// Set before binding, so a missing type or member is not searched for again this session.
		_resolved = true;
		System.Type type = FindLoadedType("Skins.Textures.TextureLibrary");
		if (type == null)
		{
			ReportBindFailureOnce("Skins.Textures.TextureLibrary", "type not found in any loaded assembly");
			return;
		}

		BindTryGetCached(type);
		BindLoad(type);
		BindUnload(type);
		BindCacheKey(type);
	}

	/// <summary>
	/// The type with this full name, from the first loaded assembly that defines it; null when none
	/// does.
	/// </summary>
	internal static System.Type FindLoadedType(string fullName)
	{
		foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
		{
			var type = assembly.GetType(fullName);
			if (type != null)
			{
				return type;
			}
		}
		return null;
	}

	private static void BindTryGetCached(System.Type type)
	{
		try
		{
			// NonPublic is searched here and for CacheKey, while Load and Unload bind public
			// members only. MakeByRefType matches the out Texture2D parameter.
			_tryGetCached = type.GetMethod("TryGetCached",
				BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
				null, new[] { typeof(string), typeof(Texture2D).MakeByRefType() }, null);
			if (_tryGetCached == null)
			{
				ReportBindFailureOnce("TextureLibrary.TryGetCached", "no (string, out Texture2D) overload");
			}
		}
		catch (Exception ex)
		{
			_tryGetCached = null;
			ReportBindFailureOnce("TextureLibrary.TryGetCached", ex.GetType().Name + ": " + ex.Message);
		}
	}

	private static void BindLoad(System.Type type)
	{
		try
		{
			// Parameter lists, not arity: an overload with the same arity and the same first
			// two parameters would otherwise bind whichever one is met first. The failure
			// carries the candidate list.
			var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Static);
			var candidates = new LoadCandidate[methods.Length];
			for (int i = 0; i < methods.Length; i++)
			{
				var method = methods[i];
				var parameterInfos = method.GetParameters();
				var parameterTypes = new string[parameterInfos.Length];
				for (int p = 0; p < parameterInfos.Length; p++)
				{
					parameterTypes[p] = parameterInfos[p].ParameterType.FullName;
				}
				// Each candidate carries its index i into methods, which is how the selection's
				// Index is resolved below.
				candidates[i] = new LoadCandidate(
					method.IsStatic,
					method.IsPublic,
					method.Name,
					method.ReturnType == typeof(Texture2D),
					parameterTypes,
					i);
			}
			// Options are matched by full type name, since candidates carry parameter types as
			// names.
			var optionsName = typeof(TextureOptions).FullName;
			var selection = SentryMemberBinding.SelectLoad(optionsName, candidates);
			_load = selection.Bound ? methods[selection.Index] : null;
			if (_load == null)
			{
				ReportBindFailureOnce("TextureLibrary.Load",
					SentryMemberBinding.DescribeLoadFailure(optionsName, selection, candidates));
			}
		}
		catch (Exception ex)
		{
			_load = null;
			ReportBindFailureOnce("TextureLibrary.Load", ex.GetType().Name + ": " + ex.Message);
		}
	}

	private static void BindUnload(System.Type type)
	{
		try
		{
			_unload = type.GetMethod("Unload",
				BindingFlags.Public | BindingFlags.Static,
				null, new[] { typeof(string), typeof(TextureOptions) }, null);
			if (_unload == null)
			{
				ReportBindFailureOnce("TextureLibrary.Unload", "no (string, TextureOptions) overload");
			}
		}
		catch (Exception ex)
		{
			_unload = null;
			ReportBindFailureOnce("TextureLibrary.Unload", ex.GetType().Name + ": " + ex.Message);
		}
	}

	private static void BindCacheKey(System.Type type)
	{
		try
		{
			_cacheKey = type.GetMethod("CacheKey",
				BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
				null, new[] { typeof(string), typeof(TextureOptions) }, null);
			if (_cacheKey == null)
			{
				ReportBindFailureOnce("TextureLibrary.CacheKey", "no (string, TextureOptions) overload");
			}
		}
		catch (Exception ex)
		{
			_cacheKey = null;
			ReportBindFailureOnce("TextureLibrary.CacheKey", ex.GetType().Name + ": " + ex.Message);
		}
	}
}
