/*
 * Runs a 64-strike barrage as a character entity state. On entry it collects candidates from a
 * PalmsField and checks that the barrage can begin. Each fixed tick the authority refreshes
 * targets, follows or reacquires one, and fires every strike whose scheduled time (StrikeAt) has
 * passed on Clock. A server authority applies damage itself, while a client authority sends each
 * strike index through OwnerRequest07 and the server applies it in ServerStrike. The targets,
 * bonus and visits collections and the count field are shared by all these paths. End runs its
 * body only once, and OnExit calls it again before unsubscribing the death hook.
 */
using EntityStates;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
namespace YoungNeji
{
    public class SixtyFourPalms : NejiState
    {
        /// <summary>
        /// Candidate enemies: Refresh removes dead or destroyed entries and never grows the list
        /// past 256.
        /// </summary>
        private List<HealthComponent> targets = new List<HealthComponent>();
        /// <summary>
        /// Damage multiplier per target, set once when the target is first seen as 1 + n.Consume(h)
        /// × StackBonus, and passed whole to FinalImpact053.Execute.
        /// </summary>
        private readonly Dictionary<HealthComponent, float> bonus = new Dictionary<HealthComponent, float>();
        /// <summary>
        /// Strikes landed per target; Choose ranks targets with fewer visits first, so strikes
        /// spread across the group.
        /// </summary>
        private readonly Dictionary<HealthComponent, int> visits = new Dictionary<HealthComponent, int>();
        /// <summary>
        /// Every target ever listed; OnTargetDeath records deaths only for targets in this set.
        /// </summary>
        private readonly HashSet<HealthComponent> observed = new HashSet<HealthComponent>();
        private readonly HashSet<HealthComponent> defeated = new HashSet<HealthComponent>();
        private Collider targetPart;
        private uint voiceToken;
        private PalmsField field;
        private Vector3 anchorFoot;
        private Vector3 targetOffset;
        /// <summary>
        /// aimCandidate is the target currently under the crosshair and aimSince is when it became
        /// so; aimRequest is the candidate once it has been held long enough.
        /// </summary>
        private HealthComponent target, aimCandidate, aimRequest;
        /// <summary>
        /// lastChosen is the count at the last successful Acquire, so the every-fourth-strike
        /// reacquire runs once per multiple of four.
        /// </summary>
        private int count, lastChosen = -1;
        /// <summary>
        /// retrySince below zero means no reacquire window is open.
        /// </summary>
        private float duration, nextRefresh, aimSince, retrySince = -1f;
        /// <summary>
        /// previousJump and previousSprint hold last tick's input so that only a fresh press
        /// cancels the barrage.
        /// </summary>
        private bool pendingArrival, valid, started, previousJump, previousSprint, finished;
        /// <summary>
        /// End times of the six timeline blocks; ends[5] is the time of the final strike.
        /// </summary>
        private float[] ends;
        private string endReason = "interrupted";
        private BarrageSuspend04 suspension;
        /// <summary>
        /// Strike indices the server has already applied, so a repeated request for the same index
        /// is dropped.
        /// </summary>
        private readonly HashSet<int> served = new HashSet<int>();
        /// <summary>
        /// Running strike totals at the end of each of the six blocks.
        /// </summary>
        private static readonly int[] milestones = { 2, 4, 8, 16, 32, 64 };
        public static bool legacyTargetFilter = false;
        /// <summary>
        /// Authority and server report the real count; other clients, or any instance before ends
        /// is loaded, derive the count from how many strikes the timeline has scheduled by now.
        /// </summary>
        public int Strikes => isAuthority || NetworkServer.active || ends == null ? count : TimelineStrikes();
        /// <summary>
        /// StrikeAt never decreases with the index, so counting stops at the first strike still in
        /// the future.
        /// </summary>
        private int TimelineStrikes()
        {
            int result = 0; float now = Clock;
            while (result < 64 && StrikeAt(result) <= now) result++;
            return result;
        }
        public override void OnEnter()
        {
            var stage = Prof01.Start();
            // The finally block closes the profiling stage even if entry throws.
            try { EnterPalms(); } finally { Prof01.End("palms.enter", stage); }
        }
        private void EnterPalms()
        {
            base.OnEnter();
            // Dead on entry: only the authority leaves, and started stays false, so End later
            // skips the interruption voice.
            if (!healthComponent.alive || n.deathStarted) { if (isAuthority) outer.SetNextStateToMain(); return; }
            // Seeds the edge detectors with the current input, so a jump or sprint still held from
            // activation does not cancel on the first tick.
            previousJump = inputBank.jump.down; previousSprint = InputEdges.Sprint(inputBank);
            field = new PalmsField(characterBody);
            anchorFoot = characterBody.footPosition;
            rate = 1f;
            duration = PalmsTimelineRC02.End(VoiceLoadout.LegacyIndex(characterBody));
            ends = PalmsTimelineRC02.Ends(VoiceLoadout.LegacyIndex(characterBody));
            targets = field.Collect(characterBody);
            // Non-authority instances skip the check and follow the authority's decision.
            valid = !isAuthority || Combat.CanBegin(characterBody, targets);
            if (!valid)
            {
                endReason = targets.Count == 0 ? "empty-activation-field" : "no-reachable-inner-target";
                Diagnostics03.Write("PALMS reject=" + endReason);
                // The rejected activation gives back its stock before returning to the main state.
                if (isAuthority) { skillLocator.special.AddOneStock(); outer.SetNextStateToMain(); }
                return;
            }
            // started marks that the barrage really began; End and OnExit use it to decide on the
            // interruption voice.
            started = true; n.barrage = true; suspension = gameObject.GetComponent<BarrageSuspend04>() ?? gameObject.AddComponent<BarrageSuspend04>(); suspension.Begin(v);
            GlobalEventManager.onCharacterDeathGlobal += OnTargetDeath;
            Play("Palms_Stage0", 1f, 0f);
            if (NetworkServer.active)
            {
                // A fresh serial ties the later Voice(…, 99, voiceToken) calls to this activation.
                voiceToken = ++Feedback.serial;
                var victoryPool = GetComponent<VictoryPool041>(); if (victoryPool) victoryPool.pending++;
                Refresh(true); Feedback.Owned(characterBody, 5, duration + 1.25f, field.center + Vector3.up * .025f); Feedback.Voice(characterBody, 2, voiceToken);
            }
            Diagnostics03.Write("PALMS begin candidates=" + targets.Count + " center=" + field.center.ToString("F3") + " gameplayOrigin=" + field.activationCore.ToString("F3") + " radius=" + field.radius + " above=" + field.above + " below=" + field.below + " duration=" + duration + " language=" + VoiceLoadout.Get(characterBody));
        }
        /// <summary>
        /// Strike timing and animation follow this clock, so pausing the suspension's timeline
        /// freezes strike progress while fixedAge keeps running.
        /// </summary>
        private float Clock => suspension ? suspension.TechniqueTime(fixedAge) : fixedAge;
        /// <summary>
        /// The final animation starts 0.5667 s before the last strike.
        /// </summary>
        private float Windup => ends[5] - .56666666f;
        /// <summary>
        /// Strikes are spread evenly within each block. With ends[0] = 0.4, index 0 lands at 0.2
        /// and index 1 at 0.4. Block 5 (indices 32–62) is spread over 31 steps from ends[4] to
        /// Windup − 0.04, so index 62 falls just before the windup and index 63 alone lands at
        /// ends[5].
        /// </summary>
        private float StrikeAt(int index)
        {
            if (index == 63) return ends[5];
            int prior = 0; float priorTime = 0f;
            for (int block = 0; block < 6; block++)
            {
                int next = milestones[block];
                if (index < next) { if (block == 5) return Mathf.Lerp(priorTime, Windup - 0.04f, (index - prior + 1f) / 31f); return Mathf.Lerp(priorTime, ends[block], (index - prior + 1f) / (next - prior)); }
                prior = next; priorTime = ends[block];
            }
            return ends[5];
        }
        /// <summary>
        /// Eligible means an enemy that is attackable and passes the field's pursuit test; InReach
        /// also requires reach from the current position.
        /// </summary>
        private bool Eligible(HealthComponent h) => Combat.Enemy(characterBody, h) && TargetGeometry053.Attackable(h) && field.Pursuit(h);
        private bool InReach(HealthComponent h) => Eligible(h) && Position04.Reach(characterBody, h);
        private void Refresh(bool force = false)
        {
            // Runs at most every 0.1 s unless forced.
            if (!force && fixedAge < nextRefresh) return;
            nextRefresh = fixedAge + .1f;
            // !h catches destroyed Unity objects as well as null.
            targets.RemoveAll(h => !h || !h.alive);
            foreach (var c in field.Collect(characterBody)) if (!targets.Contains(c) && targets.Count < 256) targets.Add(c);
            foreach (var h in targets)
            {
                observed.Add(h);
                if (!bonus.ContainsKey(h)) { bonus[h] = 1f + n.Consume(h) * Tuning.StackBonus.Value; visits[h] = 0; Diagnostics03.Write("PALMS member=" + h.GetInstanceID() + " pointBonus=" + bonus[h] + " center=" + field.center.ToString("F3")); }
            }
        }
        /// <summary>
        /// Picks the eligible target nearest the aim ray. A dot of 0.9945 is about a 6° cone. The
        /// test point is the target bounds' closest point to the ray at the target's distance, and
        /// it needs a clear line. A candidate becomes aimRequest only after staying best for 0.16
        /// s, and only when it is not already the target.
        /// </summary>
        private void AimPriority()
        {
            HealthComponent best = null; float score = .9945f; Vector3 aim = inputBank.aimDirection.normalized;
            foreach (var h in targets)
            {
                if (!Eligible(h)) continue;
                Vector3 p = Position04.Bounds(h.body).ClosestPoint(inputBank.aimOrigin + aim * Vector3.Distance(inputBank.aimOrigin, h.body.corePosition));
                Vector3 to = p - inputBank.aimOrigin; float dot = Vector3.Dot(to.normalized, aim);
                if (dot > score && Combat.ClearLine(inputBank.aimOrigin, p)) { best = h; score = dot; }
            }
            if (best != aimCandidate) { aimCandidate = best; aimSince = fixedAge; }
            else if (best && best != target && fixedAge - aimSince >= .16f) aimRequest = best;
            if (aimRequest && !Eligible(aimRequest)) aimRequest = null;
        }
        /// <summary>
        /// Ranks targets: aim request first, then fewest visits, then the current target behind
        /// others with equal visits, then the nearest. An in-reach target is taken without moving.
        /// Otherwise the code tries an approach from the current spot, or else from anchorFoot with
        /// a hop there first, and skips targets that allow neither. targetOffset keeps the feet
        /// relative to the nearest body part for Follow.
        /// </summary>
        private bool Choose()
        {
            var ordered = targets.Where(Eligible).OrderByDescending(h => h == aimRequest).ThenBy(h => visits.ContainsKey(h) ? visits[h] : 0)
                .ThenBy(h => h == target ? 1 : 0).ThenBy(h => (h.body.corePosition - characterBody.corePosition).sqrMagnitude);
            foreach (var h in ordered)
            {
                Vector3 level;
                bool arrivalOrigin = false;
                if (InReach(h)) { target = h; targetPart = TargetGeometry053.Nearest(h, characterBody.corePosition); targetOffset = characterBody.footPosition - TargetGeometry053.Nearest(h, characterBody.corePosition).transform.position; aimRequest = null; Face(); return true; }
                if (!Combat.Approach(characterBody, h, out level)) { if (Combat.Safe(characterBody, anchorFoot) && Combat.ApproachFrom(characterBody, h, anchorFoot, out level)) arrivalOrigin = true; else { Diagnostics03.Write("PALMS rejectTarget=" + h.GetInstanceID() + " reason=placement-or-obstruction remaining=" + (64 - count)); continue; } }
                // The hop through the anchor draws its own trail segment, so the trail shows both
                // legs of the move.
                Vector3 beforeCore = characterBody.footPosition; if (arrivalOrigin) { Combat.TeleportFoot(characterBody, anchorFoot); TrailFx(beforeCore + Vector3.up, anchorFoot + Vector3.up); beforeCore = anchorFoot; }
                Vector3 beforeLevel = level; level = Level(h, level);
                if (level.y < beforeLevel.y - .1f || beforeLevel.y - characterBody.footPosition.y > 1f) Diagnostics03.Write("PALMS level target=" + h.GetInstanceID() + " raisedBy=" + (beforeLevel.y - level.y).ToString("F2") + " targetGrounded=" + (h.body && h.body.characterMotor ? h.body.characterMotor.isGrounded.ToString() : "nomotor"));
                // SyncTransforms makes the teleport visible to reach and ray checks in the same
                // tick; pendingArrival delays the next strike by one tick.
                Combat.TeleportFoot(characterBody, level); BarrageSuspend04.Zero(characterMotor); Physics.SyncTransforms(); pendingArrival = true; target = h; targetPart = TargetGeometry053.Nearest(h, characterBody.corePosition); targetOffset = level - TargetGeometry053.Nearest(h, characterBody.corePosition).transform.position; aimRequest = null; Face();
                TrailFx(beforeCore + Vector3.up, level + Vector3.up);
                Diagnostics03.Write("PALMS target=" + h.GetInstanceID() + " count=" + targets.Count + " used=" + count + " viaOrigin=" + arrivalOrigin);
                return true;
            }
            target = null; return false;
        }
        /// <summary>
        /// If choosing fails, the list is refreshed and choosing tried again. A second failure
        /// pauses the timeline and opens a 0.35 s window. When the window has passed, one more
        /// forced attempt either succeeds or ends the barrage. Success resumes the timeline and
        /// records lastChosen.
        /// </summary>
        private bool Acquire()
        {
            if (!Choose())
            {
                Refresh(true);
                if (!Choose())
                {
                    suspension.PauseTimeline(true);
                    if (retrySince < 0f) { retrySince = fixedAge; Diagnostics03.Write("PALMS reacquire used=" + count + " candidates=" + targets.Count); }
                    else if (fixedAge - retrySince >= .35f) { Refresh(true); if (!Choose()) { End(targets.Count == 0 ? "confirmed-empty-field" : "no-safe-route-after-reacquisition"); return false; } }
                    else return false;
                    if (!target) return false;
                }
            }
            suspension.PauseTimeline(false); retrySince = -1f; lastChosen = count; return true;
        }
        private void OnTargetDeath(DamageReport report)
        {
            if (report.victim && observed.Contains(report.victim)) defeated.Add(report.victim);
        }
        /// <summary>
        /// Moves the feet down to the target's floor when the target stands on the ground. The feet
        /// are returned unchanged for a missing or tall target, an airborne one, no floor within
        /// about 4.3 below the feet, feet already within 0.12 of the floor, or a floor more than
        /// 1.2 from the target's feet.
        /// </summary>
        private Vector3 Level(HealthComponent h, Vector3 foot)
        {
            if (!h || !h.body) return foot;
            CharacterBody b = h.body;
            if (b.corePosition.y - b.footPosition.y > 2f) return foot;
            // A target without a motor counts as grounded if world geometry lies within 1.2 below
            // a point just above its feet.
            bool grounded = b.characterMotor ? b.characterMotor.isGrounded : Physics.Raycast(b.footPosition + Vector3.up * .2f, Vector3.down, 1.2f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            if (!grounded) return foot;
            if (!Physics.Raycast(foot + Vector3.up * .3f, Vector3.down, out RaycastHit hit, 4.6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return foot;
            Vector3 floor = hit.point;
            if (foot.y - floor.y < .12f || Mathf.Abs(floor.y - b.footPosition.y) > 1.2f) return foot;
            Vector3 core = floor + Vector3.up * (characterBody.corePosition.y - characterBody.footPosition.y);
            // The floor straight below is used when the core height there keeps the target in
            // reach and the placement passes the safety check.
            if (Vector3.Distance(core, TargetGeometry053.Point(h, core)) <= Tuning.PrimaryReach.Value && TargetGeometry053.Safe(characterBody, h, floor, foot)) return floor;
            Vector3 away = Vector3.ProjectOnPlane(foot - b.footPosition, Vector3.up);
            // If the feet are directly above the target, the probe starts from behind the
            // fighter's facing.
            if (away.sqrMagnitude < .01f) away = -characterDirection.forward; away.Normalize();
            float coreHeight = characterBody.corePosition.y - characterBody.footPosition.y;
            // Probes two rings around the target, first on the fighter's side, then alternating
            // sides, then behind. With body radius 1 the rings sit at 1.55 and 2.05. Each probe
            // casts down from 2 above and accepts a floor point within 1.2 of the target's feet
            // that is in reach and passes the safety check.
            foreach (var distance in new[] { b.radius + .55f, b.radius + 1.05f })
            {
                foreach (int angle in new[] { 0, 40, -40, 80, -80, 125, -125, 180 })
                {
                    if (!Physics.Raycast(b.footPosition + Quaternion.AngleAxis(angle, Vector3.up) * away * distance + Vector3.up * 2f, Vector3.down, out RaycastHit slide, 4.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                    Vector3 p = slide.point; if (Mathf.Abs(p.y - b.footPosition.y) > 1.2f) continue;
                    Vector3 s = p + Vector3.up * coreHeight;
                    if (Vector3.Distance(s, TargetGeometry053.Point(h, s)) > Tuning.PrimaryReach.Value || !TargetGeometry053.Safe(characterBody, h, p, p)) continue;
                    return p;
                }
            }
            return foot;
        }
        public HealthComponent CurrentTarget => target;
        /// <summary>
        /// The server emits the trail directly; a client sends request kind 2 to the server.
        /// </summary>
        private void TrailFx(Vector3 a, Vector3 b)
        {
            if (NetworkServer.active) Feedback.Trail(characterBody, a, b);
            else OwnerRequest07.Send(characterBody, OwnerRequest07.Trail, a, b, 0f, null, 0);
        }
        public static SixtyFourPalms Of(CharacterBody b)
        {
            // Returns null when no state machine on the body is in this state.
            foreach (var e in b.GetComponents<EntityStateMachine>()) if (e.state is SixtyFourPalms p) return p;
            return null;
        }
        /// <summary>
        /// Finds the eligible enemy nearest to either the strike point or the fighter's core,
        /// within reach + 1.5.
        /// </summary>
        private HealthComponent Fallback(Vector3 point)
        {
            HealthComponent best = null; float score = float.MaxValue;
            float limit = Tuning.PrimaryReach.Value + 1.5f; Vector3 core = characterBody.corePosition;
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
            {
                if (!b) continue;
                HealthComponent h = b.healthComponent;
                if (!Combat.Enemy(characterBody, h) || !TargetGeometry053.Attackable(h) || field == null || !field.Pursuit(h)) continue;
                float value = Mathf.Min(Vector3.Distance(TargetGeometry053.Point(h, point), point), Vector3.Distance(TargetGeometry053.Point(h, core), core));
                if (value <= limit && value < score) { score = value; best = h; }
            }
            return best;
        }
        public void ServerStrike(HealthComponent struck, Vector3 point, int index)
        {
            // Only the server handles strikes for a remote owner; indices outside 0–63 and
            // repeated ones are ignored.
            if (!NetworkServer.active || isAuthority || finished || index < 0 || index > 63 || !served.Add(index)) return;
            // Max keeps the count from going back when requests arrive out of order.
            count = Mathf.Max(count, index + 1);
            // The struck target is replaced when it is not a valid enemy, or when the reported
            // point is more than 20 units from it (400 = 20²).
            if (!struck || !Combat.Enemy(characterBody, struck) || !TargetGeometry053.Attackable(struck) || (TargetGeometry053.Point(struck, point) - point).sqrMagnitude > 400f)
            {
                HealthComponent replacement = Fallback(point);
                Diagnostics03.Write("PALMS ownerStrike retarget index=" + index + " from=" + (struck ? struck.GetInstanceID() : 0) + " to=" + (replacement ? replacement.GetInstanceID() : 0));
                struck = replacement;
            }
            // With no target for index 63, the final impact still runs at the reported point.
            if (!struck) { if (index == 63) { new FinalImpact053(characterBody, point).Execute(bonus); End("budget-complete"); } return; }
            Vector3 p = TargetGeometry053.Point(struck, point);
            // Targets the server had not seen get their bonus computed here.
            if (!bonus.ContainsKey(struck)) { bonus[struck] = 1f + n.Consume(struck) * Tuning.StackBonus.Value; visits[struck] = 0; observed.Add(struck); }
            // As in the authority loop, the final impact object is built before this strike's
            // damage is applied.
            FinalImpact053 final = index == 63 ? new FinalImpact053(characterBody, struck, p) : null;
            bool hit = Combat.Damage(characterBody, struck, damageStat * Tuning.PalmsDamage.Value * bonus[struck], Tuning.PalmsProc.Value, p, "palms-" + (index + 1));
            visits[struck]++;
            if (index == 63 && final != null) { final.Execute(bonus); End("budget-complete"); }
            else if (hit) Feedback.Emit(0, p, characterBody.corePosition, count <= 4 ? .75f : count <= 16 ? .48f : .34f);
        }
        /// <summary>
        /// Keeps the feet at the recorded offset from the target part. The offset is updated when
        /// Level moves the spot by more than 2 cm (0.0004 = 0.02²). The target is dropped if it is
        /// no longer eligible or the new spot fails the safety check.
        /// </summary>
        private void Follow()
        {
            if (!target) return;
            if (!Eligible(target)) { Diagnostics03.Write("PALMS lostTarget=" + target.GetInstanceID() + " reason=dead-immune-or-pursuit-limit"); target = null; return; }
            Vector3 whole = targetPart ? targetPart.transform.position : TargetGeometry053.Point(target, characterBody.corePosition), foot = characterBody.footPosition, level = Level(target, whole + targetOffset);
            Vector3 part = targetPart ? targetPart.transform.position : whole;
            if (targetPart && (level - (part + targetOffset)).sqrMagnitude > .0004f) targetOffset = level - part;
            if ((level - foot).sqrMagnitude > .0004f)
            {
                if (!TargetGeometry053.Safe(characterBody, target, level, foot)) { Diagnostics03.Write("PALMS lostTarget=" + target.GetInstanceID() + " reason=follow-obstructed"); target = null; return; }
                Combat.TeleportFoot(characterBody, level); BarrageSuspend04.Zero(characterMotor);
            }
            Face();
        }
        /// <summary>
        /// Turns only on the horizontal plane, and not at all when the target is within 0.1
        /// horizontally, to avoid a near-zero direction.
        /// </summary>
        private void Face() { if (target) { Vector3 to = Vector3.ProjectOnPlane(TargetGeometry053.Point(target, characterBody.corePosition) - characterBody.corePosition, Vector3.up); if (to.sqrMagnitude > .01f) characterDirection.forward = to.normalized; } }
        /// <summary>
        /// Scrubs animation from Clock rather than playing it. Before Windup, the block is found
        /// from ends and that stage clip is seeked in proportion; for example, a t between ends[1]
        /// and ends[2] shows Palms_Stage2 at that fraction of its length. After Windup, the final
        /// clip is seeked up to 0.767 s, and Converge01 gets 0–1 progress while strikes remain.
        /// </summary>
        private void Present()
        {
            if (!v || n.deathStarted) return; float t = Clock; v.skillOverride = true;
            if (t >= Windup)
            {
                if (count < 64) Converge01.Drive(characterBody, Mathf.Clamp01((t - Windup) / Mathf.Max(.01f, ends[5] - Windup)));
                v.Seek("Palms_FinalRC02", Mathf.Clamp(t - Windup, 0f, .76666665f)); return;
            }
            int block = 0; while (block < 5 && t >= ends[block]) block++;
            float prior = block == 0 ? 0f : ends[block - 1], next = block == 5 ? Windup - .04f : ends[block];
            v.Seek("Palms_Stage" + block, Mathf.Clamp01((t - prior) / Mathf.Max(.01f, next - prior)) * v.player["Palms_Stage" + block].length);
        }
        /// <summary>
        /// Runs once. It clears valid so FixedUpdate switches to its exit branch. An unfinished
        /// barrage plays the interruption voice and queues Victory04 unless death caused the end.
        /// </summary>
        private void End(string reason)
        {
            if (finished) return; finished = true; valid = false; endReason = reason; n.barrage = false; if (suspension) suspension.End();
            // A completed barrage keeps the skill override so the final animation can finish.
            if (count == 64 && v && !n.deathStarted) v.skillOverride = true;
            if (started && count < 64 && healthComponent && healthComponent.alive && !n.deathStarted && reason != "death" && Run.instance && characterBody.isActiveAndEnabled) { Feedback.Voice(characterBody, 99, voiceToken); Victory04.Queue(characterBody); }
            Feedback.Owned(characterBody, 4);
            Diagnostics03.Write("PALMS end=" + endReason + " strikes=" + count + " remaining=" + (64 - count) + " candidates=" + targets.Count + " eligible=" + targets.Count(Eligible) + " center=" + (field == null ? "none" : field.center.ToString("F3")));
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!healthComponent.alive || n.deathStarted) { End("death"); if (isAuthority) outer.SetNextStateToMain(); return; }
            // After the end, a completed barrage keeps presenting until 0.2 s past the final
            // strike; otherwise the authority leaves at once.
            if (!valid) { if (finished && count == 64) Present(); if (isAuthority && (!finished || count != 64 || Clock >= ends[5] + .2f)) outer.SetNextStateToMain(); return; }
            bool jump = inputBank.jump.down, sprint = InputEdges.Sprint(inputBank);
            bool freshJump = jump && !previousJump, freshSprint = sprint && !previousSprint;
            previousJump = jump; previousSprint = sprint;
            if (isAuthority && (freshJump || freshSprint))
            {
                // Sprinting is set here so that the press that cancels the barrage also starts a
                // sprint.
                if (freshSprint) characterBody.isSprinting = true;
                End(freshJump ? "fresh-jump" : "fresh-sprint"); outer.SetNextStateToMain(); return;
            }
            Present();
            if (isAuthority)
            {
                Refresh(); AimPriority(); Follow(); if (!InReach(target)) Acquire();
                // The guard caps the strikes fired in one tick at 68, even if Clock has jumped far
                // ahead.
                int guard = 0;
                while (valid && !suspension.timelinePaused && count < 64 && Clock >= StrikeAt(count) && guard++ < 68)
                {
                    // Reacquires at every fourth strike (not before strike 63), when an aim
                    // request exists, or when the target is out of reach.
                    if (((count % 4 == 0 && lastChosen != count && count < 63) || aimRequest || !InReach(target)) && !Acquire()) break;
                    // After a teleport the loop stops; the overdue strike fires next tick because
                    // Clock is still past its time.
                    if (pendingArrival) { pendingArrival = false; break; }
                    if (!InReach(target)) { target = null; continue; }
                    HealthComponent struck = target; Vector3 p = TargetGeometry053.Point(struck, characterBody.corePosition);
                    if (!NetworkServer.active)
                    {
                        // A client authority counts the strike locally and sends its index; the
                        // server applies the damage in ServerStrike.
                        OwnerRequest07.Send(characterBody, OwnerRequest07.Strike, p, Vector3.zero, 0f, struck, count); count++; visits[struck]++;
                        if (milestones.Contains(count)) Diagnostics03.Write("PALMS milestone=" + count + " elapsed=" + fixedAge + " techniqueTime=" + Clock);
                        if (!struck || !struck.alive) target = null; continue;
                    }
                    FinalImpact053 final = count == 63 ? new FinalImpact053(characterBody, struck, p) : null;
                    bool hit = Combat.Damage(characterBody, struck, damageStat * Tuning.PalmsDamage.Value * bonus[struck], Tuning.PalmsProc.Value, p, "palms-" + (count + 1));
                    count++; visits[struck]++;
                    if (count == 64 && final != null) final.Execute(bonus); else if (hit) Feedback.Emit(0, p, characterBody.corePosition, count <= 4 ? .75f : count <= 16 ? .48f : .34f);
                    if (milestones.Contains(count)) Diagnostics03.Write("PALMS milestone=" + count + " elapsed=" + fixedAge + " techniqueTime=" + Clock);
                    if (!struck || !struck.alive) target = null;
                }
                // Reaching 64 strikes ends the barrage here, even when the last strike was only
                // sent to the server.
                if (count == 64) End("budget-complete");
            }
            // Hard limit: the state leaves no later than 1 s after the timeline's duration.
            if (isAuthority && ((!valid && count != 64) || fixedAge >= duration + 1f)) { if (valid) End("bounded-execution-deadline"); outer.SetNextStateToMain(); }
        }
        public override void OnExit()
        {
            // Does nothing more if End already ran, but makes sure an exit by interruption is
            // still ended.
            End(endReason);
            GlobalEventManager.onCharacterDeathGlobal -= OnTargetDeath;
            if (suspension) suspension.End();
            n.barrage = false; target = null; targets.Clear(); bonus.Clear(); if (started) Feedback.Voice(characterBody, 99, voiceToken); Feedback.Owned(characterBody, 4); if (v && !n.deathStarted) v.ReleaseSeek(); base.OnExit();
        }
        /// <summary>
        /// Only interrupts of Skill priority or higher can replace this state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
