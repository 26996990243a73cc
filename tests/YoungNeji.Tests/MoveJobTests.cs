/*
 * Checks the survivor's movement and 64 Palms through held keys. The damage the survivor deals is
 * recorded by a GlobalEventManager handler, which the constructor subscribes and Dispose removes.
 * xUnit builds a new instance for each test, so the dealt list starts empty each time. The tests
 * cover Substitution's direction and its stop at walls, when Palms starts and keeps its stock, its
 * 64 strikes and burst, cancelling it with a jump, and the death state.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace YoungNeji.Tests;

public class MoveJobTests : System.IDisposable
{
    [Fact]
    public void SubstitutionFollowsTheAimForwardGoesBackWithNoInputAndStopsAtAWall()
    {
        Game.Fresh();
        // The body moves along the aim (+z) even though right is also held, ending more than 20
        // ahead and within 2 of x = 0.
        Game.Hold("forward+right+utility", .1f); // forward of the aim (+z): along the aim, not the input
        Assert.True(Game.Body.footPosition.z > 20f && Mathf.Abs(Game.Body.footPosition.x) < 2f, "forward: " + Game.Body.footPosition);
        Game.Fresh();
        // With no direction held, Substitution sends the body backward along the aim.
        Game.Hold("utility", .1f);
        Assert.True(Game.Body.footPosition.z < -20f, "back: " + Game.Body.footPosition);
        Game.Fresh();
        // The wall's near face is at z = 9.5, so the body must stop between 7 and that face.
        Game.Wall(new Vector3(0, 5, 10), new Vector3(20, 10, 1));
        Game.Hold("forward+utility", .1f);
        Assert.InRange(Game.Body.footPosition.z, 7f, 9.5f);
    }

    [Fact]
    public void PalmsWithNoMonsterNearDoesNotStartAndKeepsItsStock()
    {
        var body = Game.Fresh();
        // The only monster is 40 ahead, too far for Palms to start.
        Game.Spawn("BeetleQueenMaster", new Vector3(0, 0, 40));
        Game.Hold("special", .3f);
        Assert.NotEqual("SixtyFourPalms", Game.State(body, "Weapon"));
        // A press that fails to start Palms does not spend a charge.
        Assert.Equal(body.skillLocator.special.maxStock, body.skillLocator.special.stock);
    }

    [Fact]
    public void PalmsStrikes64TimesWithTheVictimsPointsThenBurstsOnItsNeighbour()
    {
        var radius = Tuning.PalmsRadius.Value;
        // With a radius of 2, the beetle at (4.5, 0, 2) lies outside the field, so only the burst
        // can reach it. The default is restored in finally.
        Tuning.PalmsRadius.Value = 2f; // the neighbour is outside the field, so only the burst reaches it
        try
        {
            var body = Game.Fresh();
            var queen = Game.Spawn("BeetleQueenMaster", new Vector3(0, 0, 4));
            var beetle = Game.Spawn("BeetleMaster", new Vector3(4.5f, 0, 2));
            Game.Hold("primary", .6f);
            Game.Hold("", .5f);
            int points = body.GetComponent<NejiBody>().points[queen.healthComponent].count;
            Assert.True(points > 0);
            // Clearing the list leaves only the Palms damage to be counted.
            dealt.Clear();
            Game.Hold("special", .1f);
            Assert.Equal("SixtyFourPalms", Game.State(body, "Weapon"));
            // Starting Palms removes the queen's points entry.
            Assert.False(body.GetComponent<NejiBody>().points.ContainsKey(queen.healthComponent));
            Game.Hold("", 7f);
            Assert.Equal(64, Dealt(queen).Length);
            // Even the smallest strike carries the consumed points: body.damage × PalmsDamage × (1
            // + points × StackBonus).
            Assert.Equal(body.damage * Tuning.PalmsDamage.Value * (1 + points * Tuning.StackBonus.Value), Dealt(queen).Min(), 2);
            // The beetle is hit exactly once, by the burst.
            Assert.Single(Dealt(beetle));
        }
        finally { Tuning.PalmsRadius.Value = radius; }
    }

    [Fact]
    public void AFreshJumpCancelsPalms()
    {
        var body = Game.Fresh();
        var queen = Game.Spawn("BeetleQueenMaster", new Vector3(0, 0, 4));
        // The jump is pressed 1.5 s into the barrage.
        Game.Hold("special", 1.5f);
        Game.Hold("jump", .1f);
        int atCancel = Dealt(queen).Length;
        Game.Hold("", 6f);
        Assert.NotEqual("SixtyFourPalms", Game.State(body, "Weapon"));
        // A cancelled barrage leaves some, but not all 64, strikes dealt.
        Assert.InRange(atCancel, 1, 63);
        // No strikes are dealt after the cancel.
        Assert.Equal(atCancel, Dealt(queen).Length);
    }

    [Fact]
    public void LethalDamagePutsTheBodyInNejiDeath()
    {
        var body = Game.Fresh();
        // The damage has no attacker and far exceeds the body's health.
        body.healthComponent.TakeDamage(new DamageInfo { damage = 100000f, position = body.corePosition, procCoefficient = 1f });
        Game.Hold("", .1f);
        Assert.False(body.healthComponent.alive);
        Assert.Equal("NejiDeath", Game.State(body, "Body"));
    }

    /// <summary>The damage the survivor deals to each victim, as the game notifies it, during the test.</summary>
    readonly List<(GameObject victim, float damage)> dealt = new();
    public MoveJobTests() => GlobalEventManager.onClientDamageNotified += Count;
    public void Dispose() => GlobalEventManager.onClientDamageNotified -= Count;
    /// <summary>
    /// Game.Body is checked because it may be missing between a body's removal and its respawn.
    /// </summary>
    void Count(DamageDealtMessage m) { if (Game.Body && m.attacker == Game.Body.gameObject) dealt.Add((m.victim, m.damage)); }
    float[] Dealt(CharacterBody victim) => dealt.Where(d => d.victim == victim.gameObject).Select(d => d.damage).ToArray();
}
