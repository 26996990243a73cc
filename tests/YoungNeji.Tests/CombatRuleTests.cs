using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace YoungNeji.Tests;

/// <summary>The rules the combat jobs rest on: who is a foe, which hits the defense rejects or counters, how much a counter deals, and where 64 Palms may start.</summary>
public class CombatRuleTests : System.IDisposable
{
    [Fact]
    public void HostileSparesTheOwnSideCountsTeamlessFoesAndEnemyAlsoNeedsThemAlive()
    {
        var body = Game.Fresh();
        var foe = Game.Spawn("BeetleMaster", new Vector3(0, 0, 20));
        var ally = Game.Spawn("BeetleMaster", new Vector3(5, 0, 20));
        var teamless = Game.Spawn("BeetleMaster", new Vector3(-5, 0, 20));
        ally.teamComponent.teamIndex = TeamIndex.Player;
        teamless.teamComponent.teamIndex = TeamIndex.None;
        Assert.True(Combat.Enemy(body, foe.healthComponent));
        Assert.True(Combat.Enemy(body, teamless.healthComponent));
        Assert.False(Combat.Hostile(body, ally.healthComponent));
        Assert.False(Combat.Hostile(body, body.healthComponent));
        body.teamComponent.teamIndex = TeamIndex.None;
        Assert.False(Combat.Hostile(body, teamless.healthComponent));
        Assert.True(Combat.Hostile(body, foe.healthComponent));
        body.teamComponent.teamIndex = TeamIndex.Player;
        foe.healthComponent.TakeDamage(new DamageInfo { attacker = body.gameObject, damage = 1000f });
        Assert.False(Combat.Enemy(body, foe.healthComponent));
        Assert.True(Combat.Hostile(body, foe.healthComponent));
    }

    [Fact]
    public void ABarrageAndTheSubstitutionWindowRejectEveryHitEvenADotTick()
    {
        var body = Game.Fresh();
        var queen = Game.Spawn("BeetleQueenMaster", new Vector3(0, 0, 4));
        Game.Hold("special", .5f);
        Assert.Equal("SixtyFourPalms", Game.State(body, "Weapon"));
        Assert.Equal(0, Hit(body, queen));
        Game.Hold("jump", .1f); // cancels the barrage: hits land again
        Game.Hold("", .5f);
        Assert.Equal(10, Hit(body, queen), 2);
        Game.Hold("utility", 2 * Time.fixedDeltaTime);
        Assert.Equal("Substitution", Game.State(body, "Weapon"));
        Assert.Equal(0, Hit(body, queen, Dot));
        Game.Hold("", .2f);
        Assert.Equal(10, Hit(body, queen, Dot), 2);
    }

    [Fact]
    public void WhileRotatingMeleeDotAndShockHitsLandUncounteredAndACounterIsNotCounteredBack()
    {
        var body = Game.Fresh();
        var foe = Game.Spawn("LemurianMaster", new Vector3(0, 0, Tuning.RotationRadius.Value + 4));
        var twin = Object.Instantiate(Plugin.body, body.footPosition + new Vector3(0, 1, -Tuning.RotationRadius.Value - 4), Quaternion.identity).GetComponent<CharacterBody>();
        try
        {
            twin.teamComponent.teamIndex = TeamIndex.Monster;
            twin.inputBank.skill2.down = true; // its Rotation, pressed as the player's is
            Game.Hold("secondary", .2f);
            Assert.Equal("Rotation", Game.State(body, "Weapon"));
            Assert.Equal("Rotation", Game.State(twin, "Weapon"));
            Assert.Equal(10, Hit(body, foe), 2);
            // A damage-over-time tick whose inflictor is a projectile, which alone would count as ranged.
            Assert.Equal(10, Hit(body, foe, Dot, LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/Fireball")), 2);
            float before = body.healthComponent.health;
            new BulletAttack { owner = foe.gameObject, weapon = foe.gameObject, origin = foe.corePosition, aimVector = body.corePosition - foe.corePosition, damage = 10f, damageType = DamageType.Shock5s }.Fire();
            Assert.Equal(10, before - body.healthComponent.health, 2);
            Assert.Equal(foe.healthComponent.fullHealth, foe.healthComponent.health);
            // A second survivor on the monster team, rotating too, shoots: the counter it takes is not rejected nor countered back.
            new BulletAttack { owner = twin.gameObject, weapon = twin.gameObject, origin = twin.corePosition, aimVector = body.corePosition - twin.corePosition, damage = 10f }.Fire();
            Assert.Equal(before - 10, body.healthComponent.health, 2);
            Assert.Equal(twin.healthComponent.fullHealth - 10, twin.healthComponent.health, 2);
        }
        finally { twin.inputBank.skill2.down = false; Game.Hold("", .1f); Object.DestroyImmediate(twin.gameObject); }
    }

    [Fact]
    public void ACounterDoublesACritFloorsAWispAtItsHealthThroughArmorAndAGolemOnlyInItsLaser()
    {
        var body = Game.Fresh();
        float far = Tuning.RotationRadius.Value + 4;
        var golem = Game.Spawn("GolemMaster", new Vector3(0, 0, far));
        var wisps = new[] { Game.Spawn("WispMaster", new Vector3(far, 1, 0)), Game.Spawn("WispMaster", new Vector3(-far, 1, 0)) };
        wisps[0].baseArmor = 20; wisps[1].baseArmor = -50;
        foreach (var w in wisps) w.RecalculateStats();
        Game.Hold("secondary", .2f);
        // A crit bullet outside a laser: twice its damage, no golem floor.
        new BulletAttack { owner = golem.gameObject, weapon = golem.gameObject, origin = golem.corePosition, aimVector = body.corePosition - golem.corePosition, damage = 10f, isCrit = true }.Fire();
        Game.Hold("secondary", 1.1f); // past the golem's counter cooldown
        // Each wisp fires its embers and the golem its laser, as their skills do when pressed.
        foreach (var foe in wisps.Append(golem)) { foe.inputBank.aimDirection = body.corePosition - foe.inputBank.aimOrigin; foe.inputBank.skill1.down = true; }
        Game.Hold("secondary", .1f);
        foreach (var foe in wisps.Append(golem)) foe.inputBank.skill1.down = false;
        Assert.Equal(body.healthComponent.fullHealth, body.healthComponent.health);
        Assert.Equal(new[] { 20f, golem.healthComponent.fullHealth / 2 + .01f }, Dealt(golem));
        foreach (var w in wisps) Assert.Equal(w.healthComponent.fullHealth + .01f, Dealt(w).Single(), 3);
    }

    [Fact]
    public void AnExpiredMarkIsConsumedForNothingYetRemovedAndADeadFoeTakesNoMark()
    {
        var body = Game.Fresh();
        var n = body.GetComponent<NejiBody>();
        var foe = Game.Spawn("BeetleQueenMaster", new Vector3(0, 0, 3.5f)).healthComponent;
        Game.Hold("primary", .6f);
        Game.Hold("", .1f);
        Assert.True(n.points[foe].count > 0);
        n.points[foe].expires = Time.time; // run out, as between two of the body's 0.2 s prunings
        Assert.Equal(0, n.Consume(foe));
        Assert.False(n.points.ContainsKey(foe));
        foe.TakeDamage(new DamageInfo { attacker = body.gameObject, damage = 1E6f });
        n.AddPoint(foe);
        Assert.False(n.points.ContainsKey(foe));
    }

    [Fact]
    public void PalmsStartsOnlyOnAFoeWithinTheFieldsHeightWhichNeverFallsBelowItsMinimums()
    {
        Game.Start();
        float above = Tuning.PalmsHeight.Value, below = Tuning.PalmsLowerTolerance.Value;
        try
        {
            Assert.False(PalmsStartsOn(above + 1));
            Assert.True(PalmsStartsOn(above - 1));
            Assert.False(PalmsStartsOn(-below - 1));
            Assert.True(PalmsStartsOn(-below + 1));
            Tuning.PalmsHeight.Value = Tuning.PalmsLowerTolerance.Value = 5;
            Assert.True(PalmsStartsOn(14));
            Assert.True(PalmsStartsOn(-19));
        }
        finally { Tuning.PalmsHeight.Value = above; Tuning.PalmsLowerTolerance.Value = below; }
    }

    /// <summary>Presses 64 Palms in mid-air with one wisp ahead whose nearest side is the height above (below when negative) the survivor's core.</summary>
    static bool PalmsStartsOn(float height)
    {
        var body = Game.Fresh();
        TeleportHelper.TeleportGameObject(body.gameObject, new Vector3(0, 30, 0));
        var wisp = Game.Spawn("WispMaster", Vector3.zero);
        var part = wisp.hurtBoxGroup.mainHurtBox.collider.bounds;
        wisp.transform.position += body.corePosition + new Vector3(0, height + Mathf.Sign(height) * part.extents.y, 1) - part.center;
        Game.Hold("special", .1f);
        bool started = Game.State(body, "Weapon") == "SixtyFourPalms";
        Game.Hold("jump", .1f);
        return started;
    }

    static readonly DotController.DotIndex Dot = 0; // any damage-over-time kind

    /// <summary>Ten damage from the attacker through the game's TakeDamage; returns the victim's health lost.</summary>
    static float Hit(CharacterBody victim, CharacterBody attacker, DotController.DotIndex dot = DotController.DotIndex.None, GameObject inflictor = null)
    {
        float before = victim.healthComponent.health;
        victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker.gameObject, inflictor = inflictor ? inflictor : attacker.gameObject, damage = 10f, position = victim.corePosition, dotIndex = dot });
        return before - victim.healthComponent.health;
    }

    /// <summary>The damage the survivor deals to each victim, as the game notifies it, during the test.</summary>
    readonly List<(GameObject victim, float damage)> dealt = new();
    public CombatRuleTests() => GlobalEventManager.onClientDamageNotified += Count;
    public void Dispose() => GlobalEventManager.onClientDamageNotified -= Count;
    void Count(DamageDealtMessage m) { if (Game.Body && m.attacker == Game.Body.gameObject) dealt.Add((m.victim, m.damage)); }
    float[] Dealt(CharacterBody victim) => dealt.Where(d => d.victim == victim.gameObject).Select(d => d.damage).ToArray();
}
