// Stand-in for the Unity engine's assets, which cannot run here: meshes, materials and textures.
// A material's shader is reduced to the texture slots it has; a texture is its size, read from a
// PNG header. Nothing is drawn.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
    }

    public sealed class Material : Object
    {
        private readonly HashSet<string> _slots;
        private readonly Dictionary<string, Texture?> _textures;
        private readonly HashSet<string> _keywords;

        /// <summary>A material whose shader has the given texture slots.</summary>
        public Material(string name, params string[] textureSlots)
        {
            this.name = name;
            _slots = new HashSet<string>(textureSlots, StringComparer.Ordinal);
            _textures = new Dictionary<string, Texture?>(StringComparer.Ordinal);
            _keywords = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>A copy of another material: its name, slots, textures and keywords.</summary>
        public Material(Material source)
        {
            name = source.name;
            _slots = new HashSet<string>(source._slots, StringComparer.Ordinal);
            _textures = new Dictionary<string, Texture?>(source._textures, StringComparer.Ordinal);
            _keywords = new HashSet<string>(source._keywords, StringComparer.Ordinal);
        }

        public bool HasProperty(string name) => _slots.Contains(name);

        public Texture? GetTexture(string name) => _textures.TryGetValue(name, out Texture? texture) ? texture : null;

        /// <summary>A slot the shader does not have is left alone.</summary>
        public void SetTexture(string name, Texture? value)
        {
            if (_slots.Contains(name))
            {
                _textures[name] = value;
            }
        }

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>Takes the image's size from its PNG header; data that is no PNG is refused.</summary>
        public static bool LoadImage(this Texture2D texture, byte[] data)
        {
            if (data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(PngSignature)
                || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R')
            {
                return false;
            }
            texture.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16, 4));
            texture.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20, 4));
            return true;
        }
    }
}
