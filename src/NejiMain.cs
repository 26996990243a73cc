/*
 * The main state of the body's "Body" state machine: the game's ordinary character main (walking, jumping,
 * facing, skills), plus the wall run's way off a wall: while running, steering the move input away from the
 * surface leaps off it.
 */
using EntityStates;
using UnityEngine;

namespace YoungNeji
{
    public class NejiMain : GenericCharacterMain
    {
        public override void FixedUpdate()
        {
            var wall = GetComponent<WallRun>();
            if (isAuthority && wall && wall.Running && inputBank && Vector3.Dot(inputBank.moveVector, wall.Normal) > .5f) wall.Detach(true);
            base.FixedUpdate();
        }
    }
}
