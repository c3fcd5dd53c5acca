// Stand-in for Il2CppInterop, the bridge through which MelonLoader mods reach the game's Il2Cpp
// objects: the base of every game object, with its Il2Cpp type, and the array type that Il2Cpp
// methods take in place of a managed array.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        // The object's type as the game knows it; here that is its own type.
        public System.Type GetIl2CppType() => GetType();
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : unmanaged
    {
        internal readonly T[] array;
        public Il2CppStructArray(T[] array) { this.array = array; }
        public static implicit operator Il2CppStructArray<T>(T[] array) => new Il2CppStructArray<T>(array);
    }
}
