/*
 * Checks what the survivor looks and sounds like, using the engine's recorded sound posts, its GUI
 * draw log and the component types each effect creates. Sound checks take the count of
 * AkSoundEngine.Posted before acting and then read only the names posted since. Tests that change
 * the loadout, the body preference or static switches restore them in finally, because the world
 * is shared by every test. The areas covered are the voice row and voice choice, old saved
 * profiles, select-screen lines, lines spoken in combat, the model and its clips, effects, hit
 * stop, Byakugan markers, networking and the playtest harness.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using R2API.Networking;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace YoungNeji.Tests;

/// <summary>The survivor's presentation: voices, loadout, select screen, model, effects, awareness, network, harness.</summary>
public class PresentationJobTests
{
    static BodyIndex Neji => BodyCatalog.FindBodyIndex(Plugin.body);
    /// <summary>
    /// The position of the slot whose skillName is "VoiceLoadout" among the body prefab's skill
    /// slots, or -1 if there is none.
    /// </summary>
    static int VoiceSlot => Array.FindIndex(BodyCatalog.GetBodyPrefabSkillSlots(Neji), s => s.skillName == "VoiceLoadout");
    static string[] PostedSince(int from) => AkSoundEngine.Posted.Skip(from).Select(e => e.name).ToArray();
    /// <summary>Plays frames until seen holds or the seconds pass; whether it held.</summary>
    static bool Within(float seconds, Func<bool> seen)
    {
        // The condition is checked before each step, so a condition already true returns at once
        // without a frame being played.
        for (float end = Time.time + seconds; Time.time < end; EngineLoop.Step()) if (seen()) return true;
        return false;
    }

    [Fact]
    public void TheVoicesRowSitsAfterTheSkinRowAndTheChosenVoiceSpeaks()
    {
        Game.Start();
        // A loadout panel built for the survivor alone lists its rows, among them skin and voices.
        var panel = new GameObject("Panel").AddComponent<LoadoutPanelController>();
        panel.currentDisplayData = new LoadoutPanelController.DisplayData { bodyIndex = Neji };
        panel.Rebuild();
        var titles = panel.rows.Select(r => r.title.text).ToList();
        int skin = titles.IndexOf("LOADOUT_SKIN"), voices = titles.IndexOf("Voices");
        Assert.Equal(skin + 1, voices);
        // The voice row must follow the skin row both in the rows list and in the UI's sibling
        // order.
        Assert.Equal(panel.rows[skin].rowPanelTransform.GetSiblingIndex() + 1, panel.rows[voices].rowPanelTransform.GetSiblingIndex());
        Assert.Equal(new[] { "Japanese", "English" }, panel.rows[voices].choiceTokens.Select(Language.GetString));
        Object.DestroyImmediate(panel.gameObject);

        var master = Game.User.master; var saved = master.loadout;
        // A copy of the saved loadout with voice variant 0, Japanese. The saved loadout is put
        // back in finally.
        var japanese = new Loadout(); saved.Copy(japanese);
        japanese.bodyLoadoutManager.SetSkillVariant(Neji, VoiceSlot, 0);
        master.loadout = japanese;
        try
        {
            Game.Fresh();
            int from = AkSoundEngine.Posted.Count;
            Game.Hold("secondary", .5f);
            // With the Japanese voice, Rotation posts the jp line.
            Assert.Contains("Play_YN04_jp_rotation_local", PostedSince(from));
        }
        finally { master.loadout = saved; Game.Hold("", 1f); }
    }

    [Fact]
    public void AProfileThatSavedTheOldSkinOneSignsInWithTheJapaneseVoiceAndSkinZero()
    {
        Game.Start();
        var profile = new UserProfile { name = "Old", fileName = Path.GetRandomFileName() };
        // The profile starts with skin 1 saved for the survivor.
        profile.loadout.bodyLoadoutManager.SetSkinIndex(Neji, 1);
        LocalUserManager.AddMainUser(profile);
        // Signing in resets the saved skin to 0.
        Assert.Equal(0u, profile.loadout.bodyLoadoutManager.GetSkinIndex(Neji));
        var family = BodyCatalog.GetBodyPrefabSkillSlots(Neji)[VoiceSlot].skillFamily;
        var chosen = family.variants[profile.loadout.bodyLoadoutManager.GetSkillVariant(Neji, VoiceSlot)].skillDef;
        // The voice variant the profile resolves to is the Japanese one.
        Assert.Equal("Japanese", Language.GetString(chosen.skillNameToken));
    }

    [Fact]
    public void PickingTheSurvivorInCharacterSelectPostsItsSelectionLine()
    {
        Game.Start();
        var lobby = new GameObject("PreGameController").AddComponent<PreGameController>();
        try
        {
            // The preference is cleared and one step is played, so that the next step, with no
            // change, can be checked to post nothing.
            Game.User.SetBodyPreference(BodyIndex.None);
            EngineLoop.Step();
            int from = AkSoundEngine.Posted.Count;
            EngineLoop.Step();
            Assert.Empty(PostedSince(from));
            Game.User.SetBodyPreference(Neji);
            EngineLoop.Step();
            // Picking the survivor posts exactly one line, the first English victory line.
            Assert.Equal(new[] { "Play_YN04_en_victory_1_local" }, PostedSince(from));
        }
        finally { Game.User.SetBodyPreference(Neji); Object.DestroyImmediate(lobby.gameObject); EngineLoop.Step(); }
    }

    [Fact]
    public void RotationAndSixtyFourPalmsSpeakTheirLinesAndTheVictoryLineInTheChosenLanguage()
    {
        Game.Fresh();
        Game.Spawn("BeetleGuardMaster", new Vector3(0, 0, 2));
        int from = AkSoundEngine.Posted.Count;
        Game.Hold("secondary", .5f);
        Game.Hold("", 1f);
        Game.Hold("special", 4f);
        // Only names beginning "Play_YN04_e" or "Play_YN04_j" are voice lines. Other sounds are
        // dropped before counting.
        var lines = PostedSince(from).Where(n => n.StartsWith("Play_YN04_e") || n.StartsWith("Play_YN04_j")).ToArray();
        Assert.Equal(3, lines.Length);
        // The default English voice speaks Rotation's line, then the Palms count, then one of four
        // victory lines.
        Assert.Equal(new[] { "Play_YN04_en_rotation_local", "Play_YN04_en_counts_local" }, lines.Take(2));
        Assert.Matches("^Play_YN04_en_victory_[0-3]_local$", lines[2]);
    }

    [Fact]
    public void TheStageStartLinePostsOnceTheBodyHasStood()
    {
        Game.Fresh();
        int from = AkSoundEngine.Posted.Count;
        Game.Hold("", 2.5f);
        // 2.5 s after the spawn, one stage start line has been posted.
        Assert.Contains(PostedSince(from), n => n.StartsWith("Play_NJL_VE_Stage_"));
    }

    [Fact]
    public void TheModelIsBuiltFromThePackAndEachStatePlaysItsClips()
    {
        var body = Game.Fresh();
        // The select screen's display prefab is spawned from the survivor's SurvivorDef. After one
        // step it plays Selection_Idle.
        var display = Object.Instantiate(SurvivorCatalog.orderedSurvivorDefs.First(s => s.bodyPrefab == Plugin.body).displayPrefab);
        EngineLoop.Step();
        Assert.True(display.GetComponentInChildren<Animation>().IsPlaying("Selection_Idle"));
        Object.DestroyImmediate(display);

        var model = body.modelLocator.modelTransform;
        Assert.NotEmpty(model.GetComponent<CharacterModel>().baseRendererInfos);
        Assert.Contains(model.GetComponentsInChildren<Transform>(), t => t.name == "foot.L");
        var anim = model.GetComponentInChildren<Animation>();
        Game.Spawn("BeetleQueenMaster", new Vector3(0, 0, 3));
        var played = new List<string>();
        // Sets the keys with Game.Hold for zero seconds, then steps frame by frame, recording the
        // first enabled animation state each frame, or null if none is enabled.
        void Hold(string keys, float seconds) { Game.Hold(keys, 0); for (float end = Time.time + seconds; Time.time < end; EngineLoop.Step()) played.Add(anim.Cast<AnimationState>().FirstOrDefault(s => s.enabled)?.name); }
        Hold("", .3f); Hold("back", .5f); Hold("primary", 1.5f); Hold("secondary", .6f); Hold("", .5f); Hold("special", 2f); Hold("jump", .1f); Hold("", 1.5f);
        body.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f, position = body.corePosition });
        Hold("", 1f);
        // Except leaves any clip that never played. The order in which the clips played is not
        // checked.
        Assert.Empty(new[] { "Relaxed_Idle", "Backward", "Primary_1", "Primary_2", "Primary_3", "Rotation_Start", "Rotation_Loop", "Palms_Stage0", "Palms_Stage1" }.Except(played));
        Assert.Equal("NejiDeath", Game.State(body, "Body"));
        // After death, a RagdollRC exists in the scene.
        Assert.NotEmpty(Object.FindObjectsOfType<RagdollRC>());
    }

    [Fact]
    public void EachSkillCreatesItsEffects()
    {
        var body = Game.Fresh();
        Game.Spawn("TitanMaster", new Vector3(0, 0, 3));
        Game.Hold("primary", .6f);
        Assert.NotEmpty(Object.FindObjectsOfType<ChakraHit01>());
        Game.Hold("secondary", .5f);
        Assert.True(body.GetComponentInChildren<RotationVisualRC02>().Visible);
        Assert.NotNull(body.GetComponentInChildren<Kaiten01>());
        Game.Hold("", 1f);
        Game.Hold("special", 1f);
        // The Palms field effect hangs under the OwnedFx root instead of under the body.
        Assert.NotEmpty(body.GetComponent<OwnedFx>().Root.GetComponentsInChildren<Field02>());
        // The final blast can appear late in the barrage, so the test polls for up to 6 s.
        Assert.True(Within(6f, () => Object.FindObjectOfType<FinalBlast01>()));
        Game.Hold("utility", .2f);
        Assert.NotEmpty(Object.FindObjectsOfType<Smoke01>());
        Assert.NotEmpty(Object.FindObjectsOfType<SubstitutionLog>());
    }

    [Fact]
    public void TwoHitStopsOverlappingOnOneAnimatorLeaveItRunningAtItsSpeed()
    {
        Game.Fresh();
        var animator = new GameObject("Model").AddComponent<Animator>();
        // The second hit stop is added 0.05 s into the first, so the two overlap on one animator.
        animator.gameObject.AddComponent<HitStop01>().animator = animator;
        EngineLoop.Run(.05f);
        animator.gameObject.AddComponent<HitStop01>().animator = animator;
        EngineLoop.Run(.3f);
        // When both hit stops end, the animator runs at speed 1 again, not at a slowed speed.
        Assert.Equal(1f, animator.speed);
        Object.Destroy(animator.gameObject);
    }

    [Fact]
    public void TheByakuganDrawsFoesInRangeDimmedOutOfSightAndCountsTheirPoints()
    {
        Game.Fresh();
        Game.Spawn("BeetleGuardMaster", new Vector3(0, 0, 2.5f));
        Game.Spawn("BeetleMaster", new Vector3(-6, 0, 10));
        Game.Spawn("BeetleMaster", new Vector3(0, 0, 80));
        // The wall stands between the survivor and the beetle at (-6, 0, 10). The beetle at 80 is
        // beyond range.
        Game.Wall(new Vector3(-3, 2, 5), new Vector3(1, 4, 4));
        Game.Hold("primary", 1f);
        Game.Hold("", .3f);
        GUI.drawn.Clear();
        EngineLoop.Step();
        // Markers are the textured draws 8 pixels wide. Their alphas are sorted, so the dimmed one
        // comes first.
        var markers = GUI.drawn.Where(d => d.texture && d.rect.width == 8).Select(d => d.color.a).OrderBy(a => a).ToArray();
        Assert.Equal(2, markers.Length);
        Assert.Equal(.22f, markers[0], 2);
        // 0.22 for the beetle behind the wall and 0.98 for the guard in view. The far beetle gets
        // no marker.
        Assert.Equal(.98f, markers[1], 2);
        // The only text drawn is the struck guard's point count.
        Assert.True(int.Parse(GUI.drawn.Single(d => d.text != null).text) > 0);
    }

    [Fact]
    public void AnOwnerRequestReachesTheServerAndItsTechniqueMessagesReachTheClients()
    {
        var body = Game.Fresh();
        int from = AkSoundEngine.Posted.Count;
        // A Substitution request sent to the server moves from the feet to 10 ahead. After one
        // step, the departure sound and the log both exist.
        new OwnerRequest07 { owner = body.netId, kind = OwnerRequest07.Substitute, a = body.footPosition, b = body.footPosition + Vector3.forward * 10 }.Send(NetworkDestination.Server);
        EngineLoop.Step();
        Assert.Contains("Play_YN04_substitute_departure", PostedSince(from));
        Assert.NotEmpty(Object.FindObjectsOfType<SubstitutionLog>());

        // ForceRemote makes NejiRemoteMotion treat the local body as remote. It is reset in
        // finally.
        NejiRemoteMotion.ForceRemote = true;
        try
        {
            var motion = body.GetComponent<NejiRemoteMotion>();
            Game.Hold("forward", .5f);
            // Half a second of forward input gives a forward velocity of 7, to 0 decimal places.
            Assert.Equal(7f, motion.Velocity.z, 0);
            Game.Hold("jump", .1f); Game.Hold("", .3f); Game.Hold("jump", .1f);
            // Two separate presses of jump count as two jumps. After 2 s idle, the count is back
            // to 0.
            Assert.Equal(2, motion.Jumps);
            Game.Hold("", 2f);
            Assert.Equal(0, motion.Jumps);
        }
        finally { NejiRemoteMotion.ForceRemote = false; }
    }

    [Fact]
    public void TheHarnessHooksInAndQueuesItsRunOnlyWithTheMarkerFile()
    {
        var body = Game.Fresh();
        // The marker file sits in Assets beside the plug-in's DLL.
        string marker = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Assets", "RUN_TEST");
        // Both delegates are saved and put back in finally, because Playtest.Init may add handlers
        // to them.
        var onLoad = RoR2Application.onLoad; var onDamage = Combat.OnDamage;
        // The Probe asks to move right. The body should move only once the harness's input hooks
        // are in place.
        var probe = body.gameObject.AddComponent<Probe>();
        probe.body = body; probe.move = Vector3.right;
        try
        {
            Playtest.Init();
            Game.Hold("", .5f);
            // Without the marker file, no handler is added and the body stays at x = 0.
            Assert.Same(onLoad, RoR2Application.onLoad);
            Assert.Equal(0f, body.footPosition.x, 1);

            File.WriteAllText(marker, "");
            Playtest.Init();
            Game.Hold("", .5f);
            // With the marker file present, exactly one new onLoad handler is added.
            Assert.Single(RoR2Application.onLoad.GetInvocationList().Except(onLoad.GetInvocationList()));
            Assert.True(body.footPosition.x > 2f, "the harness's input hooks move the body: " + body.footPosition);
        }
        finally { File.Delete(marker); RoR2Application.onLoad = onLoad; Combat.OnDamage = onDamage; Object.DestroyImmediate(probe); }
    }
}
