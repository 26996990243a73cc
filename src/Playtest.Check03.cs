/*
 * Runs a scripted check pass as one coroutine and logs each result with a label taken from
 * Playtest.phase. Each case calls Playtest.Reset, spawns or places what it needs, waits, drives a
 * skill state through Playtest.weapon, records for a fixed time, logs the outcome, and then
 * removes what it made. Hits and damage from the palms skill reach shared counters through a
 * Combat.OnDamage handler, and the barrage cases clear those counters before they start. The order
 * is counter, substitution, fall, landing pose, terrain, and staged barrage, and the run ends by
 * destroying Playtest.d and quitting the application.
 */
using System.Collections;
using System.Linq;
using EntityStates;
using EntityStates.Wisp1Monster;
using RoR2;
using UnityEngine;

namespace YoungNeji
{
    public static partial class Playtest
    {
        /// <summary>
        /// Each yield hands control back to the caller, so this only makes progress when Unity
        /// drives it as a coroutine. The waits give spawned enemies, state changes and physics time
        /// to settle before a value is read.
        /// </summary>
        private static IEnumerator Check03()
        {
            Diagnostics03.enabled = true;
            // Regeneration on b is set to zero so that the health differences logged later come
            // only from damage. RecalculateStats makes the new value take effect.
            Playtest.b.levelRegen = Playtest.b.baseRegen = 0f;
            Playtest.b.RecalculateStats();
            // Only damage whose kind starts with "palms-" and whose owner is b is counted. The
            // counters are cleared only before the terrain and staged cases, so the counter cases
            // do not use them.
            Combat.OnDamage += (kind, owner, h, amount) =>
            {
                if (owner == Playtest.b && kind.StartsWith("palms-"))
                {
                    Playtest.hits03++;
                    Playtest.damage03 += amount;
                }
            };
            // Writes the tuning values in force, so every later log line can be read against this
            // configuration.
            Playtest.Log("LOADED03 radius=" + Tuning.PalmsRadius.Value + " awareness=" + Tuning.Awareness.Value +
                " sub=" + Tuning.SubDistance.Value + " damage=" + Tuning.PalmsDamage.Value);

            // Two monster levels times two enemy types give four counter cases, with phases such
            // as "counter03-GolemMaster-15".
            uint[] levels = { 1, 15 };
            foreach (uint level in levels)
            {
                RoR2.TeamManager.instance.SetTeamLevel(RoR2.TeamIndex.Monster, level);
                string[] types = { "WispMaster", "GolemMaster" };
                foreach (string type in types)
                {
                    Playtest.Reset();
                    // The wisp spawns 2 units higher than the golem. Both spawn 8 units in front
                    // of home.
                    var master = Playtest.Spawn(type,
                        Playtest.home + new Vector3(0f, type == "WispMaster" ? 2f : 0f, 8f),
                        0f, true);
                    yield return new WaitForSeconds(3f);
                    Playtest.Wake(master);
                    // The enemy's regeneration is zeroed and its health set to full, so "removed"
                    // measures only what the counter did.
                    master.levelRegen = master.baseRegen = 0f;
                    master.RecalculateStats();
                    master.healthComponent.health = master.maxHealth;
                    yield return new WaitForSeconds(0.2f);
                    // Holds secondary and enters Rotation. The 0.06 s wait lets the state start
                    // before the health snapshots are taken.
                    Playtest.d.secondary = true;
                    Playtest.weapon.SetNextState(new Rotation());
                    yield return new WaitForSeconds(0.06f);
                    var enemyHealth = master.healthComponent;
                    var before = Playtest.b.healthComponent.health;
                    var enemyHealthBefore = enemyHealth.health;
                    var max = enemyHealth.fullHealth;
                    Playtest.phase = "counter03-" + type + "-" + level;
                    Playtest.Log(Playtest.phase + " level=" + master.level + " before=" + enemyHealthBefore + " max=" + max +
                        " armor=" + master.armor);
                    // First throws if the enemy has no state machine named "Weapon".
                    var machine = Enumerable.First(master.GetComponents<EntityStateMachine>(),
                        x => x.customName == "Weapon");
                    // Aims the enemy from its aim origin toward b's core, so its attack is
                    // directed at the player during the rotation.
                    var direction = (Playtest.b.corePosition - master.inputBank.aimOrigin).normalized;
                    master.inputBank.aimDirection = direction;
                    if (type == "WispMaster")
                    {
                        machine.SetNextState(new FireEmbers());
                    }
                    else
                    {
                        // The golem laser is given the same direction explicitly, while the wisp's
                        // FireEmbers relies on the aim direction set above.
                        machine.SetNextState(new EntityStates.GolemMonster.FireLaser { laserDirection = direction });
                    }
                    yield return Playtest.Record("Rotation03-" + type + "-" + level, 0.6f, false);
                    // A destroyed HealthComponent compares as false in Unity, so a killed enemy is
                    // read as 0 health and "removed" equals its full health before the attack.
                    Playtest.Log(Playtest.phase + " after=" + (enemyHealth ? enemyHealth.health : 0f) +
                        " removed=" + (enemyHealthBefore - (enemyHealth ? enemyHealth.health : 0f)) +
                        " playerLoss=" + (before - Playtest.b.healthComponent.health));
                    // Secondary is released, then after 0.1 s the rotating flag is logged, to show
                    // whether protection ends once the button is let go.
                    Playtest.d.secondary = false;
                    yield return new WaitForSeconds(0.1f);
                    Playtest.Log(Playtest.phase + " protection=" + Playtest.b.GetComponent<NejiBody>().rotating);
                    Playtest.Remove03(master);
                }
            }
            // Returns monsters to level 1, so later spawns do not inherit level 15.
            RoR2.TeamManager.instance.SetTeamLevel(RoR2.TeamIndex.Monster, 1);

            // Seven substitution cases. "down" starts 15 units up and aims at (0,-0.7,1)
            // normalized. "up", "diagonal-up" and "ceiling" aim at (0,0.8,1) normalized.
            // "diagonal-up" moves along (0.707,0,0.707), "back" gives no move input, and "strafe"
            // moves right.
            string[] directions = { "up", "diagonal-up", "down", "wall", "ceiling", "back", "strafe" };
            foreach (string direction in directions)
            {
                Playtest.Reset();
                Playtest.SetFoot(Playtest.b, Playtest.home + Vector3.up * (direction == "down" ? 15f : 0f));
                yield return new WaitForSeconds(0.15f);
                Playtest.d.move = direction == "back" ? Vector3.zero :
                    direction == "strafe" ? Vector3.right :
                    direction == "diagonal-up" ? new Vector3(1f, 0f, 1f).normalized : Vector3.forward;
                Playtest.d.aim = direction == "down" ? new Vector3(0f, -0.7f, 1f).normalized :
                    direction.Contains("up") || direction == "ceiling" ? new Vector3(0f, 0.8f, 1f).normalized : Vector3.forward;
                GameObject blocker = null;
                if (direction == "wall" || direction == "ceiling")
                {
                    // The wall sits 8 units ahead and measures 12x10x0.4. The ceiling slab is 0.4
                    // thick and centred 4 up, so its underside is 3.8 above home. Both are on the
                    // world layer.
                    blocker = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    blocker.layer = RoR2.LayerIndex.world.intVal;
                    blocker.transform.position = Playtest.home + (direction == "wall" ?
                        new Vector3(0f, 3f, 8f) : new Vector3(0f, 4f, 4f));
                    blocker.transform.localScale = direction == "wall" ?
                        new Vector3(12f, 10f, 0.4f) : new Vector3(12f, 0.4f, 12f);
                    // SyncTransforms makes physics queries see the new collider in the same frame
                    // the substitution runs.
                    Physics.SyncTransforms();
                }
                Playtest.phase = "sub03-" + direction;
                var before = Playtest.b.footPosition;
                Playtest.weapon.SetNextState(new Substitution());
                // Displacement is taken after one fixed step, which captures the immediate move
                // rather than later motion.
                yield return new WaitForFixedUpdate();
                Playtest.Log(Playtest.phase + " displacement=" + (Playtest.b.footPosition - before) +
                    " velocity=" + Playtest.b.characterMotor.velocity + " jumps=" + Playtest.b.characterMotor.jumpCount);
                yield return Playtest.Record("Sub03-" + direction, 0.35f, true);
                if (blocker) GameObject.Destroy(blocker);
            }

            // Two fall cases. With false, b simply lands. With true, a forward substitution is
            // fired near the ground.
            bool[] useLegacy = { false, true };
            foreach (bool legacy in useLegacy)
            {
                Playtest.Reset();
                yield return new WaitForSeconds(0.2f);
                Playtest.b.healthComponent.health = Playtest.b.maxHealth;
                Playtest.SetFoot(Playtest.b, Playtest.home + Vector3.up * 35f);
                // Force-ungrounding for 0.1 s keeps the motor from snapping b to ground before the
                // 40 units/s downward velocity is applied.
                Playtest.b.characterMotor.Motor.ForceUnground(0.1f);
                yield return new WaitForFixedUpdate();
                Playtest.b.characterMotor.velocity = Vector3.down * 40f;
                yield return new WaitForSeconds(0.15f);
                // Health is sampled after the fall has started, so only the landing or
                // substitution can change it.
                var health = Playtest.b.healthComponent.health;
                var t = Time.time + 5f;
                // Waits until the feet are within 2 units of home height, or 5 s pass if that
                // never happens.
                while (Playtest.b.footPosition.y - Playtest.home.y > 2f && Time.time < t)
                    yield return new WaitForFixedUpdate();
                Playtest.phase = "fall03-teleport=" + legacy;
                if (legacy)
                {
                    Playtest.d.move = Playtest.d.aim = Vector3.forward;
                    Playtest.weapon.SetNextState(new Substitution());
                }
                yield return new WaitForSeconds(0.8f);
                Playtest.Log(Playtest.phase + " healthLoss=" + (health - Playtest.b.healthComponent.health) +
                    " grounded=" + Playtest.b.characterMotor.isGrounded +
                    " lastVelocity=" + Playtest.b.characterMotor.lastVelocity);
            }

            // Checks how high the sole sits above the ground in three idle poses while the
            // override is on.
            Playtest.Reset();
            yield return new WaitForSeconds(0.2f);
            string[] states = { "Relaxed_Idle", "Combat_Idle", "Selection_Idle" };
            foreach (string stateName in states)
            {
                Playtest.v.reviewOverride = true;
                Playtest.v.Play(stateName, 1f, 0f, true, 0f);
                yield return new WaitForSeconds(0.2f);
                RaycastHit ground;
                // Casts 3 units down from 0.3 above the feet. If nothing is hit, ground stays
                // default and its point is the origin.
                Physics.Raycast(Playtest.b.footPosition + Vector3.up * 0.3f, Vector3.down, out ground, 3f,
                    RoR2.LayerIndex.world.mask);
                Playtest.Log("GROUND03 after=" + stateName + " soleAboveSurface=" +
                    (Playtest.SoleHeight() + Playtest.b.footPosition.y - ground.point.y));
                yield return Playtest.Record("Ground03-" + stateName, 0.4f, true);
            }
            // Turns off the override, then records 2 s of walking forward.
            Playtest.v.reviewOverride = false;
            Playtest.d.move = Vector3.forward;
            yield return Playtest.Record("Ground03-Walk", 2f, true);

            Playtest.Reset();
            bool[] terrainCases = { true, false };
            foreach (bool legacy in terrainCases)
            {
                Playtest.Reset();
                // The palms radius is set to 15 for this block and restored at the end of each
                // iteration.
                float radius = Tuning.PalmsRadius.Value;
                Tuning.PalmsRadius.Value = 15f;
                var terrain = GameObject.CreatePrimitive(PrimitiveType.Cube);
                terrain.layer = RoR2.LayerIndex.world.intVal;
                // A 1x5x12 cube centred at x=0 spans z from 4 to 16. It stands between the enemies
                // at x=-5 and x=5, both at z=8.
                terrain.transform.position = Playtest.home + new Vector3(0f, 2f, 10f);
                terrain.transform.localScale = new Vector3(1f, 5f, 12f);
                // The third Spawn argument is 20 for target and 10000 for other.
                var target = Playtest.Spawn("LemurianMaster", Playtest.home + new Vector3(-5f, 0f, 8f), 20f, true);
                var other = Playtest.Spawn("LemurianMaster", Playtest.home + new Vector3(5f, 0f, 8f), 10000f, true);
                yield return new WaitForSeconds(3f);
                Playtest.Wake(target);
                Playtest.Wake(other);
                yield return new WaitForSeconds(0.2f);
                Playtest.d.aim = (target.corePosition - Playtest.b.corePosition).normalized;
                Playtest.phase = "terrain-death-legacy=" + legacy;
                Playtest.hits03 = 0;
                Playtest.damage03 = 0f;
                // Logs how many candidates Combat.Targets finds from b's core before the barrage
                // starts.
                Playtest.Log(Playtest.phase + " activationCandidates=" +
                    Combat.Targets(Playtest.b, Playtest.b.corePosition, false).Count);
                if (legacy)
                {
                    Playtest.weapon.SetNextState(new LegacyPalms02());
                }
                else
                {
                    Playtest.weapon.SetNextState(new SixtyFourPalms());
                }
                yield return Playtest.Record("64Palms-Terrain-" + legacy, 5.9f, false);
                Playtest.Log(Playtest.phase + " hits=" + Playtest.hits03 +
                    " secondLoss=" + (other.maxHealth - other.healthComponent.health));
                Playtest.Remove03(target);
                Playtest.Remove03(other);
                GameObject.Destroy(terrain);
                Tuning.PalmsRadius.Value = radius;
            }

            // Six staged barrage cases. "Single-Japanese" uses skin index 1, and "Fast" uses
            // attack speed 4 with a 4 s recording instead of 5.8 s.
            string[] reviewModes = { "Single-English", "Single-Japanese", "Ground-NoAim", "Air-NoAim", "FinalTargetDeath", "Fast" };
            foreach (string review in reviewModes)
            {
                Playtest.Reset();
                Playtest.b.skinIndex = review == "Single-Japanese" ? 1u : 0u;
                Playtest.b.baseAttackSpeed = review == "Fast" ? 4f : 1f;
                Playtest.b.RecalculateStats();
                Playtest.b.GetComponent<NejiBody>().points.Clear();
                var enemies = new System.Collections.Generic.List<CharacterBody>();
                bool air = review == "Air-NoAim";
                // The NoAim and FinalTargetDeath cases spawn three enemies. Only the first gets 20
                // as its third Spawn argument, and the rest get 10000.
                bool census = review.Contains("NoAim") || review == "FinalTargetDeath";
                // The air case uses wisps at heights 6, 9 and 4. The ground cases put lemurians at
                // ground level.
                enemies.Add(Playtest.Spawn(air ? "WispMaster" : "LemurianMaster",
                    Playtest.home + new Vector3(-2f, air ? 6f : 0f, 6f), census ? 20f : 10000f, true));
                if (census)
                {
                    enemies.Add(Playtest.Spawn(air ? "WispMaster" : "LemurianMaster",
                        Playtest.home + new Vector3(6f, air ? 9f : 0f, 10f), 10000f, true));
                    enemies.Add(Playtest.Spawn(air ? "WispMaster" : "LemurianMaster",
                        Playtest.home + new Vector3(-7f, air ? 4f : 0f, 13f), 10000f, true));
                }
                yield return new WaitForSeconds(3f);
                foreach (var enemy in enemies) Playtest.Wake(enemy);
                yield return new WaitForSeconds(0.2f);
                // In the NoAim cases b aims backward, away from every enemy, since all of them sit
                // at positive z. The other cases aim at the first enemy.
                Playtest.d.aim = review.Contains("NoAim") ? Vector3.back :
                    (enemies[0].corePosition - Playtest.b.corePosition).normalized;
                Playtest.phase = "staged03-" + review;
                Playtest.hits03 = 0;
                Playtest.damage03 = 0f;
                Playtest.weapon.SetNextState(new SixtyFourPalms());
                yield return Playtest.Record("64Palms03-" + review, review == "Fast" ? 4f : 5.8f, false);
                Playtest.Log(Playtest.phase + " hits=" + Playtest.hits03 +
                    " damage=" + Playtest.damage03 + " protection=" + Playtest.b.GetComponent<NejiBody>().barrage);
                foreach (var enemy in enemies) Playtest.Remove03(enemy);
            }
            // The last case left attack speed at 4, so it is set back to 1 here.
            Playtest.b.baseAttackSpeed = 1f;
            Playtest.b.RecalculateStats();

            Playtest.Reset();
            Playtest.Log("CHECK03_DONE");
            // Application.Quit has no effect inside the Unity editor.
            GameObject.Destroy(Playtest.d);
            Application.Quit();
        }
    }
}
