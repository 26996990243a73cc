// Stand-in for the Unity engine: namespaces the mod imports that hold no type it uses yet. A namespace
// exists for the compiler only when a type is in it, so each holds an internal placeholder.
namespace UnityEngine.Networking { internal static class Namespace { } }
namespace UnityEngine.Rendering { internal static class Namespace { } }
namespace UnityEngine.UI { internal static class Namespace { } }
namespace UnityEngine.AddressableAssets { internal static class Namespace { } }
namespace TMPro { internal static class Namespace { } }
