/*
 * Sends a technique effect from the server to every client. Send fills the message from the body's
 * network id and skin and the next value of Feedback.serial. Serialize and Deserialize must handle
 * the same eight fields in the same order, or every field after a mismatch is misread. On each
 * client, OnReceived finds the owner locally and acts according to kind. Init must register the
 * type before any message is sent or received.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace YoungNeji {
public sealed class TechniqueMessage : INetMessage, R2API.Networking.Interfaces.ISerializableObject {
    public NetworkInstanceId owner;
    public int kind, skin;
    public uint sequence, token;
    public Vector3 point, end;
    public float value;
    public TechniqueMessage() { }
    public static void Init() => NetworkingAPI.RegisterMessageType<TechniqueMessage>();
    public static void Send(CharacterBody body, int kind, Vector3 p, Vector3 end, float value, uint token = 0) {
        // Only the server sends; on a client this call does nothing.
        if (!NetworkServer.active) return;
        new TechniqueMessage {
            owner = body ? body.netId : NetworkInstanceId.Invalid,
            kind = kind,
            skin = body ? (int)body.skinIndex : 0,
            sequence = ++Feedback.serial,
            token = token,
            point = p,
            end = end,
            value = value
        }.Send(NetworkDestination.Clients);
    }
    public void Serialize(NetworkWriter w) { w.Write(owner); w.Write(kind); w.Write(skin); w.Write(sequence); w.Write(token); w.Write(point); w.Write(end); w.Write(value); }
    public void Deserialize(NetworkReader r) { owner = r.ReadNetworkId(); kind = r.ReadInt32(); skin = r.ReadInt32(); sequence = r.ReadUInt32(); token = r.ReadUInt32(); point = r.ReadVector3(); end = r.ReadVector3(); value = r.ReadSingle(); }
    public void OnReceived() {
        var receiver = ClientScene.FindLocalObject(owner);
        if (kind >= 10) { if (receiver) (receiver.GetComponent<NejiVoice>() ?? receiver.AddComponent<NejiVoice>()).Play(kind - 10, skin, sequence, token); return; }
        if (kind == -1) { SubstitutionLog.Spawn(point); return; }
        if (kind == -2) { Smoke01.Emit(point, .65f); return; }
        if (kind == 1) { Smoke01.Emit(point, 1.15f); LocalSound.OneShot(1, point); return; }
        // The log, smoke and sound kinds above need no owner; every kind below needs the owner
        // object to exist on this client.
        if (!receiver) return;
        if (kind == -4) { var b = receiver.GetComponent<BarrageSuspend04>(); if (b) b.SetPause(value > 0); return; }
        if (kind == 3 || kind == 4 || kind == 5) {
            var fx = receiver.GetComponent<OwnedFx>() ?? receiver.AddComponent<OwnedFx>();
            if (kind == 4) fx.Clear(); else fx.Begin(kind, point, value);
        }
    }
}
}
