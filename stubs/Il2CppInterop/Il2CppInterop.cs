// Stand-in for Il2CppInterop, the IL2CPP interop layer BepInEx uses, which cannot run here. In plain
// .NET there is no IL2CPP runtime to register types with, and engine arrays are ordinary arrays.
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        /// <summary>Under IL2CPP this makes a managed MonoBehaviour known to the engine; here the engine
        /// stand-in already knows every managed type, so there is nothing to do.</summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>An engine array, enumerable like any array.</summary>
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] _items;

        public Il2CppArrayBase(T[] items)
        {
            _items = items;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
