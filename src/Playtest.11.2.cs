/*
 * A coroutine runs a scripted test and records logs and screenshots. Two golem laser runs log the
 * target's health lost and the change in Playtest.b's health, first with 0 points added against
 * the target and then with 8. A beetle receiver then takes a direct hit, and ReturnStackRC.Apply
 * is run again on the same DamageInfo. The remaining stages capture a wall view, a monster lineup
 * and the cooldown HUD. Each stage starts with Playtest.Reset and ends by removing its spawned
 * bodies, and the run quits the application at the end.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace YoungNeji
{
    public static partial class Playtest
    {
        private static System.Collections.IEnumerator RunReturnRecheck()
        {
            // Setting baseRegen to 0 and recalculating stops regeneration from offsetting the
            // health differences logged later.
            Diagnostics03.enabled = true; Playtest.b.baseRegen = 0; Playtest.b.RecalculateStats();
            // Each entry is how many AddPoint calls the golem receives before its run, so 0 gives
            // a baseline against the 8-point case.
            var counts = new[] { 0, 8 };
            for (int ci = 0; ci < counts.Length; ci++) {
                int count = counts[ci]; Playtest.Reset();
                var target = Playtest.Spawn("GolemMaster", Playtest.home + Vector3.forward * 8, 10000, true); yield return new WaitForSeconds(3); Playtest.Wake(target);
                for (int i = 0; i < count; i++) Playtest.b.GetComponent<NejiBody>().AddPoint(target.healthComponent);
                yield return new WaitForSeconds(.2f);
                Playtest.phase = "RC-golem-recheck-" + count;
                float bh = Playtest.b.healthComponent.health, th = target.healthComponent.health; Playtest.d.secondary = true;
                Playtest.weapon.SetNextState(new Rotation());
                // This prefers the state machine named "Weapon" and otherwise takes the first one,
                // and First throws if the body has none.
                var laser = target.GetComponents<RoR2.EntityStateMachine>().FirstOrDefault(x => x.customName == "Weapon") ?? target.GetComponents<RoR2.EntityStateMachine>().First();
                // The loop makes up to three attempts and stops once the target's health differs
                // from th. Each attempt resets the laser machine, waits, aims from aimOrigin at
                // Playtest.b's core and forces FireLaser along that direction.
                for (int i = 0; i < 3 && target.healthComponent.health == th; i++) { laser.SetNextStateToMain(); yield return new WaitForSeconds(.15f); var dir=(Playtest.b.corePosition-target.inputBank.aimOrigin).normalized; target.inputBank.aimDirection=dir; laser.SetNextState(new EntityStates.GolemMonster.FireLaser { laserDirection=dir }); yield return Playtest.Record("Golem-RC-"+count+"-"+i, .65f, false); }
                Playtest.Log(Playtest.phase + " actualLoss=" + (th - target.healthComponent.health) + " incoming=" + (bh - Playtest.b.healthComponent.health)); Playtest.d.secondary = false;
                yield return new WaitForSeconds(.2f); Playtest.Remove03(target);
            }
            Playtest.Reset(); var receiver = Playtest.Spawn("BeetleMaster", Playtest.home + Vector3.forward * 6, 10000, true); yield return new WaitForSeconds(3); Playtest.Wake(receiver);
            for (int i = 0; i < 8; i++) Playtest.b.GetComponent<NejiBody>().AddPoint(receiver.healthComponent);
            // One DamageInfo goes through TakeDamage and then ReturnStackRC.Apply. The second log
            // shows its damage after the repeated hook, next to the raw 150.
            var attacker=new GameObject("Receiver bonus fixture");var telemetry=attacker.AddComponent<PhysicalReturn04>();telemetry.enabled=false;var through=new DamageInfo{attacker=Playtest.b.gameObject,inflictor=attacker,damage=150,procCoefficient=0};var beforeHook=receiver.healthComponent.health;receiver.healthComponent.TakeDamage(through);Playtest.Log("RC_RECEIVER actual="+(beforeHook-receiver.healthComponent.health)+" raw="+through.damage);ReturnStackRC.Apply(receiver.healthComponent,through);Playtest.Log("RC_RECEIVER repeatedHookRaw="+through.damage);UnityEngine.Object.Destroy(attacker);
            // The cube sits 4 units forward and 2 up, between home and the receiver at 6 forward.
            // SyncTransforms lets physics see it before the screenshot.
            var wall=GameObject.CreatePrimitive(PrimitiveType.Cube);wall.layer=LayerIndex.world.intVal;wall.transform.position=Playtest.home+new Vector3(0,2,4);wall.transform.localScale=new Vector3(6,4,.3f);Physics.SyncTransforms();
            yield return new WaitForSeconds(.5f); ScreenCapture.CaptureScreenshot(Path.Combine(Playtest.Root, "Byakugan-ThroughWall.png")); yield return new WaitForSeconds(.2f); UnityEngine.Object.Destroy(wall); Playtest.Remove03(receiver);
            Playtest.Reset(); var lineup = new List<CharacterBody>();
            // For i=5, i%4=1 picks WispMaster at x=(1-1.5)*3=-1.5, raised 4, and i/4=1 puts it in
            // the second row at z=12.
            for (int i = 0; i < 8; i++) lineup.Add(Playtest.Spawn(new[] { "GolemMaster", "WispMaster", "BeetleMaster", "LemurianMaster" }[i % 4], Playtest.home + new Vector3((i % 4 - 1.5f) * 3, i % 4 == 1 ? 4 : 0, 7 + i / 4 * 5), 10000, true));
            // All eight points go on lineup[0] only.
            yield return new WaitForSeconds(3); foreach (var o in lineup) Playtest.Wake(o); for (int i = 0; i < 8; i++) Playtest.b.GetComponent<NejiBody>().AddPoint(lineup[0].healthComponent);
            yield return new WaitForSeconds(.5f); ScreenCapture.CaptureScreenshot(Path.Combine(Playtest.Root, "Byakugan-Markers-Final.png"));
            yield return new WaitForSeconds(.2f); foreach (var o in lineup) Playtest.Remove03(o);
            // Stocks are set to 0 with recharge stopwatches of 2, 1 and 3, so each skill shows a
            // different cooldown state in the HUD screenshot.
            Playtest.Reset(); Playtest.b.skillLocator.secondary.stock = 0; Playtest.b.skillLocator.secondary.rechargeStopwatch = 2;
            Playtest.b.skillLocator.utility.stock = 0; Playtest.b.skillLocator.utility.rechargeStopwatch = 1;
            Playtest.b.skillLocator.special.stock = 0; Playtest.b.skillLocator.special.rechargeStopwatch = 3;
            yield return new WaitForSeconds(.2f);
            ScreenCapture.CaptureScreenshot(Path.Combine(Playtest.Root, "HUD-Cooldowns.png"));
            yield return new WaitForSeconds(.3f);
            Playtest.Log("RC_RECHECK_DONE"); Application.Quit();
        }
    }
}
