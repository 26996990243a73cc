// Stand-in for the game's effect system (RoR2.EffectManager, EffectData, EffectDef, EffectComponent,
// VFXAttributes): the game cannot be had here, and the mod's hit sparks, smoke, voice and death cues are
// effects whose prefab component reads its EffectData. SpawnEffect makes a copy of the prefab at the data's
// origin and hands it the data; the host is server and client, so nothing is sent.
using UnityEngine;

namespace RoR2
{
    public class EffectData
    {
        public Vector3 origin, start;
        public float scale = 1f, genericFloat;
        public uint genericUInt;
        GameObject networkedObject;

        public void SetNetworkedObjectReference(GameObject networkedObject) => this.networkedObject = networkedObject;
        public GameObject ResolveNetworkedObjectReference() => networkedObject;
        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    /// <summary>On an effect's copy: the data it was spawned with.</summary>
    public class EffectComponent : MonoBehaviour
    {
        [System.NonSerialized] public EffectData effectData;
    }

    /// <summary>Whether an effect may be pooled (kept: nothing is pooled).</summary>
    public class VFXAttributes : MonoBehaviour
    {
        public bool DoNotPool;
    }

    /// <summary>An effect prefab registered with the content.</summary>
    public class EffectDef
    {
        public GameObject prefab;
        public EffectDef(GameObject prefab) { this.prefab = prefab; }
    }

    public static class EffectManager
    {
        /// <summary>When set, SpawnEffect makes nothing.</summary>
        public static bool DisableAllEffectSpawning;
        /// <summary>How many effect copies were spawned (the stand-in's record a host can print).</summary>
        public static int SpawnedCount;

        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (DisableAllEffectSpawning || !effectPrefab || effectData == null) return;
            var copy = Object.Instantiate(effectPrefab, effectData.origin, Quaternion.identity);
            var component = copy.GetComponent<EffectComponent>();
            if (component) component.effectData = effectData.Clone();
            SpawnedCount++;
        }
    }
}
