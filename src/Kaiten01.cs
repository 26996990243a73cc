/*
 * Draws the spin effect around a character. Kaiten01 builds five spinning mesh layers, a core
 * disc, an entry flash, a shock ring and two particle systems once in Start, then sets their
 * scale, rotation and tint every LateUpdate from the time since birth and, after Release, the time
 * since ending. Release stamps the end time; the collapse then plays for 0.30 s before the object
 * destroys itself. While grounded it keeps a Gouge01 scorch under the body, handing each one off
 * with Leave so it fades alone. The static live list lets Reflect find the nearest active wheel,
 * and Ripple01 is a self-timing disc that grows and fades over 0.26 s.
 */
using System.Collections.Generic;
using System.Diagnostics;
using RoR2;
using UnityEngine;
using Vfx = YoungNeji.StormFx;

namespace YoungNeji {
  /// Rotating chakra volume shown around the body while the spin carries it,
  /// then blown outward briefly when it is released.
  public class Kaiten01 : MonoBehaviour {
    /// <summary>
    /// When warm is true the instance stays out of live, skips glow, camera pull, shake and gouge,
    /// and draws its layers, flash and ring at zero alpha, so it only primes the meshes and
    /// particle systems.
    /// </summary>
    public CharacterBody body; public bool warm;
    /// Horizontal and vertical radii in metres — wider than it is tall, so the
    /// blades spread out rather than stacking.
    public const float RH = 2.05f, RV = 1.75f;
    Layer[] layers; Wind02 wind;
    Transform core, ring, flash;
    MeshRenderer coreR, ringR, flashR;
    ParticleSystem dust, chips;
    /// <summary>
    /// ending stays -1 while carrying; Visible, Envelope and LateNow all branch on its sign.
    /// nextDust is the earliest time for the next grounded puff.
    /// </summary>
    float born, ending = -1, nextDust;
    bool grounded;
    /// <summary>
    /// Counts consecutive frames with a ground hit; grounded needs at least two.
    /// </summary>
    int groundFrames;
    Vector3 groundPoint;
    Gouge01 gouge;
    ChakraBody01 glow;
    /// <summary>
    /// Returned by CameraPull01.Add and handed back to Remove; stays null for warm instances.
    /// </summary>
    object cameraHandle;

    /// <summary>
    /// dirs holds the layer mesh's vertex positions, read once and reused by Shade; colors is a
    /// buffer rewritten and pushed into the mesh every frame.
    /// </summary>
    class Layer {
      public Transform t; public Mesh mesh; public MeshRenderer r;
      public float speed, alpha, scale, wob;
      public Vector3[] dirs;
      public Color[] colors;
      public bool cloud;
    }

    // Visible from the first frame: no pop-in. The body is hidden while this
    // carries it, so the wheel must look finished when it appears.
    public bool Visible { get { return ending < 0; } }

    // It reads "live" for the whole carry — whenever the body genuinely
    // cannot fire again, not only within a fixed timeout. That is what lets
    // the end come the instant the body is back rather than seconds after it.
    public static readonly List<Kaiten01> live = new List<Kaiten01>();

    /// <summary>
    /// The finally block closes the profiling sample even if StartNow throws.
    /// </summary>
    void Start() { Stopwatch w = Prof01.Start(); try { StartNow(); } finally { Prof01.End("kaiten.start", w); } }
    void StartNow() {
      YoungNeji.StormFx.Prepare();
      born = Time.time;
      // Warm instances never enter live, so Reflect can never pick them.
      if (!warm) live.Add(this);
      // Five ellipsoid layers at different spin speeds, radius in XZ.
      layers = new Layer[5];
      // Spin speeds in degrees per second, all the same sign and growing per index; alpha falls
      // per index, so later layers spin faster and fainter.
      float[] sp = { -900, -1250, -1650, -1950, -2350 };
      float[] al = { 0.66f, 0.58f, 0.50f, 0.36f, 0.26f };
      // The ground-scaled wheel covers a long belt. Slightly muting the tall/
      // small layers softens the upper busy edge before its outer limb.
      float[] vs = { 1.00f, 0.94f, 0.87f, 1.02f, 0.90f };
      for (int i = 0; i < layers.Length; i++) {
        // Indices 0 to 2 are cloud shells with their own per-index meshes; 3 and 4 are streak
        // spheres.
        bool cloud = i < 3;
        Layer l = new Layer { speed=sp[i], alpha=al[i], scale=vs[i], wob=Random.value*6f, cloud=cloud };
        // Each layer gets its own mesh copy because Shade writes vertex colours into it; OnDestroy
        // destroys these copies.
        l.mesh = Object.Instantiate(cloud ? Fix1.shellMesh[i] : Fix1.streakSphere);
        l.t = Vfx.Part(transform, (cloud?"Kaiten chakra cloud shell ":"Kaiten fat streak layer ")+i, l.mesh,cloud?Fix1.shellMat:Vfx.sphereMat);
        l.r = l.t.GetComponent<MeshRenderer>();
        l.dirs = l.mesh.vertices;
        l.colors = new Color[l.dirs.Length];
        layers[i] = l;
        l.t.localRotation = Quaternion.Euler(0, i * 117, 0);
      }
      wind = new Wind02(transform);
      // core is close enough to the entire apparatus to remain the neutral
      // facing reference even with the volume widened.
      core = Vfx.Part(transform, "Kaiten white-hot core", YoungNeji.StormFx.disc, YoungNeji.StormFx.coreMat);
      coreR = core.GetComponent<MeshRenderer>();
      flash = Vfx.Part(transform, "Kaiten entry flash", YoungNeji.StormFx.disc, YoungNeji.StormFx.coreMat);
      flashR = flash.GetComponent<MeshRenderer>();
      ring = Vfx.Part(transform, "Kaiten shock ring", YoungNeji.StormFx.burst, YoungNeji.StormFx.burstMat);
      ringR = ring.GetComponent<MeshRenderer>();

      dust = Vfx.Particles(transform,"Kaiten dust skirt",Fix1.softDustMat,140,false);
      var dm = dust.main;
      dm.startLifetime = new ParticleSystem.MinMaxCurve(0.45f,0.75f);
      dm.startSize = new ParticleSystem.MinMaxCurve(0.45f,0.85f);
      dm.startRotation = new ParticleSystem.MinMaxCurve(-0.35f,0.35f);
      // Dust arrives with a tiny dark edge, holds, then washes outward with a
      // broad low-contrast lift instead of becoming hard rings at its boundary.
      var col = dust.colorOverLifetime; col.enabled=true;
      var g = new Gradient();
      g.SetKeys(new[]{
        new GradientColorKey(Color.white,0), new GradientColorKey(Color.white,1)
      }, new[]{
        new GradientAlphaKey(0,0),new GradientAlphaKey(1,0.15f),
        new GradientAlphaKey(0.45f,0.6f),new GradientAlphaKey(0,1)
      });
      col.color = g;
      var sz = dust.sizeOverLifetime; sz.enabled = true;
      // Particles grow from 0.55 to 1.6 times their start size over their lifetime.
      sz.size = new ParticleSystem.MinMaxCurve(1,
        AnimationCurve.EaseInOut(0,.55f,1,1.6f));
      // A 1.2 limit with 0.08 dampening bleeds off the fast emit speeds gradually instead of
      // clamping them at once.
      var lim = dust.limitVelocityOverLifetime; lim.enabled=true; lim.limit=1.2f; lim.dampen=.08f;

      chips = Vfx.Particles(transform,"Kaiten debris chips",Vfx.chipMat,96,false);
      var cm = chips.main;
      cm.startLifetime = new ParticleSystem.MinMaxCurve(0.30f,0.55f);
      cm.startSize = new ParticleSystem.MinMaxCurve(0.07f,0.16f);
      // Gravity 2.2 drops the chips back quickly after their upward throw.
      cm.gravityModifier = new ParticleSystem.MinMaxCurve(2.2f);
      cm.startRotation = new ParticleSystem.MinMaxCurve(0,6.28f);

      glow = warm ? null : ChakraBody01.For(body);
      if (glow) glow.Want(this, new Color(0.20f,0.42f,0.8f,0.6f), true);
      if (!warm) cameraHandle = CameraPull01.Add(body, 1.38f, 0.7f, false);
      // The catch lets setup still reach LateNow if creating the shake fails.
      if (!warm && body && Util.HasEffectiveAuthority(body.gameObject))
        try {
          // Authoritative on the carrier only (remote ones run warm and would
          // shake the wrong machine).
          ShakeEmitter.CreateSimpleShakeEmitter(body.corePosition,
            new Wave { amplitude = 0.45f, frequency = 22f, cycleOffset = 0 },
            0.18f, 6f, true);
        } catch {}
      // One update right away, so the first rendered frame already has its scales and tints.
      LateNow();
    }

    /// The engine has resumed: it ends, and the skill has put away its last
    /// prop. The length here is the whole legibility contract.
    public void Release() {
      // Repeat calls return here, so the glow drop, camera release and exit dust happen once.
      if (ending >= 0) return;
      ending = Time.time;
      if (glow) glow.Drop(this);
      CameraPull01.Remove(body, cameraHandle, 0.5f);
      cameraHandle = null;
      // The exit burst is 22 motes with a 6 m reach, against 2 motes and 4.2 m for each steady
      // puff.
      if (grounded) EmitDust(22, 1.3f, 6f);
      if (gouge) gouge.Leave();
    }

    // The carrier is visible before the authored wheel. A short entry ease
    // makes the appearance soft; physical collapse then follows Visible.
    float Envelope(float age) {
      // Entry eases from 0.3 to 1 over 0.12 s; at age 0.06 SmoothStep gives 0.5, so 0.65. After
      // release the wheel swells to 1.1 in 0.07 s, then to 1.28 over 0.20 s; at cut 0.17 that is
      // 1.19, and Lerp clamps it at 1.28 afterwards.
      if (ending < 0) {
        return age < 0.12f
          ? Mathf.Lerp(0.3f,1f,Mathf.SmoothStep(0,1,age/.12f))
          : 1f;
      }
      float e = Time.time - ending;
      return e < 0.07f
        ? Mathf.Lerp(1f,1.1f,e/0.07f)
        : Mathf.Lerp(1.1f,1.28f,(e-0.07f)/0.20f);
    }
    bool firstLate = true;
    /// <summary>
    /// Only the first LateUpdate is timed; later frames pass a null stopwatch to End.
    /// </summary>
    void LateUpdate() { Stopwatch w = firstLate ? Prof01.Start() : null; firstLate = false; try { LateNow(); } finally { Prof01.End("kaiten.late1", w); } }
    void LateNow() {
      // cut is the time since Release and is zero while carrying.
      float age = Time.time - born, cut = ending < 0 ? 0f : Time.time - ending;
      // phys is the opacity factor: it ramps to 1 over the first 0.10 s, and after release holds 1
      // until 0.05 s, then reaches 0 at 0.27 s (cut 0.16 gives 0.5). It is always 0 when warm.
      float phys = warm ? 0f : (ending < 0 ? Mathf.Clamp01(age/.10f)
                                           : Mathf.Clamp01(1f-(cut-.05f)/.22f));
      // Destroyed at 0.30 s after release, just after phys has reached zero.
      if (ending >= 0 && cut > 0.30f) { Destroy(gameObject); return; }

      float env = Envelope(age);
      // Brightness boost: 1.5 for the first 0.08 s after release, 1.25 for the first 0.12 s of the
      // carry, else 1.
      float flare = ending >= 0 && cut < 0.08f ? 1.50f
                  : age < 0.12f ? 1.25f : 1.0f;

      Camera cam = Vfx.View();
      // A display-class local body still has authoritative motor movement.
      // Holding a single contact for a couple of frames avoids flickering the
      // ground geometry on rough/stairs surfaces during the releasing lift.
      if (!warm && body && body.characterMotor && body.characterMotor.isGrounded
          && Physics.Raycast(body.footPosition+Vector3.up*0.3f,Vector3.down,
              out RaycastHit hit,.75f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)) {
        groundFrames++; groundPoint = hit.point;
      }
      else { groundFrames = 0; }
      grounded = groundFrames >= 2;
      if (ending<0 && body && !warm) {
        if (grounded) {
          // A new scour starts when there is none or the contact has moved 1.4 m or more from its
          // centre; the old one is left to fade.
          if (!gouge || !gouge.Near(groundPoint)) { if (gouge) gouge.Leave(); gouge=Gouge01.Create(groundPoint); }
        } else if (gouge) { gouge.Leave(); gouge=null; }
      }
      foreach (var l in layers) {
        // Each layer is the RH by RV ellipsoid times its own scale and the envelope.
        l.t.localScale = new Vector3(RH,RV,RH) * l.scale * env;
        // A tilt of up to 4 degrees on X and Z, phased by wob, wraps the spin about Y so the
        // layers do not move in lockstep.
        l.t.localRotation = Quaternion.Euler(Mathf.Sin(age*2.3f+l.wob)*4, 0,
                                             Mathf.Cos(age*1.7f+l.wob)*4)
                          * Quaternion.Euler(0, age*l.speed, 0);
      }
      for (int i=0,n=layers.Length;i<n;i++) { var l=layers[i];
        // Cloud shells get a white tint scaled by flare, since Shade supplies their hue through
        // vertex colours; streak layers get a fixed blue. Both take their alpha from phys.
        Vfx.Tint(l.r, l.cloud
          ? new Color(flare,flare,flare,l.alpha*phys)
          : new Color(0.42f*flare,0.69f*flare,0.90f*flare,
                      l.alpha*phys));
      }
      wind.Update(warm?null:cam, new Vector3(RH,RV,RH)*env,
                  phys, ending<0, warm);

      // Turns the discs toward the camera with an extra 90 degrees about Y; identity when there is
      // no camera.
      Quaternion face = cam ? Quaternion.LookRotation(cam.transform.position-transform.position)*Quaternion.Euler(0,90,0) : Quaternion.identity;
      core.rotation = face;
      core.localScale = Vector3.one * (0.95f+0.06f*Mathf.Sin(age*31f)) * env;
      Vfx.Tint(coreR, new Color(0.5f,0.85f,1f,0.22f*phys*flare));

      // Warm instances emit a single dust mote and chip early so the particle
      // systems are already primed.
      if (warm && age < 0.05f) { EmitDust(1,0,0); EmitChips(1); }
      // Entry marks the moment the body goes transparent. Leaving/despawn
      // remains separate: this is legibility, not a gameplay ability queue.
      float ek = warm ? 0 : (ending < 0 ? Mathf.Clamp01(1-age/.16f)
                                        : Mathf.Clamp01(1-cut/.14f));
      flash.rotation = face;
      flash.localScale = Vector3.one * (ending<0 ? 0.9f+age*9f : 1.4f+cut*7f);
      Vfx.Tint(flashR, new Color(1,1,1, ek));

      // rk is ring progress over 0.30 s on entry and 0.28 s on release. The renderer is off once
      // rk reaches 1, and since cut restarts at zero the ring plays again on release.
      float rk = (ending<0 ? age/0.30f : cut/0.28f); bool rv = rk<1;
      ringR.enabled = rv;
      if (rv) {
        ring.localRotation = Quaternion.Euler(90, age*200, 0);
        ring.localPosition = ending<0 ? Vector3.zero : Vector3.down*0.2f;
        // Ease-out 1-(1-rk)^2: at rk 0.5 that is 0.75, so the entry ring scale is 1.1+0.75*2.795,
        // about 3.20.
        ring.localScale = Vector3.one * Mathf.Lerp(1.1f, ending<0?3.895f:4.305f,1-Mathf.Pow(1-rk,2));
        Vfx.Tint(ringR, new Color(0.85f,0.97f,1f, (1-rk)*0.95f*(warm?0:1)));
      }

      // About 22 puffs a second while carrying and grounded, each two dust motes and one chip.
      if (ending<0 && grounded && Time.time>=nextDust) {
        nextDust=Time.time+0.045f; EmitDust(2,1,4.2f); EmitChips(1);
      }

      Shade(cam);
    }

    /// <summary>
    /// Motes start on a ring at 0.9 times RH around groundPoint. Outward speed runs from 1 to
    /// reach-RH+0.6 (1 to 2.75 m/s for a 4.2 reach), plus a 2 to 4.5 tangential swirl; a speedScale
    /// of 0 leaves them still, as in priming.
    /// </summary>
    void EmitDust(int n, float speedScale, float reach) {
      var ep = default(ParticleSystem.EmitParams);
      var c = Vfx.View();
      Vector3 awayCam = c ? Vector3.ProjectOnPlane(c.transform.position-groundPoint, Vector3.up).normalized
                          : Vector3.zero;
      for (int i=0;i<n;i++) {
        float a = Random.value*Mathf.PI*2;
        Vector3 d = new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));
        // A near-horizontal view makes even a side start read like a
        // cross-wielding frame. Keep the same count and contact length but
        // spend them on the disc's far side, so the rim reads clearly from
        // any viewpoint.
        if (Vector3.Dot(d,awayCam)>0.4f) d=Vector3.Reflect(d,awayCam);
        Vector3 tg = new Vector3(-d.z,0,d.x);
        ep.position = groundPoint + d*RH*0.9f + Vector3.up*Random.Range(.05f,.20f);
        ep.velocity = (d*Random.Range(1f,reach-RH+0.6f) + tg*Random.Range(2f,4.5f)
                       + Vector3.up*Random.Range(.1f,.45f))*speedScale;
        var dc=Random.Range(.6f,.85f); ep.startColor=new Color(dc*1.02f,dc*.96f,dc*.86f,0.5f);
        dust.Emit(ep,1);
      }
    }
    void EmitChips(int n) {
      var ep = default(ParticleSystem.EmitParams);
      for (int i=0;i<n;i++) {
        float a = Random.value*Mathf.PI*2;
        Vector3 d = new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));
        Vector3 tg = new Vector3(-d.z,0,d.x);
        // Chips start at 0.85 times RH, flung outward, swirled 3 to 6 m/s sideways and thrown up
        // 1.5 to 3.2 m/s before gravity pulls them back.
        ep.position = groundPoint + d*RH*0.85f + Vector3.up*0.1f;
        ep.velocity = d*Random.Range(2f,4f) + tg*Random.Range(3f,6f) + Vector3.up*Random.Range(1.5f,3.2f);
        var cc=Random.Range(.3f,.5f); ep.startColor=new Color(cc*1.1f,cc,cc*.85f,1);
        chips.Emit(ep,1);
      }
    }

    /// The reflect entry calls this. The contact is on the far surface, while
    /// the outward normal is measured from the core so the effect travels back
    /// through the authored apparatus instead of drawing at the attack origin.
    public static void Reflect(Vector3 p) {
      // Picks the nearest active wheel within 6 m; ended or destroyed entries are skipped.
      Kaiten01 best=null; float bd=6f;
      foreach (var k in live) if (k && k.ending<0) {
        float d=Vector3.Distance(k.transform.position,p);
        if (d<bd) { bd=d; best=k; }
      }
      // With no wheel nearby, only a plain hit of size 1.2 with an upward normal is shown.
      if (!best) { ChakraHit01.Emit(p,Vector3.up,1.2f); return; }
      Vector3 n=p-best.transform.position;
      // An offset under 0.1 m falls back to forward so Normalize never gets a near-zero vector.
      if (n.sqrMagnitude<.01f) n=Vector3.forward; n.Normalize();
      // Scaling the unit normal by the radii puts the point on the shell's outer extent; for n =
      // (1,0,0) it sits 2.05*0.98, about 2.01 m sideways.
      Vector3 at=best.transform.position+Vector3.Scale(n,new Vector3(RH,RV,RH))*0.98f;
      Ripple01.Emit(best.transform,at,n);
      ReflectSparks01.Emit(at,n);
      ChakraHit01.Emit(at,n,1.6f);
    }

    void OnDestroy() {
      // Also runs when Release was never called, so the glow and camera pull are released here
      // too; the ?? guards against Start never having run.
      live.Remove(this);
      if (wind!=null) wind.Destroy();
      foreach (var l in layers ?? new Layer[0]) if (l!=null && l.mesh) Destroy(l.mesh);
      if (glow) glow.Drop(this);
      CameraPull01.Remove(body,cameraHandle,.5f);
      if (gouge) gouge.Leave();
    }

    // Per-vertex colours for each layer: a view-facing rim with drifting noise
    // on the cloud shells, and a view-dependent limb on the streak layers.
    public void Shade(Camera cam) {
      // t matches LateNow's age, so noise drift stays in step with the spin.
      if (layers==null || !cam) return;
      float t = Time.time-born;
      foreach (var l in layers) {
        var inv = l.t.worldToLocalMatrix;
        // The camera is brought into layer space so it can be compared with the raw vertex
        // positions.
        var camL = inv.MultiplyPoint3x4(cam.transform.position);
        for (int i=0;i<l.dirs.Length;i++) {
          Vector3 d=l.dirs[i];
          // face is the vertex position dotted with the unit vector from that vertex to the
          // camera.
          float face=Vector3.Dot(d,(camL-d).normalized);
          // Two Perlin fields sliding in opposite directions over time, averaged, give a drifting
          // value in roughly 0 to 1.
          float flow=0.5f*Mathf.PerlinNoise(d.x*1.5f+t*2.1f+l.wob, d.y*2.2f-t*1.2f)
                    +0.5f*Mathf.PerlinNoise(d.z*1.5f-1.7f*t, d.y*2.2f+l.wob*2+0.9f*t);
          if (l.cloud) {
            // The rim ramps from face 0.02 to 0.57; noise raises both its brightness and its blue
            // channel.
            float rim=Mathf.SmoothStep(0,1,(face-0.02f)/0.55f);
            float n=Mathf.SmoothStep(0.25f,0.75f,flow);
            float lift=Mathf.Lerp(0.35f,1.25f,n);
            float dye=Mathf.Lerp(0.45f,1.05f,n);
            l.colors[i]=new Color(dye,dye,Mathf.Lerp(0.70f,1.05f,n),
                                  Mathf.Clamp01(rim*lift));
          } else {
            // The streak alpha depends on the absolute face, so both sides of the layer show and
            // only edge-on vertices fade.
            float hero=Mathf.SmoothStep(0,1,Mathf.Abs(face)/.35f);
            l.colors[i]=new Color(1,1,1,Mathf.Clamp01(hero*(.55f+.6f*flow)));
          }
        }
        l.mesh.colors = l.colors;
      }
    }
  }

  /// Ground scour where one body ran: a 56-segment ring of three radii,
  /// each vertex draped onto the world geometry just above the surface.
  public class Gouge01 : MonoBehaviour {
    Mesh mesh; MeshRenderer r;
    float born, left = -1;
    Vector3 center;
    /// <summary>
    /// Live scours, oldest first.
    /// </summary>
    static readonly List<Gouge01> all = new List<Gouge01>();

    public static Gouge01 Create(Vector3 c) {
      // Drops destroyed entries, then destroys the oldest until fewer than six remain, so at most
      // six exist.
      all.RemoveAll(delegate(Gouge01 x) { return !x; });
      while (all.Count >= 6) { var o=all[0]; all.RemoveAt(0); if(o) Object.Destroy(o.gameObject); }
      var g = new GameObject("Kaiten ground scour").AddComponent<Gouge01>();
      g.center = c; g.born = Time.time; g.Build(); all.Add(g);
      return g;
    }
    public bool Near(Vector3 p) { return Vector3.Distance(p,center)<1.4f; }
    /// <summary>
    /// Only the first call records the time.
    /// </summary>
    public void Leave() { if (left<0) left=Time.time; }
    void Build() {
      int seg = 56;
      int col = 3;
      // A much wider ground representation preserves the true Kaiten width:
      // outer weathering edge, two graded lobes, then a white-core interior.
      float[] rs = { 0.9225f, 1.64f, 2.214f };
      var v = new Vector3[seg*col];
      var uv = new Vector2[v.Length];
      for (int i=0;i<seg;i++) {
        float a = i*Mathf.PI*2/seg;
        var d = new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));
        for (int k=0;k<col;k++) {
          Vector3 p = center + d*rs[k];
          // Each vertex is dropped from 1.5 m above over 3.5 m, so it finds ground down to 2 m
          // below the centre, then lifts 0.035 m along the surface normal; a miss stays flat at
          // the same lift.
          if (Physics.Raycast(p+Vector3.up*1.5f,Vector3.down,out RaycastHit h,3.5f,
              LayerIndex.world.mask,QueryTriggerInteraction.Ignore)) p = h.point+h.normal*0.035f;
          else p = p + Vector3.up*0.035f;
          // Stored relative to the centre because the transform is placed there.
          v[i*col+k] = p-center;
          uv[i*col+k] = new Vector2(i/(float)seg*3f,k/(float)(col-1));
        }
      }
      var tris = new List<int>();
      for (int i=0;i<seg;i++) {
        // b wraps to segment 0 on the last pass, closing the ring.
        int a=i*col,b=((i+1)%seg)*col;
        for (int k=0;k<col-1;k++) {
          tris.Add(a+k); tris.Add(a+k+1); tris.Add(b+k);
          tris.Add(b+k); tris.Add(a+k+1); tris.Add(b+k+1);
        }
      }
      mesh = new Mesh{ name="Kaiten scour" };
      mesh.vertices=v; mesh.uv=uv; mesh.triangles=tris.ToArray(); mesh.RecalculateBounds();
      transform.position = center;
      gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
      r = gameObject.AddComponent<MeshRenderer>();
      r.sharedMaterial = Vfx.gougeMat;
      r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      // First frame clear.
      Update();
    }
    void Update() {
      // Fades in over 0.45 s to a peak alpha of 0.62. After Leave it holds for 2.2 s, fades out
      // over 0.6 s and is destroyed at 2.9 s.
      float k = Mathf.Clamp01((Time.time-born)/0.45f);
      float g = left<0 ? 1 : Mathf.Clamp01(1-(Time.time-left-2.2f)/0.6f);
      if (left>=0 && Time.time-left>2.9f) { Destroy(gameObject); return; }
      Vfx.Tint(r, new Color(1,1,1, 0.62f*k*g));
    }
    void OnDestroy() { if (mesh) Destroy(mesh); all.Remove(this); }
  }

  /// <summary>
  /// Short flash at a reflect contact; Emit builds and starts it.
  /// </summary>
  public class Ripple01 : MonoBehaviour {
    MeshRenderer r; float born;
    public static void Emit(Transform parent, Vector3 at, Vector3 normal) {
      var b = Vfx.Part(null, "Kaiten reflect ripple", Vfx.disc, Vfx.coreMat);
      // Faces along the normal with the same 90 degree offset the core uses.
      b.position = at; b.rotation = Quaternion.LookRotation(normal)*Quaternion.Euler(0,90,0);
      // Calling Update sets scale and tint before the first render.
      var k = b.gameObject.AddComponent<Ripple01>(); k.r = b.GetComponent<MeshRenderer>(); k.born = Time.time; k.Update();
    }
    void Update() {
      float a = (Time.time-born)/0.26f;
      if (a>=1) { Destroy(gameObject); return; }
      // Ease-out growth from 0.5 to 1.9 over the 0.26 s life.
      transform.localScale = Vector3.one * Mathf.Lerp(.5f,1.9f,1-Mathf.Pow(1-a,2));
      // Full alpha for the first 20%, then linear to zero; colour channels above 1 over-brighten
      // the disc.
      float f = a<.2f?1:1-(a-.2f)/.8f;
      Vfx.Tint(r, new Color(1.6f,1.9f,2.1f,f));
    }
  }
}
