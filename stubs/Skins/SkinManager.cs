// Replacement for the Skins plugin's SkinManager (the plugin can't be had here), written from the
// compat plug-in's calls: the group registry, a group's apply to one renderer, the release of an
// owner's holds, and loading the groups and the selection from a skins folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Skins.Manifest;
using Skins.Textures;
using Skins.Utils;
using UnityEngine;

namespace Skins
{
    public static class SkinManager
    {
        private static readonly Dictionary<string, SkinGroup> Groups = new Dictionary<string, SkinGroup>(StringComparer.Ordinal);

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        public static bool TryGetGroup(string guid, out SkinGroup group) => Groups.TryGetValue(guid, out group!);

        /// <summary>
        /// Puts the group's mesh for this renderer's mesh and material on its MeshFilter, and applies
        /// each material target that matches the renderer's material. A renderer with no MeshFilter
        /// or no shared mesh throws.
        /// </summary>
        public static void ApplyGroupToRawTarget(SkinGroup group, MeshRenderer renderer, object owner)
        {
            MeshFilter filter = renderer.GetComponent<MeshFilter>()!;
            string meshName = NameUtils.GetCleanName(filter.sharedMesh!.name);
            string materialName = NameUtils.GetCleanName(renderer.sharedMaterial!.name);
            MeshTarget? target = null;
            if (group.TryGetMeshTarget(meshName, materialName, ref target))
            {
                Mesh? mesh = target!.Acquire(owner);
                if (mesh != null)
                {
                    filter.sharedMesh = mesh;
                }
            }
            foreach (MaterialTarget materialTarget in group.MaterialTargets)
            {
                if (materialTarget.MaterialNameToMatch != materialName)
                {
                    continue;
                }
                Material material = renderer.material!;
                foreach (KeyValuePair<string, IMaterialProperty> property in materialTarget.Properties)
                {
                    property.Value.Apply(material, property.Key, owner);
                }
            }
        }

        /// <summary>Drops every hold the owner took: texture keys and meshes.</summary>
        public static void ReleaseOwner(object owner)
        {
            TextureLibrary.ReleaseOwner(owner);
            foreach (SkinGroup group in Groups.Values)
            {
                foreach (MeshTarget target in group.MeshTargets)
                {
                    target.Release(owner);
                }
            }
        }

        /// <summary>
        /// Registers each subfolder of the skins folder that holds a group.json as a group (a guid
        /// loaded again replaces the earlier group), and takes the gear selections of its
        /// selection.json, when there is one.
        /// </summary>
        public static void LoadGroups(string skinsFolder)
        {
            foreach (string folder in Directory.GetDirectories(Path.GetFullPath(skinsFolder)))
            {
                string manifestPath = Path.Combine(folder, "group.json");
                if (!File.Exists(manifestPath))
                {
                    continue;
                }
                GroupFile file = JsonSerializer.Deserialize<GroupFile>(File.ReadAllText(manifestPath), JsonOptions)!;
                var meshTargets = new List<MeshTarget>();
                foreach (MeshTargetFile mesh in file.MeshTargets)
                {
                    meshTargets.Add(new MeshTarget(mesh.Mesh, mesh.Material, mesh.Replacement));
                }
                var materialTargets = new List<MaterialTarget>();
                foreach (MaterialTargetFile material in file.MaterialTargets)
                {
                    var properties = new Dictionary<string, IMaterialProperty>(StringComparer.Ordinal);
                    foreach (KeyValuePair<string, TextureFile> texture in material.Textures)
                    {
                        TextureOptions? options = texture.Value.Linear is bool linear ? new TextureOptions { Linear = linear } : null;
                        properties[texture.Key] = new Texture2DProperty(folder, texture.Value.Path, options);
                    }
                    materialTargets.Add(new MaterialTarget(material.Material, properties));
                }
                Groups[file.Guid] = new SkinGroup(file.Guid, folder, meshTargets, materialTargets);
            }
            string selectionPath = Path.Combine(skinsFolder, "selection.json");
            if (File.Exists(selectionPath))
            {
                Dictionary<uint, string> selections = JsonSerializer.Deserialize<Dictionary<uint, string>>(File.ReadAllText(selectionPath))!;
                foreach (KeyValuePair<uint, string> selection in selections)
                {
                    SkinsConfig.Current.GearSelections[selection.Key] = selection.Value;
                }
            }
        }

        private sealed record GroupFile(string Guid, List<MeshTargetFile> MeshTargets, List<MaterialTargetFile> MaterialTargets);

        private sealed record MeshTargetFile(string Mesh, string Material, string? Replacement);

        private sealed record MaterialTargetFile(string Material, Dictionary<string, TextureFile> Textures);

        private sealed record TextureFile(string Path, bool? Linear);
    }

    /// <summary>Where the user's skin selection is kept: gear persistent id to group guid.</summary>
    internal sealed class SkinsConfig
    {
        internal static SkinsConfig Current { get; } = new SkinsConfig();

        internal Dictionary<uint, string> GearSelections { get; } = new Dictionary<uint, string>();
    }
}
