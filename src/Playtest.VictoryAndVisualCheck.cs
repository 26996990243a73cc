/*
 * Runs scripted playtests as coroutines. Each scenario spawns a target, starts a move through
 * weapon.SetNextState, waits fixed times, and writes tagged log lines plus audio or video clips.
 * Victory041 first exercises VictoryShuffleBag041 offline with a seeded generator. It then hooks
 * NejiVoice.VictoryPlayed and counts victory events per scenario by taking the difference of a
 * running counter. VisualCheck02 measures how the posed mesh sits against the foot position while
 * idle, walking and using Substitution. Both routines share the static phase string, call Reset
 * between scenarios, and finish by destroying d and quitting the application, so each must be the
 * last step of a session.
 */
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using RoR2;
using UnityEngine;
using System;
using Path = System.IO.Path;

namespace YoungNeji
{
    public static partial class Playtest
    {
        static IEnumerator Victory041()
        {
            Diagnostics03.enabled = true;
            // The fixed seed makes every run draw the same sequence, so a false result in the log
            // can be reproduced.
            var rng = new System.Random(41022);
            // This is a single sticky flag: any repeat in any trial sets it to false for the rest
            // of the run.
            bool shuffle = true;
            for (int trial = 0; trial < 100; trial++)
            {
                VictoryShuffleBag041 bag = new VictoryShuffleBag041();
                // The tracker is reset for each fresh bag but carried across groups of four. This
                // also catches a bag boundary where the last pick of one group equals the first
                // pick of the next.
                int previous = -1;
                for (int selections = 0; selections < 100; selections++)
                {
                    var names = new HashSet<int>();
                    // Each group takes four picks, and names must end with four distinct values.
                    // 100 trials × 100 groups × 4 picks gives the 40000 selections named in the
                    // log.
                    for (int i = 0; i < 4; i++)
                    {
                        int c = bag.Next(rng.Next);
                        if (c == previous || !names.Add(c))
                            shuffle = false;
                        previous = c;
                    }
                    if (names.Count != 4)
                        shuffle = false;
                }
            }
            Log("SHUFFLE041 40000 selections balanced bags/no consecutive repeat=" + shuffle);
            int events = 0;
            var selected = new List<int>();
            // The handler only counts and appends the index. Each scenario below takes a snapshot
            // of events first and logs the difference, so earlier plays never leak into its
            // result.
            NejiVoice.VictoryPlayed = (skin, index, id) =>
            {
                events++;
                selected.Add(index);
                Log("VICTORY041_PLAY language=" + skin + " index=" + index + " wwise=" + id + " phase=" + phase);
            };
            foreach (uint skin in new uint[] { 0, 1 })
            {
                b.skinIndex = skin;
                selected.Clear();
                int initial = events;
                // Skin 0 maps to the English file name and any other value maps to Japanese. The
                // log records the value returned by StartOutputCapture.
                Log("CAPTURE041 language=" + skin + " result=" + AkSoundEngine.StartOutputCapture(Path.Combine(Root, "Victory041-" + (skin == 0 ? "English" : "Japanese") + ".wav")));
                for (int cast = 0; cast < 5; cast++)
                {
                    Reset();
                    CharacterBody target = Spawn("WispMaster", home + new Vector3(0, 3, 5), 10f, true);
                    yield return new WaitForSeconds(3);
                    Wake(target);
                    yield return new WaitForSeconds(0.15f);
                    phase = "clear041-" + skin + "-" + cast;
                    weapon.SetNextState(new SixtyFourPalms());
                    // Only the first cast is filmed. The others wait the same 5 s, so every cast
                    // gets equal time before its target is removed.
                    if (cast == 0) yield return Record("Victory041-" + (skin == 0 ? "English" : "Japanese"), 5, false);
                    else yield return new WaitForSeconds(5f);
                    Remove03(target);
                    Log(phase + " totalEvents=" + (events - initial));
                }
                AkSoundEngine.StopOutputCapture();
                // Across five casts, the first four should form one full bag with distinct
                // indexes, and the fifth must differ from the fourth. boundaryNoRepeat is false
                // whenever selected does not hold exactly five entries.
                Log("POOL041 language=" + skin + " sequence=" + string.Join(",", selected) + " firstBagUnique=" + (selected.Take(4).Distinct().Count() == 4) + " boundaryNoRepeat=" + (selected.Count == 5 && selected[3] != selected[4]) + " events=" + (events - initial));
            }
            Reset();
            int before = events;
            // This is the same spawn as the cast loop except that the third argument is 10000f
            // instead of 10f.
            CharacterBody survivor = Spawn("WispMaster", home + new Vector3(0, 3, 5), 10000f, true);
            yield return new WaitForSeconds(3);
            Wake(survivor);
            phase = "cancel041";
            weapon.SetNextState(new SixtyFourPalms());
            yield return new WaitForSeconds(0.1f);
            // Jump is pressed 0.1 s after the move starts and released 0.1 s later, so the
            // interruption happens early in the move.
            d.jump = true;
            yield return new WaitForSeconds(0.1f);
            d.jump = false;
            yield return new WaitForSeconds(1);
            Log("CANCEL041 victoryEvents=" + (events - before));
            Remove03(survivor);
            Reset();
            before = events;
            survivor = Spawn("WispMaster", home + new Vector3(0, 3, 5), 10000f, true);
            yield return new WaitForSeconds(3);
            Wake(survivor);
            phase = "out-of-range041";
            weapon.SetNextState(new SixtyFourPalms());
            yield return new WaitForSeconds(0.1f);
            // The target is moved 60 units forward from home while the move is running.
            SetFoot(survivor, home + Vector3.forward * 60);
            yield return new WaitForSeconds(1);
            Log("INVALID041 victoryEvents=" + (events - before));
            Remove03(survivor);
            Reset();
            before = events;
            phase = "full-budget041";
            survivor = Spawn("WispMaster", home + new Vector3(0, 3, 5), 10000f, true);
            yield return new WaitForSeconds(3);
            Wake(survivor);
            weapon.SetNextState(new SixtyFourPalms());
            // The 6 s wait is longer than the 5 s each cast got above, so the move has time to run
            // through.
            yield return new WaitForSeconds(6);
            Log("FULL041 victoryEvents=" + (events - before));
            Remove03(survivor);
            Reset();
            before = events;
            phase = "priority041";
            // Play is called directly, with no move involved. The second pair repeats one
            // identical call to compare against the event count.
            NejiVoice voice = b.GetComponent<NejiVoice>();
            voice.Play(0, 1, 1000000);
            voice.Play(40, 1, 1000001);
            yield return new WaitForSeconds(0.1f);
            Log("PRIORITY041 victoryEvents=" + (events - before));
            voice.Play(99, 1, 1000002);
            voice.Play(40, 1, 1000003);
            voice.Play(40, 1, 1000003);
            yield return new WaitForSeconds(0.2f);
            Log("DEDUPE041 victoryEvents=" + (events - before));
            voice.Play(99, 1, 1000004);
            // The handler is cleared before teardown, so later callbacks no longer write into this
            // coroutine's captured locals.
            NejiVoice.VictoryPlayed = null;
            Log("VICTORY041_DONE");
            UnityEngine.Object.Destroy(d);
            Application.Quit();
        }

        /// <summary>
        /// Bakes each skinned mesh in its current pose, transforms every vertex to world space, and
        /// returns the lowest y minus b.footPosition.y. For example, a lowest vertex at 10.02 with
        /// the foot at 10.00 gives 0.02, meaning the sole floats above the foot. With no renderers
        /// the result is 999 minus the foot height. Each baked mesh is destroyed inside the loop,
        /// so repeated calls do not pile up Mesh objects.
        /// </summary>
        static float SoleHeight()
        {
            float lowest = 999f;
            foreach (var renderer in v.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                Mesh baked = new Mesh();
                renderer.BakeMesh(baked);
                foreach (Vector3 vertex in baked.vertices)
                    lowest = Mathf.Min(lowest, renderer.transform.TransformPoint(vertex).y);
                UnityEngine.Object.Destroy(baked);
            }
            return lowest - b.footPosition.y;
        }

        static IEnumerator VisualCheck02()
        {
            Log("MODEL_OFFSET="+(b.modelLocator.modelTransform.position-b.footPosition)+" visualLocal="+v.transform.localPosition);
            foreach (uint skin in new uint[] { 0, 1 })
            {
                b.skinIndex = skin;
                phase = "eyes-" + skin;
                yield return Record("Eyes-" + skin, 0.4f, false);
                Log("skin=" + skin + " sole=" + SoleHeight());
            }
            d.move = Vector3.forward;
            // Takes twelve samples 0.1 s apart, about 1.2 s of walking, pairing the animation time
            // of v.player[v.current] with the sole height.
            for (int i = 0; i < 12; i++)
            {
                yield return new WaitForSeconds(0.1f);
                Log("walk-sole time=" + v.player[v.current].time + " height=" + SoleHeight());
            }
            yield return Record("WalkFinal-Side", 2.6f, true);
            Reset();
            yield return new WaitForSeconds(0.3f);
            d.jump = true;
            yield return new WaitForSeconds(0.08f);
            d.jump = false;
            yield return new WaitForSeconds(0.3f);
            // jumpCount is read after the jump and again 0.12 s after Substitution starts, so the
            // log shows any change the move makes in the air.
            int jumps = b.characterMotor.jumpCount;
            phase = "real-jump-sub";
            d.move = Vector3.forward;
            weapon.SetNextState(new Substitution());
            yield return new WaitForSeconds(0.12f);
            Log("real-air-sub jumps=" + jumps + "->" + b.characterMotor.jumpCount);
            Reset();
            yield return new WaitForSeconds(0.3f);
            phase = "log-preview";
            weapon.SetNextState(new Substitution());
            yield return new WaitForSeconds(0.4f);
            // b's foot is set back to home before recording, so the clip frames the same spot each
            // run.
            SetFoot(b, home);
            yield return Record("Substitution-Log", 1.2f, false);
            yield return new WaitForSeconds(9f);
            // About 0.4 s, plus the 1.2 s clip, plus 9 s have passed since the cast, giving the
            // roughly ten seconds named in the log. The line counts the SubstitutionLog objects
            // still present.
            Log("logs-after-10s=" + UnityEngine.Object.FindObjectsOfType<SubstitutionLog>().Length);
            Log("VISUAL02_DONE");
            UnityEngine.Object.Destroy(d);
            Application.Quit();
        }

        /// <summary>
        /// Static, so the contents live for the whole process and are shared by every part of the
        /// partial class. readonly fixes only the rowsA reference; its items can still change, and
        /// rows itself may be reassigned.
        /// </summary>
        static readonly List<string> rowsA = new List<string>();
        static List<string> rows = new List<string>();

        /// <summary>
        /// HashSet.Add returns false for a value already present, so these sets hold each key once.
        /// </summary>
        static HashSet<int> indicesRC02= new HashSet<int>();
        static HashSet<string> indices053 = new HashSet<string>();
        static Dictionary<int, int> targets053 = new Dictionary<int, int>();

        static List<string> reliabilityHits = new List<string>();
        static Dictionary<int, int> hitTargets = new Dictionary<int, int>();
        static HashSet<int> hitIndices= new HashSet<int>();
    }
}
