/*
 * Shares a static pool of up to 32 one-shot particle emitters among all callers. Emit takes a free
 * emitter from the queue, or creates one while fewer than 32 exist. It places the emitter,
 * restyles it by kind and fires a fixed particle count. Each emitter's own Update later clears it,
 * hides it and returns it to the queue once its time is up.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace YoungNeji
{
    // Pooled particle systems, no per-burst Object.Instantiate/Destroy.
    public class BurstFx : MonoBehaviour
    {
        static int made;
        static readonly Queue<BurstFx> pool = new Queue<BurstFx>();
        ParticleSystem ps;
        float until;
        bool rented;

        static BurstFx Create()
        {
            var go = new GameObject("Neji pooled chakra burst");
            // Emitters outlive scene loads because the static pool keeps references to them.
            DontDestroyOnLoad(go);
            var b = go.AddComponent<BurstFx>();
            b.ps = go.AddComponent<ParticleSystem>();
            b.ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = b.ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = .5f;
            main.startLifetime = .3f;
            main.startSpeed = 3;
            main.startSize = .12f;
            main.maxParticles = 64;
            main.startColor = new Color(.5f, .88f, 1f, .7f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = b.ps.emission;
            // Emission is off, so particles come only from the explicit count passed to Emit.
            emission.enabled = false;
            var shape = b.ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = .15f;
            b.ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = Feedback.glow;
            made++;
            return b;
        }

        public static void Emit(Vector3 point, Vector3 end, float size, int kind)
        {
            // When all 32 emitters are rented and the queue is empty, the burst is dropped.
            var b = pool.Count > 0 ? pool.Dequeue() : made < 32 ? Create() : null;
            if (!b) return;
            b.gameObject.SetActive(true);
            b.rented = true;
            b.transform.position = point;
            b.until = Time.time + (kind == 1 ? .6f : .4f);
            var main = b.ps.main;
            // Kind 1 ignores size; other kinds scale the base .12, so a size of .4 gives .048.
            main.startSize = kind == 1 ? .45f : .12f * size;
            main.startSpeed = kind == 7 ? 8 : 3;
            main.startColor = kind == 1 ? new Color(.7f, .73f, .72f, .7f) : new Color(.5f, .9f, 1f, .85f);
            b.ps.Emit(kind == 7 ? 48 : kind == 1 ? 32 : 14);
        }

        void Update()
        {
            if (rented && Time.time > until)
            {
                rented = false;
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                gameObject.SetActive(false);
                pool.Enqueue(this);
            }
        }
    }
}
