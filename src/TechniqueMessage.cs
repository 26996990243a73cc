/*
 * Carries technique events from the host to every client. Send runs only where the server is
 * active: it stamps the body's network id, its legacy skin index and a new sequence number from
 * the shared Feedback.serial counter, then broadcasts. Each client's OnReceived dispatches on
 * kind. It handles position-only effects before it needs the owner object, and drops the rest when
 * that object is not found locally. Init must register the type before any send or receive.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace YoungNeji
{
    // Technique events attributed to a body, broadcast to clients for visual parity.
    public sealed class TechniqueMessage : INetMessage, ISerializableObject
    {
        /// <summary>
        /// Holds NetworkInstanceId.Invalid when Send gets no body; clients then find no object, so
        /// only the position-only kinds take effect.
        /// </summary>
        public NetworkInstanceId owner;
        public int kind;
        public int skin;      // LegacyIndex
        /// <summary>
        /// Pre-incremented from Feedback.serial, so every send from this process carries a new
        /// value, which goes on to NejiVoice.Play.
        /// </summary>
        public uint sequence;
        public uint token;
        public Vector3 point, end;
        public float value;

        public static void Init()
        {
            NetworkingAPI.RegisterMessageType<TechniqueMessage>();
        }

        // Host only; sent to all clients.
        public static void Send(CharacterBody body, int kind, Vector3 p, Vector3 end, float value, uint token = 0)
        {
            if (!NetworkServer.active)
            {
                return;
            }
            new TechniqueMessage
            {
                owner = body ? body.netId : NetworkInstanceId.Invalid,
                kind = kind,
                skin = body ? (int)VoiceLoadout.LegacyIndex(body) : 0,
                sequence = ++Feedback.serial,
                token = token,
                point = p,
                end = end,
                value = value
            }.Send(NetworkDestination.Clients);
        }

        /// <summary>
        /// Write order must match Deserialize field for field; a new field goes at the same
        /// position in both.
        /// </summary>
        public void Serialize(NetworkWriter w)  { w.Write(owner); w.Write(kind); w.Write(skin); w.Write(sequence); w.Write(token); w.Write(point); w.Write(end); w.Write(value); }
        public void Deserialize(NetworkReader r){ owner = r.ReadNetworkId(); kind = r.ReadInt32(); skin = r.ReadInt32(); sequence = r.ReadUInt32(); token = r.ReadUInt32(); point = r.ReadVector3(); end = r.ReadVector3(); value = r.ReadSingle(); }

        public void OnReceived()
        {
            var go = ClientScene.FindLocalObject(owner);
            // Voices come from the speaker, not the attributed body.
            if (kind >= 10)
            {
                if (go)
                {
                    var v = go.GetComponent<NejiVoice>() ?? go.AddComponent<NejiVoice>();
                    // Voice kinds are offset by 10, so kind 12 plays voice 2.
                    v.Play(kind - 10, skin, sequence, token);
                }
                return;
            }
            // kind -1: a substitution log spawn; no single attributed body, so handled here.
            if (kind == -1)
            {
                SubstitutionLog.Spawn(point);
                return;
            }
            // kind -2: a smoke puff at the point.
            if (kind == -2)
            {
                Smoke01.Emit(point, 0.65f);
                return;
            }
            // kind 1: a burst poof at the point.
            if (kind == 1)
            {
                Smoke01.Emit(point, 1.15f);
                // Clients hear the burst at the same point.
                LocalSound.OneShot(1, point);
                return;
            }
            // Every later kind acts on the owner object, so a missing owner drops the event.
            if (!go)
            {
                return;
            }
            // kind -4: toggles the barrage pause.
            if (kind == -4)
            {
                // A pure client with effective authority over the owner skips the toggle, while
                // the host and other clients apply it; any value above zero pauses, and zero or
                // below resumes.
                if (!NetworkServer.active && Util.HasEffectiveAuthority(go))
                {
                    return;
                }
                var bs = go.GetComponent<BarrageSuspend04>();
                if (bs)
                {
                    bs.SetPause(value > 0f);
                }
                return;
            }
            // Kind 4 clears the owner's effects, kinds 3 and 5 start one at point with value, and
            // any kind not matched above does nothing.
            if (kind == 3 || kind == 4 || kind == 5)
            {
                var fx = go.GetComponent<OwnedFx>() ?? go.AddComponent<OwnedFx>();
                if (kind == 4)
                {
                    fx.Clear();
                    return;
                }
                fx.Begin(kind, point, value);
            }
        }
    }
}
