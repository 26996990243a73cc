/*
 * Plays one body's stage-start, low-health and death lines, checking health every frame on
 * clients. The stage line waits for other speech for at most 4.6 s after the component starts. The
 * low-health line fires below 30%, at most once per 45 s, and rearms above 50%.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace YoungNeji
{
    // Lines with no combat hook: stage start, low health and death.
    public sealed class NejiMoments09 : MonoBehaviour
    {
        CharacterBody body;
        float born;

        bool stageSaid;

        // Armed again once health rises above 50%.
        bool lowArmed = true;
        float lowAt = -999f;

        // When the low-health line was first wanted, or -1.
        float lowSeen = -1f;

        bool deathSaid;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            born = Time.time;
        }

        void Update()
        {
            if (!body || !body.healthComponent || !NetworkClient.active) return;
            // Runs even for bodies that are not player controlled, keeping the barrage timestamp
            // fresh.
            NejiLines.Track(body);
            if (!body.isPlayerControlled) return;
            if (!body.healthComponent.alive)
            {
                if (!deathSaid) { deathSaid = true; NejiLines.DeathLine(body); }
                return;
            }

            // After 1.6 s it waits for silence, but from 4.6 s it speaks anyway; Say may still
            // refuse, and stageSaid stays true either way.
            if (!stageSaid && Time.time - born > 1.6f
                && (!NejiLines.Busy(body, 1) || Time.time - born > 4.6f))
            {
                stageSaid = true;
                NejiLines.Say(body, "Stage");
            }

            float f = body.healthComponent.combinedHealthFraction;
            // Once lowSeen is set, the attempt continues even if health rose back above 30%
            // meanwhile.
            if (lowArmed && (f < 0.3f || lowSeen >= 0f) && Time.time - lowAt > 45f)
            {
                if (lowSeen < 0f) lowSeen = Time.time;
                // Wait up to three seconds for another line to finish.
                bool punted = NejiLines.Busy(body, 1) && Time.time - lowSeen <= 3f;
                if (!punted)
                {
                    // Disarmed even if Say refuses, so a refused line waits for health above 50%
                    // and 45 s.
                    lowArmed = false;
                    lowAt = Time.time;
                    lowSeen = -1f;
                    NejiLines.Say(body, "LowHp");
                }
                return;
            }
            if (f > 0.5f) { lowArmed = true; lowSeen = -1f; }
        }
    }
}
