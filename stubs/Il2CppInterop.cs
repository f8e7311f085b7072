// Stand-in for Il2CppInterop: the type registry and the managed wrapper of Il2Cpp arrays.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>
    /// Records the managed types registered with the Il2Cpp runtime.
    /// </summary>
    public static class ClassInjector
    {
        private static readonly HashSet<Type> registered = new HashSet<Type>();

        public static void RegisterTypeInIl2Cpp<T>()
        {
            registered.Add(typeof(T));
        }

        public static bool IsRegistered(Type type)
        {
            return registered.Contains(type);
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>
    /// An array of references, built from a managed array.
    /// </summary>
    public class Il2CppReferenceArray<T>
    {
        private readonly T[] items;

        public Il2CppReferenceArray(T[] items)
        {
            this.items = items;
        }

        public int Length => items.Length;

        public T this[int index] => items[index];

        public static implicit operator Il2CppReferenceArray<T>(T[] items)
        {
            return new Il2CppReferenceArray<T>(items);
        }
    }
}
