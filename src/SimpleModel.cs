/*
 * Serializable classes hold a model as nested data: ModelData carries bones, meshes and clips, and
 * each clip holds frames of PoseData arrays. The global aliases bind Object, Quaternion and the
 * vector names to Unity's types project-wide, so importing System alongside UnityEngine causes no
 * ambiguity.
 */
global using Object = UnityEngine.Object;
global using Quaternion = UnityEngine.Quaternion;
global using Vector2 = UnityEngine.Vector2;
global using Vector3 = UnityEngine.Vector3;
global using Vector4 = UnityEngine.Vector4;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using Path = System.IO.Path;

namespace YoungNeji
{
    [Serializable] public class PoseData
    {
        public float[] p;
        public float[] q;
        public float[] s;
    }

    [Serializable] public class BoneData
    {
        public string name;
        /// <summary>
        /// Stored as a plain int, not a reference, so BoneData links to no other bone object.
        /// </summary>
        public int parent;
        public PoseData rest;
    }

    [Serializable] public class MeshData
    {
        public string name;
        public string texture;
        public float[] color;
        public float[] v;
        public float[] n;
        public float[] uv;
        public float[] bw;
        public int[] bi;
        public int[] tri;
    }

    [Serializable] public class FrameData
    {
        /// <summary>
        /// Each frame keeps its own array of PoseData under bones.
        /// </summary>
        public PoseData[] bones;
    }

    [Serializable] public class ClipData
    {
        public string name;
        public float duration;
        public bool loop;
        public FrameData[] frames;
    }

    [Serializable] public class ModelData
    {
        public BoneData[] bones;
        public MeshData[] meshes;
        public ClipData[] clips;
    }
}
