// Replacement for the Skins plugin's texture library (the plugin can't be had here), written from
// the compat plug-in's calls: decodes texture files into a cache keyed by path and options, and
// keeps the holds that owners take on cache keys.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Skins.Textures
{
    public struct TextureOptions
    {
        /// <summary>Linear colour data, such as a normal map, rather than sRGB.</summary>
        public bool Linear { get; set; }
    }

    public static class TextureLibrary
    {
        private static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        private static readonly Dictionary<string, HashSet<object>> Holds = new Dictionary<string, HashSet<object>>(StringComparer.Ordinal);

        public static string CacheKey(string path, TextureOptions options) => path + (options.Linear ? "|linear" : "|srgb");

        /// <summary>The cached texture for the key; an entry whose texture was destroyed is still handed back.</summary>
        public static bool TryGetCached(string key, out Texture2D texture) => Cache.TryGetValue(key, out texture!);

        /// <summary>
        /// The texture for the path: the cached entry when there is one, else the file decoded (and,
        /// when managed, cached). Null when there is no such file or it does not decode.
        /// </summary>
        public static Texture2D? Load(string path, TextureOptions options, bool managed)
        {
            string key = CacheKey(path, options);
            if (Cache.TryGetValue(key, out Texture2D? cached))
            {
                return cached;
            }
            if (!File.Exists(path))
            {
                return null;
            }
            var texture = new Texture2D(0, 0) { name = Path.GetFileNameWithoutExtension(path) };
            if (!texture.LoadImage(File.ReadAllBytes(path)))
            {
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            if (managed)
            {
                Cache[key] = texture;
            }
            return texture;
        }

        /// <summary>Drops the key's entry and destroys its texture.</summary>
        public static void Unload(string path, TextureOptions options)
        {
            if (Cache.Remove(CacheKey(path, options), out Texture2D? texture))
            {
                UnityEngine.Object.Destroy(texture);
            }
        }

        /// <summary>Holds the key under the owner; one owner holds a key once. A key may be held before
        /// anything is decoded under it.</summary>
        public static void Acquire(string key, object owner)
        {
            if (!Holds.TryGetValue(key, out HashSet<object>? owners))
            {
                owners = new HashSet<object>(ReferenceEqualityComparer.Instance);
                Holds[key] = owners;
            }
            owners.Add(owner);
        }

        /// <summary>Every key the owner holds.</summary>
        public static IReadOnlyList<string> KeysHeldBy(object owner)
        {
            var keys = new List<string>();
            foreach (KeyValuePair<string, HashSet<object>> hold in Holds)
            {
                if (hold.Value.Contains(owner))
                {
                    keys.Add(hold.Key);
                }
            }
            return keys;
        }

        public static void Release(string key, object owner)
        {
            if (Holds.TryGetValue(key, out HashSet<object>? owners))
            {
                owners.Remove(owner);
            }
        }

        public static void ReleaseOwner(object owner)
        {
            foreach (HashSet<object> owners in Holds.Values)
            {
                owners.Remove(owner);
            }
        }
    }
}
