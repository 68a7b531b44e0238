// Stand-in for the Il2Cpp interop layer's object base (Il2CppInterop.Runtime) and the game's
// Il2CppSystem.Object over it: what every Unity object derives from in a mod's eyes. Not the
// interop layer: here each object is its own native object, of its own class.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>The object as a T when its class is T or derives from it, else null.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        /// <summary>The object's own class.</summary>
        public Type GetIl2CppType() => new Type(GetType().Name);
    }

    public sealed class Type
    {
        public Type(string name) { Name = name; }

        public string Name { get; }
    }
}
