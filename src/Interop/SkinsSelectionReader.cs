using JalvaTor.SentrySkinCompat.Pure;
using System.Collections;

namespace JalvaTor.SentrySkinCompat.Interop;

/// <summary>
/// Reads the skin group the user selected in Skins for a gear, from Skins' config through
/// SkinsConfigReflection: the config type is found by name in the loaded assemblies, and each read
/// gives a status and a detail instead of throwing. Lookup has the SelectionLookup shape.
/// </summary>
internal static class SkinsSelectionReader
{
	private const string ConfigTypeName = "Skins.SkinsConfig";
	private const string SelectionsName = ConfigTypeName + ".Current.GearSelections";

	/// <summary>
	/// True with the guid when a selection exists for the gear; false when none is set or a read
	/// failed. <paramref name="selectionSource"/> names where the answer came from, or the failed
	/// read's detail.
	/// </summary>
	public static bool Lookup(uint gearPersistentId, out string groupGuid, out string selectionSource)
	{
		groupGuid = string.Empty;
		System.Type type = SentryTextureAccess.FindLoadedType(ConfigTypeName);
		// The instance read runs only after the static one succeeded, so the detail names the first
		// read that failed.
		if (SkinsConfigReflection.TryReadStaticProperty(type, "Current", out object config, out string detail) != ReflectionReadStatus.Ok
			|| SkinsConfigReflection.TryReadInstanceProperty(config, type, "GearSelections", out object selections, out detail) != ReflectionReadStatus.Ok)
		{
			selectionSource = "unreadable(" + detail + ")";
			return false;
		}
		if (selections is not IDictionary map)
		{
			selectionSource = "unreadable(" + SelectionsName + " is " + selections.GetType().Name + ", not a map)";
			return false;
		}
		// A missing or blank entry is no selection.
		if (map[gearPersistentId] is not string guid || guid.Trim().Length == 0)
		{
			selectionSource = SelectionsName + "[" + gearPersistentId + "]=<unset>";
			return false;
		}
		groupGuid = guid;
		selectionSource = SelectionsName + "[" + gearPersistentId + "]";
		return true;
	}
}
