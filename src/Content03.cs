/*
 * Supports networked movement and input for the character. A per-body tracker estimates velocity,
 * grounding and jumps from position changes on bodies that are not locally controlled. A helper
 * reads and injects sprint input, and a message carries owner requests to the server, which checks
 * and replays them. A press tracker decides when a button queues the next action.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace YoungNeji {
public sealed class NejiRemoteMotion : MonoBehaviour {
    public static bool ForceRemote = false;
    public int JumpCount { get; private set; } = 0;
    public int JumpSerial { get; private set; } = 0;
    public float LastJumpAt => lastJumpAt;
    private readonly float[] recentVy = new float[8];
    private float lastJumpAt = -10f;
    private CharacterBody body;
    private CharacterMotor motor;
    private Vector3 lastPosition;
    private bool primed, wasGrounded = true;
    private Vector3 raw, smooth;
    private int recentAt;
    /// <summary>
    /// Reuses the component already on the body or adds one; returns null for a missing body.
    /// </summary>
    public static NejiRemoteMotion For(CharacterBody b) { if (!b) return null; var m = b.GetComponent<NejiRemoteMotion>(); return m ? m : b.gameObject.AddComponent<NejiRemoteMotion>(); }
    private void Awake() { body = GetComponent<CharacterBody>(); motor = GetComponent<CharacterMotor>(); }
    public bool Owner => motor ? motor.hasEffectiveAuthority : body && body.hasEffectiveAuthority;
    public bool Remote => ForceRemote || !Owner;
    public Vector3 Velocity => Remote ? smooth : motor ? motor.velocity : Vector3.zero;
    public Vector3 RawVelocity => Remote ? raw : motor ? motor.velocity : Vector3.zero;
    public bool Grounded => motor ? motor.isGrounded : Probe();
    public int Jumps => Remote ? JumpCount : motor ? motor.jumpCount : 0;
    public bool Sprinting => body && body.isSprinting;
    private bool Probe() => body && Physics.Raycast(body.footPosition + Vector3.up * .3f, Vector3.down, .55f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
    private void OnEnable() => primed = false;
    private void FixedUpdate() {
        float dt = Time.fixedDeltaTime; if (dt <= 0f) return;
        var now = transform.position;
        // The first tick after enabling only records a position, so a stale lastPosition never
        // produces a huge velocity.
        if (!primed) { primed = true; lastPosition = now; raw = smooth = Vector3.zero; return; }
        var actual = (now - lastPosition) / dt; lastPosition = now;
        // Speeds above 150 units per second are treated as teleports: they zero both estimates
        // instead of being fed in.
        if (actual.sqrMagnitude > 150f * 150f) { raw = smooth = Vector3.zero; return; }
        raw = actual;
        // Frame-rate independent smoothing; at dt = .02 the blend factor is 1 − e^−0.44 ≈ .36.
        smooth = Vector3.Lerp(smooth, actual, 1f - Mathf.Exp(-dt * 22f));
        bool grounded = Grounded;
        // On landing, the smoothed vertical speed snaps to the measured value.
        if (grounded && !wasGrounded) smooth.y = actual.y;
        wasGrounded = grounded;
        float recent = float.MaxValue;
        for (int i = 0; i < recentVy.Length; i++) recent = Mathf.Min(recent, recentVy[i]);
        // In the air, a jump needs upward speed above 2, a rise of more than 7 over the lowest of
        // the last eight samples, and .25 s since the last jump; refilling the buffer stops one
        // rise from counting twice. On the ground, the count resets once .2 s have passed.
        if (grounded) { if (Time.time - lastJumpAt > .2f) JumpCount = 0; }
        else if (actual.y > 2f && actual.y - recent > 7f && Time.time - lastJumpAt > .25f) { JumpCount++; JumpSerial++; lastJumpAt = Time.time; for (int i = 0; i < recentVy.Length; i++) recentVy[i] = actual.y; }
        recentVy[recentAt] = actual.y; recentAt = (recentAt + 1) % recentVy.Length;
    }
}
public static class InputEdges {
    private static readonly FieldInfo raw = typeof(InputBankTest).GetField("rawSprintInput", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    public static bool Sprint(InputBankTest bank) => bank.sprint.down;
    /// <summary>
    /// Pushes a new held value into the sprint button and writes it back to the bank, and also to
    /// the rawSprintInput field when reflection found it.
    /// </summary>
    public static void TestSprint(InputBankTest bank, bool held) {
        var state = bank.sprint;
        state.PushState(held);
        bank.sprint = state;
        if (raw != null) raw.SetValue(bank, state);
    }
}
public sealed class OwnerRequest07 : INetMessage, ISerializableObject {
    public const int Strike = 0;
    public const int Pause = 1;
    public const int Trail = 2;
    public const int Substitute = 3;
    public NetworkInstanceId owner, target;
    public int kind, index;
    public Vector3 a, b;
    public float value;
    public static void Init() => NetworkingAPI.RegisterMessageType<OwnerRequest07>();
    /// <summary>
    /// On the server the request is handled in place; clients send it to the server. A missing
    /// target is sent as an invalid id.
    /// </summary>
    public static void Send(CharacterBody body, int kind, Vector3 a, Vector3 b, float value = 0f, HealthComponent target = null, int index = 0) {
        if (!body) return;
        var request = new OwnerRequest07 { owner = body.netId, target = target && target.body ? target.body.netId : NetworkInstanceId.Invalid, kind = kind, index = index, a = a, b = b, value = value };
        if (NetworkServer.active) { request.OnReceived(); return; }
        NetMessageExtensions.Send(request, NetworkDestination.Server);
    }
    /// <summary>
    /// Field order here must match Deserialize exactly.
    /// </summary>
    public void Serialize(NetworkWriter w) { w.Write(owner); w.Write(target); w.Write(kind); w.Write(index); w.Write(a); w.Write(b); w.Write(value); }
    public void Deserialize(NetworkReader r) { owner = r.ReadNetworkId(); target = r.ReadNetworkId(); kind = r.ReadInt32(); index = r.ReadInt32(); a = r.ReadVector3(); b = r.ReadVector3(); value = r.ReadSingle(); }
    public void OnReceived() {
        if (!NetworkServer.active) return;
        var go = NetworkServer.FindLocalObject(owner); var body = go ? go.GetComponent<CharacterBody>() : null;
        // Requests are dropped unless the sender resolves to a live body that carries NejiBody.
        if (!body || !body.GetComponent<NejiBody>() || !body.healthComponent || !body.healthComponent.alive) return;
        switch (kind) {
            case Strike:
                var targetGo = NetworkServer.FindLocalObject(target); var health = targetGo ? targetGo.GetComponent<HealthComponent>() : null;
                var state = SixtyFourPalms.Of(body);
                if (state != null) state.ServerStrike(health, a, index);
                else Diagnostics03.Write("PALMS ownerStrike dropped index=" + index + " state=false target=" + (health != null));
                break;
            case Pause: Feedback.Owned(body, -4, value); break;
            case Trail: Feedback.Trail(body, a, b); break;
            case Substitute:
                // Substitution effects are ignored when the two points are more than 70 units
                // apart.
                if (Vector3.Distance(a, b) > 70f) return;
                Feedback.Emit(-1, a + Vector3.up * .5f, b); Feedback.Emit(1, a + Vector3.up * .5f, b);
                Feedback.Emit(-2, b + Vector3.up * .5f, a, .6f); break;
        }
    }
}
public sealed class OneClick {
    public static float HoldMin = .22f;
    /// <summary>
    /// Static, so a chained instance keeps the timing of the press that started the chain.
    /// </summary>
    private static float downSince;
    /// <summary>
    /// wasDown starts true, so a button still held from before construction is not timed as a new
    /// press.
    /// </summary>
    private bool released, wasDown = true;
    public OneClick(bool chained) { if (!chained) downSince = Time.fixedTime; }
    public bool Queue(InputBankTest.ButtonState b, bool pastBuffer) {
        if (!b.down) { released = true; wasDown = false; return false; }
        if (!wasDown) { wasDown = true; downSince = Time.fixedTime; }
        // Example: pressed at fixedTime 1.00 and never released, Queue with pastBuffer true
        // returns false until 1.22.
        return released || (pastBuffer && Time.fixedTime - downSince >= HoldMin);
    }
    public bool Held(InputBankTest.ButtonState b) => b.down && !released;
}
}
