/*
 * Draws a body-owned technique visual that FeedbackCue starts with kind 3 or 5 and stops with kind
 * 4. The visual is either a spinning rotation dome that follows the body or fixed palm rings, with
 * a field fan added for kind 5. Begin always clears the previous visual before building a new
 * root, and for the rotation it also starts a looping sound. Update animates the rotation and
 * removes any visual once the body is missing or dead. Clear also runs on disable and destroy.
 */
using RoR2;
using System.Linq;
using UnityEngine;

namespace YoungNeji
{
    // kind: 3 rotation, 5 Field of Divination; anything else draws the two palm rings.
    public class OwnedFx : MonoBehaviour
    {
        /// <summary>
        /// True only while the root is active and at least one enabled renderer under it, the rings
        /// included, is active.
        /// </summary>
        public bool Visible => root && root.activeInHierarchy && root.GetComponentsInChildren<Renderer>().Any(x => x.enabled && x.gameObject.activeInHierarchy);
        GameObject root;
        LineRenderer[] rings;
        float born, duration;
        int kind;
        CharacterBody body;

        public GameObject Root => root;

        public void Begin(int k, Vector3 position, float seconds)
        {
            Clear();
            body = GetComponentInParent<CharacterBody>();
            kind = k;
            born = Time.time;
            // Palm and field visuals last seconds plus .3; the rotation's figure is stored, but
            // Update never ends it on time, only through Clear or the body's death.
            duration = k == 3 ? Tuning.RotationDuration.Value + .5f : seconds + .3f;
            if (k == 3)
            {
                AkSoundEngine.PostEvent("Play_YN04_rotation_start", gameObject);
                loopSound = AkSoundEngine.PostEvent("Play_YN04_rotation_loop", gameObject);
            }
            root = new GameObject("Neji local technique visual");
            // Only the rotation root is parented to this object; other visuals stay at the world
            // position given.
            if (k == 3) root.transform.SetParent(transform, true);
            root.transform.position = position;
            int count = k == 3 ? 7 : 2;
            rings = new LineRenderer[count];
            for (int i = 0; i < count; i++)
            {
                var go = new GameObject("Chakra ring");
                go.transform.SetParent(root.transform, false);
                var ring = go.AddComponent<LineRenderer>();
                ring.useWorldSpace = false;
                ring.loop = k != 3;
                ring.positionCount = 64;
                ring.sharedMaterial = Feedback.glow;
                ring.widthMultiplier = k == 3 ? .13f : .07f;
                rings[i] = ring;
                float radius = k == 3 ? Tuning.RotationRadius.Value * .75f : i == 0 ? Tuning.PalmsRadius.Value : Mathf.Min(Tuning.PalmsInnerRadius.Value, Tuning.PalmsRadius.Value);
                ring.startColor = k == 3 ? new Color(.55f, .9f, 1f, .02f) : i == 0 ? new Color(.5f, .95f, 1f, .7f) : new Color(1f, .85f, .35f, .8f);
                ring.endColor = k == 3 ? new Color(.55f, .9f, 1f, .45f) : ring.startColor;
                // Rings sit at heights (i-3)*.36 and narrow toward the ends like a sphere: ring 3
                // keeps the full radius, and rings 0 and 6 keep about .66 of it.
                if (k == 3) radius *= Mathf.Sqrt(1 - Mathf.Pow((i - 3) / 4f, 2));
                for (int s = 0; s < 64; s++)
                {
                    // Rotation rings cover an open arc of 1.65π with loop off, while palm rings
                    // close a full circle.
                    float a = s * Mathf.PI * (k == 3 ? 1.65f : 2) / 64;
                    ring.SetPosition(s, new Vector3(Mathf.Cos(a) * radius, k == 3 ? (i - 3) * .36f : .05f, Mathf.Sin(a) * radius));
                }
                if (k == 3) go.transform.localRotation = Quaternion.Euler(0, i * 53, 0);
            }
            if (k == 3)
            {
                root.AddComponent<RotationTorrentRC>().body = body;
                for (int w = 0; w < 3; w++)
                {
                    var go = new GameObject("Adapted Storm 4 Rotation flow");
                    go.transform.SetParent(root.transform, false);
                    go.transform.localScale = Vector3.one * (Tuning.RotationRadius.Value * .53f);
                    go.transform.localPosition = Vector3.down * .8f;
                    go.transform.localRotation = Quaternion.Euler(0, w * 90, 0);
                    var flow = go.AddComponent<ChakraFlow>();
                    // Three flow meshes spin at different speeds and in different directions, each
                    // 8% smaller than the last, so the third is at .84 of the base scale.
                    flow.turn = w == 1 ? -460 : w == 0 ? 540 : 320;
                    flow.phase = w * 110;
                    go.transform.localScale *= 1 - w * .08f;
                    go.AddComponent<MeshFilter>().sharedMesh = Feedback.rotationMesh;
                    go.AddComponent<MeshRenderer>().sharedMaterial = Feedback.rotationMat;
                }
            }
            if (k == 5)
            {
                var fan = new GameObject("Storm 4 Field of Divination");
                fan.transform.SetParent(root.transform, false);
                fan.transform.localScale = Vector3.one * Tuning.PalmsRadius.Value;
                fan.AddComponent<MeshFilter>().sharedMesh = Feedback.fieldMesh;
                fan.AddComponent<MeshRenderer>().sharedMaterial = Feedback.field;
            }
        }

        void Update()
        {
            if (!root) return;
            // The && binds first, so only the timeout is skipped for the rotation; a missing or
            // dead body clears every kind.
            if (!body || !body.healthComponent.alive || kind != 3 && Time.time - born > duration) { Clear(); return; }
            if (kind == 3)
            {
                root.transform.position = body.corePosition;
                root.transform.Rotate(0, 110 * Time.deltaTime, 0);
                for (int i = 0; i < rings.Length; i++) rings[i].transform.Rotate(0, (420 + i * 31) * Time.deltaTime, 0);
                if (body.characterMotor && body.characterMotor.isGrounded && Time.time >= nextFlow)
                {
                    nextFlow = Time.time + .07f;
                    float a = Time.time * 13;
                    // While the body is grounded, a burst is thrown at most every .07 seconds on a
                    // 2.5-unit circle around the feet, with the angle advancing 13 radians per
                    // second.
                    var at = body.footPosition + new Vector3(Mathf.Cos(a) * 2.5f, .08f, Mathf.Sin(a) * 2.5f);
                    BurstFx.Emit(at, body.corePosition, .4f, 0);
                }
            }
        }

        float nextFlow;
        uint loopSound;

        public void Clear()
        {
            // Only the rotation sets loopSound, so the end sound plays only when a rotation is
            // cleared.
            if (loopSound != 0)
            {
                AkSoundEngine.StopPlayingID(loopSound, 100);
                AkSoundEngine.PostEvent("Play_YN04_rotation_end", gameObject);
                loopSound = 0;
            }
            if (root) Destroy(root);
            root = null;
        }
        void OnDisable() => Clear();
        void OnDestroy() => Clear();
    }
}
