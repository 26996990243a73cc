/*
 * Scripted playtest coroutines run the character through death, blocking, foot-placement, jump and
 * substitution scenarios, then write result lines through Log for later comparison. Each coroutine
 * drives input by setting flags on the Probe component d and by pushing entity states into the
 * "Weapon" state machine. It then waits fixed Unity intervals so the game can simulate before
 * reading health, components or counts. The class's static fields b, v, d, weapon, home and phase
 * are shared by every coroutine, so any code that replaces the body must rebind them before the
 * next step reads them.
 */
using EntityStates;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace YoungNeji
{
    public static partial class Playtest
    {
        /// <summary>
        /// Runs eight deaths, with the pre-death setup picked by i % 4. Case 3 fires SixtyFourPalms
        /// at a spawned wisp, case 0 dies 0.025 s into Rotation, and cases 1 and 2 die 0.6 s in,
        /// with case 2 also releasing secondary first. Each death is followed by a state log and a
        /// respawn, and after the loop the coroutine logs how many ragdolls remain.
        /// </summary>
        private static System.Collections.IEnumerator DeathReliabilitySuite()
        {
            // The master is captured once because b is reassigned to the new body after every
            // respawn.
            var master = b.master;
            for (int i = 0; i < 8; i++)
            {
                Reset();
                yield return new WaitForSeconds(.2f);
                CharacterBody enemy = null;
                phase = "death-" + i;
                if (i % 4 == 3) { enemy = Spawn("WispMaster", home + Vector3.up * 3f + Vector3.forward * 5f, 100000f, true); yield return new WaitForSeconds(1f); Wake(enemy); yield return new WaitForSeconds(.2f); weapon.SetNextState(new SixtyFourPalms()); yield return new WaitForSeconds(.5f); }
                else { d.secondary = true; weapon.SetNextState(new Rotation()); yield return new WaitForSeconds(i % 4 == 0 ? .025f : .6f); if (i % 4 == 2) { d.secondary = false; yield return new WaitForFixedUpdate(); } }
                var n = b.GetComponent<NejiBody>();
                // The impulse's x component alternates by parity. For example, i = 5 gives 900 and
                // is case 1, so Rotation is held 0.6 s; i = 6 gives 90 and is case 2.
                n.deathImpulse = new Vector3(i % 2 == 0 ? 90f : 900f, 120f, 0f);
                b.healthComponent.Suicide(null, null, new DamageTypeCombo());
                // DeathReliability.Begin is called only after a 0.25 s wait that follows Suicide.
                yield return new WaitForSeconds(.25f); DeathReliability.Begin(b); yield return new WaitForSeconds(.15f);
                Log("DEATH_RESULT phase=" + (i % 4) + " repeat=" + i + " corpse=" + (bool)n.corpse + " active=" + ((bool)n.corpse && n.corpse.gameObject.activeInHierarchy) + " renderers=" + (n.corpse ? n.corpse.GetComponentsInChildren<Renderer>().Count(x => x.enabled) : 0) + " parts=" + (n.corpse ? n.corpse.pieces.Length : 0) + " rotation=" + n.rotating + " barrage=" + n.barrage + " gravity=" + b.characterMotor.gravityParameters.channeledAntiGravityGranterCount + " effects=" + b.GetComponentsInChildren<RotationVisualRC02>().Length + " animation=" + v.player.enabled);
                if (i == 1) Capture(Path.Combine(Root, "Ragdoll-Rotation.png"), false);
                if (enemy) Remove03(enemy);
                // This takes the first public Respawn overload with three parameters whose first
                // is a Vector3. First throws if no overload matches.
                var method = typeof(CharacterMaster).GetMethods().First(m => m.Name == "Respawn" && m.GetParameters().Length == 3 && m.GetParameters()[0].ParameterType == typeof(Vector3));
                method.Invoke(master, new object[] { home, Quaternion.identity, false });
                // The old body object is gone after respawn, so b, v, d and weapon are re-read
                // from the new body and its health stats are reset before the next iteration.
                yield return new WaitForSeconds(.8f); b = master.GetBody(); v = b.modelLocator.modelTransform.GetComponentInChildren<Visual>(); d = b.gameObject.AddComponent<Probe>(); d.body = b; weapon = b.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon"); b.baseMaxHealth = 100000f; b.baseRegen = 0; b.baseCrit = 0; b.RecalculateStats(); b.healthComponent.health = b.maxHealth;
            }
            yield return new WaitForSeconds(13f);
            Log("CORPSE_CLEANUP remaining=" + UnityEngine.Object.FindObjectsOfType<RagdollRC>().Length + " respawnAlive=" + b.healthComponent.alive + " animation=" + v.player.enabled);
        }

        /// <summary>
        /// Zero regen makes each health difference equal the damage taken. For a wisp and then a
        /// golem, the enemy fires at the body while Rotation is held. The log records the body's
        /// health loss as blockedLoss and the enemy's health loss as counter. A final pass measures
        /// SixtyFourPalms damage on a lemurian and quits the application.
        /// </summary>
        private static System.Collections.IEnumerator Smoke02()
        {
            b.baseRegen = b.levelRegen = 0f; b.RecalculateStats();
            foreach (var species in new[] { "WispMaster", "GolemMaster" })
            {
                var e = Spawn(species, home + Vector3.forward * 8f + Vector3.up * (species == "WispMaster" ? 2f : 0f), 10000f, true);
                yield return new WaitForSeconds(3f); Wake(e); yield return new WaitForSeconds(.2f); d.secondary = true; weapon.SetNextState(new Rotation()); yield return new WaitForSeconds(.05f);
                var hp = b.healthComponent.health; var ehp = e.healthComponent.health; phase = "final-binary-" + species;
                var ew = e.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
                // The enemy aims from its own aim origin toward the body's core. The golem laser
                // is also handed that direction explicitly.
                var aim = (b.corePosition - e.inputBank.aimOrigin).normalized; e.inputBank.aimDirection = aim;
                if (species == "WispMaster") ew.SetNextState(new EntityStates.Wisp1Monster.FireEmbers()); else ew.SetNextState(new EntityStates.GolemMonster.FireLaser { laserDirection = aim });
                yield return new WaitForSeconds(.3f);
                Log(phase + " blockedLoss=" + (hp - b.healthComponent.health) + " counter=" + (ehp - e.healthComponent.health));
                d.secondary = false; yield return new WaitForSeconds(.15f);
                UnityEngine.Object.Destroy(e.master.gameObject); UnityEngine.Object.Destroy(e.gameObject);
            }
            Reset(); var target = Spawn("LemurianMaster", home + Vector3.forward * 6f, 10000f, true);
            yield return new WaitForSeconds(3f); Wake(target); yield return new WaitForSeconds(.2f);
            phase = "final-binary-cleanup"; var health = target.healthComponent.health; weapon.SetNextState(new SixtyFourPalms());
            // The 5.8 s wait spans the barrage before the total damage and the weapon state are
            // read.
            yield return new WaitForSeconds(5.8f); Log("final-binary total=" + (health - target.healthComponent.health) + " flags=" + b.GetComponent<NejiBody>().barrage + " state=" + weapon.state.GetType().Name); Log("SMOKE02_DONE"); UnityEngine.Object.Destroy(d); Application.Quit();
        }

        /// <summary>
        /// Bakes each skinned mesh in its current pose and takes the lowest world-space vertex
        /// height, then returns that height relative to the foot position. For example, a lowest
        /// vertex at 10.03 with the foot at 10.00 gives 0.03. With no renderers the result is 999
        /// minus the foot height.
        /// </summary>
        private static float SoleHeight()
        {
            var min = 999f;
            foreach (var r in v.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                var mesh = new Mesh(); r.BakeMesh(mesh);
                foreach (var point in mesh.vertices) min = Mathf.Min(min, r.transform.TransformPoint(point).y);
                // Each baked mesh is destroyed after sampling so repeated calls do not accumulate
                // mesh objects.
                UnityEngine.Object.Destroy(mesh);
            }
            return min - b.footPosition.y;
        }

        /// <summary>
        /// Checks the model offset and the sole height for skins 0 and 1, then samples sole height
        /// while walking. It then compares jumpCount before and after an airborne Substitution,
        /// previews the substitution log, and counts SubstitutionLog objects after a 9 s wait
        /// before quitting.
        /// </summary>
        private static System.Collections.IEnumerator VisualCheck02()
        {
            Log("MODEL_OFFSET=" + (b.modelLocator.modelTransform.position - b.footPosition) + " visualLocal=" + v.transform.localPosition);
            foreach (var skin in new uint[] { 0, 1 })
            {
                b.skinIndex = skin; phase = "eyes-" + skin; yield return Record("Eyes-" + skin, .4f, false);
                Log("skin=" + skin + " sole=" + SoleHeight());
            }
            d.move = Vector3.forward;
            for (int i = 0; i < 12; i++) { yield return new WaitForSeconds(.1f); Log("walk-sole time=" + v.player[v.current].time + " height=" + SoleHeight()); }
            yield return Record("WalkFinal-Side", 2.6f, true);

            // Jump is pressed for 0.08 s and released, so the 0.3 s wait that follows leaves the
            // body airborne.
            Reset(); yield return new WaitForSeconds(.3f); d.jump = true; yield return new WaitForSeconds(.08f); d.jump = false; yield return new WaitForSeconds(.3f);
            var jumps = b.characterMotor.jumpCount; phase = "real-jump-sub"; d.move = Vector3.forward; weapon.SetNextState(new Substitution()); yield return new WaitForSeconds(.12f);
            Log("real-air-sub jumps=" + jumps + "->" + b.characterMotor.jumpCount);

            Reset(); yield return new WaitForSeconds(.3f); phase = "log-preview"; weapon.SetNextState(new Substitution()); yield return new WaitForSeconds(.4f);
            SetFoot(b, home); yield return Record("Substitution-Log", 1.2f, false);
            yield return new WaitForSeconds(9f); Log("logs-after-10s=" + UnityEngine.Object.FindObjectsOfType<SubstitutionLog>().Length);
            Log("VISUAL02_DONE"); UnityEngine.Object.Destroy(d); Application.Quit();
        }

        /// <summary>
        /// These static collections persist across coroutine runs for the life of the process
        /// unless something clears them.
        /// </summary>
        private static List<string> rows = new List<string>();
        private static HashSet<int> indicesRC02 = new HashSet<int>();
        private static HashSet<string> indices053 = new HashSet<string>();
        private static Dictionary<int, int> targets053 = new Dictionary<int, int>();
        private static List<string> reliabilityHits = new List<string>();
        private static Dictionary<int, int> hitTargets = new Dictionary<int, int>();
        private static HashSet<int> hitIndices = new HashSet<int>();
    }
}
