/*
 * Runs a scripted playtest as one coroutine: walking and strafing, double-jump flips in four
 * states, Substitution in open ground, into a wall and in the air, primary and Rotation damage,
 * then the 64 Palms special under input, frame-rate and cancel variants, ending with a natural
 * early-stage fight before the application quits. Each phase sets `phase`, calls Reset, drives
 * input fields on d, yields waits or Record clips, and logs what it measured. The counters
 * strikes02 and damage02 are shared: a Combat.OnDamage handler added once at the start fills them,
 * and each measured phase zeroes them first. The first spawned Lemurian is reused through every
 * later damage phase, so that order has to be kept.
 */
using System;
using System.Collections;
using System.Linq;
using RoR2;
using UnityEngine;

namespace YoungNeji
{
    public static partial class Playtest
    {
        public static IEnumerator Exercise()
        {
            // Regeneration is zeroed at both base and per-level values; RecalculateStats is needed
            // for the changed fields to take effect.
            b.baseRegen = 0f; b.levelRegen = 0f; b.RecalculateStats();
            // Only damage whose owner is b is counted, adding one strike and its amount. The
            // handler stays subscribed for the whole run, so counters must be reset before each
            // measurement.
            Combat.OnDamage += (kind, owner, h, amount) => { if (owner == b) { strikes02++; damage02 += amount; } };
            // Writes the loaded tuning values into the log so every later result can be read
            // against the settings in force.
            Log("LOADED primary=" + string.Join(",", Tuning.Primary.Select(x => x.Value)) + " rotation=" + Tuning.RotationDamage.Value + " palms=" + Tuning.PalmsDamage.Value + " duration=" + Tuning.PalmsDuration.Value + " sub=" + Tuning.SubDistance.Value);
            phase = "walk"; d.move = Vector3.forward;
            yield return Record("Walk-Side", 3.8f, true);
            yield return Record("Gameplay-Walk", 2.5f, false);
            d.move = Vector3.left; yield return Record("Strafe-Left", 1.4f, false);
            d.move = Vector3.right; yield return Record("Strafe-Right", 1.4f, false);
            // Record's third argument is true here, for Walk-Side and the flips, and false for the
            // other movement clips.
            d.move = Vector3.back; yield return Record("Backward", 1.4f, true);

            Reset();
            foreach (string state in new[] { "Stationary", "Moving", "Steering", "NearLanding" })
            {
                phase = "flip-" + state; Reset();
                yield return new WaitForSeconds(.3f);
                // A stationary flip jumps with zero movement; the other three jump while moving
                // forward.
                d.move = state == "Stationary" ? Vector3.zero : Vector3.forward; d.jump = true;
                yield return new WaitForSeconds(.08f); d.jump = false;
                // Between the two jump pulses NearLanding waits 1 s, so its second jump comes late
                // in the fall; the others wait 0.3 s.
                yield return new WaitForSeconds(state == "NearLanding" ? 1f : .3f); d.jump = true;
                yield return new WaitForSeconds(.08f); d.jump = false;
                // Steering switches movement to the right only after the second jump, so the
                // change lands mid-flip.
                if (state == "Steering") d.move = Vector3.right;
                yield return Record("Flip-" + state, 1.7f, true);
                Log(phase + " endclip=" + v.current + " grounded=" + b.characterMotor.isGrounded + " jumps=" + b.characterMotor.jumpCount);
            }

            Reset();
            yield return new WaitForSeconds(.3f);
            phase = "sub24-open"; d.move = Vector3.forward;
            // Substitution is forced straight into the weapon state machine while moving forward;
            // displacement is then read as footPosition minus home.
            weapon.SetNextState(new Substitution());
            yield return Record("Substitution-24m", .6f, false);
            Log("sub24-open displacement=" + (b.footPosition - home));
            Reset();
            yield return new WaitForSeconds(.2f);
            phase = "sub24-back";
            weapon.SetNextState(new Substitution());
            yield return new WaitForSeconds(.2f);
            Log("sub24-back displacement=" + (b.footPosition - home));

            Reset();
            // A 10 by 8 by 0.4 cube on the world layer is placed 10 m ahead and 3 m up, across the
            // Substitution path.
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.layer = LayerIndex.world.intVal;
            wall.transform.position = home + new Vector3(0, 3, 10);
            wall.transform.localScale = new Vector3(10, 8, .4f);
            // Pushes the new transform into the physics scene at once, so queries made this frame
            // already see the wall.
            Physics.SyncTransforms();
            d.move = Vector3.forward; phase = "sub24-wall";
            weapon.SetNextState(new Substitution());
            yield return new WaitForSeconds(.2f);
            Log("sub24-wall displacement=" + (b.footPosition - home));
            // The wall is removed right after its measurement so it cannot affect later phases.
            UnityEngine.Object.Destroy(wall);

            // Starts 8 m above home with aim tilted up; (0, 0.4, 1) normalised is about (0, 0.37,
            // 0.93).
            Reset(); yield return new WaitForSeconds(.2f); SetFoot(b, home + Vector3.up * 8f); d.move = Vector3.forward; d.aim = new Vector3(0, .4f, 1).normalized;
            // Jump count is captured before the air Substitution so the log shows any change it
            // makes.
            int jumps = b.characterMotor.jumpCount;
            phase = "sub24-air";
            weapon.SetNextState(new Substitution());
            yield return new WaitForSeconds(.2f);
            Log("sub24-air displacement=" + (b.footPosition - home) + " jumps=" + jumps + "->" + b.characterMotor.jumpCount);

            Reset();
            CharacterBody enemy = Spawn("LemurianMaster", home + Vector3.forward * 1.8f, 10000f, true);
            yield return new WaitForSeconds(3f); Wake(enemy);
            yield return new WaitForSeconds(.3f);
            foreach (float rate in new[] { 1f, 2f })
            {
                // Record length is 2.1 / rate + 0.2: 2.3 s at rate 1 and 1.25 s at rate 2. The
                // same expected total of 468 is logged for both rates.
                Reset(); SetFoot(enemy, home + Vector3.forward * 1.8f); b.baseAttackSpeed = rate; b.RecalculateStats();
                strikes02 = 0; damage02 = 0f; phase = "primary02-" + rate; d.attack = true;
                yield return Record("Primary02-" + rate, 2.1f / rate + .2f, false);
                d.attack = false;
                yield return new WaitForSeconds(.2f);
                Log(phase + " hits=" + strikes02 + " total=" + damage02 + " expected=468");
            }
            // Attack speed goes back to 1 so later phases are not run at the last loop rate.
            b.baseAttackSpeed = 1f; b.RecalculateStats();
            Reset(); SetFoot(enemy, home + Vector3.forward * 2f); phase = "rotation-contact02"; strikes02 = 0; damage02 = 0f;
            d.secondary = true;
            weapon.SetNextState(new Rotation());
            yield return Record("Rotation02", 1.05f, false);
            d.secondary = false;
            yield return new WaitForSeconds(.1f);
            // Logs Rotation pulses and total against a per-pulse figure of 39, with NejiBody's
            // rotating flag.
            Log("rotation-contact02 pulses=" + strikes02 + " total=" + damage02 + " perPulseExpected=39 protected=" + b.GetComponent<NejiBody>().rotating);
            foreach (string operation in new[] { "Tap-English", "Held-Japanese", "Fast-LowFPS", "Preheld-Jump-Sprint", "Cancel-Jump", "Cancel-Sprint", "Cancel-Substitution" })
            {
                Reset();
                // Each variant moves the enemy to 6 m, restores full health and clears NejiBody
                // points so runs start alike.
                SetFoot(enemy, home + Vector3.forward * 6f);
                enemy.healthComponent.health = enemy.maxHealth;
                b.GetComponent<NejiBody>().points.Clear();
                yield return new WaitForSeconds(.25f);
                b.skinIndex = operation == "Held-Japanese" ? 1u : 0u;
                b.baseAttackSpeed = operation == "Fast-LowFPS" ? 4 : 1;
                b.RecalculateStats();
                // Fast-LowFPS pairs attack speed 4 with a 20 fps cap to test the special under
                // few, long frames.
                if (operation == "Fast-LowFPS") Application.targetFrameRate = 20;
                // Jump and sprint are held 0.12 s before the special is pressed.
                if (operation == "Preheld-Jump-Sprint") { d.jump = d.sprint = true; yield return new WaitForSeconds(.12f); }
                // Special stock is set to 1 so every variant can start the skill.
                b.skillLocator.special.stock = 1;
                strikes02 = 0; damage02 = 0f; phase = "palms02-" + operation;
                // Game audio for each variant is captured to its own .wav file under Root.
                AkSoundEngine.StartOutputCapture(System.IO.Path.Combine(Root, operation + ".wav"));
                d.special = true;
                // The special is tapped for 0.08 s; only Held-Japanese keeps it held until the end
                // of the iteration.
                yield return new WaitForSeconds(.08f); if (operation != "Held-Japanese") d.special = false;
                if (operation.StartsWith("Cancel"))
                {
                    // Cancel variants wait 0.8 s into the barrage, then press jump, sprint or
                    // utility (utility stock forced to 1) and log barrage, vertical velocity,
                    // sprint and current state.
                    yield return new WaitForSeconds(.8f);
                    if (operation == "Cancel-Jump") d.jump = true;
                    else if (operation == "Cancel-Sprint") d.sprint = true;
                    else { d.utility = true; b.skillLocator.utility.stock = 1; }
                    yield return new WaitForSeconds(.12f);
                    Log(operation + " active=" + b.GetComponent<NejiBody>().barrage + " jumpVelocity=" + b.characterMotor.velocity.y + " sprint=" + b.isSprinting + " state=" + weapon.state.GetType().Name);
                    d.utility = d.jump = d.sprint = false;
                    yield return new WaitForSeconds(.5f);
                }
                else yield return Record("64Palms-" + operation, operation == "Fast-LowFPS" ? 4.1f : 5.8f, false);
                AkSoundEngine.StopOutputCapture();
                Log(phase + " strikes=" + strikes02 + " total=" + damage02 + " protection=" + b.GetComponent<NejiBody>().barrage + " stock=" + b.skillLocator.special.stock);
                d.special = false;
                // -1 lifts the frame-rate cap so the 20 fps limit ends with its variant.
                Application.targetFrameRate = -1;
            }
            b.baseAttackSpeed = 1f; b.RecalculateStats();
            Reset(); SetFoot(enemy, home + Vector3.forward * 5f); enemy.healthComponent.health = enemy.maxHealth;
            // Eight points are added on the enemy before the special starts; the log compares hits
            // with 2016 and shows points left.
            for (int i = 0; i < 8; i++) b.GetComponent<NejiBody>().AddPoint(enemy.healthComponent);
            phase = "palms02-points"; strikes02 = 0; damage02 = 0f;
            weapon.SetNextState(new SixtyFourPalms());
            yield return new WaitForSeconds(5.8f);
            Log("points hits=" + strikes02 + " total=" + damage02 + " expected=2016 remaining=" + b.GetComponent<NejiBody>().points.Count);

            // The near target has 30 health, so it can die mid-barrage; the log then shows whether
            // strikes went on to the second enemy.
            Reset(); SetFoot(enemy, home + new Vector3(-3, 0, 5)); enemy.healthComponent.health = 30f;
            CharacterBody second = Spawn("LemurianMaster", home + new Vector3(3, 0, 5), 10000f, true);
            yield return new WaitForSeconds(3f); Wake(second); yield return new WaitForSeconds(.3f);
            phase = "palms02-redirect"; strikes02 = 0; damage02 = 0f;
            weapon.SetNextState(new SixtyFourPalms());
            yield return Record("64Palms-Redirect02", 5.8f, false);
            Log("redirect hits=" + strikes02 + " firstAlive=" + enemy.healthComponent.alive + " secondLoss=" + (second.maxHealth - second.healthComponent.health));
            // With the second enemy on 20 health the barrage runs out of targets; the log checks
            // barrage is cleared and which state the weapon is in.
            Reset(); SetFoot(second, home + Vector3.forward * 6); second.healthComponent.health = 20f;
            phase = "palms02-exhausted"; strikes02 = 0; weapon.SetNextState(new SixtyFourPalms());
            yield return new WaitForSeconds(.9f);
            Log("all-dead strikes=" + strikes02 + " clean=" + !b.GetComponent<NejiBody>().barrage + " state=" + weapon.state.GetType().Name);
            Reset(); yield return new WaitForSeconds(.5f);
            // Counts SubstitutionLog objects still in the scene after all Substitution phases.
            Log("logs-active=" + UnityEngine.Object.FindObjectsOfType<SubstitutionLog>().Length);
            phase = "earlystage-natural-enemy";
            // This enemy is spawned with 0 and false instead of the 10000 and true used above; its
            // level and health are logged after 3 s.
            CharacterBody earlyEnemy = Spawn("LemurianMaster", home + Vector3.forward * 1.8f, 0f, false);
            yield return new WaitForSeconds(3f);
            Log("earlystage difficulty=" + Run.instance.selectedDifficulty + " playerLevel=" + b.level + " enemyLevel=" + earlyEnemy.level + " enemyHealth=" + earlyEnemy.maxHealth + " damage=" + b.damage + " items=" + b.inventory.GetTotalItemCountOfTier(ItemTier.Tier1));
            d.attack = true; d.stopAt = 99;
            yield return Record("Earlystage-Combat02", 3f, false);
            d.attack = false;
            Log("normal-enemy alive=" + earlyEnemy.healthComponent.alive);
            Log("CANDIDATE02_DONE");
            // d is destroyed before quitting the application.
            UnityEngine.Object.Destroy(d);
            Application.Quit();
        }
    }
}
