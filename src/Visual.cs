/*
 * Builds an animated, skinned character model at runtime from packed bone, mesh and clip data,
 * then picks the clip to play each frame from the body's motion. Build replaces the model's
 * renderers with a new bone hierarchy, skinned meshes, materials and one legacy clip per packed
 * animation, and hands the renderers to the CharacterModel. Start links the component to its body,
 * keeps any inherited Animator off and registers the foot bones with the ChildLocator. Update
 * checks cases in a fixed priority: death, overrides, wall running, extra jump, landing,
 * substitution air pose, timed locks, airborne poses and then ground gaits with footsteps. Other
 * code can drive clips directly through Play, Seek and the public flags, and can hold a clip for a
 * while with lockUntil.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using R2API.Networking.Interfaces;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.AddressableAssets;
using TMPro;
using HG;
using RoR2.UI;
using RoR2.Networking;
using RoR2.Projectile;
using On;
using UnityEngine.Networking;
using Cursor = UnityEngine.Cursor;
using EntityStates;
using RoR2.Items;
using RoR2.Skills;

namespace YoungNeji
{
    public class Visual : MonoBehaviour
    {
        /// <summary>
        /// Decoded model data shared by every instance. The first Build call loads it, and later
        /// calls reuse it.
        /// </summary>
        private static ModelData data;
        public Animation player;
        /// <summary>
        /// Name of the clip last started, or the pseudo-name WallCrouch. Play only switches clips
        /// when the requested name differs from this one.
        /// </summary>
        public string current;
        private CharacterBody body;
        public Transform[] bones;
        /// <summary>
        /// Consumed by Update on the next frame. On the ground it plays a short landing. In the air
        /// it sets subAir, which holds SubAirPose until the body touches ground.
        /// </summary>
        public bool subPending;
        public bool subAir;
        /// <summary>
        /// Time.time value before which Update keeps the current clip instead of choosing a new
        /// one. Play sets it when given a positive hold.
        /// </summary>
        public float lockUntil;
        /// <summary>
        /// While true, Update returns before any state is tracked, so grounded edge detection also
        /// pauses.
        /// </summary>
        public bool reviewOverride;
        public bool skillOverride;
        /// <summary>
        /// While Time.time is below this value, standing still shows Combat_Idle instead of
        /// Relaxed_Idle.
        /// </summary>
        public float combatUntil;
        private bool wallPose;
        /// <summary>
        /// Uses hysteresis: it turns on below -8 vertical speed and turns off only above -5.
        /// </summary>
        private bool fastFall;
        private bool dead;
        private bool deathLanded;
        private int oldJumps;
        private float lastVy;
        /// <summary>
        /// Lowest vertical velocity reached during the current airborne stretch. On landing it
        /// chooses a heavy or soft landing and is then reset to zero.
        /// </summary>
        private float airMin;
        /// <summary>
        /// Null means standing. Going from null to a gait plays Move_Start, and going back to null
        /// plays Move_Stop.
        /// </summary>
        private string lastGait;
        private FootstepHandler footsteps;
        private Animator inheritedAnimator;
        /// <summary>
        /// The fallback death pose needs the body to have been seen alive first, then to sit at
        /// zero health for more than 2 seconds in deadFor.
        /// </summary>
        private bool seenAlive;
        private float deadFor;
        private Transform footL;
        private Transform footR;
        /// <summary>
        /// Distance from the wall contact point to the midpoint of the feet, measured along the
        /// wall normal after WallPose has corrected the position.
        /// </summary>
        public float WallFootGap;
        /// <summary>
        /// Counts wall-run footstep sounds played by all instances.
        /// </summary>
        public static int WallSteps;
        public const string WallCrouch = "WallCrouch";
        /// <summary>
        /// Starts true, so a body that first appears in the air counts as having just left the
        /// ground.
        /// </summary>
        private bool groundedBefore = true;
        /// <summary>
        /// A value of -1 means no half-cycle has been seen yet. The next step index is then only
        /// recorded and plays no sound.
        /// </summary>
        private int lastStep = -1;
        public static string SubAirPose = "Palms_Stance_Air";
        /// <summary>
        /// Fraction of Land_Soft's length at which the wall crouch freezes. For example, with a 1 s
        /// clip the pose holds at 0.3 s.
        /// </summary>
        public static float WallCrouchAt = 0.3f;

        /// <summary>
        /// The Assets folder beside the plugin's assembly file.
        /// </summary>
        public static string Assets
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(Plugin.instance.Info.Location), "Assets");
            }
        }

        /// <summary>
        /// Reads the first three floats of the array. Q reads four floats in x, y, z, w order.
        /// </summary>
        private static Vector3 V(float[] a)
        {
            return new Vector3(a[0], a[1], a[2]);
        }

        private static Quaternion Q(float[] a)
        {
            return new Quaternion(a[0], a[1], a[2], a[3]);
        }

        /// <summary>
        /// Destroys every existing renderer under the model, including inactive ones. It then adds
        /// a child root scaled by scale, which holds the bones, the meshes and the Visual with its
        /// Animation component.
        /// </summary>
        public static Visual Build(GameObject model, float scale)
        {
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            // Takes the "Neji" entry from the pack and keeps it for later builds.
            if (data == null)
            {
                data = NejiPack.Load(Path.Combine(Assets, "NejiModels.bin"))["Neji"];
            }
            foreach (Renderer oldRenderer in model.GetComponentsInChildren<Renderer>(true))
            {
                UnityEngine.Object.DestroyImmediate(oldRenderer);
            }
            GameObject root = new GameObject("YoungNejiSourceModel");
            root.transform.SetParent(model.transform, false);
            root.transform.localScale = Vector3.one * scale;
            root.transform.localPosition = Vector3.zero;
            Visual visual = root.AddComponent<Visual>();
            visual.player = root.AddComponent<Animation>();
            visual.player.cullingType = AnimationCullingType.AlwaysAnimate;
            visual.bones = new Transform[data.bones.Length];
            // Bones are created in one pass and parented in a second pass, so a child may come
            // before its parent in the array.
            for (int i = 0; i < visual.bones.Length; i++)
            {
                visual.bones[i] = new GameObject(data.bones[i].name).transform;
            }
            for (int i = 0; i < visual.bones.Length; i++)
            {
                BoneData bone = data.bones[i];
                Transform boneTransform = visual.bones[i];
                // A negative parent index marks a top-level bone, which hangs off the root.
                boneTransform.SetParent(bone.parent < 0 ? root.transform : visual.bones[bone.parent], false);
                boneTransform.localPosition = V(bone.rest.p);
                boneTransform.localRotation = Q(bone.rest.q);
                boneTransform.localScale = V(bone.rest.s);
            }

            List<CharacterModel.RendererInfo> rendererInfos = new List<CharacterModel.RendererInfo>();
            foreach (MeshData meshData in data.meshes)
            {
                GameObject meshObject = new GameObject(meshData.name);
                meshObject.transform.SetParent(root.transform, false);
                SkinnedMeshRenderer skinned = meshObject.AddComponent<SkinnedMeshRenderer>();
                Mesh mesh = new Mesh();
                mesh.name = "Neji_" + meshData.name;
                // 32-bit indices allow meshes with more than 65535 vertices.
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                // Vertex data is stored flat: v and n hold three floats per vertex, uv holds two,
                // and bi and bw hold four bone indices and four weights.
                int count = meshData.v.Length / 3;
                Vector3[] vertices = new Vector3[count];
                Vector3[] normals = new Vector3[count];
                Vector2[] uvs = new Vector2[count];
                BoneWeight[] weights = new BoneWeight[count];
                for (int x = 0; x < count; x++)
                {
                    vertices[x] = new Vector3(meshData.v[x * 3], meshData.v[x * 3 + 1], meshData.v[x * 3 + 2]);
                    normals[x] = new Vector3(meshData.n[x * 3], meshData.n[x * 3 + 1], meshData.n[x * 3 + 2]);
                    uvs[x] = new Vector2(meshData.uv[x * 2], meshData.uv[x * 2 + 1]);
                    weights[x] = new BoneWeight
                    {
                        boneIndex0 = meshData.bi[x * 4],
                        boneIndex1 = meshData.bi[x * 4 + 1],
                        boneIndex2 = meshData.bi[x * 4 + 2],
                        boneIndex3 = meshData.bi[x * 4 + 3],
                        weight0 = meshData.bw[x * 4],
                        weight1 = meshData.bw[x * 4 + 1],
                        weight2 = meshData.bw[x * 4 + 2],
                        weight3 = meshData.bw[x * 4 + 3]
                    };
                }
                mesh.vertices = vertices;
                mesh.normals = normals;
                mesh.uv = uvs;
                mesh.triangles = meshData.tri;
                mesh.boneWeights = weights;
                // Bind poses are taken from the rest-pose hierarchy just built, expressed relative
                // to the root. The rest pose therefore skins the mesh exactly as it was stored.
                mesh.bindposes = visual.bones.Select(b => b.worldToLocalMatrix * root.transform.localToWorldMatrix).ToArray();
                mesh.RecalculateBounds();
                skinned.sharedMesh = mesh;
                skinned.bones = visual.bones;
                skinned.rootBone = visual.bones[0];
                // Fixed 5-unit bounds centred 1.3 units up, together with updateWhenOffscreen,
                // stop the mesh being culled when animated limbs move outside the mesh's own
                // bounds.
                skinned.localBounds = new Bounds(new Vector3(0f, 1.3f, 0f), new Vector3(5f, 5f, 5f));
                skinned.updateWhenOffscreen = true;

                // Uses the game's deferred standard shader when it can be found, otherwise Unity's
                // Standard shader.
                Material material = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
                material.name = "Neji_" + meshData.name;
                // The packed colour is treated as linear and converted to gamma space.
                material.color = new Color(meshData.color[0], meshData.color[1], meshData.color[2], 1f).gamma;
                if (material.HasProperty("_SpecularStrength"))
                {
                    material.SetFloat("_SpecularStrength", 0.1f);
                }
                if (material.HasProperty("_Cull"))
                {
                    // A _Cull value of 0 turns off back-face culling, so both sides of each face
                    // are drawn.
                    material.SetInt("_Cull", 0);
                }
                // Textured meshes use alpha cutout at a threshold of 0.45 and render queue 2450.
                if (!string.IsNullOrEmpty(meshData.texture))
                {
                    Texture2D texture = new Texture2D(2, 2);
                    texture.LoadImage(File.ReadAllBytes(Path.Combine(Assets, meshData.texture)));
                    material.mainTexture = texture;
                    material.EnableKeyword("CUTOUT");
                    material.EnableKeyword("_ALPHATEST_ON");
                    if (material.HasProperty("_Cutoff"))
                    {
                        material.SetFloat("_Cutoff", 0.45f);
                    }
                    material.renderQueue = 2450;
                }
                // Eye meshes are forced opaque in queue 2000 with depth writes and no emission,
                // which undoes any cutout set above.
                if (meshData.name.Contains("eye_l_") || meshData.name.Contains("eye_r_"))
                {
                    material.DisableKeyword("CUTOUT");
                    material.DisableKeyword("_ALPHATEST_ON");
                    material.DisableKeyword("_ALPHABLEND_ON");
                    material.SetOverrideTag("RenderType", "Opaque");
                    material.renderQueue = 2000;
                    if (material.HasProperty("_ZWrite"))
                    {
                        material.SetInt("_ZWrite", 1);
                    }
                    if (material.HasProperty("_Cutoff"))
                    {
                        material.SetFloat("_Cutoff", 0f);
                    }
                    if (material.HasProperty("_EmissionColor"))
                    {
                        material.SetColor("_EmissionColor", Color.black);
                    }
                }
                skinned.sharedMaterial = material;
                // Passing these to CharacterModel lets the game apply its overlays and shadow
                // casting to the new renderers.
                rendererInfos.Add(new CharacterModel.RendererInfo
                {
                    renderer = skinned,
                    defaultMaterial = material,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false
                });
            }

            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            if (characterModel)
            {
                characterModel.baseRendererInfos = rendererInfos.ToArray();
            }

            // Each packed clip becomes a legacy clip at 30 fps. Looping clips wrap, and the others
            // hold their last frame through ClampForever.
            foreach (ClipData clipData in data.clips)
            {
                AnimationClip clip = new AnimationClip
                {
                    legacy = true,
                    frameRate = 30f,
                    wrapMode = clipData.loop ? WrapMode.Loop : WrapMode.ClampForever
                };
                // The curve path joins bone names from the top of the hierarchy down with "/",
                // relative to the root that holds the Animation.
                for (int boneIndex = 0; boneIndex < visual.bones.Length; boneIndex++)
                {
                    string path = visual.bones[boneIndex].name;
                    int parent = data.bones[boneIndex].parent;
                    while (parent >= 0)
                    {
                        path = data.bones[parent].name + "/" + path;
                        parent = data.bones[parent].parent;
                    }
                    // Each bone gets ten channels: 0–2 for position xyz, 3–6 for rotation xyzw and
                    // 7–9 for scale xyz. For example, channel 5 becomes "localRotation.z".
                    for (int channel = 0; channel < 10; channel++)
                    {
                        string property = channel < 3 ? "localPosition." + "xyz"[channel]
                            : channel < 7 ? "localRotation." + "xyzw"[channel - 3]
                            : "localScale." + "xyz"[channel - 7];
                        Keyframe[] keys = new Keyframe[clipData.frames.Length];
                        for (int frame = 0; frame < keys.Length; frame++)
                        {
                            PoseData pose = clipData.frames[frame].bones[boneIndex];
                            float value = channel < 3 ? pose.p[channel] : channel < 7 ? pose.q[channel - 3] : pose.s[channel - 7];
                            // Frame n is keyed at n/30 seconds, so frame 15 lands at 0.5 s.
                            keys[frame] = new Keyframe(frame / 30f, value);
                        }
                        // Each tangent is set to the per-second slope toward the neighbouring key,
                        // and the ends are flat. For example, values 0 and 0.1 one frame apart
                        // give a slope of 3, so motion between frames stays near linear.
                        for (int k = 0; k < keys.Length; k++)
                        {
                            Keyframe key = keys[k];
                            key.inTangent = k > 0 ? (keys[k].value - keys[k - 1].value) * 30f : 0f;
                            key.outTangent = k + 1 < keys.Length ? (keys[k + 1].value - keys[k].value) * 30f : 0f;
                            keys[k] = key;
                        }
                        clip.SetCurve(path, typeof(Transform), property, new AnimationCurve(keys));
                    }
                }
                // Flips quaternion signs where needed so rotations between keys take the short
                // path.
                clip.EnsureQuaternionContinuity();
                visual.player.AddClip(clip, clipData.name);
            }

            // Start replaces this clip later with Relaxed_Idle or Selection_Idle.
            visual.Play("Combat_Idle");
            watch.Stop();
            Plugin.instance.Log.LogInfo("NEJI_BUILD_MS=" + watch.ElapsedMilliseconds
                + " triangles=" + data.meshes.Sum(m => m.tri.Length / 3)
                + " renderers=" + rendererInfos.Count);
            return visual;
        }

        private void Start()
        {
            player = GetComponent<Animation>();
            CharacterModel characterModel = GetComponentInParent<CharacterModel>();
            body = characterModel ? characterModel.body : null;
            // Clearing current makes the following Play call always start its clip.
            current = null;
            // Selection_Idle is used when no CharacterModel or body is found above this object.
            Play(body ? "Relaxed_Idle" : "Selection_Idle");
            inheritedAnimator = GetComponentInParent<Animator>();
            if (inheritedAnimator)
            {
                // Kept off here and again in every LateUpdate, so the inherited Animator cannot
                // write over the pose.
                inheritedAnimator.enabled = false;
            }
            footsteps = GetComponentInParent<FootstepHandler>();
            ChildLocator locator = GetComponentInParent<ChildLocator>();
            if (locator)
            {
                // Adds NejiFootL and NejiFootR entries for the bones named foot.L and foot.R.
                // Update's FootstepHandler.Footstep calls find the feet by these names.
                List<ChildLocator.NameTransformPair> pairs = locator.transformPairs.ToList();
                foreach (string side in new[] { "L", "R" })
                {
                    Transform foot = GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "foot." + side);
                    if (foot)
                    {
                        pairs.Add(new ChildLocator.NameTransformPair { name = "NejiFoot" + side, transform = foot });
                    }
                }
                locator.transformPairs = pairs.ToArray();
            }
        }

        /// <summary>
        /// Returns silently when the character is dead or the clip is missing. Speed is applied on
        /// every call, even for the current clip, so callers can change the rate each frame. When
        /// switching clips, a ClampForever clip is rewound so it does not resume at its end. A
        /// blend of zero or less switches instantly. A positive hold extends lockUntil; otherwise
        /// lockUntil is left as it was.
        /// </summary>
        public void Play(string name, float speed = 1f, float hold = 0f, bool restart = false,
            float blend = 0.1f)
        {
            if (dead || !player || !player[name])
            {
                return;
            }
            player[name].speed = speed;
            if (current != name | restart)
            {
                if (restart || player[name].wrapMode == WrapMode.ClampForever)
                {
                    player[name].time = 0f;
                }
                if (blend <= 0f)
                {
                    player.Play(name);
                }
                else
                {
                    player.CrossFade(name, blend);
                }
                current = name;
            }
            if (hold > 0f)
            {
                lockUntil = Time.time + hold;
            }
        }

        /// <summary>
        /// Freezes the clip at the given time and samples it at once. The speed stays 0 until
        /// ReleaseSeek sets every state back to speed 1, and after that the next Play call sets its
        /// own speed again.
        /// </summary>
        public void Seek(string clip, float seconds)
        {
            if (dead || !player[clip])
            {
                return;
            }
            if (current != clip)
            {
                player.Play(clip);
                current = clip;
            }
            player[clip].speed = 0f;
            player[clip].time = seconds;
            player.Sample();
        }

        public void ReleaseSeek()
        {
            foreach (AnimationState state in player)
            {
                state.speed = 1f;
            }
        }

        /// <summary>
        /// Resets every lock and override flag and removes any local rotation a skill applied to
        /// the model root.
        /// </summary>
        public void ClearOverride()
        {
            lockUntil = 0f;
            reviewOverride = false;
            skillOverride = false;
            fastFall = false;
            transform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Runs only once. Setting dead blocks Play, Seek and the pose logic in Update from then
        /// on. When RagdollRC.Spawn returns true, no death clip is played. Otherwise the clip
        /// depends on whether the motor is grounded at this moment.
        /// </summary>
        public void BeginDeath()
        {
            if (dead)
            {
                return;
            }
            dead = true;
            deathLanded = false;
            if (!body)
            {
                CharacterModel characterModel = GetComponentInParent<CharacterModel>();
                body = characterModel ? characterModel.body : null;
            }
            if (body && RagdollRC.Spawn(body, this))
            {
                return;
            }
            string clip = body && body.characterMotor && !body.characterMotor.isGrounded ? "Death_Air" : "Death_Ground";
            if (player && player[clip])
            {
                player[clip].speed = 1f;
                player[clip].time = 0f;
                player.CrossFade(clip, 0.08f);
                current = clip;
            }
        }

        private void LateUpdate()
        {
            if (inheritedAnimator)
            {
                inheritedAnimator.enabled = false;
            }
        }

        /// <summary>
        /// On the first frame it snaps the rotation and clears the lock, fast-fall, air and step
        /// state. After that it eases the facing toward the wall's travel direction, with the wall
        /// normal as up, by a factor of 1 - e^(-18·dt). At 60 fps that is about 0.26 of the
        /// remaining angle per frame.
        /// </summary>
        private void WallPose(WallRun wall, CharacterMotor motor)
        {
            if (!wallPose)
            {
                wallPose = true;
                lockUntil = 0f;
                fastFall = false;
                subAir = false;
                lastStep = -1;
                transform.rotation = Quaternion.LookRotation(wall.ViewTravel, wall.ViewNormal);
            }
            // Position is reset to zero and then pushed along the normal so the midpoint of the
            // feet sits 0.1 units out from the contact point. The push is clamped to ±1.2.
            transform.localPosition = Vector3.zero;
            transform.rotation = Quaternion.Slerp(transform.rotation,
                Quaternion.LookRotation(wall.ViewTravel, wall.ViewNormal),
                1f - Mathf.Exp(-Time.deltaTime * 18f));
            if (!footL)
            {
                footL = bones.FirstOrDefault(b => b && b.name == "foot.L");
            }
            if (!footR)
            {
                footR = bones.FirstOrDefault(b => b && b.name == "foot.R");
            }
            if (footL && footR)
            {
                float offset = Vector3.Dot(wall.ViewContact + wall.ViewNormal * 0.1f - (footL.position + footR.position) * 0.5f, wall.ViewNormal);
                transform.position += wall.ViewNormal * Mathf.Clamp(offset, -1.2f, 1.2f);
                WallFootGap = Vector3.Dot((footL.position + footR.position) * 0.5f - wall.ViewContact, wall.ViewNormal);
            }
            // While standing on the wall, Land_Soft is frozen at WallCrouchAt. Setting current to
            // the WallCrouch pseudo-name applies the freeze only once, and any later real clip
            // crossfades out of it.
            if (wall.ViewStanding)
            {
                AnimationState crouch = player["Land_Soft"];
                if (crouch && current != WallCrouch)
                {
                    player.CrossFade("Land_Soft", 0.12f);
                    crouch.speed = 0f;
                    crouch.time = crouch.length * WallCrouchAt;
                    current = WallCrouch;
                }
                else if (!crouch)
                {
                    Play("Combat_Idle");
                }
                lastStep = -1;
                return;
            }
            // Sprint speed is velocity divided by 10.15, clamped to the range 0.35–2. For example,
            // 5 m/s plays at about 0.49.
            Play("Ninja_Sprint", Mathf.Clamp(NejiRemoteMotion.For(body).Velocity.magnitude / 10.15f, 0.35f, 2f));
            AnimationState sprint = player["Ninja_Sprint"];
            if (!sprint || !footsteps)
            {
                return;
            }
            // Counts half-cycles of the sprint clip. For example, time 0.5 on a 0.8 s clip gives
            // step 1. Each change of step is one footfall; even steps use the left foot and odd
            // steps the right.
            int step = Mathf.FloorToInt(sprint.time / (sprint.length * 0.5f));
            if (step != lastStep)
            {
                if (lastStep >= 0)
                {
                    Transform foot = step % 2 == 0 ? footL : footR;
                    string footstepSound = footsteps.baseFootstepString;
                    if (foot && !string.IsNullOrEmpty(footstepSound))
                    {
                        string material = null;
                        // Casts from 0.3 units off the wall back toward it, up to 1 unit, to find
                        // the surface's material switch for the sound. If nothing is hit, the
                        // switch is left unchanged.
                        if (Physics.Raycast(foot.position + wall.ViewNormal * 0.3f, -wall.ViewNormal, out RaycastHit hit, 1f,
                            LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        {
                            SurfaceDef surface = SurfaceDefProvider.GetObjectSurfaceDef(hit.collider, hit.point);
                            if (surface)
                            {
                                material = surface.materialSwitchString;
                            }
                        }
                        if (!string.IsNullOrEmpty(material))
                        {
                            AkSoundEngine.SetSwitch("material", material, body.gameObject);
                        }
                        RoR2.Util.PlaySound(footstepSound, body.gameObject);
                        WallSteps++;
                    }
                }
                lastStep = step;
            }
        }

        private void Update()
        {
            if (!body)
            {
                CharacterModel characterModel = GetComponentInParent<CharacterModel>();
                if (characterModel)
                {
                    body = characterModel.body;
                }
            }
            // An active reviewOverride returns before groundedBefore is updated, so a landing
            // during a review is only noticed on the first frame afterwards.
            if (!body || !body.characterMotor || reviewOverride)
            {
                return;
            }
            CharacterMotor motor = body.characterMotor;
            NejiRemoteMotion motion = NejiRemoteMotion.For(body);
            Vector3 velocity = motion.Velocity;
            bool grounded = motor.isGrounded;
            float vy = velocity.y;
            bool landed = grounded && !groundedBefore;
            bool leftGround = !grounded && groundedBefore;
            groundedBefore = grounded;
            // Grounded tracking above still runs after death; only the choice of pose stops here.
            if (dead)
            {
                return;
            }
            HealthComponent health = body.healthComponent;
            // A fallback: if the body was alive before and health stays at or below zero for more
            // than 2 seconds, the death pose starts. Becoming alive again resets the timer.
            if (!health.alive)
            {
                if (seenAlive && health.health <= 0f)
                {
                    deadFor += Time.deltaTime;
                    if (deadFor > 2f)
                    {
                        BeginDeath();
                    }
                }
                return;
            }
            seenAlive = true;
            deadFor = 0f;
            NejiBody nejiBody = body.GetComponent<NejiBody>();
            // During skills the jump count is still recorded, so jumps made in a skill do not
            // later trigger Additional_Jump.
            if (skillOverride || nejiBody && nejiBody.barrage)
            {
                oldJumps = motion.Jumps;
                if (landed)
                {
                    airMin = 0f;
                }
                return;
            }
            WallRun wall = body.GetComponent<WallRun>();
            if (wall && wall.ViewRunning)
            {
                if (landed)
                {
                    airMin = 0f;
                }
                WallPose(wall, motor);
                return;
            }
            // On the first frame after a wall run, the root offsets and step counter are undone.
            if (wallPose)
            {
                wallPose = false;
                transform.localRotation = Quaternion.identity;
                transform.localPosition = Vector3.zero;
                lastStep = -1;
            }
            // Only jumps beyond the first count here. For example, a count going from 1 to 2 plays
            // Additional_Jump, locked for its full length and restarted with no blend. The first
            // jump is handled by Jump_Takeoff.
            bool extraJump = motion.Jumps > oldJumps && motion.Jumps > 1;
            oldJumps = motion.Jumps;
            if (extraJump)
            {
                Play("Additional_Jump", 1f, player["Additional_Jump"].length, true, 0f);
                lastVy = vy;
                return;
            }
            if (landed)
            {
                fastFall = false;
                lockUntil = 0f;
                subAir = false;
                // A fall whose lowest vertical speed went below -12 lands heavy. For example, -15
                // gives Land_Heavy and -6 gives Land_Soft.
                Play(airMin < -12f ? "Land_Heavy" : "Land_Soft", 1f, 0.12f, true, 0.08f);
                lastVy = 0f;
                airMin = 0f;
                return;
            }
            lastVy = vy;
            if (!grounded)
            {
                airMin = Mathf.Min(airMin, vy);
            }
            if (subPending)
            {
                subPending = false;
                if (grounded)
                {
                    lockUntil = 0f;
                    Play("Land_Soft", 1f, 0.2f, true, 0.05f);
                    return;
                }
                subAir = true;
                airMin = 0f;
            }
            if (subAir)
            {
                if (grounded)
                {
                    subAir = false;
                }
                else
                {
                    // Crossfades once, then holds the pose at its last frame with speed 0 until
                    // the body touches ground.
                    AnimationState airPose = player[SubAirPose];
                    if (airPose && current != SubAirPose)
                    {
                        player.CrossFade(SubAirPose, 0.14f);
                        airPose.time = airPose.length;
                        airPose.speed = 0f;
                        current = SubAirPose;
                    }
                    return;
                }
            }
            // Any planar speed above 0.6 cancels a Rotation_End lock early.
            if (Time.time < lockUntil && current == "Rotation_End")
            {
                if (new Vector2(velocity.x, velocity.z).magnitude > 0.6f)
                {
                    lockUntil = 0f;
                }
            }
            if (Time.time < lockUntil)
            {
                // Sprinting on the ground cuts short a Move_Start or Move_Stop lock, so the sprint
                // clip starts at once.
                if (body.isSprinting && grounded && (current == "Move_Start" || current == "Move_Stop"))
                {
                    lockUntil = 0f;
                }
                else
                {
                    return;
                }
            }
            // Takeoff needs both leaving the ground and upward speed above 0.5. Walking off a
            // ledge falls through to the air poses instead.
            if (leftGround && vy > 0.5f)
            {
                Play("Jump_Takeoff", 1f, 0.23f, true, 0.06f);
                return;
            }
            if (!grounded)
            {
                // When Additional_Jump's lock ends while still in the air, Air_Rise restarts with
                // no blend.
                if (current == "Additional_Jump")
                {
                    Play("Air_Rise", 1f, 0f, true, 0f);
                }
                if (fastFall)
                {
                    if (vy > -5f)
                    {
                        fastFall = false;
                    }
                }
                else if (vy < -8f)
                {
                    fastFall = true;
                }
                // For example, vy = 3 plays Air_Rise and vy = -2 plays Air_Apex. vy = -9 plays
                // Fast_Fall, which stays until vy rises above -5.
                Play(fastFall ? "Fast_Fall" : vy > 0.7f ? "Air_Rise" : "Air_Apex");
                return;
            }
            float planarSpeed = new Vector2(velocity.x, velocity.z).magnitude;
            // On stopping, Move_Stop plays once with a 0.12 s lock. After that the idle clip plays
            // and the step counter is reset.
            if (planarSpeed < 0.15f)
            {
                if (lastGait != null)
                {
                    lastGait = null;
                    Play("Move_Stop", 1f, 0.12f, true, 0.1f);
                    return;
                }
                Play(Time.time < combatUntil ? "Combat_Idle" : "Relaxed_Idle");
                lastStep = -1;
                return;
            }
            // Each gait has a reference speed, and the clip rate is planar speed divided by it,
            // clamped to 0.35–3. For example, running at 7 plays Run at 1.0, and walking at 1
            // plays Walk at about 0.87.
            string gait = body.isSprinting ? "Ninja_Sprint" : planarSpeed < 2f ? "Walk" : "Run";
            float gaitSpeed = gait == "Ninja_Sprint" ? 10.15f : gait == "Run" ? 7f : 1.15f;
            // Velocity is turned into the body's facing frame. When not sprinting, sideways speed
            // above 1.4 times forward speed picks a strafe, and forward speed below -0.4 picks
            // Backward.
            Vector3 local = Quaternion.Inverse(Quaternion.LookRotation(body.characterDirection.forward)) * velocity;
            if (!body.isSprinting && Mathf.Abs(local.x) > Mathf.Abs(local.z) * 1.4f)
            {
                gait = local.x > 0f ? "Strafe_Right" : "Strafe_Left";
                gaitSpeed = 5.69f;
            }
            else if (!body.isSprinting && local.z < -0.4f)
            {
                gait = "Backward";
                gaitSpeed = 5.69f;
            }
            // Move_Start plays only when starting from a standstill without sprinting, and the
            // gait itself takes over once its 0.1 s lock ends.
            if (lastGait == null && !body.isSprinting)
            {
                lastGait = gait;
                Play("Move_Start", 1f, 0.1f, true, 0.1f);
                return;
            }
            lastGait = gait;
            Play(gait, Mathf.Clamp(planarSpeed / gaitSpeed, 0.35f, 3f));
            // Ground footsteps use the same half-cycle count as wall running, but go through
            // FootstepHandler with the foot names added in Start.
            int step = Mathf.FloorToInt(player[gait].time / (player[gait].length * 0.5f));
            if (step != lastStep)
            {
                if (lastStep >= 0 && footsteps)
                {
                    footsteps.Footstep(step % 2 == 0 ? "NejiFootL" : "NejiFootR", null);
                }
                lastStep = step;
            }
        }
    }
}
