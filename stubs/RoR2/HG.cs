// Stand-in for the game's helper library HG (namespaces HG, HG.BlendableTypes), which no registry serves. The
// camera parameters hold blendable values; the stand-in keeps the value it is given (nothing blends).
using System;
using UnityEngine;

namespace HG { internal static class Namespace { } }

namespace HG.BlendableTypes
{
    [Serializable]
    public struct BlendableFloat
    {
        public float value;
        public static implicit operator BlendableFloat(float value) => new BlendableFloat { value = value };
    }

    [Serializable]
    public struct BlendableVector3
    {
        public Vector3 value;
        public static implicit operator BlendableVector3(Vector3 value) => new BlendableVector3 { value = value };
    }
}
