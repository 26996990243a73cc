/*
 * Builds a skinned character from a JSON model under the plugin's Assets folder, places it inside
 * the game's existing model object, and drives legacy Animation clips from the body's motor every
 * frame. Build parses the file once and keeps it for all instances. It then removes every existing
 * renderer, creates bone transforms, meshes, materials and clips, and hands the new renderers to
 * CharacterModel. Start finds the body, switches off the inherited Animator and registers both
 * feet with the ChildLocator. Update then picks one clip per frame in priority order, and
 * lockUntil holds short clips until they finish.
 */
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization.Json;
using RoR2;
using UnityEngine;
namespace YoungNeji {
/// <summary>
/// p is a position xyz, q a rotation quaternion xyzw and s a scale xyz, read through V and Q.
/// </summary>
[System.Serializable] public class PoseData { public float[] p, q, s; }
/// <summary>
/// parent indexes this same bones array; a negative value hangs the bone directly under the built
/// root.
/// </summary>
[System.Serializable] public class BoneData { public string name; public int parent; public PoseData rest; }
[System.Serializable] public class MeshData {
    /// <summary>
    /// v and n hold xyz triples and uv holds pairs, one per vertex; bi and bw hold four bone
    /// indices and four weights per vertex; tri holds triangle vertex indices.
    /// </summary>
    public string name, texture; public float[] color, v, n, uv, bw; public int[] bi, tri;
}
/// <summary>
/// bones follows the order of ModelData.bones; Build keys frame f at f/30 seconds.
/// </summary>
[System.Serializable] public class FrameData { public PoseData[] bones; }
[System.Serializable] public class ClipData { public string name; public float duration; public bool loop; public FrameData[] frames; }
[System.Serializable] public class ModelData { public BoneData[] bones; public MeshData[] meshes; public ClipData[] clips; }
public class Visual : MonoBehaviour {
    public static string Assets => Path.Combine(Path.GetDirectoryName(Plugin.instance.Info.Location), "Assets");
    /// <summary>
    /// Filled by the first Build and reused by every later one, so the file is read once.
    /// </summary>
    static ModelData data;
    public static string SubAirPose = "Palms_Stance_Air";
    /// <summary>
    /// Fraction of Land_Soft's length frozen while standing on a wall: 0.30 of a 1-second clip
    /// holds at 0.3 s.
    /// </summary>
    public static float WallCrouchAt = 0.30f;
    public Animation player;
    public string current;
    CharacterBody body;
    public Transform[] bones;
    /// <summary>
    /// Update consumes subPending on its next pass: on the ground it plays Land_Soft, in the air it
    /// sets subAir.
    /// </summary>
    public bool subPending, subAir;
    /// <summary>
    /// Until Time.time passes this value, Update leaves the current clip alone, apart from a few
    /// movement cases.
    /// </summary>
    public float lockUntil;
    public bool reviewOverride, skillOverride;
    /// <summary>
    /// While Time.time is before this value, standing still shows Combat_Idle instead of
    /// Relaxed_Idle.
    /// </summary>
    public float combatUntil;
    bool wallPose, fastFall, dead, deathLanded;
    /// <summary>
    /// airMin keeps the lowest vertical velocity of the current airborne stretch; landing below -12
    /// picks Land_Heavy.
    /// </summary>
    int oldJumps; float lastVy, airMin;
    /// <summary>
    /// lastStep counts half-lengths of the gait clip; -1 makes the next change only record the
    /// step, with no sound.
    /// </summary>
    string lastGait; int lastStep = -1;
    bool groundedBefore = true;
    FootstepHandler footsteps;
    Animator inheritedAnimator;
    Transform footL;
    Transform footR;

    /// <summary>
    /// Distance of the feet midpoint from the wall contact along the wall normal, measured after
    /// the correction.
    /// </summary>
    public float WallFootGap;
    public static int WallSteps;
    /// <summary>
    /// Stored in current while Land_Soft is frozen on a wall, so a later Play of any real clip
    /// counts as a change.
    /// </summary>
    public const string WallCrouch = "WallCrouch";
    static Vector3 V(float[] a) => new Vector3(a[0],a[1],a[2]);
    static Quaternion Q(float[] a) => new Quaternion(a[0],a[1],a[2],a[3]);
    // Mutate the original ModelLocator graph: a replacement parent is invisible to CharacterModel.
    public static Visual Build(GameObject model, float scale) {
        var stopwatch=System.Diagnostics.Stopwatch.StartNew();
        // The stopwatch times the whole build for the log line at the end.
        if (data == null) using (var f = File.OpenRead(Path.Combine(Assets, "Neji.json")))
            data = (ModelData)new DataContractJsonSerializer(typeof(ModelData)).ReadObject(f);

        // Every renderer under the model, inactive ones included, is destroyed at once, so only
        // the renderers built below draw.
        foreach (var h in model.GetComponentsInChildren<Renderer>(true)) GameObject.DestroyImmediate(h);
        var root = new GameObject("YoungNejiSourceModel"); root.transform.SetParent(model.transform,false);
        root.transform.localScale = Vector3.one * scale; root.transform.localPosition = Vector3.zero;
        var v = root.AddComponent<Visual>(); v.player = root.AddComponent<Animation>();
        v.player.cullingType = AnimationCullingType.AlwaysAnimate;
        v.bones = new Transform[data.bones.Length];
        // Bones are created in one pass and parented in a second, so a parent may sit at any
        // index.
        for (int i = 0; i < v.bones.Length; i++) v.bones[i] = new GameObject(data.bones[i].name).transform;
        for (int i = 0; i < v.bones.Length; i++) { var b = data.bones[i]; var t = v.bones[i];
            t.SetParent(b.parent < 0 ? root.transform : v.bones[b.parent], false);
            t.localPosition = V(b.rest.p); t.localRotation = Q(b.rest.q); t.localScale = V(b.rest.s); }
        var infos = new List<CharacterModel.RendererInfo>();
        foreach (var m in data.meshes) {
            var go = new GameObject(m.name); go.transform.SetParent(root.transform,false);
            var r = go.AddComponent<SkinnedMeshRenderer>();
            // 32-bit indices let a mesh have more than 65535 vertices.
            var mesh = new Mesh { name = "Neji_" + m.name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            // The vertex count comes from the position array: 300 floats give 100 vertices, which
            // needs 300 normal floats, 200 uv floats and 400 entries each in bi and bw.
            int n = m.v.Length / 3; var vt = new Vector3[n]; var nm = new Vector3[n]; var uv = new Vector2[n]; var bw = new BoneWeight[n];
            for (int i = 0; i < n; i++) {
                vt[i] = new Vector3(m.v[i*3],m.v[i*3+1],m.v[i*3+2]);
                nm[i] = new Vector3(m.n[i*3],m.n[i*3+1],m.n[i*3+2]); uv[i] = new Vector2(m.uv[i*2],m.uv[i*2+1]);
                bw[i] = new BoneWeight { boneIndex0=m.bi[i*4],boneIndex1=m.bi[i*4+1],boneIndex2=m.bi[i*4+2],boneIndex3=m.bi[i*4+3],
                    weight0=m.bw[i*4],weight1=m.bw[i*4+1],weight2=m.bw[i*4+2],weight3=m.bw[i*4+3] };
            }
            mesh.vertices=vt; mesh.normals=nm; mesh.uv=uv; mesh.triangles=m.tri;
            // Bind poses are taken from the rest pose just applied, so the rest pose leaves the
            // mesh undeformed.
            mesh.boneWeights=bw; mesh.bindposes=v.bones.Select(b=>b.worldToLocalMatrix*root.transform.localToWorldMatrix).ToArray();
            mesh.RecalculateBounds();
            // Fixed bounds and off-screen updates keep the animated mesh from being culled when
            // its real extent leaves the computed box.
            r.sharedMesh=mesh; r.bones=v.bones; r.rootBone=v.bones[0]; r.localBounds=new Bounds(new Vector3(0,1.3f,0),new Vector3(5,5,5)); r.updateWhenOffscreen=true;
            // Falls back to Unity's Standard shader when the game's deferred shader is not found.
            var mat = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
            mat.name="Neji_"+m.name; mat.color=new Color(m.color[0],m.color[1],m.color[2],1).gamma;
            if (mat.HasProperty("_SpecularStrength")) mat.SetFloat("_SpecularStrength",.1f);
            // A cull mode of 0 turns face culling off, so both sides of each face are drawn.
            if (mat.HasProperty("_Cull")) mat.SetInt("_Cull",0);
            // A textured mesh uses alpha cutout at 0.45 and the 2450 render queue.
            if (!string.IsNullOrEmpty(m.texture)) {
                var t=new Texture2D(2,2); ImageConversion.LoadImage(t,File.ReadAllBytes(Path.Combine(Assets,m.texture)));
                mat.mainTexture=t; mat.EnableKeyword("CUTOUT"); mat.EnableKeyword("_ALPHATEST_ON");
                if (mat.HasProperty("_Cutoff")) mat.SetFloat("_Cutoff",.45f); mat.renderQueue=2450; }
            // Eye meshes are forced back to opaque in the 2000 queue, which also undoes any cutout
            // set just above.
            if (m.name.Contains("eye_l_") || m.name.Contains("eye_r_")) { mat.DisableKeyword("CUTOUT"); mat.DisableKeyword("_ALPHATEST_ON"); mat.DisableKeyword("_ALPHABLEND_ON"); mat.SetOverrideTag("RenderType","Opaque"); mat.renderQueue=2000; if(mat.HasProperty("_ZWrite")) mat.SetInt("_ZWrite",1); if(mat.HasProperty("_Cutoff")) mat.SetFloat("_Cutoff",0f); if(mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor",Color.black); }
            r.sharedMaterial = mat;
            infos.Add(new CharacterModel.RendererInfo { renderer=r, defaultMaterial=mat,
                defaultShadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On, ignoreOverlays=false });
        }
        // CharacterModel's renderer list is replaced with the new renderers, so the game's model
        // code applies its materials and overlays to them.
        var cm = model.GetComponent<CharacterModel>(); if(cm) cm.baseRendererInfos=infos.ToArray();
        foreach (var cd in data.clips) {
            // The Animation component plays legacy clips only. Looping clips repeat, and the
            // others hold their last frame.
            var clip = new AnimationClip { legacy=true, frameRate=30, wrapMode=cd.loop?WrapMode.Loop:WrapMode.ClampForever };
            for (int b=0;b<v.bones.Length;b++) {
                // The curve path runs from the root's child down to the bone, for example
                // A/B/foot.L for foot.L under B under A, relative to the Animation's object.
                string path = v.bones[b].name; for (int p=data.bones[b].parent;p>=0;p=data.bones[p].parent) path=data.bones[p].name+"/"+path;
                // Ten channels per bone: 0 to 2 position, 3 to 6 rotation, 7 to 9 scale.
                for (int c=0;c<10;c++) {
                    string track = c < 3 ? "localPosition."+"xyz"[c] :
                        c < 7 ? "localRotation."+"xyzw"[c-3] : "localScale."+"xyz"[c-7];
                    var ks = new Keyframe[cd.frames.Length];
                    for (int f=0;f<ks.Length;f++) { var pd=cd.frames[f].bones[b];
                        float val = c < 3 ? pd.p[c] : c < 7 ? pd.q[c-3] : pd.s[c-7]; ks[f]=new Keyframe(f/30f,val); }
                    for (int f=0;f<ks.Length;f++) { var k=ks[f];
                        // Tangents are the slope to the neighbouring key in units per second
                        // (difference times 30), which gives straight segments; the first and last
                        // keys are flat.
                        k.inTangent = f>0?(ks[f].value-ks[f-1].value)*30f:0;
                        k.outTangent = f+1<ks.Length?(ks[f+1].value-ks[f].value)*30f:0; ks[f]=k; }
                    clip.SetCurve(path, typeof(Transform), track, new AnimationCurve(ks));
                }
            }
            // Quaternion signs are made consistent so rotation curves do not blend the long way
            // round.
            clip.EnsureQuaternionContinuity(); v.player.AddClip(clip, cd.name);
        }
        v.Play("Combat_Idle");
        stopwatch.Stop();
        Plugin.instance.Log.LogInfo("NEJI_BUILD_MS="+stopwatch.ElapsedMilliseconds+" triangles="+data.meshes.Sum(m=>m.tri.Length/3)+" renderers="+infos.Count);
        return v;
    }
    void Start() {
        player = GetComponent<Animation>();
        var cm = GetComponentInParent<CharacterModel>();
        body = cm ? cm.body : null;
        // current is cleared so the next Play counts as a change of clip and starts it.
        current = null;
        // With no body, the selection-screen idle is used.
        Play(body ? "Relaxed_Idle" : "Selection_Idle");
        inheritedAnimator = GetComponentInParent<Animator>();
        // Disabled here and again in every LateUpdate, so the inherited Animator stays off even if
        // something turns it back on.
        if (inheritedAnimator) inheritedAnimator.enabled = false;
        footsteps = GetComponentInParent<FootstepHandler>();
        var locator = GetComponentInParent<ChildLocator>();
        // The foot transforms are added as NejiFootL and NejiFootR, the names Update passes to
        // FootstepHandler.
        if (locator) { var pairs=locator.transformPairs.ToList();
            foreach (var side in new[] { "L","R" }) { var foot=GetComponentsInChildren<Transform>().FirstOrDefault(t=>t.name=="foot."+side);
                if (foot) pairs.Add(new ChildLocator.NameTransformPair { name="NejiFoot"+side, transform=foot }); }
            locator.transformPairs=pairs.ToArray();
        }
    }
    /// <summary>
    /// Calling again with the same clip only updates speed and hold. A switch rewinds ClampForever
    /// clips, restart always rewinds, and a blend of 0 or less cuts at once. Nothing happens after
    /// death or when the clip is missing.
    /// </summary>
    public void Play(string name, float speed = 1, float hold = 0, bool restart = false, float blend = .10f) {
        if (dead || !player || !player[name]) return;
        player[name].speed = speed;
        if (current != name | restart) {
            if (restart || player[name].wrapMode==WrapMode.ClampForever) player[name].time=0;
            if (blend <= 0) player.Play(name); else player.CrossFade(name, blend);
            current = name;
        }
        if (hold > 0) lockUntil = Time.time + hold;
    }
    /// <summary>
    /// Freezes the clip at the given time and samples it at once, so the pose shows on this frame.
    /// </summary>
    public void Seek(string clip, float seconds) {
        if (dead || !player[clip]) return;
        if (current != clip) { player.Play(clip); current = clip; }
        player[clip].speed = 0; player[clip].time = seconds; player.Sample();
    }
    /// <summary>
    /// Every state's speed goes back to 1, not just the seeked clip's.
    /// </summary>
    public void ReleaseSeek() { foreach(AnimationState a in player) a.speed=1; }
    public void ClearOverride() { lockUntil=0; reviewOverride=false; skillOverride=false; fastFall=false;
        transform.localRotation=Quaternion.identity; }
    /// <summary>
    /// Runs only once; after it, Play and Seek do nothing.
    /// </summary>
    public void BeginDeath() {
        if (dead) return; dead=true; deathLanded=false;
        if (!body) { var cm=GetComponentInParent<CharacterModel>(); body=cm?cm.body:null; }
        if (body) RagdollRC.Spawn(body, this);
    }
    void LateUpdate() { if (inheritedAnimator) inheritedAnimator.enabled = false; }
    /// <summary>
    /// Turns the model so forward follows the travel direction and up follows the wall normal. The
    /// rotation eases with factor 1-exp(-18·dt): at 60 fps that closes about 26% of the remaining
    /// angle each frame.
    /// </summary>
    void WallPose(WallRun wall, CharacterMotor m) {
        if (!wallPose) {
            wallPose=true; lockUntil=0; fastFall=false; subAir=false; lastStep=-1;
            transform.rotation=Quaternion.LookRotation(wall.TravelDirection, wall.Normal);
        }
        transform.localPosition=Vector3.zero;
        transform.rotation=Quaternion.Slerp(transform.rotation,
            Quaternion.LookRotation(wall.TravelDirection, wall.Normal),
            1f-Mathf.Exp(-Time.deltaTime*18f));
        if (!footL) footL=bones.FirstOrDefault(b=>b && b.name=="foot.L");
        if (!footR) footR=bones.FirstOrDefault(b=>b && b.name=="foot.R");
        if (footL && footR) {
            // Moves the model along the normal so the feet midpoint sits 0.10 off the contact
            // point, by at most 1.2 per frame.
            float gap=Vector3.Dot(wall.ContactPoint+wall.Normal*0.10f-(footL.position+footR.position)*0.5f, wall.Normal);
            transform.position += wall.Normal*Mathf.Clamp(gap,-1.2f,1.2f);
            WallFootGap=Vector3.Dot((footL.position+footR.position)*0.5f-wall.ContactPoint,wall.Normal);
        }
        // Standing freezes Land_Soft at WallCrouchAt once, or plays Combat_Idle if that clip is
        // missing; lastStep is reset and the method returns either way.
        if (wall.Standing) {
            var crouch=player["Land_Soft"];
            if (crouch && current!=WallCrouch) { player.CrossFade("Land_Soft",.12f); crouch.speed=0; crouch.time=crouch.length*WallCrouchAt; current=WallCrouch; }
            else if(!crouch) Play("Combat_Idle"); lastStep=-1; return;
        }
        // Playback speed is velocity over 10.15, clamped to 0.35–2: at 5.075 the clip plays at
        // half speed.
        Play("Ninja_Sprint", Mathf.Clamp(m.velocity.magnitude/10.15f,.35f,2));
        var state=player["Ninja_Sprint"];
        if (!state || !footsteps) return;
        // A step is half the sprint clip's length; the even-numbered steps sound the left foot and
        // the odd ones the right.
        int step=Mathf.FloorToInt(state.time/(state.length*.5f));
        if (step!=lastStep) {
            if (lastStep>=0) {
                var foot=(step%2==0)?footL:footR; var footstep=footsteps.baseFootstepString;
                if (foot && !string.IsNullOrEmpty(footstep)) {
                    string surface=null;
                    // A ray from 0.30 off the wall, 1 unit back toward it, finds the surface so
                    // the Wwise material switch matches the footstep.
                    if (UnityEngine.Physics.Raycast(foot.position+wall.Normal*.30f,-wall.Normal,out var surfaceHit,1f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)) {
                        var surfaceDef=SurfaceDefProvider.GetObjectSurfaceDef(surfaceHit.collider,surfaceHit.point);
                        if (surfaceDef) surface=surfaceDef.materialSwitchString;
                    }
                    if (!string.IsNullOrEmpty(surface)) AkSoundEngine.SetSwitch("material",surface,body.gameObject);
                    Util.PlaySound(footstep,body.gameObject); WallSteps++;
                }
            }
            lastStep=step;
        }
    }
    void Update() {
        if (!body) { var cm=GetComponentInParent<CharacterModel>(); if(cm) body=cm.body; }
        if (!body || !body.characterMotor || reviewOverride) return;
        var m = body.characterMotor;
        bool grounded = m.isGrounded;
        float vy = m.velocity.y;
        // Ground edges are taken before any early return, so groundedBefore stays current through
        // deaths, skills and wall runs.
        bool landed = grounded && !groundedBefore;
        bool leftGround = !grounded && groundedBefore;
        groundedBefore = grounded;
        if (dead || !body.healthComponent.alive) { if(!dead) BeginDeath(); return; }
        // oldJumps keeps up during the special, so jumps made then are not replayed afterwards as
        // additional jumps.
        if (skillOverride || body.GetComponent<NejiBody>()&&body.GetComponent<NejiBody>().barrage) { oldJumps=m.jumpCount; if (landed) airMin=0; return; } // The special owns the model.
        var wall = body.GetComponent<WallRun>();
        if (wall && wall.Running) { if (landed) airMin=0; WallPose(wall,m); return; }
        // Leaving the wall resets the offset and tilt the wall pose put on the model.
        if (wallPose) { wallPose=false; transform.localRotation=Quaternion.identity; transform.localPosition=Vector3.zero; lastStep=-1; }
        // Only jumps after the first count, since the first jump is handled as leaving the ground
        // with upward speed.
        bool jumped = m.jumpCount > oldJumps && m.jumpCount>1;
        oldJumps = m.jumpCount;
        // The hold equals the clip's length, so the whole extra-jump clip plays before anything
        // replaces it.
        if (jumped) { Play("Additional_Jump", 1, player["Additional_Jump"].length, true, 0); lastVy=vy; return; }
        if (landed) {
            fastFall=false; lockUntil=0; subAir=false;
            Play(airMin < -12f ? "Land_Heavy" : "Land_Soft", 1, .12f, true, .08f); lastVy=0; airMin=0; return;
        }
        lastVy=vy;
        if (!grounded) airMin=Mathf.Min(airMin,vy);
        // On the ground, a substitution plays a short rewound Land_Soft. In the air, the model
        // holds SubAirPose until it lands.
        if (subPending) {
            subPending=false;
            if (grounded) { lockUntil=0; Play("Land_Soft", 1, .2f, true, .05f); return; }
            subAir=true; airMin=0;
        }
        if (subAir) {
            if (grounded) subAir=false;
            else {
                var pose=player[SubAirPose];
                // The pose is set to its last frame and frozen there.
                if (pose && current!=SubAirPose) { player.CrossFade(SubAirPose,.14f); pose.time=pose.length; pose.speed=0; current=SubAirPose; }
                return;
            }
        }
        // A Rotation_End lock ends early once horizontal speed passes 0.6.
        if (Time.time < lockUntil && current=="Rotation_End") {
            if (new Vector2(m.velocity.x,m.velocity.z).magnitude>.6f) lockUntil=0;
        }
        if (Time.time < lockUntil) {
            // Sprinting on the ground cuts short a Move_Start or Move_Stop lock; any other lock
            // makes Update wait.
            if (body.isSprinting && grounded && (current=="Move_Start"||current=="Move_Stop")) lockUntil=0;
            else return;
        }
        if(leftGround && vy>.5f) { Play("Jump_Takeoff", 1, .23f, true, .06f); return; }
        if (!grounded) {
            if (current=="Additional_Jump") Play("Air_Rise",1,0,true,0); // No handoff clip, so begin rising.
            // Fast fall starts below -8 and ends only above -5, so at -6 the current air clip
            // stays and does not flicker.
            if (fastFall) { if (vy>-5) fastFall=false; } else if (vy<-8) fastFall=true;
            Play(fastFall ? "Fast_Fall" : vy>.7f ? "Air_Rise" : "Air_Apex", 1, 0, false, .10f); return;
        }
        float speed = new Vector2(m.velocity.x,m.velocity.z).magnitude;
        // The first still frame after moving plays Move_Stop, held for 0.12 s; the frames after it
        // show the idle.
        if (speed < .15f) { if (lastGait!=null) { lastGait=null; Play("Move_Stop",1,.12f,true,.10f); } else { Play(Time.time<combatUntil?"Combat_Idle":"Relaxed_Idle"); lastStep=-1; } return; }
        // top is the speed at which the gait clip plays at normal rate: Run at 3.5 plays at 0.5.
        string clip; float top;
        if (body.isSprinting) { clip="Ninja_Sprint"; top = 10.15f; }
        else if (speed<2f) { clip="Walk"; top=1.15f; } else { clip="Run"; top=7; }
        // The velocity is rotated into the body's facing frame, so x is sideways and z is forward.
        var local = Quaternion.Inverse(Quaternion.LookRotation(body.characterDirection.forward))*m.velocity;
        // Sideways motion wins when it is more than 1.4 times the forward part: local (3, 0, 2)
        // gives 3 > 2.8, so Strafe_Right.
        if (!body.isSprinting && Mathf.Abs(local.x)>Mathf.Abs(local.z)*1.4f) { clip=local.x>0?"Strafe_Right":"Strafe_Left"; top=5.69f; }
        else if (!body.isSprinting && local.z<-.4f) { clip="Backward"; top=5.69f; }
        // Only the stationary-to-forward transition has a dedicated takeoff clip.
        if (lastGait==null && !body.isSprinting) { lastGait=clip; Play("Move_Start",1,.10f,true,.10f); return; } // returning to a sprint is not a new takeoff
        lastGait=clip;
        Play(clip, Mathf.Clamp(speed/top,.35f,3), 0, false, .10f);
        // Each new half-length of the gait clip sends a footstep to the locator foot matching its
        // parity.
        int step = Mathf.FloorToInt(player[clip].time/(player[clip].length*.5f));
        if (step != lastStep) { if (lastStep >= 0 && footsteps) footsteps.Footstep((step%2==0)?"NejiFootL":"NejiFootR",null); lastStep = step; }
    }
}
}
