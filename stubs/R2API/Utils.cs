// Replacement of R2API's network-compatibility attribute (R2API cannot be had from a registry here): it only
// records what the plug-in declares, as the host is the only peer and checks no other.
using System;

namespace R2API.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }

        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness)
        {
            CompatibilityLevel = compatibility;
            VersionStrictness = versionStrictness;
        }
    }
}
