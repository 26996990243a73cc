// Replacement of R2API: namespaces the mod imports that hold no type it uses yet. A namespace exists for
// the compiler only when a type is in it, so each holds an internal placeholder.
namespace R2API { internal static class Namespace { } }
namespace R2API.Networking.Interfaces { internal static class Namespace { } }
