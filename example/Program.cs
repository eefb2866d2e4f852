// The example host. It plays the part of the BepInEx loader and of the game, which cannot run here,
// on the stand-ins under stubs/: it loads the Skins replacement's groups, calls Plugin.Load, spawns
// the named sentries, runs the player loop, prints what each part shows, and destroys the holders.
using System;
using System.Collections.Generic;
using Gear;
using JalvaTor.SentrySkinCompat;
using Skins;
using Skins.Textures;
using UnityEngine;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <skins folder> [holder name ...]");
    return 2;
}

// 1. Skins loads its groups and the user's selection.
SkinManager.LoadGroups(args[0]);

// 2. The loader creates the plug-in and calls Load.
new Plugin().Load();

// 3. The game spawns each sentry, then reports its parts.
Material stock = SentryHost.StockMaterial();
var holders = new List<GearPartHolder>();
foreach (string holderName in args[1..])
{
    GearPartHolder holder = SentryHost.CreateSentry(holderName, stock);
    holders.Add(holder);
    holder.OnAllPartsSpawned();
}

// 4. A little over 20 s of frames, so every deferred write settles or times out.
SentryHost.RunFrames(21 * 60);

// 5. What each part shows; then the holders go, and one more frame runs.
foreach (GearPartHolder holder in holders)
{
    foreach (MeshRenderer renderer in holder.GetComponentsInChildren<MeshRenderer>())
    {
        string line = holder.name + " / " + renderer.name + ": mesh=" + renderer.GetComponent<MeshFilter>()!.sharedMesh!.name;
        foreach (string slot in SentryHost.Slots)
        {
            line += " " + slot + "=" + (renderer.sharedMaterial!.GetTexture(slot)?.name ?? "<none>");
        }
        Console.WriteLine(line);
    }
    Console.WriteLine(holder.name + ": " + TextureLibrary.KeysHeldBy(holder).Count + " texture key(s) held under the holder");
}
foreach (GearPartHolder holder in holders)
{
    string holderName = holder.name;
    UnityEngine.Object.Destroy(holder.gameObject);
    Console.WriteLine(holderName + " destroyed: " + TextureLibrary.KeysHeldBy(holder).Count + " texture key(s) still held under it");
}
SentryHost.RunFrames(1);
return 0;

/// <summary>The game's part: a deployed sentry as the game builds it, and the frames.</summary>
public static class SentryHost
{
    public static readonly string[] Parts = { "Turret_Base_1", "Turret_Verticle_1" };

    /// <summary>The texture slots of the stock material's shader, which the skin groups write.</summary>
    public static readonly string[] Slots = { "_MainTex", "_BumpMap", "_MetallicGlossMap", "_EmissiveMap" };

    /// <summary>The game's material "1", with a stock texture in each slot.</summary>
    public static Material StockMaterial()
    {
        var stock = new Material("1", Slots);
        foreach (string slot in Slots)
        {
            stock.SetTexture(slot, new Texture2D(1, 1) { name = "stock" + slot });
        }
        return stock;
    }

    /// <summary>
    /// A holder as the game gives a deployed sentry (a GearIDRange with no PlayFab item id), with
    /// its two parts, each showing its stock mesh with the stock material. The parts are not yet
    /// reported: the caller calls OnAllPartsSpawned.
    /// </summary>
    public static GearPartHolder CreateSentry(string holderName, Material stock)
    {
        GearPartHolder holder = new GameObject(holderName).AddComponent<GearPartHolder>();
        holder.GearIDRange = new GearIDRange { PlayfabItemInstanceId = null };
        foreach (string part in Parts)
        {
            var child = new GameObject(part);
            child.transform.SetParent(holder.transform);
            child.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = part };
            child.AddComponent<MeshRenderer>().sharedMaterial = stock;
        }
        return holder;
    }

    /// <summary>Frames at 60 a second, without sleeping.</summary>
    public static void RunFrames(int count)
    {
        for (int frame = 0; frame < count; frame++)
        {
            StandInPlayerLoop.RunFrame();
        }
    }
}
