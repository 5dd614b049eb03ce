// Stand-in for Il2CppInterop: the IL2CPP interop layer the game's assemblies are generated on. Here every
// "IL2CPP object" is a plain managed object; arrays wrap managed arrays, casts are C# casts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Base of every game and engine object; Pointer is a unique, non-zero identity.</summary>
    public class Il2CppObjectBase
    {
        private static long _next = 0x1000;
        private readonly IntPtr _pointer = new(Interlocked.Add(ref _next, 8));

        public Il2CppObjectBase() { }
        public Il2CppObjectBase(IntPtr pointer) { if (pointer != IntPtr.Zero) _pointer = pointer; }

        public IntPtr Pointer => _pointer;

        public T TryCast<T>() where T : class => this as T;

        public T Cast<T>() where T : class =>
            this as T ?? throw new InvalidCastException($"Can't cast {GetType().Name} to {typeof(T).Name}");
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] Items;
        protected Il2CppArrayBase(T[] items) { Items = items; }
        public int Length => Items.Length;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        public T[] ToArray() => (T[])Items.Clone();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items ?? Array.Empty<T>()) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items ?? Array.Empty<T>()) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }
}

namespace Il2CppSystem
{
    /// <summary>The IL2CPP side's Type; here it wraps the managed type.</summary>
    public class Type
    {
        public Type(System.Type type) { ManagedType = type; }
        public System.Type ManagedType { get; }
        public override string ToString() => ManagedType.FullName;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Keeps the managed types "injected" into IL2CPP; injecting one twice throws, as in the game.</summary>
    public static class ClassInjector
    {
        private static readonly HashSet<System.Type> Injected = new();

        public static void RegisterTypeInIl2Cpp<T>()
        {
            lock (Injected)
                if (!Injected.Add(typeof(T)))
                    throw new InvalidOperationException($"Type {typeof(T).FullName} is already registered in il2cpp");
        }
    }
}

namespace Il2CppInterop.Common
{
    public static class Il2CppInteropUtils
    {
        /// <summary>Plain managed methods have no generated method-info field.</summary>
        public static System.Reflection.FieldInfo GetIl2CppMethodInfoPointerFieldForGeneratedMethod(System.Reflection.MethodBase method) => null;
    }
}
