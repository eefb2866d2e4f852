// Replacement for the Skins plugin's manifest types (the plugin can't be had here), written from the
// compat plug-in's calls: a group, its mesh and material targets, and a texture property that holds
// its cache key under owners and writes the texture once it is decoded.
using System;
using System.Collections.Generic;
using System.IO;
using Skins.Textures;
using UnityEngine;

namespace Skins.Manifest
{
    public sealed class SkinGroup
    {
        internal SkinGroup(string guid, string folderPath, List<MeshTarget> meshTargets, List<MaterialTarget> materialTargets)
        {
            Guid = guid;
            FolderPath = folderPath;
            MeshTargets = meshTargets;
            MaterialTargets = materialTargets;
        }

        public string Guid { get; }

        public string FolderPath { get; }

        internal List<MaterialTarget> MaterialTargets { get; }

        internal List<MeshTarget> MeshTargets { get; }

        /// <summary>The target for a mesh and material name. A renderer that already wears the
        /// target's mesh finds the same target.</summary>
        public bool TryGetMeshTarget(string meshName, string materialName, ref MeshTarget? target)
        {
            foreach (MeshTarget candidate in MeshTargets)
            {
                if (candidate.MaterialNameToMatch == materialName
                    && (candidate.MeshNameToMatch == meshName || candidate.ReplacementName == meshName))
                {
                    target = candidate;
                    return true;
                }
            }
            return false;
        }
    }

    public sealed class MeshTarget
    {
        private readonly Mesh? _mesh;
        private readonly HashSet<object> _owners = new HashSet<object>(ReferenceEqualityComparer.Instance);

        internal MeshTarget(string meshNameToMatch, string materialNameToMatch, string? replacementName)
        {
            MeshNameToMatch = meshNameToMatch;
            MaterialNameToMatch = materialNameToMatch;
            _mesh = replacementName is null ? null : new Mesh { name = replacementName };
        }

        internal string MeshNameToMatch { get; }

        internal string MaterialNameToMatch { get; }

        internal string? ReplacementName => _mesh?.name;

        /// <summary>The target's mesh, held under the owner; null while the target has no mesh loaded.</summary>
        public Mesh? Acquire(object owner)
        {
            if (_mesh == null)
            {
                return null;
            }
            _owners.Add(owner);
            return _mesh;
        }

        internal void Release(object owner) => _owners.Remove(owner);
    }

    public sealed class MaterialTarget
    {
        internal MaterialTarget(string materialNameToMatch, Dictionary<string, IMaterialProperty> properties)
        {
            MaterialNameToMatch = materialNameToMatch;
            Properties = properties;
        }

        public string MaterialNameToMatch { get; }

        /// <summary>Slot name to the property written into it.</summary>
        public Dictionary<string, IMaterialProperty> Properties { get; }
    }

    public interface IMaterialProperty
    {
        void Apply(Material material, string slot, object owner);
    }

    public sealed class Texture2DProperty : IMaterialProperty
    {
        private readonly string _loadPath;
        private string? _cacheKey;

        internal Texture2DProperty(string groupFolder, string loadPath, TextureOptions? options)
        {
            _loadPath = loadPath;
            Options = options;
            Source = Path.GetFullPath(Path.Combine(groupFolder, loadPath));
        }

        public TextureOptions? Options { get; }

        /// <summary>The file the texture is decoded from.</summary>
        public string Source { get; }

        private string CacheKey => _cacheKey ??= TextureLibrary.CacheKey(Source, Options.GetValueOrDefault());

        public void Acquire(object owner) => TextureLibrary.Acquire(CacheKey, owner);

        /// <summary>Holds the key under the owner and writes the texture when its decode is cached and
        /// alive; otherwise the write waits for a later apply.</summary>
        public void Apply(Material material, string slot, object owner)
        {
            Acquire(owner);
            if (TextureLibrary.TryGetCached(CacheKey, out Texture2D texture) && texture != null)
            {
                material.SetTexture(slot, texture);
            }
        }

        public void Release(object owner) => TextureLibrary.Release(CacheKey, owner);
    }
}
