// Stand-in for the Unity engine: namespaces the mod imports that hold no type it uses yet. A namespace
// exists for the compiler only when a type is in it, so each holds an internal placeholder.
namespace UnityEngine.Experimental.PlayerLoop { internal static class Namespace { } }
namespace UnityEngine.SceneManagement { internal static class Namespace { } }
