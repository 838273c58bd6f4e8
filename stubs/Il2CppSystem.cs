/*
 * Stand-in for the interop layer (Il2CppSystem, Il2CppInterop): the game's runtime types as plain
 * managed ones.
 */
namespace Il2CppSystem
{
    public class Object { }

    public class String : Object
    {
        readonly string value;
        String(string value) { this.value = value; }
        public static explicit operator String(string value) => new String(value);
        public override string ToString() => value;
    }

    public class Array : Object
    {
        public readonly System.Array values;
        public Array(System.Array values) { this.values = values; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>
    /// Derives from the managed List rather than from Il2CppSystem.Object, as the interop List
    /// does, so here it is no Il2CppSystem.Object.
    /// </summary>
    public class List<T> : System.Collections.Generic.List<T> { }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> : Il2CppSystem.Array where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] array) : base(array) { }
        public static implicit operator Il2CppStructArray<T>(T[] array) => new Il2CppStructArray<T>(array);
        public U Cast<U>() where U : Il2CppSystem.Object => (U)(Il2CppSystem.Object)this;
    }
}
