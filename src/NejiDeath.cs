/*
 * Death state for the character. It keeps the body for 10 seconds of state age before
 * auto-destroying it, and replaces the default death animation with Visual.BeginDeath plus a
 * NejiBody.Clear call.
 */
using HG;
using EntityStates;
using RoR2;
using RoR2.Orbs;
using RoR2.Networking;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace YoungNeji
{
    public class NejiDeath : GenericCharacterDeath
    {
        public override bool shouldAutoDestroy => fixedAge > 10f;

        public override void PlayDeathAnimation(float duration)
        {
            Visual hide = characterBody.modelLocator.modelTransform.GetComponentInChildren<Visual>();
            if ((bool)hide)
            {
                hide.BeginDeath();
            }
            NejiBody body = characterBody.GetComponent<NejiBody>();
            if ((bool)body)
            {
                body.Clear();
            }
        }
    }
}
