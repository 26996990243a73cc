/*
 * Wall runs start only with jump held against a nearby wall, keep the body a radius off the face
 * while climbing, and end when jump is released.
 */
using UnityEngine;
using Xunit;

namespace YoungNeji.Tests;

public class WallRunTests
{
    [Fact]
    public void HoldingJumpIntoAWallRunsUpItUntilJumpIsReleased()
    {
        var body = Game.Fresh();
        // The wall's face sits at z 1.5, facing -z.
        Game.Wall(new Vector3(0, 5, 2), new Vector3(10, 10, 1));
        var wall = body.GetComponent<WallRun>();
        Game.Hold("jump+forward", .8f);
        Assert.True(wall.Running);
        Assert.True(Vector3.Angle(wall.Normal, Vector3.back) < 1f, "normal " + wall.Normal);
        Assert.True(body.footPosition.y > 3f, "foot " + body.footPosition);
        // The body's centre stays one radius in front of the face while it climbs.
        Assert.Equal(1.5f - body.radius, body.transform.position.z, 1);

        // Releasing jump ends the run and the body falls.
        Game.Hold("forward", .1f);
        Assert.False(wall.Running);
        float top = body.footPosition.y;
        Game.Hold("forward", 1.5f);
        Assert.True(body.footPosition.y < top);
    }

    [Fact]
    public void WalkingIntoAWallWithJumpStillHeldFromTheGroundRunsUpIt()
    {
        var body = Game.Fresh();
        Game.Wall(new Vector3(0, 5, 4), new Vector3(10, 10, 1));
        // After 1.6 s of holding jump the body is on the ground again with jump still held.
        Game.Hold("jump", 1.6f);
        Assert.True(body.characterMotor.isGrounded);
        Game.Hold("jump+forward", 1.2f);
        Assert.True(body.GetComponent<WallRun>().Running);
        Assert.True(body.footPosition.y > 2f, "foot " + body.footPosition);
    }

    [Fact]
    public void WithNoWallNearJumpAndForwardOnlyJump()
    {
        var body = Game.Fresh();
        var wall = body.GetComponent<WallRun>();
        // Ten short holds with open space ahead never start a run, but the body still moves
        // forward past z 3.
        for (int i = 0; i < 10; i++) { Game.Hold("jump+forward", .1f); Assert.False(wall.Running); }
        Assert.True(body.footPosition.z > 3f);
    }
}
