// Stand-in for the Unity engine's base object, which cannot run here. Like the engine's, every
// object has a unique instance id, and a destroyed object compares equal to null.
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastInstanceId;
        private readonly int _instanceId = Interlocked.Increment(ref _lastInstanceId);
        private string _name = string.Empty;
        private bool _destroyed;

        public virtual string name
        {
            get => _name;
            set => _name = value ?? string.Empty;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _instanceId;

        public static bool operator ==(Object? x, Object? y) =>
            IsNull(x) ? IsNull(y) : ReferenceEquals(x, y);

        public static bool operator !=(Object? x, Object? y) => !(x == y);

        public override bool Equals(object? other) => other is Object o ? this == o : other is null && IsNull(this);

        public override int GetHashCode() => _instanceId;

        public override string ToString() => _name;

        /// <summary>Destroys the object now; a GameObject takes its components and children with it.</summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj))
            {
                obj.OnDestroying();
                obj._destroyed = true;
            }
        }

        /// <summary>Scenes are not loaded here, so every object already survives a load.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>Runs while the object is still alive, just before it is marked destroyed.</summary>
        internal virtual void OnDestroying()
        {
        }

        private static bool IsNull(Object? o) => o is null || o._destroyed;
    }

    [System.Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61,
    }
}
