/*
 * Runs a barrage state of up to 64 strikes. On entry it gathers targets and builds a six-segment
 * timeline of strike times; when there are no targets, the authority refunds the special stock and
 * leaves. Each server tick fires the strikes whose times have passed, choosing or teleporting to a
 * target as needed and applying stored per-target bonuses. The authority cancels on a fresh jump
 * or sprint press, and leaves when the barrage ends or when the duration plus .2 s elapses.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace YoungNeji {
public class LegacyPalms02 : NejiState {
    List<HealthComponent> targets; Dictionary<HealthComponent, float> bonus = new Dictionary<HealthComponent, float>();
    Vector3 center; HealthComponent target; int count, cursor, lastChosen=-1; float duration; bool valid;
    bool exhausted, pendingArrival, previousJump, previousSprint, voiceStarted; float voiceAt;
    static readonly int[] milestones = {2,4,8,16,32,64}; float[] ends;
    public override void OnEnter() {
        base.OnEnter();
        previousJump = inputBank.jump.down; previousSprint = InputEdges.Sprint(inputBank);
        center = characterBody.corePosition;
        // A higher rate shortens the barrage by its square root, held to 3.7–8 s.
        duration = Mathf.Clamp(Tuning.PalmsDuration.Value / Mathf.Sqrt(rate), 3.7f, 8f);
        targets = Combat.Targets(characterBody, center, true); valid = targets.Count > 0;
        if (!valid) { if (isAuthority) { skillLocator.special.AddOneStock(); outer.SetNextStateToMain(); } return; }
        n.barrage = true;
        bool rushed = duration < 5.49f; bool legends = characterBody.skinIndex == 1;
        // A rushed barrage uses 3.7 s timelines delayed by voiceAt, so the last strike lands at
        // the duration. Example: duration 4.5 gives voiceAt .8 and a final end of 4.5.
        voiceAt = rushed ? Mathf.Max(0, duration - 3.7f) : 0;
        ends = rushed
            ? (legends ? new[] { .628f, .99f, 1.359f, 1.75f, 2.16f, 3.7f } : new[] { .679f, 1.03f, 1.389f, 1.87f, 2.358f, 3.7f })
            : (legends ? new[] { .523f, 1.127f, 1.737f, 2.487f, 3.548f, 5.5f } : new[] { .585f, 1.244f, 1.857f, 2.675f, 3.508f, 5.5f });
        for (int i = 0; i < ends.Length; i++) ends[i] += voiceAt;
        Play("Palms_Stance", 1f, .05f);
        if (NetworkServer.active) {
            // Every initial target gets a bonus entry here, and Choose only picks from this list,
            // so the lookup during strikes finds a key.
            foreach (var h in targets) bonus[h] = 1f + n.Consume(h) * Tuning.StackBonus.Value;
            Feedback.Owned(characterBody, 5, duration, center - Vector3.up * .85f);
            if (voiceAt == 0) { NejiAudio.Send(characterBody, rushed ? 3 : 2); voiceStarted = true; }
        }
    }
    /// <summary>
    /// Strikes between two milestones are spread evenly up to that segment's end time. Example:
    /// index 0 lies between 0 and 2, so it lands halfway from .12 to ends[0]; index 1 lands at
    /// ends[0] and index 63 at ends[5].
    /// </summary>
    float StrikeAt(int index) {
        int previous = 0; float previousTime = .12f;
        for (int i = 0; i < 6; i++) {
            int next = milestones[i];
            if (index < next) return Mathf.Lerp(previousTime, ends[i], (index - previous + 1f) / (next - previous));
            previous = next; previousTime = ends[i];
        }
        return duration;
    }
    bool Eligible(HealthComponent h) => Combat.Enemy(characterBody, h) && Vector3.Distance(center, h.body.corePosition) <= Tuning.PalmsRadius.Value && Combat.ClearLine(characterBody.corePosition, h.body.corePosition);
    /// <summary>
    /// Drops ineligible targets, then walks the list from cursor. The current target is kept if
    /// already within reach; otherwise the body teleports to an approach point, keeping its foot
    /// offset and velocity, and turns to face the target. Returns false when no target can be
    /// reached.
    /// </summary>
    bool Choose() {
        targets.RemoveAll(x => !Eligible(x));
        for (int tries = 0; tries < targets.Count; tries++) {
            cursor %= targets.Count;
            var h = targets[cursor++];
            if (h == target && Vector3.Distance(characterBody.corePosition, h.body.corePosition) <= Tuning.PrimaryReach.Value + h.body.radius) return true;
            if (!Combat.Approach(characterBody, h, out var approach)) { Plugin.instance.Log.LogInfo("NEJI_APPROACH_FAIL target=" + h.name + " foot=" + characterBody.footPosition + " core=" + characterBody.corePosition); continue; }
            Vector3 start = characterBody.footPosition, velocity = characterMotor.velocity;
            TeleportHelper.TeleportBody(characterBody, approach + (characterBody.transform.position - start));
            characterMotor.velocity = velocity;
            // Makes the strike loop stop for this tick, so the hit lands after the move.
            pendingArrival = true;
            target = h;
            characterDirection.forward = Vector3.ProjectOnPlane(h.body.corePosition - characterBody.corePosition, Vector3.up).normalized;
            Feedback.Trail(characterBody, start + Vector3.up, approach + Vector3.up);
            return true;
        }
        target = null;
        return false;
    }
    public override void FixedUpdate() {
        base.FixedUpdate();
        if (!healthComponent.alive) { if (isAuthority) outer.SetNextStateToMain(); return; }
        if (!valid) return;
        bool jump = inputBank.jump.down, sprint = InputEdges.Sprint(inputBank);
        // Only a new press cancels; holds carried in from before the state are ignored because the
        // previous values were seeded in OnEnter.
        bool jumpEdge = jump && !previousJump, sprintEdge = sprint && !previousSprint;
        previousJump = jump; previousSprint = sprint;
        if (isAuthority && (jumpEdge || sprintEdge)) {
            if (sprintEdge) characterBody.isSprinting = true;
            Plugin.instance.Log.LogInfo("NEJI_PALMS_CANCEL " + (jumpEdge ? "jump" : "sprint") + " strikes=" + count);
            outer.SetNextStateToMain();
            return;
        }
        if (NetworkServer.active && !voiceStarted && fixedAge >= voiceAt) {
            NejiAudio.Send(characterBody, 3);
            voiceStarted = true;
        }
        if (v && fixedAge > .12f && v.current == "Palms_Stance") v.Play("Palms_Burst", Mathf.Clamp(rate, 1, 2), 0, true, .04f);
        if (NetworkServer.active) {
            while (count < 64 && fixedAge >= StrikeAt(count)) {
                // && binds tighter than ||, so a new target is chosen once at every fourth strike,
                // or whenever the target is ineligible or beyond reach.
                if (count % 4 == 0 && lastChosen != count || !Eligible(target) || (target && Vector3.Distance(characterBody.corePosition, target.body.corePosition) > Tuning.PrimaryReach.Value + target.body.radius)) {
                    if (!Choose()) { exhausted = true; break; }
                    lastChosen = count;
                }
                if (pendingArrival) { pendingArrival = false; break; }
                if (!Eligible(target)) { target = null; continue; }
                var h = target; float damage = damageStat * Tuning.PalmsDamage.Value * bonus[h];
                Combat.Damage(characterBody, h, damage, Tuning.PalmsProc.Value, h.body.corePosition, "palms-" + (count + 1), true);
                count++;
                // The 64th hit uses a distinct, larger effect.
                Feedback.Emit(count == 64 ? 7 : 0, h.body.corePosition, characterBody.corePosition, count == 64 ? 1.2f : .4f);
                if (count == 64 && v) v.Play("Palms_Finish", 1f, .2f, true, .02f);
                if (System.Array.IndexOf(milestones, count) >= 0 && count < 64) Feedback.Emit(8, characterBody.corePosition, h.body.corePosition, .3f);
                if (System.Array.IndexOf(milestones, count) >= 0) Plugin.instance.Log.LogInfo("NEJI_PALMS milestone=" + count + " elapsed=" + fixedAge);
                if (!h.alive) target = null;
            }
            // Ending on the server clears barrage and the stance effect; the authority then leaves
            // through the check below.
            if (count >= 64 || exhausted || targets.Count == 0) { valid = false; n.barrage = false; Feedback.Owned(characterBody, 4, 0); Plugin.instance.Log.LogInfo("NEJI_PALMS_END strikes=" + count); }
        }
        if (isAuthority) { if (!valid || fixedAge >= duration + .20f) outer.SetNextStateToMain(); }
    }
    /// <summary>
    /// Cleanup is repeated on exit, so a cancel or interrupt also sends the closing audio and
    /// feedback calls.
    /// </summary>
    public override void OnExit() { n.barrage = false; target = null; targets?.Clear(); bonus.Clear(); NejiAudio.Send(characterBody, 99); Feedback.Owned(characterBody, 4, 0); base.OnExit(); }
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
}
}
