/*
 * Runs a scripted wall-run test as a coroutine that sets fields on d, waits, and logs WallRun
 * state. Unless curveOnly is set, it first builds a temporary cube wall, records a straight run,
 * steers sideways, enters Substitution to check detaching, and then logs the jump count after two
 * presses. It then searches world MeshColliders for near-vertical faces and follows each one
 * across the surface with sphere casts to find curved stretches. It scores those stretches and
 * calls SetFoot beside the best one. Thirty timed samples then log contacts and save numbered
 * screenshots, followed by a release check.
 */
using BepInEx.Configuration;
using R2API;
using R2API.Networking.Interfaces;
using RoR2;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace YoungNeji
{
    public static partial class Playtest
    {
        private static System.Collections.IEnumerator ImprovementWalls(bool curveOnly = false)
        {
            // With curveOnly set, the straight-wall and jump checks are skipped and only the
            // level-geometry search runs.
            if (!curveOnly)
            {
                Reset();
                yield return new WaitForSeconds(0.2f);

                var straightFloor = GameObject.CreatePrimitive(PrimitiveType.Cube);
                straightFloor.layer = LayerIndex.world.intVal;
                // The cube is 16 tall and centred 8 above home, so its bottom edge sits at home.y;
                // it is 1.3 ahead on z and 0.5 thick.
                straightFloor.transform.position = home + new Vector3(0f, 8f, 1.3f);
                straightFloor.transform.localScale = new Vector3(15f, 16f, 0.5f);
                d.move = Vector3.forward;
                d.jump = true;
                yield return Record("Wall-Straight", 0.6f, true);
                var wr = b.GetComponent<WallRun>();
                Log("WALL straight=" + wr.Running + " jumps=" + b.characterMotor.jumpCount + " y=" + (b.footPosition.y - home.y));
                // Normalized, this is about (0.96, 0, 0.27): mostly sideways along x while still
                // pressing toward the wall on +z.
                d.move = new Vector3(0.9f, 0f, 0.25f).normalized;
                yield return new WaitForSeconds(0.4f);
                Log("WALL lateral=" + wr.Running + " travel=" + wr.TravelDirection);
                weapon.SetNextState(new Substitution());
                yield return new WaitForSeconds(0.1f);
                // This logs true when the run has ended 0.1 s after Substitution was set.
                Log("WALL skillDetach=" + !wr.Running);
                d.jump = false;
                d.move = Vector3.zero;
                UnityEngine.Object.Destroy(straightFloor);
                Reset();
                yield return new WaitForSeconds(0.2f);
                // Jump is released between the two presses, so they count as two separate presses
                // rather than one held input.
                d.jump = true;
                yield return new WaitForSeconds(0.1f);
                d.jump = false;
                yield return new WaitForSeconds(0.15f);
                d.jump = true;
                yield return new WaitForSeconds(0.1f);
                d.jump = false;
                Log("JUMP nativeCount=" + b.characterMotor.jumpCount + " max=" + b.maxJumpCount);
                yield return new WaitForSeconds(0.5f);
                Reset();
            }
            
            Reset();
            d.jump = false;
            yield return new WaitForSeconds(0.35f);
            foreach (var seat in UnityEngine.Object.FindObjectsOfType<VehicleSeat>())
                if (seat.currentPassengerBody == b) seat.EjectPassenger();
            var actual = new System.Collections.Generic.List<NejiWallCandidate>();
            foreach (var mesh in UnityEngine.Object.FindObjectsOfType<MeshCollider>())
            {
                // Only meshes on the world layer that have a mesh, whose bounds centre is at least
                // 80 below home, and whose name starts with "GP" are searched.
                if (mesh.gameObject.layer != LayerIndex.world.intVal || !mesh.sharedMesh || mesh.bounds.center.y > home.y - 80f || !mesh.name.StartsWith("GP")) continue;
                Vector3[] verts; int[] tris;
                // A mesh whose vertex or triangle data cannot be read is skipped.
                try { verts = mesh.sharedMesh.vertices; tris = mesh.sharedMesh.triangles; } catch { continue; }
                // This samples about 180 triangles per mesh. For example, 2700 indices make 900
                // triangles, so the step is 5; meshes with fewer than 180 triangles use every
                // triangle.
                var step = Mathf.Max(1, tris.Length / 3 / 180);
                for (var ti = 0; ti < tris.Length / 3; ti += step)
                {
                    var s = ti * 3;
                    var a = mesh.transform.TransformPoint(verts[tris[s]]);
                    var c = mesh.transform.TransformPoint(verts[tris[s + 1]]);
                    var z = mesh.transform.TransformPoint(verts[tris[s + 2]]);
                    var normal = (Vector3.Cross(c - a, z - a)).normalized;
                    // Faces whose normal has a y component above 0.28 in magnitude are floors or
                    // ceilings, not walls.
                    if (Mathf.Abs(normal.y) > 0.28f) continue;
                    // The cast back from 1.2 off the centroid must hit this same collider first;
                    // otherwise the face is blocked or faces inward.
                    if (!Physics.Raycast((a + c + z) / 3f + normal * 1.2f, -normal, out var seed, 1.5f, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || seed.collider != mesh) continue;
                    var p = seed.point; var n = seed.normal;
                    var travel = Vector3.ProjectOnPlane(Vector3.up, n).normalized;
                    var turned = 0f; var samples = 0f; var maxStep = 0f;
                    for (var i = 0; i < 26; i++)
                    {
                        // Each step casts from 0.9 off the surface and 0.45 along travel. The
                        // trace stops at a sharp bend (dot below 0.55) or when the normal tilts
                        // too far up or down.
                        if (!Physics.SphereCast(p + n * 0.9f + travel * 0.45f, 0.1f, -n, out var next, 1.7f, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || Vector3.Dot(n, next.normal) < 0.55f || next.normal.y < -0.62f || next.normal.y > 0.6f) break;
                        var angle = Vector3.Angle(n, next.normal); maxStep = Mathf.Max(maxStep, angle);
                        // Travel is rotated with the normal so that it keeps following the curved
                        // surface.
                        travel = Quaternion.FromToRotation(n, next.normal) * travel;
                        turned += angle; n = next.normal; p = next.point; samples += 0.45f;
                    }
                    // Because samples grows by 0.45 per step, it needs 12 steps (5.4) to pass 5. A
                    // stretch 6 long that turned 80 degrees scores 6 + 65 × 0.08 = 11.2, plus 5 if
                    // the name contains "Ring".
                    if (Vector3.Distance(seed.point, p) > 4f && samples > 5f && turned > 15f && turned < 120f && maxStep < 40f) actual.Add(new NejiWallCandidate(){p=seed.point,n=seed.normal,name=mesh.name,score=Vector3.Distance(seed.point,p)+Mathf.Min(turned,65f)*0.08f+(mesh.name.Contains("Ring")?5:0)});
                }
            }
            // With no candidates, the coroutine ends here without calling Reset.
            if (actual.Count == 0) { Log("FAIL actual curve candidate"); yield break; }
            // The +1000 ranks that named mesh with p.x below 158 above every ordinary score.
            var chosen = actual.OrderByDescending(x => x.name == "GPRuinedRing1Shattered1" && x.p.x < 158f ? 1000f + x.score : x.score).First();
            Log("WALL actualSelected=" + chosen.name + " p=" + chosen.p + " n=" + chosen.n);
            // The wall normal flattened to horizontal; aiming and moving along its negative turns
            // toward the wall.
            var away = Vector3.ProjectOnPlane(chosen.n, Vector3.up).normalized;
            SetFoot(b, chosen.p + chosen.n * 0.65f - (b.corePosition - b.footPosition));
            // This keeps the motor ungrounded for 0.1 s after the move.
            b.characterMotor.Motor.ForceUnground(0.1f);
            Log("WALL placedCore=" + b.corePosition + " foot=" + b.footPosition + " skill=" + v.skillOverride);
            d.aim = -away; d.move = -away; d.jump = true;
            var cwr = b.GetComponent<WallRun>();
            // minY starts at 1, the largest possible normal y, so the first contact always lowers
            // it.
            var contacts = 0; var turn = 0f; var minY = 1f; var oldNormal = chosen.n;
            var dir = System.IO.Path.Combine(Root, "Wall-Actual-Curve"); System.IO.Directory.CreateDirectory(dir);
            // This takes 30 samples 0.1 s apart, about 3 s. The turn total only counts normal
            // changes while running, and frames are named 0000.png to 0029.png.
            for (var i = 0; i < 30; i++) { yield return new WaitForSeconds(0.1f); if (cwr.Running) { contacts++; turn += Vector3.Angle(oldNormal, cwr.Normal); oldNormal = cwr.Normal; minY = Mathf.Min(minY, cwr.Normal.y); } Capture(System.IO.Path.Combine(dir, i.ToString("D4") + ".png"), true); Log("WALL_SAMPLE running=" + cwr.Running + " pos=" + b.corePosition + " n=" + cwr.Normal + " surface=" + cwr.SurfaceName); }
            Log("WALL_CURVE contacts=" + contacts + " turn=" + turn + " minY=" + minY + " geometry=" + chosen.name);
            d.jump = false; yield return new WaitForSeconds(0.1f);
            Log("WALL_RELEASE detached=" + !cwr.Running);
            Reset();
        }
    }
}
