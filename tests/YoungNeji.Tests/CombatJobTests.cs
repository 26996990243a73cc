/*
 * Checks the survivor's attacks by pressing keys through Game.Hold in the shared world, with
 * monsters spawned at offsets from the survivor's feet. Results are read from health, from the
 * NejiBody points map and from the Weapon state machine. Each test starts with Survivor(), so hits
 * never crit and each one deals body.damage times its coefficient. Expected values are computed
 * from Tuning entries, so most tests follow edited defaults. The settings test checks literal
 * defaults, then rewrites the file and re-reads it, restoring both in finally so later tests see
 * the defaults again.
 */
using System.IO;
using BepInEx.Configuration;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace YoungNeji.Tests;

/// <summary>The settings file, Gentle Fist, Chakra Points and Rotation, played through the player's input.</summary>
public class CombatJobTests
{
    /// <summary>A fresh survivor who never crits, so each hit deals exactly its coefficient.</summary>
    static CharacterBody Survivor()
    {
        // Fresh() removes the last test's monsters and walls and respawns the body at the origin.
        var body = Game.Fresh();
        // RecalculateStats is needed so the zero base crit reaches the body's crit stat before any
        // hit.
        body.baseCrit = 0; body.RecalculateStats();
        return body;
    }

    /// <summary>
    /// The golem's feet are 8 ahead: beyond the default radius of 4 but inside the edited 10, so
    /// any damage shows the edit took effect.
    /// </summary>
    [Fact]
    public void TheSettingsFileHoldsTheDefaultsAndAnEditedRadiusReachesFarther()
    {
        // Called for its side effects: the world is started and the config file is written before
        // it is read.
        Survivor();
        string path = Path.Combine(Game.ConfigFolder, Plugin.Id + ".cfg"), text = File.ReadAllText(path);
        Assert.Contains("[Rotation]", text);
        // The surrounding newlines make each check match a whole line, so a value such as "40" or
        // "4.5" would fail it. The check also depends on the file using \n line endings.
        Assert.Contains("\nRadius = 4\n", text);
        Assert.Contains("\nHit5Damage = 5.1\n", text);
        Assert.Contains("\nStackCap = 8\n", text);
        var foe = Game.Spawn("GolemMaster", new Vector3(0, 0, 8)).healthComponent;
        try
        {
            // The edited text is written to disk and a new ConfigFile is built from it. With
            // saveOnInit false, the file is not rewritten on load, and Tuning.Init reads the
            // edited radius.
            File.WriteAllText(path, text.Replace("\nRadius = 4\n", "\nRadius = 10\n"));
            Tuning.Init(new ConfigFile(path, false));
            // A press of 0.3 s is enough for Rotation to pulse, and the golem's lost health proves
            // the pulse reached past 4.
            Game.Hold("secondary", .3f);
            Assert.True(foe.health < foe.fullHealth);
        }
        finally { File.WriteAllText(path, text); Tuning.Init(new ConfigFile(path, false)); }
    }

    /// <summary>
    /// The golem is 2 ahead along +z, the aim the survivor starts with. 1.6 s of primary and then 1
    /// s idle let all five hits land.
    /// </summary>
    [Fact]
    public void GentleFistLandsFiveHitsOnTheFoeInFrontAndMarksIt()
    {
        var body = Survivor();
        var foe = Game.Spawn("GolemMaster", new Vector3(0, 0, 2)).healthComponent;
        Game.Hold("primary", 1.6f);
        Game.Hold("", 1f);
        float combo = 0;
        // The sum of the five Primary coefficients times body.damage. For example, with Hit5Damage
        // at 5.1, the last hit alone is 5.1 × body.damage.
        for (int i = 0; i < 5; i++) combo += body.damage * Tuning.Primary[i].Value;
        // The damage taken may fall up to 4 short of the exact sum, but it may never exceed it.
        Assert.InRange(foe.fullHealth - foe.health, combo - 4, combo);
        // Each landed hit adds one point, so the foe ends the combo with five.
        Assert.Equal(5, body.GetComponent<NejiBody>().points[foe].count);
    }

    /// <summary>
    /// The queen, 3.5 ahead, is struck by Gentle Fist, and the golem, 2.5 behind, is not. 4 s of
    /// primary lands more hits than StackCap.
    /// </summary>
    [Fact]
    public void ChakraPointsStopAtTheCapRaiseRotationDamageAndExpire()
    {
        var body = Survivor();
        var points = body.GetComponent<NejiBody>().points;
        var marked = Game.Spawn("BeetleQueenMaster", new Vector3(0, 0, 3.5f)).healthComponent;
        var plain = Game.Spawn("GolemMaster", new Vector3(0, 0, -2.5f)).healthComponent;
        Game.Hold("primary", 4f);
        Game.Hold("", .3f);
        // The count stops at StackCap (8 by default) instead of counting every hit.
        Assert.Equal(Tuning.StackCap.Value, points[marked].count);
        // A foe never struck has no entry at all, not an entry with a count of zero.
        Assert.False(points.ContainsKey(plain));
        float m0 = marked.health, p0 = plain.health;
        // 0.1 s of Rotation gives a single pulse to both foes.
        Game.Hold("secondary", .1f);
        Game.Hold("", .1f);
        float pulse = body.damage * Tuning.RotationDamage.Value;
        // The unmarked golem takes exactly one plain pulse, compared to 0 decimal places.
        Assert.Equal(pulse, p0 - plain.health, 0);
        // Each point adds StackBonus to the multiplier. For example, with a cap of 8 and a bonus
        // of 0.1, the marked queen takes 1.8 pulses' damage.
        float marks = pulse * (1 + Tuning.StackCap.Value * Tuning.StackBonus.Value);
        Assert.InRange(m0 - marked.health, marks - 1, marks);
        // Once StackDuration has passed with no new hits, the queen's entry is gone from the map.
        Game.Hold("", Tuning.StackDuration.Value);
        Assert.False(points.ContainsKey(marked));
    }

    /// <summary>
    /// The far golem is 3 beyond RotationRadius. The hold is 0.05 s short of four intervals; with
    /// an interval of 0.5, that is 1.95 s, during which the near queen takes up to four pulses.
    /// </summary>
    [Fact]
    public void RotationPulsesWithinItsRadiusWhileHeldAndEndsOnReleaseOrAtItsDuration()
    {
        var body = Survivor();
        var near = Game.Spawn("BeetleQueenMaster", new Vector3(0, 0, 3.5f)).healthComponent;
        var far = Game.Spawn("GolemMaster", new Vector3(0, 0, Tuning.RotationRadius.Value + 3)).healthComponent;
        float pulse = body.damage * Tuning.RotationDamage.Value, held = 4 * Tuning.RotationInterval.Value - .05f;
        Game.Hold("secondary", held);
        Assert.Equal("Rotation", Game.State(body, "Weapon"));
        // The range allows up to 2 less than four pulses but never more.
        Assert.InRange(near.fullHealth - near.health, 4 * pulse - 2, 4 * pulse);
        // The far golem is left untouched, which shows the radius bounds each pulse.
        Assert.Equal(far.fullHealth, far.health);
        // 0.05 s after the key is released, the Weapon machine is back to Idle.
        Game.Hold("", .05f);
        Assert.Equal("Idle", Game.State(body, "Weapon"));
        // The test waits out the cooldown so that the next press can start Rotation again.
        Game.Hold("", Tuning.RotationCooldown.Value);
        // With the key still held, Rotation lasts until just before RotationDuration and ends by
        // 0.1 s after it.
        Game.Hold("secondary", Tuning.RotationDuration.Value - .1f);
        Assert.Equal("Rotation", Game.State(body, "Weapon"));
        Game.Hold("secondary", .2f);
        Assert.Equal("Idle", Game.State(body, "Weapon"));
    }

    /// <summary>
    /// A thin wall at z = 1.8 blocks the view of the golem standing at 3. A second hurtbox, on the
    /// entityPrecise layer and in open view, is added to the golem's model.
    /// </summary>
    [Fact]
    public void RotationStrikesAFoeThroughAHurtBoxInViewWhenItsFirstIsBehindAWall()
    {
        var body = Survivor();
        var foe = Game.Spawn("GolemMaster", new Vector3(0, 0, 3)).healthComponent;
        Game.Wall(new Vector3(0, 1, 1.8f), new Vector3(3, 10, .2f));
        var side = new GameObject("HurtBox") { layer = LayerIndex.entityPrecise.intVal };
        // The new hurtbox is parented under the golem's model. Its world position is set
        // afterwards, 2 to the survivor's left.
        side.transform.SetParent(foe.body.modelLocator.modelTransform, false);
        side.transform.position = body.corePosition + Vector3.left * 2;
        side.AddComponent<SphereCollider>().radius = .5f;
        side.AddComponent<HurtBox>().healthComponent = foe;
        Game.Hold("secondary", .1f);
        // The golem loses exactly one pulse, so it is struck once through the visible hurtbox and
        // not twice.
        Assert.Equal(body.damage * Tuning.RotationDamage.Value, foe.fullHealth - foe.health, 0);
    }

    /// <summary>
    /// The Lemurian stands 4 beyond the radius, so pulses never reach it, and any damage it takes
    /// is a counter.
    /// </summary>
    [Fact]
    public void RotationRejectsABulletAndAFireballAndStrikesTheShooterBack()
    {
        var body = Survivor();
        var foe = Game.Spawn("LemurianMaster", new Vector3(0, 0, Tuning.RotationRadius.Value + 4));
        // Rotation is already running before anything is fired at the survivor.
        Game.Hold("secondary", .2f);
        Vector3 aim = (body.corePosition - foe.corePosition).normalized;
        // The bullet is aimed from the Lemurian's core straight at the survivor's core.
        new BulletAttack { owner = foe.gameObject, weapon = foe.gameObject, origin = foe.corePosition, aimVector = aim, damage = 10f }.Fire();
        Game.Hold("secondary", .5f);
        // The survivor's full health shows the bullet was rejected.
        Assert.Equal(body.healthComponent.fullHealth, body.healthComponent.health);
        float after = foe.healthComponent.health;
        // The Lemurian's lost health shows the counter.
        Assert.True(after < foe.healthComponent.fullHealth);
        // A Fireball fired along the same aim, with the Lemurian as owner, 10 damage, no force and
        // no crit.
        ProjectileManager.instance.FireProjectile(LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/Fireball"), foe.corePosition, Quaternion.LookRotation(aim), foe.gameObject, 10f, 0f, false);
        Game.Hold("secondary", .5f);
        Assert.Equal(body.healthComponent.fullHealth, body.healthComponent.health);
        // The second counter must take at least 1 more health than the first left.
        Assert.True(foe.healthComponent.health < after - 1);
    }
}
