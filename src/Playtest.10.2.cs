/*
 * Two scripted coroutines step a running game through repeatable combat and movement scenarios,
 * writing measurements through Log and captures through Record. CommitmentRecheck03 measures
 * Rotation against wisp embers and golem lasers at monster levels 1 and 15, Substitution in five
 * directions, fall damage with and without Substitution, Barrage in six scenarios, and then idle,
 * slope and landing captures. MonsterRegressions04 runs boss, pest, wisp, kill and moving-flyer
 * checks. Both share the class's static fields (b, d, weapon, v, home, phase, hits03, damage03)
 * and call Reset before most scenarios. Each subscribes a palms- counter to Combat.OnDamage and
 * ends by destroying d and quitting the application.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Navigation;
using UnityEngine;

namespace YoungNeji
{
    // Reproducible scenarios for a running Risk of Rain 2 build.
    public static partial class Playtest
    {
        /// <summary>
        /// Scenarios run strictly in sequence, and each block removes or destroys what it spawned
        /// before the next begins, so later measurements do not pick up earlier targets or
        /// geometry.
        /// </summary>
        static IEnumerator<object> CommitmentRecheck03()
        {
            Diagnostics03.enabled = true;
            // Zeroing both regen terms before RecalculateStats stops b's health from rising
            // between readings, so playerLoss reflects damage alone.
            b.levelRegen = b.baseRegen = 0f;
            b.RecalculateStats();
            // Only events owned by b whose kind starts with "palms-" are counted, and hits03 and
            // damage03 keep accumulating until a Barrage scenario zeroes them.
            Combat.OnDamage += (kind, owner, h, amount) =>
            {
                if (owner == b && kind.StartsWith("palms-"))
                {
                    hits03++;
                    damage03 += amount;
                }
            };

            // Two levels times two monster types give four runs, the last logged as
            // "verified03-GolemMaster-15".
            foreach (uint level in new[] { 1u, 15u })
            {
                RoR2.TeamManager.instance.SetTeamLevel(TeamIndex.Monster, level);
                foreach (string type in new[] { "WispMaster", "GolemMaster" })
                {
                    Reset();
                    // Both monsters stand 8 units ahead of home, and the wisp is 2 units higher
                    // than the golem.
                    var target = Spawn(type, home + new Vector3(0, type == "WispMaster" ? 2 : 0, 8), 0f, true);
                    yield return new WaitForSeconds(3f);
                    Wake(target);
                    // Armor and regen are set before RecalculateStats, and health is refilled to
                    // maxHealth afterward, so before starts at full health under the recalculated
                    // stats.
                    target.baseArmor = type == "GolemMaster" ? 20 : 0;
                    target.levelRegen = target.baseRegen = 0f;
                    target.RecalculateStats();
                    target.healthComponent.health = target.maxHealth;
                    yield return new WaitForSeconds(0.2f);
                    d.secondary = true;
                    // Rotation starts with d.secondary already held and gets 0.06 s before the
                    // monster fires, so the attack arrives after the state has begun.
                    weapon.SetNextState(new Rotation());
                    yield return new WaitForSeconds(0.06f);

                    var h = target.healthComponent;
                    float player = b.healthComponent.health, before = h.health;
                    phase = "verified03-" + type + "-" + level;
                    Log(phase + " level=" + target.level + " before=" + before + " max="
                        + h.fullHealth + " armor=" + target.armor);
                    // First throws InvalidOperationException if the target has no state machine
                    // named "Weapon".
                    var machine = target.GetComponents<EntityStateMachine>()
                        .First(x => x.customName == "Weapon");
                    // Aim runs from the monster's aim origin to b's core, and the golem laser also
                    // receives it directly as laserDirection.
                    var aim = (b.corePosition - target.inputBank.aimOrigin).normalized;
                    target.inputBank.aimDirection = aim;
                    if (type == "WispMaster") machine.SetNextState(new EntityStates.Wisp1Monster.FireEmbers());
                    else machine.SetNextState(new EntityStates.GolemMonster.FireLaser { laserDirection = aim });
                    yield return Record("Verified03-" + type + "-" + level, 0.5f, false);
                    // Unity's bool check on h is false once the component is destroyed, so after
                    // reads 0 and removed equals the whole before value.
                    Log(phase + " after=" + (h ? h.health : 0f) + " removed="
                        + (before - (h ? h.health : 0f)) + " playerLoss="
                        + (player - b.healthComponent.health));
                    // d.secondary is released and 0.1 s passes before the target is removed.
                    d.secondary = false; yield return new WaitForSeconds(0.1f);
                    Remove03(target);
                }
            }
            // Review the substitution command in each direction, including an
            // intentionally rejected attempt while falling toward a wall.
            RoR2.TeamManager.instance.SetTeamLevel(TeamIndex.Monster, 1);
            // "down" and "failed" start 10 units above home, and every direction is forced off the
            // ground before Substitution.
            foreach (string direction in new[] { "up", "down", "wall", "ceiling", "failed" })
            {
                Reset();
                SetFoot(b, home + Vector3.up * (direction == "down" || direction == "failed" ? 10 : 0));
                b.characterMotor.Motor.ForceUnground();
                yield return new WaitForFixedUpdate();
                d.move = Vector3.forward;
                // Reserve positive lift for the intentional up/ceiling checks.
                // A downward candidate means downward authority, not "non-up".
                d.aim = direction == "down" ? new Vector3(0, -0.7f, 1).normalized
                    : direction == "up" || direction == "ceiling" ? new Vector3(0, 0.8f, 1).normalized
                    : Vector3.forward;
                // The downward aim (0,-0.7,1) normalizes to about (0,-0.57,0.82), the upward aim
                // (0,0.8,1) to about (0,0.62,0.78), and wall and failed keep a flat forward aim.
                GameObject candidate = null;
                // The wall is a 12×10×0.2 slab centered 8 ahead and 3 up, spanning y −2 to 8. The
                // ceiling is a 12×0.4×12 plate 4 up. The failed slab sits only 0.6 ahead, centered
                // 11 up, so it covers y 6 to 16 around b's foot at 10.
                if (direction == "wall" || direction == "ceiling" || direction == "failed")
                {
                    candidate = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    candidate.layer = LayerIndex.world.intVal;
                    candidate.transform.position = home + (direction == "ceiling"
                        ? new Vector3(0, 4, 4)
                        : direction == "failed" ? new Vector3(0, 11, 0.6f) : new Vector3(0, 3, 8));
                    candidate.transform.localScale = direction == "ceiling"
                        ? new Vector3(12, 0.4f, 12)
                        : new Vector3(12, 10, 0.2f);
                    // SyncTransforms pushes the cube's new transform into the physics scene so
                    // queries in the same step can hit it.
                    Physics.SyncTransforms();
                }
                phase = "verified-sub03-" + direction;
                if (direction == "failed")
                    b.characterMotor.velocity = Vector3.down * 20f;
                // footBefore is read right before Substitution, so delta after one fixed step
                // isolates the displacement.
                var footBefore = b.footPosition;
                weapon.SetNextState(new Substitution());
                yield return new WaitForFixedUpdate();
                Log(phase + " delta=" + (b.footPosition - footBefore)
                    + " velocity=" + b.characterMotor.velocity);
                // Record before cleanup so the rejection notice is part of the record.
                yield return Record("VerifiedSub03-" + direction, 0.3f, true);
                // The bool check skips directions that created no cube.
                if (candidate) UnityEngine.Object.Destroy(candidate);
            }

            // b starts 35 above home moving 40 down, and the loop waits until the foot is within 2
            // units of home height or 5 s pass. In the teleport run, Substitution then fires just
            // before impact, and damage is the health lost from startHp over the next 0.8 s.
            foreach (bool teleport in new[] { false, true })
            {
                Reset();
                b.healthComponent.health = b.maxHealth;
                yield return new WaitForSeconds(0.2f);
                SetFoot(b, home + Vector3.up * 35f); b.characterMotor.Motor.ForceUnground(); yield return new WaitForFixedUpdate();
                b.characterMotor.velocity = Vector3.down * 40f;
                float startHp = b.healthComponent.health; float timeout = Time.time + 5f;
                while (b.footPosition.y - home.y > 2f && Time.time < timeout) yield return new WaitForFixedUpdate();
                Log("FALL03 before teleport=" + teleport + " height=" + (b.footPosition.y - home.y) + " velocity=" + b.characterMotor.velocity + " last=" + b.characterMotor.lastVelocity + " flags=" + b.bodyFlags);
                if (teleport) { d.move = Vector3.forward; d.aim = Vector3.forward; weapon.SetNextState(new Substitution()); }
                yield return new WaitForSeconds(0.8f);
                Log("FALL03 teleport=" + teleport + " damage=" + (startHp - b.healthComponent.health) + " ground=" + b.characterMotor.isGrounded);
            }

            // Exercise Barrage across skins, terrain, airborne targets, attack
            // speed and a target killed during the windup.
            foreach (string scenario in new[] { "English", "Japanese", "Terrain", "Air", "Fast",
                "KillDuringWindup" })
            {
                Reset();
                b.healthComponent.health = b.maxHealth;
                // The (uint) cast gives both branches one type, and only Japanese selects skin 1.
                b.skinIndex = scenario == "Japanese" ? (uint)1 : 0;
                b.baseAttackSpeed = scenario == "Fast" ? 4 : 1;
                b.RecalculateStats();
                // Clearing points gives each scenario an empty NejiBody points collection.
                b.GetComponent<NejiBody>().points.Clear();
                var targets = new List<CharacterBody>();
                GameObject wall = null;
                bool terrain = scenario == "Terrain", air = scenario == "Air";
                // The default case puts one lemurian at (−2,0,6). Terrain uses (−5,0,8) and
                // (5,0,8) with a third Spawn argument of 20 for the first. Air uses wisps at
                // (−2,6,6) and (5,9,10), and KillDuringWindup adds a lemurian at (5,0,10).
                targets.Add(Spawn(air ? "WispMaster" : "LemurianMaster", home + new Vector3(terrain ? -5 : -2, air ? 6 : 0, terrain ? 8 : 6), terrain || air ? 20 : 10000, true));
                if (terrain || air || scenario == "KillDuringWindup") targets.Add(Spawn(air ? "WispMaster" : "LemurianMaster", home + new Vector3(5, air ? 9 : 0, terrain ? 8 : 10), 10000, true));
                // The 1×5×12 wall centered at (0,2,10) spans x −0.5 to 0.5 and z 4 to 16, standing
                // between the two Terrain targets.
                if (terrain) { wall = GameObject.CreatePrimitive(PrimitiveType.Cube); wall.layer = LayerIndex.world.intVal; wall.transform.position = home + new Vector3(0, 2, 10); wall.transform.localScale = new Vector3(1, 5, 12); }
                yield return new WaitForSeconds(3f);
                foreach (var t in targets) Wake(t);
                yield return new WaitForSeconds(0.2f);
                // Air aims backward, away from both wisps, while the other scenarios aim at the
                // first target's core.
                d.aim = air ? Vector3.back : (targets[0].corePosition - b.corePosition).normalized;
                phase = "verified-barrage03-" + scenario; hits03 = 0; damage03 = 0;
                // Fast pairs attack speed 4 with 20 frames per second and vsync off, records 4 s
                // instead of 5.9 s, and targetFrameRate returns to 60 after the record.
                if (scenario == "Fast") { QualitySettings.vSyncCount = 0; Application.targetFrameRate = 20; }
                weapon.SetNextState(new SixtyFourPalms());
                // KillTarget03 runs as its own coroutine alongside the record, so a target can die
                // while Barrage is still winding up.
                if (scenario == "KillDuringWindup") _ = Plugin.instance.StartCoroutine(KillTarget03(targets));
                yield return Record("Verified64Palms03-" + scenario, scenario == "Fast" ? 4f : 5.9f, false);
                Log(phase + " hits=" + hits03 + " damage=" + damage03 + " protection=" + b.GetComponent<NejiBody>().barrage);
                Application.targetFrameRate = 60;
                foreach (var t in targets) Remove03(t);
                if (wall) UnityEngine.Object.Destroy(wall);
            }

            Reset();
            // Restore the default attack speed after the fast scenario.
            b.baseAttackSpeed = 1; b.RecalculateStats();
            yield return new WaitForSeconds(0.3f);
            // v.reviewOverride is set only around this Play call and cleared once the idle record
            // finishes.
            v.reviewOverride = true; v.Play("Combat_Idle", 1f, 0f, true);
            yield return Record("Ground03-FinalCombatIdle", 1.2f, true); v.reviewOverride = false;
            var floor = GameObject.CreatePrimitive(PrimitiveType.Cube); floor.layer = LayerIndex.world.intVal;
            // The 8×0.2×15 slab is tilted −10 degrees about x, and b is placed at (0,1.5,10), just
            // above its center, whose top is about 1.1 up.
            floor.transform.position = home + new Vector3(0, 1, 10); floor.transform.localScale = new Vector3(8, 0.2f, 15); floor.transform.rotation = Quaternion.Euler(-10, 0, 0);
            SetFoot(b, home + new Vector3(0, 1.5f, 10));
            yield return new WaitForSeconds(0.5f);
            yield return Record("Ground03-Slope", 1f, true);
            UnityEngine.Object.Destroy(floor);

            // A short jump records the landing recovery.
            Reset();
            // Holding d.jump for only 0.1 s gives a short jump, and the 1.8 s record covers the
            // rise, the landing and the recovery.
            d.jump = true;
            yield return new WaitForSeconds(0.1f);
            d.jump = false;
            yield return Record("Ground03-Landing", 1.8f, true);

            Log("RECHECK03_DONE");
            // Nothing runs after Application.Quit.
            UnityEngine.Object.Destroy(d); Application.Quit();
        }
        /// <summary>
        /// Unlike CommitmentRecheck03, the handler here counts hits only, and hits03 is zeroed
        /// before each Barrage it measures.
        /// </summary>
        static IEnumerator<object> MonsterRegressions04()
        {
            Diagnostics03.enabled = true;
            Combat.OnDamage += (kind, owner, h, amount) =>
            { if (owner == b && kind.StartsWith("palms-")) hits03++; };
            Reset();
            var boss = Spawn("BeetleQueenMaster", home + Vector3.forward * 11, 100000, true);
            yield return new WaitForSeconds(3f);
            Wake(boss);
            // Start the Barrage airborne in front of the boss.
            SetFoot(b, home + Vector3.up * 8); b.characterMotor.Motor.ForceUnground();
            yield return new WaitForFixedUpdate();
            phase = "boss04-recheck";
            // The log captures whether the special skill can execute, Combat.Approach's result
            // with its grounded out value, and the core distance before Barrage begins.
            Log("BOSS04 can=" + b.skillLocator.special.skillDef.CanExecute(b.skillLocator.special)
                + " approach=" + Combat.Approach(b, boss.healthComponent, out var grounded)
                + " foot=" + grounded + " distance=" + Vector3.Distance(b.corePosition, boss.corePosition));
            hits03 = 0; weapon.SetNextState(new SixtyFourPalms());
            yield return Record("64Palms04-Boss-Final", 6.4f, false);
            // Reading channeledAntiGravityGranterCount after the 6.4 s record shows whether any
            // anti-gravity grant is still held.
            Log("BOSS04 hits=" + hits03 + " gravity=" +
                b.characterMotor.gravityParameters.channeledAntiGravityGranterCount);
            Remove03(boss);

            // Meet pest spit with Rotation at near and far range; the far
            // target also moves.
            foreach (float z in new[] { 6f, 14f })
            {
                // The near run uses z 6 and the far run z 14, and only the far target gets
                // MovingFixture04.
                Reset();
                var target = Spawn("FlyingVerminMaster", home + new Vector3(0, 3, z), 10000, true);
                yield return new WaitForSeconds(3f);
                Wake(target);
                phase = "return04-" + z;
                float player = b.healthComponent.health, before = target.healthComponent.health;
                d.secondary = true;
                weapon.SetNextState(new Rotation());
                var machine = target.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon");
                target.inputBank.aimDirection = (b.corePosition - target.inputBank.aimOrigin).normalized;
                machine.SetNextState(new EntityStates.FlyingVermin.Weapon.Spit());
                if (z > 10) target.gameObject.AddComponent<MovingFixture04>();
                // Twelve polls 0.06 s apart cover about 0.72 s, logging every projectile owned by
                // the pest. The loop iterates a copy of the tracked list, and p's bool check skips
                // destroyed controllers.
                for (int i = 0; i < 12; i++)
                {
                    yield return new WaitForSeconds(0.06f);
                    foreach (var p in RoR2.InstanceTracker.GetInstancesList<RoR2.Projectile.ProjectileController>()
                        .ToArray())
                        if (p && p.owner == target.gameObject)
                            Log("PEST_PROJECTILE name=" + p.name + " layer=" + p.gameObject.layer
                                + " distance=" + Vector3.Distance(p.transform.position, b.corePosition)
                                + " components=" + string.Join(",",
                                    p.GetComponents<Component>().Select(x => x.GetType().Name)));
                }
                // The pest projectiles are inspected through the log.
                yield return Record("Rotation04-Return-" + z, 1.4f, false);
                d.secondary = false; yield return new WaitForSeconds(0.2f);
                // damage is the pest's health lost and playerLoss is b's, both read after Rotation
                // has been released for 0.2 s.
                Log(phase + " damage=" + (before - target.healthComponent.health)
                    + " playerLoss=" + (player - b.healthComponent.health));
                Remove03(target);
            }

            // Wisp embers against Rotation.
            Reset();
            var wisp = Spawn("WispMaster", home + new Vector3(0, 2, 8), 0, true);
            yield return new WaitForSeconds(3f);
            Wake(wisp);
            yield return new WaitForSeconds(0.2f);
            phase = "wisp04-regression";
            float wispHp = wisp.healthComponent.health, wispPlayer = b.healthComponent.health;
            d.secondary = true;
            weapon.SetNextState(new Rotation());
            // Embers fire 0.06 s after Rotation starts, the same delay as the level-1 wisp case in
            // CommitmentRecheck03.
            yield return new WaitForSeconds(0.06f);
            wisp.inputBank.aimDirection = (b.corePosition - wisp.inputBank.aimOrigin).normalized;
            wisp.GetComponents<EntityStateMachine>().First(x => x.customName == "Weapon")
                .SetNextState(new EntityStates.Wisp1Monster.FireEmbers());
            yield return Record("Rotation04-Wisp", 0.8f, false);
            Log("WISP04 hp=" + wispHp + "->" + wisp.healthComponent.health + " playerLoss="
                + (wispPlayer - b.healthComponent.health));
            d.secondary = false;
            Remove03(wisp);

            Reset();
            // The wisp gets a third Spawn argument of 10, and after 1.5 s the log reports
            // NejiBody.barrage and whether the wisp died.
            var clear = Spawn("WispMaster", home + new Vector3(0, 3, 5), 10, true);
            yield return new WaitForSeconds(3f);
            Wake(clear);
            phase = "clear04";
            weapon.SetNextState(new SixtyFourPalms());
            yield return new WaitForSeconds(1.5f);
            Log("CLEAR04 barrage=" + b.GetComponent<NejiBody>().barrage + " dead="
                + !clear.healthComponent.alive);
            Remove03(clear);

            Reset();
            var flyer = Spawn("WispMaster", home + new Vector3(0, 6, 5), 10000, true);
            yield return new WaitForSeconds(3f);
            Wake(flyer);
            // b is lifted 5 units against a flyer 6 up and 5 ahead, which is set moving before
            // Barrage starts.
            SetFoot(b, home + Vector3.up * 5); b.characterMotor.Motor.ForceUnground();
            yield return new WaitForFixedUpdate();
            // Japanese skin at double attack speed against a moving flyer.
            b.skinIndex = 1; b.baseAttackSpeed = 2; b.RecalculateStats(); hits03 = 0;
            phase = "air04-fast-moving-JP";
            flyer.gameObject.AddComponent<MovingFixture04>();
            weapon.SetNextState(new SixtyFourPalms());
            yield return Record("64Palms04-Fast-Moving-Japanese", 4.5f, false);
            Log("FAST04 hits=" + hits03 + " gravity=" +
                b.characterMotor.gravityParameters.channeledAntiGravityGranterCount);
            // Attack speed 1 and skin 0 are restored before quitting.
            Remove03(flyer); b.baseAttackSpeed = 1; b.skinIndex = 0; b.RecalculateStats();
            Log("RECHECK04_DONE"); UnityEngine.Object.Destroy(d); Application.Quit();
        }
    }
}
