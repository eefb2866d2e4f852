using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gear;
using Skins;
using Skins.Textures;
using UnityEngine;

// Our statics and Harmony patches live for the whole run: one Plugin.Load, and no test runs beside another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace JalvaTor.SentrySkinCompat.Tests;

/// <summary>
/// The host's part for the tests, as the example plays it: test skin groups loaded into the Skins
/// replacement, Plugin.Load once, sentries spawned through SentryHost, frames, and the log.
/// The groups: rsg selected for its gear; meduza registered but gear 6 selects rsg; sgb3 never
/// selected; b5lfr selected, with its _MainTex file missing.
/// </summary>
internal static class Host
{
    private static readonly string Skins = Path.Combine(Path.GetTempPath(), "sentry-skin-tests-" + Environment.ProcessId);

    // Only a PNG header: the engine stand-in reads the size from it.
    private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 1, 0, 0, 0, 1 };

    private static readonly StringWriter Output = new StringWriter();
    private static Material _stock = null!;
    private static bool _loaded;

    public static void Load()
    {
        if (_loaded)
        {
            return;
        }
        _loaded = true;
        foreach (string group in new[] { "rsg", "meduza", "sgb3", "b5lfr" })
        {
            string folder = Path.Combine(Skins, "jalvator.sentry-" + group);
            Directory.CreateDirectory(Path.Combine(folder, "textures"));
            var textures = new List<string>();
            foreach (string slot in SentryHost.Slots)
            {
                if (group != "b5lfr" || slot != "_MainTex")
                {
                    File.WriteAllBytes(TexturePath(group, slot), Png);
                }
                textures.Add("\"" + slot + "\": { \"path\": \"textures/" + group + slot + ".png\" }");
            }
            string meshes = string.Join(",", SentryHost.Parts.Select(part =>
                "{ \"mesh\": \"" + part + "\", \"material\": \"1\", \"replacement\": \"" + part + "_" + group + "\" }"));
            File.WriteAllText(Path.Combine(folder, "group.json"), "{ \"guid\": \"jalvator.sentry-" + group + "\", \"meshTargets\": [" + meshes
                + "], \"materialTargets\": [{ \"material\": \"1\", \"textures\": {" + string.Join(",", textures) + "} }] }");
        }
        File.WriteAllText(Path.Combine(Skins, "selection.json"),
            "{ \"23\": \"jalvator.sentry-rsg\", \"6\": \"jalvator.sentry-rsg\", \"25\": \"jalvator.sentry-b5lfr\" }");
        SkinManager.LoadGroups(Skins);
        Console.SetOut(Output);
        _stock = SentryHost.StockMaterial();
        new Plugin().Load();
    }

    public static string TexturePath(string group, string slot) =>
        Path.Combine(Skins, "jalvator.sentry-" + group, "textures", group + slot + ".png");

    public static string KeyOf(string group, string slot) => TextureLibrary.CacheKey(TexturePath(group, slot), default);

    /// <summary>Drops the group's decoded textures, so its next apply decodes them afresh.</summary>
    public static void Unload(string group)
    {
        foreach (string slot in SentryHost.Slots)
        {
            TextureLibrary.Unload(TexturePath(group, slot), default);
        }
    }

    /// <summary>A sentry as the game spawns it; <paramref name="build"/> may add to it before its parts are reported.</summary>
    public static GearPartHolder Spawn(string displayName, Action<GearPartHolder>? build = null)
    {
        GearPartHolder holder = SentryHost.CreateSentry("GearPartHolder_" + displayName + "(Clone)", _stock);
        build?.Invoke(holder);
        holder.OnAllPartsSpawned();
        return holder;
    }

    public static void Frames(int count) => SentryHost.RunFrames(count);

    public static int Mark => Output.GetStringBuilder().Length;

    public static string Log => Output.ToString();

    public static string Since(int mark) => Output.GetStringBuilder().ToString(mark, Output.GetStringBuilder().Length - mark);

    public static IEnumerable<MeshRenderer> Renderers(GearPartHolder holder) => holder.GetComponentsInChildren<MeshRenderer>();

    public static string[] Meshes(GearPartHolder holder) =>
        Renderers(holder).Select(renderer => renderer.GetComponent<MeshFilter>()?.sharedMesh?.name).ToArray();

    public static string[] Textures(GearPartHolder holder, string slot) =>
        Renderers(holder).Select(renderer => renderer.sharedMaterial!.GetTexture(slot)!.name).ToArray();
}
