// Stand-in for the Unity engine's components, which cannot run here: Component, Behaviour,
// MonoBehaviour, the mesh renderer with its material instancing, and MeshFilter.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; private set; } = null!;

        /// <summary>A component shares its GameObject's name, as in the engine.</summary>
        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public Transform transform => gameObject.transform;

        internal void Attach(GameObject owner) => gameObject = owner;

        public T? GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : Component
        {
            var found = new List<T>();
            gameObject.CollectInChildren(found);
            return new Il2CppArrayBase<T>(found.ToArray());
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>The engine calls Update on it every frame and OnDestroy when it is destroyed.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal override void OnDestroying() => StandInPlayerLoop.Send(this, "OnDestroy");
    }

    public class Renderer : Component
    {
        private Material? _material;
        private bool _instanced;

        public Material? sharedMaterial
        {
            get => _material;
            set
            {
                _material = value;
                _instanced = false;
            }
        }

        /// <summary>
        /// On its first read this puts a copy of the shared material, named "&lt;name&gt; (Instance)",
        /// on this renderer alone and hands that copy out from then on, as the engine does.
        /// </summary>
        public Material? material
        {
            get
            {
                if (!_instanced && _material != null)
                {
                    _material = new Material(_material) { name = _material.name + " (Instance)" };
                    _instanced = true;
                }
                return _material;
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh? sharedMesh { get; set; }
    }
}
