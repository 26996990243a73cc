/*
 * Two coroutines that run scripted scenarios, each of which resets, spawns enemies near home,
 * positions them, starts SixtyFourPalms through weapon.SetNextState, waits, logs the resulting
 * state and removes what it spawned. Reliability053 runs the scenarios chosen by the RECHECK053
 * check and counts hits through Track053 on Combat.OnDamage; it may also save per-frame PNG
 * captures and a timing CSV. It then runs Counters053 and Eggs053 in that order. CleanupSmoke
 * checks what is left after a clear, a cancel and an unreachable target, then runs a
 * primary-attack pass against a beetle. Both coroutines end by quitting the application.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
namespace YoungNeji{
public static partial class Playtest
{
    internal static IEnumerator Reliability053()
    {
        Diagnostics03.enabled = true;
        Combat.OnDamage += Track053;
        // RecalculateStats follows so the zero base regeneration takes effect on the computed
        // stats before any test starts.
        b.baseRegen = 0f;
        b.RecalculateStats();
        // If a file named RECHECK053 exists in Visual.Assets, only below15 runs. Otherwise all ten
        // scenarios run in this order.
        string[] tests = File.Exists(Path.Combine(Visual.Assets, "RECHECK053"))
            ? new[] { "below15" }
            : new[] { "vagrant-top", "vagrant-side", "worm-segment", "above15", "below15", "persistent-pursuit", "blocked-alternate", "new-arrival", "final-small", "final-large" };
        foreach (string test in tests)
        {
            Reset();
            yield return new WaitForSeconds(0.25f);
            phase = test;
            Clear053();
            // vagrant-top, vagrant-side and final-large use a Vagrant, worm-segment uses a Magma
            // Worm, and every other test uses a Wisp.
            string master = test.StartsWith("vagrant") || test == "final-large" ? "VagrantMaster"
                : test == "worm-segment" ? "MagmaWormMaster" : "WispMaster";
            // Vagrant tests spawn 20 units above home and other tests 3 units above, always 5
            // units forward along z.
            CharacterBody target = Spawn(master, home + new Vector3(0f, test.StartsWith("vagrant") ? 20f : 3f, 5f), 100000f, true);
            var spawned = new List<CharacterBody> { target };
            yield return new WaitForSeconds(2f);
            Wake(target);
            yield return new WaitForSeconds(0.3f);

            // Disabling WormBodyPositions2 and every WormBodyPositionsDriver stops those
            // components from moving the segments, so the part chosen below stays where it was
            // measured.
            WormBodyPositions2 worm = target.GetComponent<WormBodyPositions2>();
            if (worm)
            {
                worm.enabled = false;
                foreach (WormBodyPositionsDriver driver in target.GetComponents<WormBodyPositionsDriver>())
                    driver.enabled = false;
            }
            if (test.StartsWith("vagrant") || test == "final-large")
            {
                Collider hull = target.mainHurtBox.GetComponent<Collider>();
                // vagrant-top puts the foot 0.08 above the top of the hurtbox bounds. vagrant-side
                // takes the hull point closest to a spot 40 units behind the center, then moves
                // 1.4 further back and 0.91 down.
                Vector3 foot = test == "vagrant-top"
                    ? new Vector3(hull.bounds.center.x, hull.bounds.max.y + 0.08f, hull.bounds.center.z)
                    : hull.ClosestPoint(hull.bounds.center + Vector3.back * 40f) + Vector3.back * 1.4f - Vector3.up * 0.91f;
                SetFoot(b, foot);
                b.characterMotor.Motor.ForceUnground(0.2f);
            }
            if (worm)
            {
                // The chosen part is the one whose top is above home.y + 3 and whose center lies
                // nearest to home.y + 6. First throws if no part qualifies.
                Collider part = TargetGeometry053.Parts(target.healthComponent)
                    .Where(x => x.bounds.max.y > home.y + 3f)
                    .OrderBy(x => Mathf.Abs(x.bounds.center.y - home.y - 6f))
                    .First();
                SetFoot(b, part.ClosestPoint(part.bounds.center + Vector3.back * 30f) + Vector3.back * 1.4f - Vector3.up * 0.91f);
                b.characterMotor.Motor.ForceUnground(0.2f);
                Log("WORM exposed part=" + part.name
                    + " bodyPivotDelta=" + (target.corePosition - b.corePosition)
                    + " contactDelta=" + (part.ClosestPoint(b.corePosition) - b.corePosition));
            }
            // b's foot sits at home.y + 20 and the target at home.y + 35 or + 5, so the target is
            // 15 units above or 15 units below.
            if (test == "above15" || test == "below15")
            {
                SetFoot(b, home + Vector3.up * 20f);
                SetFoot(target, home + new Vector3(0f, test == "above15" ? 35f : 5f, 5f));
                b.characterMotor.Motor.ForceUnground(0.2f);
            }

            CharacterBody other = null;
            // The extra Wisp spawns 35 units along x for new-arrival, which keeps it out of the
            // way until it is moved at 0.85 s, and 4 units along x otherwise.
            if (test == "blocked-alternate" || test == "new-arrival" || test.StartsWith("final-"))
            {
                other = Spawn("WispMaster", home + new Vector3(test == "new-arrival" ? 35f : 4f, 3f, 5f), 100000f, true);
                spawned.Add(other);
                yield return new WaitForSeconds(0.8f);
                Wake(other);
                yield return new WaitForSeconds(0.2f);
            }
            // Two fixed steps and SyncTransforms make physics queries see the teleported
            // transforms before PalmsField measures the area.
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            Physics.SyncTransforms();

            // The center is read once before the barrage, and every capture frame is rendered
            // around this same point.
            Vector3 center = b.corePosition;
            var field = new PalmsField(b);
            Log("START053 " + test
                + " canBegin=" + Combat.CanBegin(b, field.Collect(b))
                + " center=" + center
                + " diagram=" + field.center
                + " inner=" + Tuning.PalmsInnerRadius.Value
                + " radius=" + field.radius
                + " above=" + field.above
                + " below=" + field.below
                + " members=" + field.Collect(b).Count);

            // The loop runs for 6.6 s of game time. Each pass waits 0.045 s, plus one end-of-frame
            // wait when capturing.
            float start = Time.time;
            weapon.SetNextState(new SixtyFourPalms());
            bool moved = false;
            GameObject wall = null;
            int frame = 0;
            string folder = Path.Combine(Root, "053-" + test);
            bool capture = test.StartsWith("vagrant") || test == "worm-segment" || test == "persistent-pursuit" || test.StartsWith("final-");
            if (capture) Directory.CreateDirectory(folder);
            var timing = new List<string> { "frame,time" };
            while (Time.time - start < 6.6f)
            {
                float elapsed = Time.time - start;
                // At 0.85 s, after the barrage has begun, each test applies one disturbance at
                // most. The target flees 40 units forward, or is hidden behind a wall, or dies
                // while the second Wisp moves in.
                if (!moved && elapsed > 0.85f)
                {
                    moved = true;
                    if (test == "persistent-pursuit") SetFoot(target, home + new Vector3(0f, 3f, 40f));
                    if (test == "blocked-alternate")
                    {
                        wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        wall.layer = LayerIndex.world.intVal;
                        wall.transform.position = home + new Vector3(-4f, 7f, 12f);
                        wall.transform.localScale = new Vector3(8f, 15f, 0.5f);
                        // The wall spans z 11.75–12.25 and x −8 to 0 around home. The target at z
                        // 16 is therefore behind it as seen from the start position.
                        SetFoot(target, home + new Vector3(-4f, 3f, 16f));
                        Physics.SyncTransforms();
                    }
                    if (test == "new-arrival")
                    {
                        SetFoot(other, home + new Vector3(12f, 7f, 5f));
                        target.healthComponent.Suicide(null, null, default(DamageTypeCombo));
                    }
                }
                if (capture)
                {
                    yield return new WaitForEndOfFrame();
                    // frame is incremented inside the file name, so the timing row uses frame − 1
                    // to match the PNG just written.
                    CaptureField(Path.Combine(folder, (frame++).ToString("D4") + ".png"), center);
                    timing.Add((frame - 1) + "," + (Time.time - start));
                }
                yield return new WaitForSeconds(0.045f);
            }
            if (capture) File.WriteAllLines(Path.Combine(folder, "timing.csv"), timing);
            Log("RESULT053 " + test
                + " count=" + count053
                + " duplicate=" + duplicates053
                + " collateral=" + collateral053
                + " victims=" + string.Join(",", targets053.Select(x => x.Key + ":" + x.Value))
                + " active=" + b.GetComponent<NejiBody>().barrage
                + " gravity=" + b.characterMotor.gravityParameters.channeledAntiGravityGranterCount);
            foreach (CharacterBody body in spawned) Remove03(body);
            if (wall) Object.Destroy(wall);
            yield return new WaitForSeconds(0.2f);
        }
        // Both counter and egg passes run only after every scenario above has finished, and the
        // application quits once they are done.
        yield return Counters053();
        yield return Eggs053();
        Log("RELIABILITY053_DONE");
        Application.Quit();
    }

    /// <summary>
    /// counter.events is reset before each scenario, so each CLEANUP line reports only the strikes
    /// from that scenario.
    /// </summary>
    internal static IEnumerator CleanupSmoke()
    {
        var counter = new StrikeCounter();
        Diagnostics03.enabled = true;
        counter.events = 0;
        Combat.OnDamage += counter.Track;
        foreach (string test in new[] { "clear", "cancel-during-gap", "unreachable" })
        {
            Reset();
            yield return new WaitForSeconds(0.3f);
            counter.events = 0;
            phase = test;
            // Only the clear test passes 20 as the third Spawn argument; the other two pass 10000.
            CharacterBody target = Spawn("WispMaster", home + new Vector3(0f, 3f, 5f), test == "clear" ? 20f : 10000f, true);
            yield return new WaitForSeconds(1f);
            Wake(target);
            yield return new WaitForSeconds(0.2f);
            weapon.SetNextState(new SixtyFourPalms());
            yield return new WaitForSeconds(0.5f);
            GameObject block = null;
            // The target is moved 40 units away, and d.jump is set 0.1 s later, while the barrage
            // is still running.
            if (test == "cancel-during-gap")
            {
                SetFoot(target, home + Vector3.forward * 40f);
                yield return new WaitForSeconds(0.1f);
                d.jump = true;
            }
            // The cube covers x 5.5–10.5, y −0.5–8.5 and z 5.5–10.5 relative to home, so the
            // target's foot at (8, 3, 8) is inside it.
            if (test == "unreachable")
            {
                block = GameObject.CreatePrimitive(PrimitiveType.Cube);
                block.layer = LayerIndex.world.intVal;
                block.transform.position = home + new Vector3(8f, 4f, 8f);
                block.transform.localScale = new Vector3(5f, 9f, 5f);
                SetFoot(target, home + new Vector3(8f, 3f, 8f));
                Physics.SyncTransforms();
            }
            yield return new WaitForSeconds(1f);
            NejiBody neji = b.GetComponent<NejiBody>();
            BarrageSuspend04 suspend = b.GetComponent<BarrageSuspend04>();
            OwnedFx fx = b.GetComponent<OwnedFx>();
            // The && checks make a missing BarrageSuspend04 or OwnedFx log False instead of
            // throwing.
            Log("CLEANUP " + test
                + " strikes=" + counter.events
                + " active=" + neji.barrage
                + " gravity=" + b.characterMotor.gravityParameters.channeledAntiGravityGranterCount
                + " paused=" + (suspend && suspend.timelinePaused)
                + " field=" + (fx && fx.Root));
            Remove03(target);
            if (block) Object.Destroy(block);
        }
        // The beetle spawns 1.7 units in front, and d.attack is held for 2 s to exercise the
        // primary attack once the palm tests are done.
        Reset();
        CharacterBody beetle = Spawn("BeetleMaster", home + Vector3.forward * 1.7f, 10000f, true);
        yield return new WaitForSeconds(1f);
        Wake(beetle);
        yield return new WaitForSeconds(0.2f);
        phase = "final-primary-regression";
        d.attack = true;
        yield return new WaitForSeconds(2f);
        d.attack = false;
        Remove03(beetle);
        Log("CLEANUP_SMOKE_DONE");
        Application.Quit();
    }
}
}
