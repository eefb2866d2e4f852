using JalvaTor.SentrySkinCompat.Pure;
using Skins.Textures;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace JalvaTor.SentrySkinCompat.Interop;

/// <summary>
/// Reflection access to the by-key holds of Skins.Textures.TextureLibrary (Acquire / KeysHeldBy /
/// ReleaseOwner): the lease runner and the group pins hold cache keys through it, so Skins' sweep
/// leaves those textures alone. The cache key and the once-only report use SentryTextureAccess's
/// own binding and flag.
///
/// Resolved once by TryInitialize. Every call is guarded: a failure reads as "not held", and the
/// caller refuses instead of guessing.
/// </summary>
internal static class TextureLibraryBridge
{
	private static MethodInfo _acquire;
	private static MethodInfo _keysHeldBy;
	private static MethodInfo _releaseOwner;
	private static bool _failureReported;

	/// <summary>True once TryInitialize has bound every member.</summary>
	public static bool Available { get; private set; }

	/// <summary>Why TryInitialize returned false; empty once it succeeded.</summary>
	public static string FailureReason { get; private set; } = "TextureLibraryBridge not initialised";

	/// <summary>
	/// Binds the hold members. A false leaves the bridge unavailable, and its reason is reported once
	/// through <paramref name="reportError"/>.
	/// </summary>
	public static bool TryInitialize(Action<string> reportError)
	{
		try
		{
			System.Type type = SentryTextureAccess.FindLoadedType("Skins.Textures.TextureLibrary");
			if (type == null)
			{
				return Fail(reportError, "Skins.Textures.TextureLibrary", "type not found in any loaded assembly");
			}
			var ownerOnly = new[] { typeof(object) };
			_acquire = type.GetMethod("Acquire", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), typeof(object) }, null);
			_keysHeldBy = type.GetMethod("KeysHeldBy", BindingFlags.Public | BindingFlags.Static, null, ownerOnly, null);
			_releaseOwner = type.GetMethod("ReleaseOwner", BindingFlags.Public | BindingFlags.Static, null, ownerOnly, null);
			if (_acquire == null)
			{
				return Fail(reportError, "TextureLibrary.Acquire", "no (string, object) overload");
			}
			// The holds are proved by reading them back, so KeysHeldBy must answer a sequence of keys.
			if (_keysHeldBy == null || !typeof(IEnumerable<string>).IsAssignableFrom(_keysHeldBy.ReturnType))
			{
				return Fail(reportError, "TextureLibrary.KeysHeldBy", "no (object) overload returning a sequence of keys");
			}
			if (_releaseOwner == null)
			{
				return Fail(reportError, "TextureLibrary.ReleaseOwner", "no (object) overload");
			}
		}
		catch (Exception ex)
		{
			return Fail(reportError, "Skins.Textures.TextureLibrary", ex.GetType().Name + ": " + ex.Message);
		}
		Available = true;
		FailureReason = string.Empty;
		return true;
	}

	private static bool Fail(Action<string> reportError, string member, string reason)
	{
		Available = false;
		FailureReason = member + " could not be bound (" + reason + ")";
		if (!_failureReported)
		{
			_failureReported = true;
			reportError?.Invoke(SentryMemberBinding.DescribeFailure(member, 0, reason));
		}
		return false;
	}

	/// <summary>
	/// The key TextureLibrary.CacheKey gives for the path; null when the path is empty or CacheKey is
	/// not bound or threw. A missing options value keys as the default options.
	/// </summary>
	public static string CacheKey(string fullPath, TextureOptions? options)
	{
		if (string.IsNullOrEmpty(fullPath))
		{
			return null;
		}
		return SentryTextureAccess.CacheKeyOf(fullPath, options.GetValueOrDefault());
	}

	public static void ReportOnce(string message) => SentryTextureAccess.ReportOnce(message);

	/// <summary>
	/// Holds every key under the owner. True only when each key reads back as held under that owner;
	/// an empty list is held trivially. Holding a key the owner already holds adds no second hold.
	/// </summary>
	public static bool AcquireAll(IReadOnlyList<string> keys, object owner)
	{
		if (!Available || keys == null || owner == null)
		{
			return false;
		}
		try
		{
			foreach (string key in keys)
			{
				// An empty key can't be held, so the set is not wholly held.
				if (string.IsNullOrEmpty(key))
				{
					return false;
				}
				_acquire.Invoke(null, new object[] { key, owner });
			}
			// Read back: the calls returning is no proof that the holds were taken.
			var held = new HashSet<string>((IEnumerable<string>)_keysHeldBy.Invoke(null, new object[] { owner }), StringComparer.Ordinal);
			foreach (string key in keys)
			{
				if (!held.Contains(key))
				{
					return false;
				}
			}
			return true;
		}
		catch (Exception ex)
		{
			ReportOnce("[SentrySkinCompat] TextureLibrary.Acquire threw: " + (ex.InnerException ?? ex).Message);
			return false;
		}
	}

	/// <summary>Drops every lease the owner holds.</summary>
	public static void ReleaseOwner(object owner)
	{
		if (!Available || owner == null)
		{
			return;
		}
		try
		{
			_releaseOwner.Invoke(null, new object[] { owner });
		}
		catch (Exception ex)
		{
			ReportOnce("[SentrySkinCompat] TextureLibrary.ReleaseOwner threw: " + (ex.InnerException ?? ex).Message);
		}
	}
}
