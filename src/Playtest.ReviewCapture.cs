/*
 * Records playtest review captures and spawns enemies for them. ShootA is a coroutine that runs
 * for a set number of seconds of game time. It saves a screenshot after each rendered frame, every
 * frame in an early dense window and then every stride-th frame. On every viewEvery-th frame it
 * renders each named view through RenderViewA. It writes a times.csv row per frame. RenderViewA
 * builds one disabled camera on first use and reuses it and its textures. The ring and crowd
 * helpers place enemies around home using the fwA and rtA axes.
 */
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace YoungNeji
{
    // Review capture: a scratch camera rendered into a render texture and encoded as JPG, next to
    // plain game-frame screenshots taken at the end of each frame.
    public static partial class Playtest
    {
        static void RenderViewA(string view, string path)
        {
            // The camera and textures are built once and then reused, so every view is 960x540. A
            // CameraRigController must exist on the first call.
            if (!camA) {
                var rig = UnityEngine.Object.FindObjectOfType<CameraRigController>();
                camA = new GameObject("Pass01A review camera").AddComponent<Camera>();
                camA.transform.SetParent(rig.transform, false);
                camA.gameObject.AddComponent<SceneCamera>();
                camA.enabled = false;      // rendered on demand only
                camA.nearClipPlane = 0.05f;
                rtTexA = new RenderTexture(960, 540, 24);
                texA = new Texture2D(960, 540, TextureFormat.RGB24, false);
            }
            var cam = camA; var cb = b;
            var core = cb.corePosition; var fwd = fwA; var right = rtA; var up = Vector3.up;
            cam.fieldOfView = 50f;
            Vector3 focus, pos;
            // Each view is placed relative to core and the fwA/rtA axes. For Side, the focus is
            // 0.2 above core and the camera sits 11 units to the right and 0.6 higher. Any name
            // not listed falls through to the Face branch.
            if (view == "Side") { focus = core + up * 0.2f; pos = focus + right * 11f + up * 0.6f; }
            else if (view == "High") { focus = core; pos = core - fwd * 6f + right * 5f + up * 9f; }
            else if (view == "Above") { focus = core; pos = core - fwd * 0.6f + up * 10f; }
            else if (view == "Log") { focus = logAt + up * 0.3f; pos = logAt + right * 3.2f + fwd * 1.4f + up * 1.9f; cam.fieldOfView = 50f; }
            else if (view == "Near") { focus = core + up * 0.1f; pos = focus + right * 3.4f + fwd * 0.6f + up * 0.4f; cam.fieldOfView = 45f; }
            else if (view == "NearFront") { focus = core + up * 0.1f; pos = focus + fwd * 3.4f + right * 1.2f + up * 0.4f; cam.fieldOfView = 45f; }
            else if (view == "Witness") { focus = witnessLook; pos = witnessPos; cam.fieldOfView = 60f; }
            else {
                // Face: head-on, close to the head bone.
                var head = v.bones.First(x => x.name == "head").position;
                // Face uses the body's own facing rather than fwA, so the camera sits 0.8 in front
                // of the head and looks back at it.
                var faceFwd = cb.characterDirection.forward;
                focus = head; pos = head + faceFwd * 0.8f + up * 0.05f;
                cam.fieldOfView = 40f;
            }
            cam.transform.position = pos;
            cam.transform.rotation = Quaternion.LookRotation(focus - pos);
            // Sets disableFade on every CharacterModel through reflection, and ?. skips the set
            // when the field is not found. Nothing here clears the flag afterwards.
            if (view == "Face") {
                var bfA = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
                foreach (var cm in UnityEngine.Object.FindObjectsOfType<CharacterModel>())
                    typeof(CharacterModel).GetField("disableFade", bfA)?.SetValue(cm, true);
            }
            cam.targetTexture = rtTexA;
            cam.Render();
            // The previous active render texture is restored after readback, so other rendering
            // keeps its target.
            var prev = RenderTexture.active;
            RenderTexture.active = rtTexA;
            texA.ReadPixels(new Rect(0, 0, 960, 540), 0, 0);
            texA.Apply();
            RenderTexture.active = prev;
            File.WriteAllBytes(path, texA.EncodeToJPG(88));
        }
        static IEnumerator ShootA(string name, float seconds, float dense, int stride,
            string[] views, int viewEvery)
        {
            var dir = Path.Combine(evA, name); Directory.CreateDirectory(dir);
            var times = new List<string> { "frame,elapsed,note" };
            float start = Time.time; int frame = 0;
            // Duration is measured with Time.time, which is scaled game time.
            while (Time.time - start < seconds) {
                yield return new WaitForEndOfFrame();     // game frame fully rendered
                float e = Time.time - start;
                // Every frame in the early window, then every stride-th frame.
                if (e <= dense || frame % Math.Max(1, stride) == 0) {
                    var tex = ScreenCapture.CaptureScreenshotAsTexture();
                    File.WriteAllBytes(Path.Combine(dir, "G_" + frame.ToString("D3") + ".jpg"),
                        tex.EncodeToJPG(85));
                    // Frees the texture that each capture allocates.
                    UnityEngine.Object.Destroy(tex);
                }
                // A failing view is logged and skipped, so the other views and the shot continue.
                if (views != null && frame % Math.Max(1, viewEvery) == 0)
                    foreach (var vw in views) try { RenderViewA(vw, Path.Combine(dir, vw + "_" + frame.ToString("D3") + ".jpg")); }
                    catch (Exception x) { LogA("VIEW_FAIL " + vw + " " + x.Message); }
                // A row is added every frame, even when no image was saved.
                times.Add(frame + "," + e.ToString("F3") + "," + NoteA());
                frame++;
            }
            File.WriteAllLines(Path.Combine(dir, "times.csv"), times);
            LogA("SHOT " + name + " frames=" + frame + " screen=" + Screen.width + "x" + Screen.height);
        }
        static string CamDistA()
        {
            var rig = UnityEngine.Object.FindObjectOfType<CameraRigController>();
            // Returns "-" when the rig, its scene camera or the body is missing. Otherwise it
            // returns the distance and the height gap, for example "7.25/up2.10".
            if (!rig || !rig.sceneCam || !b) return "-";
            return Vector3.Distance(rig.sceneCam.transform.position, b.corePosition).ToString("F2")
                + "/up" + (rig.sceneCam.transform.position.y - b.corePosition.y).ToString("F2");
        }
        static List<CharacterBody> RingSideClearA()
        {
            // Fixed yaw offsets from fwA, uneven across the two sides, with every enemy 3.5 units
            // from home. Even indices spawn Lemurians and odd indices spawn Beetles.
            var offs = new float[] { -105f, -65f, -25f, 15f, 45f };
            var list = new List<CharacterBody>();
            for (int i = 0; i < offs.Length; i++) {
                var dir = Quaternion.AngleAxis(offs[i], Vector3.up) * fwA;
                list.Add(SpawnA(i % 2 == 0 ? "LemurianMaster" : "BeetleMaster", home + dir * 3.5f,
                    100000f, false));
            }
            return list;
        }
        static List<CharacterBody> RingA(int count, float radius, float spread)
        {
            var list = new List<CharacterBody>();
            for (int i = 0; i < count; i++) {
                // Angles are spread evenly across the arc. For count 5 and spread 120, they are
                // -60, -30, 0, 30 and 60. The count==1 case avoids dividing by zero.
                var dir = Quaternion.AngleAxis(count == 1 ? 0f : (-spread / 2f + spread * i / (count - 1)), Vector3.up) * fwA;
                list.Add(SpawnA(i % 2 == 0 ? "LemurianMaster" : "BeetleMaster", home + dir * radius, 100000f, false));
            }
            return list;
        }
        static List<CharacterBody> CrowdA()
        {
            var list = new List<CharacterBody>();
            // Seven fixed slots ahead of home in the fwA/rtA plane. The i%3==2 test makes slots 2
            // and 5 Beetles.
            var slots = new Vector3[] {
                fwA * 3.2f, fwA * 4.6f + rtA * 2.6f, fwA * 4.6f - rtA * 2.6f,
                fwA * 6.6f, fwA * 6f + rtA * 5f, fwA * 6f - rtA * 5f, fwA * 8.5f + rtA * 1.5f };
            for (int i = 0; i < slots.Length; i++)
                list.Add(SpawnA(i % 3 == 2 ? "BeetleMaster" : "LemurianMaster", home + slots[i], 100000f, false));
            return list;
        }
    }
}
