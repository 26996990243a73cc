/*
 * Leaves a brief translucent copy of the character's pose at a given foot point, fading out over
 * 0.18 seconds. Stamp bakes the current skinned meshes into one of three reusable ghosts, places
 * each baked part and sets an end time. Update turns that end time into visibility and a falling
 * alpha every frame. OnDestroy frees the objects, materials and meshes the slots created.
 */
using RoR2;
using System.Linq;
using UnityEngine;

namespace YoungNeji
{
    // Ghost of the model that fades out after a dash. Three fixed pool slots, never
    // per-dash instantiation; meshes are baked from the SkinnedMeshRenderers.
    public class Afterimage : MonoBehaviour
    {
        class Ghost { public GameObject root; public Mesh[] meshes; public Material material; public float end; }
        /// <summary>
        /// Slots are reused in turn, so a fourth stamp overwrites the first ghost even if it is
        /// still fading.
        /// </summary>
        Ghost[] slots = new Ghost[3];
        int cursor;

        public void Stamp(Vector3 foot)
        {
            var body = GetComponent<CharacterBody>();
            if (!body || !body.modelLocator) return;
            // Only the four skinned renderers with the most vertices are copied.
            var skins = body.modelLocator.modelTransform.GetComponentsInChildren<SkinnedMeshRenderer>().OrderByDescending(x => x.sharedMesh.vertexCount).Take(4).ToArray();
            var slot = cursor++ % 3;
            var g = slots[slot];
            if (g == null)
            {
                g = new Ghost { root = new GameObject("Neji pooled afterimage"), meshes = new Mesh[skins.Length], material = new Material(Feedback.glow) };
                slots[slot] = g;
                for (int i = 0; i < skins.Length; i++)
                {
                    g.meshes[i] = new Mesh();
                    var part = new GameObject("Silhouette");
                    part.transform.SetParent(g.root.transform, false);
                    part.AddComponent<MeshFilter>().sharedMesh = g.meshes[i];
                    part.AddComponent<MeshRenderer>().sharedMaterial = g.material;
                }
            }
            g.root.SetActive(true);
            g.root.transform.position = foot;
            g.root.transform.rotation = Quaternion.identity;
            for (int i = 0; i < skins.Length; i++)
            {
                skins[i].BakeMesh(g.meshes[i]);
                var c = g.root.transform.GetChild(i);
                // The part keeps its offset from the live body's feet but is shifted so those feet
                // land on foot; for example, a renderer 1 unit above footPosition ends up 1 unit
                // above foot.
                c.position = skins[i].transform.position + (foot - body.footPosition);
                c.rotation = skins[i].transform.rotation;
                c.localScale = skins[i].transform.lossyScale;
            }
            g.end = Time.time + .18f;
        }

        void Update()
        {
            foreach (var g in slots) if (g != null && g.root)
            {
                var left = g.end - Time.time;
                g.root.SetActive(left > 0);
                // Each slot owns its material, so ghosts fade independently; alpha runs from .12
                // down to 0, for example .06 with .09 seconds left.
                g.material.SetColor("_TintColor", new Color(.3f, .75f, 1f, Mathf.Clamp01(left / .18f) * .12f));
            }
        }

        void OnDestroy()
        {
            foreach (var g in slots) if (g != null)
            {
                Destroy(g.root);
                Destroy(g.material);
                foreach (var m in g.meshes) Destroy(m);
            }
        }
    }
}
