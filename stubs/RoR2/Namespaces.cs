// Stand-in for the game's assemblies: namespaces the mod imports that hold no type it uses yet. A namespace
// exists for the compiler only when a type is in it, so each holds an internal placeholder.
namespace RoR2 { internal static class Namespace { } }
namespace RoR2.Navigation { internal static class Namespace { } }
namespace EntityStates.Loader { internal static class Namespace { } }
