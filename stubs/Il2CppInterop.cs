// Stand-in for Il2CppInterop, which makes managed classes known to the game's IL2CPP runtime.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> s_registered = new HashSet<Type>();

        public static void RegisterTypeInIl2Cpp<T>() { s_registered.Add(typeof(T)); }
    }
}
