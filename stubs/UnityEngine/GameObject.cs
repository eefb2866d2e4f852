// Stand-in for the Unity engine's GameObject and Transform, which cannot run here: a named object
// holding components, with a parent and children.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.Attach(this);
            _components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                StandInPlayerLoop.Register(behaviour);
            }
            return component;
        }

        public T? GetComponent<T>() where T : Component
        {
            foreach (Component component in _components)
            {
                if (component is T found && found != null)
                {
                    return found;
                }
            }
            return null;
        }

        internal void CollectInChildren<T>(List<T> found) where T : Component
        {
            foreach (Component component in _components)
            {
                if (component is T match && match != null)
                {
                    found.Add(match);
                }
            }
            foreach (Transform child in transform.Children)
            {
                child.gameObject.CollectInChildren(found);
            }
        }

        internal override void OnDestroying()
        {
            foreach (Transform child in transform.Children.ToArray())
            {
                Destroy(child.gameObject);
            }
            foreach (Component component in _components)
            {
                Destroy(component);
            }
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform? parent { get; private set; }

        /// <summary>
        /// Only the parent link and the two child lists change here. Unity's one-argument SetParent
        /// also keeps the world position, rotation and scale by default, and this stub tracks none
        /// of them.
        /// </summary>
        public void SetParent(Transform? newParent)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }
    }
}
