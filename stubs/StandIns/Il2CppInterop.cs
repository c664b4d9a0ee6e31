/*
 * Stand-in for the Il2CppInterop runtime and the Il2CppSystem types it wraps. There is no IL2CPP
 * runtime here: every object is a managed object with a made-up Pointer, wrapping a pointer gives
 * back the game object that pointer names, and every native class or field look-up finds none.
 */
using System.Collections;
using System.Collections.Concurrent;

namespace Il2CppInterop.Runtime
{
    /// <summary>A wrapped game object: its address, and a cast to another wrapper type.</summary>
    public class Il2CppObjectBase
    {
        private static long _next = 0x10000;
        private static readonly ConcurrentDictionary<nint, Il2CppObjectBase> Named = new();

        public nint Pointer { get; }

        protected Il2CppObjectBase()
        {
            Pointer = (nint)Interlocked.Add(ref _next, 0x40);
            Named[Pointer] = this;
        }

        protected Il2CppObjectBase(nint pointer) => Pointer = pointer;

        /// <summary>The game object created at this address, or null.</summary>
        protected static T? At<T>(nint pointer) where T : Il2CppObjectBase =>
            Named.TryGetValue(pointer, out var found) ? found as T : null;

        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }

    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.Of(typeof(T));
    }

    /// <summary>Native class pointers; none are known here.</summary>
    public static class Il2CppClassPointerStore<T>
    {
        public static nint NativeClassPtr => nint.Zero;
    }

    /// <summary>The runtime's native calls: with no runtime loaded, each finds nothing.</summary>
    public static class IL2CPP
    {
        public static nint GetIl2CppField(nint klass, string name) => nint.Zero;
        public static uint il2cpp_field_get_offset(nint field) => 0;
        public static int il2cpp_array_element_size(nint arrayClass) => 0;
        public static nint il2cpp_class_get_element_class(nint klass) => nint.Zero;
        public static nint il2cpp_object_get_class(nint obj) => nint.Zero;
        public static string? Il2CppStringToManaged(nint il2CppString) => null;
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.Il2CppObjectBase
    {
        public Object() { }
        public Object(nint pointer) : base(pointer) { }
    }

    /// <summary>A runtime type; two for the same managed type are equal.</summary>
    public sealed class Type : Object
    {
        private static readonly ConcurrentDictionary<System.Type, Type> Known = new();
        public static Type Of(System.Type managed) => Known.GetOrAdd(managed, _ => new Type());
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public List() { }
        public List(IEnumerable<T> items) => _items.AddRange(items);

        public int Count => _items.Count;
        public T this[int index] => _items[index];
        public void Add(T item) => _items.Add(item);
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Dictionary<TKey, TValue> : Object, IEnumerable<KeyValuePair<TKey, TValue>> where TKey : notnull
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _entries = new();

        public TValue this[TKey key] { get => _entries[key]; set => _entries[key] = value; }
        public bool TryGetValue(TKey key, out TValue value) => _entries.TryGetValue(key, out value!);
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
