using JalvaTor.SentrySkinCompat.Pure;
using Skins.Manifest;
using Skins.Textures;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JalvaTor.SentrySkinCompat.Interop;

/// <summary>
/// The single texture binder. Every application path calls here; none of them caches an
/// instance ID or treats Load's return value as a pin target. The target is always read fresh
/// from the material slot, and the cache is consulted by KEY, never by a destroyed instance.
/// </summary>
internal static class SentryTextureBinder
{
	/// <summary>
	/// Verifies and repairs every recorded slot of a group. Returns the counts the ring
	/// reports per event; the caller never needs per-slot detail.
	/// </summary>
	public static SentryBindTally VerifyAndRepair(MeshRenderer renderer, Dictionary<string, Texture2DProperty> properties,
		string groupFolder, bool materialChanged)
	{
		var tally = new SentryBindTally();
		// Nothing to check gives an empty tally, with no unprovable or failure entry.
		if (renderer == null || properties == null || properties.Count == 0)
		{
			return tally;
		}
		var material = ReadMaterial(renderer);
		// A dead material counts as one unprovable entry for the whole group, and no slot is
		// examined.
		if (!IsAlive(material))
		{
			tally.RecordUnprovable("<material>", "material-gone");
			return tally;
		}

		foreach (var entry in properties)
		{
			// A null slot name is treated as empty and skipped without being counted.
			var slot = entry.Key ?? string.Empty;
			var property = entry.Value;
			if (slot.Length == 0)
			{
				continue;
			}
			try
			{
				if (!SafeHasProperty(material, slot))
				{
					// No slot to verify: a zero count here would be a quiet bind failure, so
					// it gets its own reason.
					tally.Record(SentryBindAction.NoSlot);
					continue;
				}
				// A null group folder is passed as empty, so a relative load path with no stored
				// key yields no key.
				var cacheKey = property?.CacheKeyForLease(groupFolder ?? string.Empty);
				// A destroyed cached instance is dropped by the probe.
				var liveTexture = SentryTextureAccess.TryGetAlive(cacheKey);
				var currentBinding = ReadTexture(material, slot);
				var currentAlive = IsAlive(currentBinding);
				if (string.IsNullOrEmpty(cacheKey))
				{
					// No key to verify or repair the slot with - a LIVE binding is still a
					// provable outcome, so it counts as Ok rather than unprovable.
					if (currentAlive)
					{
						tally.Record(SentryBindAction.Ok);
					}
					else
					{
						tally.RecordUnprovable(slot, "key-unresolved-slot-empty");
					}
					continue;
				}
				// 0 stands for "no live instance" on either side.
				var slotId = currentAlive ? currentBinding.GetInstanceID() : 0;
				var expectedId = liveTexture == null ? 0 : liveTexture.GetInstanceID();
				var action = SentryTextureBinding.Decide(true, liveTexture != null, currentAlive, slotId, expectedId, materialChanged);
				// Only WriteFromCache touches the material. Every other action is counted as
				// decided.
				if (action == SentryBindAction.WriteFromCache)
				{
					// The slot was empty or held a destroyed texture: write the cached decode.
					if (Write(material, slot, liveTexture))
					{
						tally.Record(SentryBindAction.WriteFromCache);
					}
					else
					{
						tally.RecordFailure(slot, "write-not-visible");
					}
				}
				else
				{
					tally.Record(action);
				}
			}
			catch (Exception ex)
			{
				// A throw costs only this slot, and the loop goes on.
				tally.RecordFailure(slot, ex.GetType().Name + ":" + ex.Message);
			}
		}
		return tally;
	}

	/// <summary>The material instance ID for ring context, 0 when unreadable.</summary>
	public static int MaterialId(MeshRenderer renderer)
	{
		var material = ReadMaterial(renderer);
		return IsAlive(material) ? material.GetInstanceID() : 0;
	}

	public static bool IsAlive(UnityEngine.Object value)
	{
		// The parameter is UnityEngine.Object, so Unity's overloaded comparison applies and a
		// destroyed object counts as dead.
		return value != null;
	}

	private static Material ReadMaterial(MeshRenderer renderer)
	{
		try
		{
			// renderer.material creates an instance on first read.
			return renderer.material;
		}
		catch
		{
			return null;
		}
	}

	private static Texture ReadTexture(Material material, string slot)
	{
		try
		{
			return material.GetTexture(slot);
		}
		catch
		{
			return null;
		}
	}

	private static bool SafeHasProperty(Material material, string slot)
	{
		try
		{
			return material.HasProperty(slot);
		}
		catch
		{
			return false;
		}
	}

	private static bool Write(Material material, string slot, Texture2D texture)
	{
		try
		{
			// The keyword is switched on before the write and stays on even when the read-back
			// below fails.
			if (slot == "_EmissiveMap")
			{
				material.EnableKeyword("ENABLE_EMISSIVE");
			}
			material.SetTexture(slot, texture);
			// Read back: the write counts only when the slot now holds the same live instance.
			var now = material.GetTexture(slot);
			return IsAlive(now) && now.GetInstanceID() == texture.GetInstanceID();
		}
		catch (Exception ex)
		{
			SentrySkinApplier.ReportInternalError(ex);
			return false;
		}
	}
}

/// <summary>
/// Reflection access to Skins.Manifest's private members the lease path needs. Same
/// compatibility model as the other accessors: guarded calls, resolved once, and the caller
/// skips the group when unavailable. Read-only use of group data; nothing is written back.
/// </summary>
internal static class SkinsLeaseAccessors
{
	/// <summary>
	/// Resolved once at type initialization. A renamed or removed member stays null for the
	/// process, and IsAvailable reports it.
	/// </summary>
	private static readonly System.Reflection.PropertyInfo MaterialTargetsProperty =
		typeof(Skins.Manifest.SkinGroup).GetProperty("MaterialTargets",
			System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
				| System.Reflection.BindingFlags.NonPublic);
	private static readonly System.Reflection.FieldInfo CacheKeyField =
		typeof(Skins.Manifest.Texture2DProperty).GetField("_cacheKey",
			System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
				| System.Reflection.BindingFlags.NonPublic);
	private static readonly System.Reflection.FieldInfo LoadPathField =
		typeof(Skins.Manifest.Texture2DProperty).GetField("_loadPath",
			System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
				| System.Reflection.BindingFlags.NonPublic);
	private static readonly System.Reflection.PropertyInfo MeshTargetsProperty =
		typeof(Skins.Manifest.SkinGroup).GetProperty("MeshTargets",
			System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
				| System.Reflection.BindingFlags.NonPublic);

	/// <summary>
	/// MeshTargets is not part of IsAvailable. When it is missing, this yields an empty sequence
	/// and the rest still runs.
	/// </summary>
	public static System.Collections.Generic.IEnumerable<Skins.Manifest.MeshTarget> MeshTargetsForPin(
		this Skins.Manifest.SkinGroup group)
	{
		if (group == null || MeshTargetsProperty == null)
		{
			return Array.Empty<Skins.Manifest.MeshTarget>();
		}
		// A value that is not a sequence of MeshTarget also yields an empty sequence.
		return MeshTargetsProperty.GetValue(group) is
			System.Collections.Generic.IEnumerable<Skins.Manifest.MeshTarget> targets
				? targets
				: Array.Empty<Skins.Manifest.MeshTarget>();
	}

	/// <summary>
	/// The authored load path for the flush queue, as stored on the property.
	/// </summary>
	public static string LoadPathForFlush(this Skins.Manifest.Texture2DProperty property)
	{
		if (property == null)
		{
			return null;
		}
		try
		{
			return LoadPathField?.GetValue(property) as string;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>Resolved at first use: false freezes the feature for the session.</summary>
	public static bool IsAvailable
	{
		get
		{
			return MaterialTargetsProperty != null && CacheKeyField != null && LoadPathField != null;
		}
	}

	public static string FailureReason
	{
		get
		{
			if (MaterialTargetsProperty == null || CacheKeyField == null || LoadPathField == null)
			{
				return "Skins 0.12.0 reflection surface changed: MaterialTargets="
					+ (MaterialTargetsProperty != null)
					+ ", _cacheKey=" + (CacheKeyField != null)
					+ ", _loadPath=" + (LoadPathField != null);
			}
			return string.Empty;
		}
	}

	/// <summary>The group's material routes; empty when the accessor is unavailable.</summary>
	public static System.Collections.Generic.IEnumerable<Skins.Manifest.MaterialTarget> MaterialTargetsForLease(
		this Skins.Manifest.SkinGroup group)
	{
		if (group == null || MaterialTargetsProperty == null)
		{
			return Array.Empty<Skins.Manifest.MaterialTarget>();
		}
		return MaterialTargetsProperty.GetValue(group) is
			System.Collections.Generic.IEnumerable<Skins.Manifest.MaterialTarget> targets
				? targets
				: Array.Empty<Skins.Manifest.MaterialTarget>();
	}

	/// <summary>The texture-cache key Skins computed at load, or one recomputed from the load path.</summary>
	public static string CacheKeyForLease(this Skins.Manifest.Texture2DProperty property, string groupDirectory)
	{
		if (property == null)
		{
			return null;
		}
		// The key Skins stored wins. Recomputing happens only when that key is null or empty.
		string cacheKey = CacheKeyField?.GetValue(property) as string;
		if (!string.IsNullOrEmpty(cacheKey))
		{
			return cacheKey;
		}
		string loadPath = LoadPathField?.GetValue(property) as string;
		if (string.IsNullOrEmpty(loadPath))
		{
			return null;
		}
		string fullPath = loadPath;
		// Rooted the same way RootedPath does it, so both compute keys from the same path form.
		if (!System.IO.Path.IsPathRooted(fullPath))
		{
			if (string.IsNullOrEmpty(groupDirectory))
			{
				TextureLibraryBridge.ReportOnce(
					"[SentrySkinCompat] Lease key unavailable: '_loadPath' is relative but the group has no folder.");
				return null;
			}
			fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(groupDirectory, fullPath));
		}
		string recomputed = TextureLibraryBridge.CacheKey(fullPath, property.Options);
		// An empty result is still returned. VerifyAndRepair treats null and empty alike as no
		// key.
		if (string.IsNullOrEmpty(recomputed))
		{
			TextureLibraryBridge.ReportOnce(
				"[SentrySkinCompat] Lease key unavailable: TextureLibrary.CacheKey could not be bound,"
				+ " so no key is leased for '" + property.Source + "'. The texture may be swept by Skins.");
		}
		return recomputed;
	}
}
