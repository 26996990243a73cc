/*
 * Each fact drives the running game through the Game helpers and EngineLoop.Step, then checks
 * positions, entity states, posted sounds, GUI draws or decoded data. Game.Fresh, Game.Wall and
 * Game.Hold set up a body and scenery and feed held inputs for a time. Hits are recorded through a
 * damage handler that the constructor adds to GlobalEventManager and Dispose removes, so each test
 * instance gets its own `dealt` list. Tests that change the shared user loadout or Game.Input.aim
 * put them back in a finally block, so later tests start from defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace YoungNeji.Tests;

/// <summary>The rules the movement and presentation jobs rest on: landing spots, the wall run's branches, the voice
/// language and the timeline it picks, the victory bag, the network messages' fields, the pack's errors.</summary>
public class RuleTests : IDisposable
{
    /// <summary>
    /// Looked up from the plug-in's body prefab on every read, so it follows whatever the catalog
    /// holds after Game.Start.
    /// </summary>
    static BodyIndex Neji => BodyCatalog.FindBodyIndex(Plugin.body);
    /// <summary>
    /// The index is used both with SetSkillVariant and with GetComponents&lt;GenericSkill&gt;(), so
    /// those tests rely on the catalog's slot order matching the prefab's component order; -1 if no
    /// slot has that name.
    /// </summary>
    static int VoiceSlot => Array.FindIndex(BodyCatalog.GetBodyPrefabSkillSlots(Neji), s => s.skillName == "VoiceLoadout");

    [Fact]
    public void SubstitutionClimbsARampCountingTheClimbAndFollowsAnAimPitchedUpIntoTheAir()
    {
        // The tangent gives the ramp surface height at a depth, y = (z - 4)·tan 20°, which the
        // landing check below compares against.
        const float deg = 20f; float tan = Mathf.Tan(deg * Mathf.Deg2Rad);
        var body = Game.Fresh();
        // A 20° ramp whose surface leaves the ground at z = 4 and rises toward +z.
        var ramp = Game.Wall(new Vector3(0, 0, 4) + Quaternion.Euler(-deg, 0, 0) * new Vector3(0, -.5f, 20), new Vector3(10, 1, 40));
        // The box is turned by the same angle used to offset its centre, so its top face starts at
        // (0, 0, 4) and rises along +z.
        ramp.transform.rotation = Quaternion.Euler(-deg, 0, 0);
        Game.Hold("forward+utility", .1f);
        Vector3 foot = body.footPosition;
        // 4 flat + 20 along the ramp: the 24 of travel include the climb, so it reaches z 4 + 20·cos 20° ≈ 22.8, not 24.
        Assert.InRange(foot.z, 22.3f, 23.4f);
        // The foot must sit on the slope, between 2 cm under and 10 cm over the surface at its z.
        Assert.InRange(foot.y - (foot.z - 4) * tan, -.02f, .1f);
        Assert.True(body.characterMotor.isGrounded);

        body = Game.Fresh();
        // Normalised, this aim pitches about 26.6° up.
        Game.Input.aim = new Vector3(0, .5f, 1).normalized; // above the band where the walk hugs the ground
        // The aim is shared input state, so it is restored even if the hold throws.
        try { Game.Hold("forward+utility", 2 * Time.fixedDeltaTime); }
        finally { Game.Input.aim = Vector3.forward; }
        // Both thresholds are only reachable by leaving the ground along the raised aim, not by
        // hugging the flat floor.
        Assert.True(body.footPosition.y > 9f && body.footPosition.z > 19f, "along the aim: " + body.footPosition);
    }

    [Fact]
    public void OnAnUprightWallTheAimTiltsTheRunNoSteeperDownThanTheCutoffAndNoInputStandsStill()
    {
        var wall = RunningUpAWall(); var body = Game.Body;
        Game.Input.aim = new Vector3(0, -1, 1).normalized; // tilts a sideways run 26.6° down, past the cutoff
        Vector3 before = Vector3.zero;
        // The first 0.05 s lets the aimed input take effect; only the following 0.4 s of travel is
        // measured.
        try { Game.Hold("jump+right", .05f); before = body.footPosition; Game.Hold("jump+right", .4f); }
        finally { Game.Input.aim = Vector3.forward; }
        Vector3 moved = body.footPosition - before;
        Assert.True(moved.x > 2f, "ran sideways: " + moved);
        // The run's slope is pinned to the tangent of the configured cutoff, to two decimals,
        // instead of following the steeper aim.
        Assert.Equal(Mathf.Tan(Tuning.WallMinimumAngle.Value * Mathf.Deg2Rad), moved.y / moved.x, 2);

        Game.Hold("jump", .05f); // the input reaches the body a step later
        before = body.footPosition;
        Game.Hold("jump", .5f);
        // With no direction held the survivor stays on the wall in its standing state, rather than
        // dropping off.
        Assert.True(wall.Running && wall.Standing);
        Assert.True((body.footPosition - before).magnitude < .05f, "stood: " + (body.footPosition - before));
    }

    [Fact]
    public void ASkillEndsTheWallRunUntilJumpIsReleasedAndSteeringAwayLeapsOff()
    {
        var wall = RunningUpAWall(); var body = Game.Body;
        // Using a skill mid-run ends the run even though jump and forward are still held.
        Game.Hold("jump+forward+utility", .1f);
        Assert.False(wall.Running);
        float top = body.footPosition.y;
        // Jump has never been released, so the run does not resume and the body falls from where
        // the skill left it.
        Game.Hold("jump+forward", .3f);
        Assert.False(wall.Running);
        Assert.True(body.footPosition.y < top, "falls while jump is still held");

        wall = RunningUpAWall(); body = Game.Body;
        float z = body.footPosition.z;
        // Back points along the wall normal (-z), so steering that way leaves the wall and carries
        // the body over 1.5 m toward -z in 0.3 s.
        Game.Hold("jump+back", .3f);
        Assert.False(wall.Running);
        Assert.True(body.footPosition.z < z - 1.5f, "leapt off: " + body.footPosition);
    }

    /// <summary>A fresh survivor who has run 0.3 s up a wide wall just ahead (its face at z 1.5, normal -z).</summary>
    static WallRun RunningUpAWall()
    {
        var wall = Game.Fresh().GetComponent<WallRun>();
        // A 30 × 10 × 1 box centred at (0, 5, 2) spans z 1.5 to 2.5 and heights 0 to 10.
        Game.Wall(new Vector3(0, 5, 2), new Vector3(30, 10, 1));
        Game.Hold("jump+forward", .3f);
        // Checked here so a test whose setup failed fails in the helper, not in its own
        // assertions.
        Assert.True(wall.Running);
        return wall;
    }

    [Fact]
    public void SixtyFourPalmsStrikesOnTheTimelineOfTheChosenVoice()
    {
        var japanese = PalmsStrikeTimes(VoiceLoadout.Lang.Japanese);
        var english = PalmsStrikeTimes(VoiceLoadout.Lang.English);
        Assert.Equal(64, japanese.Length);
        Assert.Equal(64, english.Length);
        int[] milestones = { 2, 4, 8, 16, 32, 64 };
        for (int i = 0; i < 6; i++)
        {
            // Milestone i is strike 2^(i+1), so its time sits at index milestone - 1; each must
            // land within 0.02 s of the matching end in the timeline table.
            Assert.Equal(PalmsTimelineRC02.Ends(1)[i], japanese[milestones[i] - 1], .02f);
            Assert.Equal(PalmsTimelineRC02.Ends(0)[i], english[milestones[i] - 1], .02f);
        }
        // Index 15 is the 16th strike.
        Assert.True(japanese[15] < english[15] - .15f, "the Japanese timeline reaches 16 strikes 0.19 s sooner");
    }

    /// <summary>When each strike of a 64 Palms cast with the voice chosen lands, in seconds since the barrage began.</summary>
    float[] PalmsStrikeTimes(VoiceLoadout.Lang voice)
    {
        Game.Start();
        var master = Game.User.master; var saved = master.loadout;
        // The user's loadout is copied rather than edited so only the voice slot differs and the
        // original can be put back in the finally block.
        var chosen = new Loadout(); saved.Copy(chosen);
        chosen.bodyLoadoutManager.SetSkillVariant(Neji, VoiceSlot, (uint)voice);
        master.loadout = chosen;
        try
        {
            var body = Game.Fresh();
            // A boss spawned 4 m ahead gives the barrage a target that survives long enough to
            // take all 64 strikes.
            var queen = Game.Spawn("BeetleQueenMaster", new Vector3(0, 0, 4));
            Game.Hold("special", 0);
            while (Game.State(body, "Weapon") != "SixtyFourPalms") EngineLoop.Step();
            float start = Time.fixedTime; dealt.Clear();
            Game.Hold("", 6.5f);
            // Only hits on the queen count, and each time is measured from the barrage's first
            // fixed step.
            return dealt.Where(d => d.victim == queen.gameObject).Select(d => d.time - start).ToArray();
        }
        finally { master.loadout = saved; }
    }

    [Fact]
    public void EachLanguagesVictoryBagDrawsEveryLineOncePerFourAndNeverTheSameTwiceInARow()
    {
        var pool = new GameObject("Pool").AddComponent<VictoryPool041>();
        try
        {
            // A fixed seed makes the draw sequence the same on every run.
            UnityEngine.Random.InitState(7);
            var draws = new[] { new List<int>(), new List<int>() };
            // Every third draw goes to language 1, giving 267 draws for it and 533 for language 0,
            // interleaved, so each bag must keep its own state.
            for (int i = 0; i < 800; i++) draws[i % 3 == 0 ? 1 : 0].Add(pool.Next(i % 3 == 0 ? 1 : 0));
            foreach (var d in draws)
            {
                for (int block = 0; block + 4 <= d.Count; block += 4) Assert.Equal(new[] { 0, 1, 2, 3 }, d.Skip(block).Take(4).OrderBy(x => x));
                // This also covers the seam between blocks, where a new shuffle could start with
                // the line the last one ended on.
                for (int i = 1; i < d.Count; i++) Assert.NotEqual(d[i - 1], d[i]);
            }
        }
        finally { Object.DestroyImmediate(pool.gameObject); }
    }

    [Fact]
    public void TheVoiceFallsBackToJapaneseForAnUnknownLoadoutEnglishForAnUnknownBodyAndTheSlotsSkillWithoutAMaster()
    {
        Game.Start();
        var loadout = new Loadout();
        // The body has no voice slot in the loadout.
        Assert.Equal(VoiceLoadout.Lang.Japanese, VoiceLoadout.Get(loadout, BodyCatalog.FindBodyIndex("CommandoBody")));
        Assert.Equal(VoiceLoadout.Lang.English, VoiceLoadout.Get(null, Neji)); // the registered default
        loadout.bodyLoadoutManager.SetSkillVariant(Neji, VoiceSlot, 1);
        Assert.Equal(VoiceLoadout.Lang.English, VoiceLoadout.Get(loadout, Neji));
        // Variant 5 is past both entries, and such values fall back to Japanese.
        loadout.bodyLoadoutManager.SetSkillVariant(Neji, VoiceSlot, 5);
        Assert.Equal(VoiceLoadout.Lang.Japanese, VoiceLoadout.Get(loadout, Neji));

        // A fresh run is needed before a master can be spawned; the Beetle's body is not the
        // survivor's.
        Game.Fresh();
        Assert.Equal(VoiceLoadout.Lang.English, VoiceLoadout.Get(Game.Spawn("BeetleMaster", new Vector3(0, 0, 5))));
        var masterless = Object.Instantiate(Plugin.body).GetComponent<CharacterBody>();
        try
        {
            var slot = masterless.GetComponents<GenericSkill>()[VoiceSlot];
            // Without a master there is no loadout, so the answer comes from the slot's base
            // skill, switched here between the two variants.
            slot.baseSkill = slot.skillFamily.variants[(int)VoiceLoadout.Lang.Japanese].skillDef;
            Assert.Equal(VoiceLoadout.Lang.Japanese, VoiceLoadout.Get(masterless));
            slot.baseSkill = slot.skillFamily.variants[(int)VoiceLoadout.Lang.English].skillDef;
            Assert.Equal(VoiceLoadout.Lang.English, VoiceLoadout.Get(masterless));
        }
        finally { Object.DestroyImmediate(masterless.gameObject); }
    }

    [Fact]
    public void TheTechniqueMessageAndTheOwnerRequestReadBackEveryFieldTheyWrite()
    {
        // Edge values (an invalid id, negative numbers, a sequence near uint.MaxValue) check that
        // no field is narrowed or sign-lost in transit.
        var sent = new TechniqueMessage { owner = NetworkInstanceId.Invalid, kind = -4, skin = 1, sequence = uint.MaxValue - 1, token = 77, point = new Vector3(1, -2, 3), end = new Vector3(-4, 5, -6), value = -.25f };
        var back = RoundTrip(sent);
        // Comparing tuples puts every field in one assertion, so a failure shows them all.
        Assert.Equal((sent.owner, sent.kind, sent.skin, sent.sequence, sent.token, sent.point, sent.end, sent.value), (back.owner, back.kind, back.skin, back.sequence, back.token, back.point, back.end, back.value));

        var request = new OwnerRequest07 { owner = new NetworkInstanceId(42), target = NetworkInstanceId.Invalid, kind = -2, index = 63, a = new Vector3(.5f, 6, -7), b = new Vector3(8, -9, 10), value = 3.5f };
        var read = RoundTrip(request);
        Assert.Equal((request.owner, request.target, request.kind, request.index, request.a, request.b, request.value), (read.owner, read.target, read.kind, read.index, read.a, read.b, read.value));
    }

    static T RoundTrip<T>(T message) where T : R2API.Networking.Interfaces.ISerializableObject, new()
    {
        // The message is read back from exactly the bytes it wrote, with no framing, so any field
        // written but not read, or read in a different order, shows up as a mismatch.
        var w = new NetworkWriter();
        message.Serialize(w);
        var read = new T();
        read.Deserialize(new NetworkReader(w.ToArray()));
        return read;
    }

    /// <summary>A pack with one float track of three values (delta coded when stride is 1) used by a clip of the given frames.</summary>
    static byte[] Pack(int frames = 3, int stride = 0)
    {
        float[] track = { .5f, 1.5f, -2f };
        var words = track.Select(BitConverter.SingleToUInt32Bits).ToArray();
        // Walking from the end backwards lets each word subtract its predecessor's original value;
        // the uint subtraction wraps, so stride 1 stores bit-pattern deltas.
        if (stride == 1) for (int i = words.Length - 1; i > 0; i--) words[i] -= words[i - 1];
        var s = new MemoryStream(); var w = new BinaryWriter(s, Encoding.UTF8);
        w.Write(Encoding.ASCII.GetBytes("YSP1")); w.Write(1);
        w.Write(1); w.Write(track.Length); w.Write(stride);
        w.Write(0);
        // The words are stored as four byte planes: first every word's lowest byte, then the next
        // byte of each, and so on.
        w.Write(words.Length); for (int p = 0; p < 4; p++) foreach (var x in words) w.Write((byte)(x >> (8 * p)));
        w.Write(0);
        w.Write(1); w.Write("Neji");
        w.Write(1); w.Write("root"); w.Write(-1); foreach (var v in new float[] { 0, 0, 0, 0, 0, 0, 1, 1, 1, 1 }) w.Write(v);
        w.Write(0);
        w.Write(1); w.Write("Walk"); w.Write(1f); w.Write((byte)0); w.Write(frames); w.Write(1);
        // Channel 1 is tied to track 0 and comes back as bones[0].p[1]; the other nine channels
        // are constants, with channel 6 at 1.
        for (int ch = 0; ch < 10; ch++) if (ch == 1) { w.Write((byte)1); w.Write(0); } else { w.Write((byte)0); w.Write(ch == 6 ? 1f : 0f); }
        return s.ToArray();
    }

    static Dictionary<string, ModelData> Load(byte[] bytes)
    {
        string file = Path.GetTempFileName();
        // NejiPack.Load takes a path, so the bytes go through a temporary file that is deleted
        // afterwards.
        try { File.WriteAllBytes(file, bytes); return NejiPack.Load(file); }
        finally { File.Delete(file); }
    }

    [Fact]
    public void ThePackUndoesDeltaCodingAndRejectsATrackOfTheWrongLengthAndTruncatedPlanes()
    {
        Assert.Equal(new[] { .5f, 1.5f, -2f }, Load(Pack(stride: 1))["Neji"].clips[0].frames.Select(f => f.bones[0].p[1]));
        Assert.Contains("track length Walk", Assert.Throws<InvalidDataException>(() => Load(Pack(frames: 2))).Message);
        // The header and word count take 28 bytes and the three words' planes 12 more, so 38 bytes
        // stop two bytes inside the planes.
        Assert.Throws<EndOfStreamException>(() => Load(Pack().Take(38).ToArray()));
    }

    [Fact]
    public void TheByakugansRangeGrowsTwoAndAHalfMetresPerLevel()
    {
        Game.Fresh();
        // At level 1 the foe stands 6 m past the base range.
        Game.Spawn("BeetleMaster", new Vector3(0, 0, Tuning.Awareness.Value + 6));
        try
        {
            Assert.Equal(0, Markers());
            // Three levels at 2.5 m each add 7.5 m, more than the 6 m gap, so the marker appears.
            TeamManager.instance.SetTeamLevel(TeamIndex.Player, 4); // 60 + 7.5
            Assert.Equal(1, Markers());
        }
        finally { TeamManager.instance.SetTeamLevel(TeamIndex.Player, 1); Game.Hold("", .1f); }
    }

    /// <summary>The foe markers the Byakugan draws once its scan has run.</summary>
    static int Markers()
    {
        // The 0.3 s lets the scan run; the draw list is then cleared so only the next frame's
        // draws are counted.
        Game.Hold("", .3f);
        GUI.drawn.Clear();
        EngineLoop.Step();
        // Markers are the textured draws 8 pixels wide.
        return GUI.drawn.Count(d => d.texture && d.rect.width == 8);
    }

    [Fact]
    public void ABossKilledByGentleFistGetsTheKillBossLineFromTheJapaneseRowsOfTheTable()
    {
        Game.Start();
        var master = Game.User.master; var saved = master.loadout;
        var chosen = new Loadout(); saved.Copy(chosen);
        chosen.bodyLoadoutManager.SetSkillVariant(Neji, VoiceSlot, (uint)VoiceLoadout.Lang.Japanese);
        master.loadout = chosen;
        try
        {
            Game.Fresh();
            var queen = Game.Spawn("BeetleQueenMaster", new Vector3(0, 0, 3.5f));
            // One step lets the spawned boss finish setting up before its health is forced to 1,
            // so a single primary hit kills it.
            EngineLoop.Step();
            queen.healthComponent.health = 1f;
            // Only sounds posted after this count, so earlier voice lines cannot satisfy the
            // check.
            int from = AkSoundEngine.Posted.Count;
            Game.Hold("primary", .5f);
            Assert.False(queen.healthComponent.alive);
            // The line plays some time after the kill, so the test waits 4.5 s.
            Game.Hold("", 4.5f);
            Assert.Contains("Play_NJL_V_KillBoss_1", AkSoundEngine.Posted.Skip(from).Select(e => e.name));
        }
        finally { master.loadout = saved; }
    }

    /// <summary>When the survivor's hits land, by victim, during the test.</summary>
    readonly List<(GameObject victim, float time)> dealt = new();
    public RuleTests() => GlobalEventManager.onClientDamageNotified += Count;
    public void Dispose() => GlobalEventManager.onClientDamageNotified -= Count;
    /// <summary>
    /// Only hits whose attacker is the current survivor are kept, stamped with the fixed-step time.
    /// </summary>
    void Count(DamageDealtMessage m) { if (Game.Body && m.attacker == Game.Body.gameObject) dealt.Add((m.victim, Time.fixedTime)); }
}
