// Replacement of R2API's RecalculateStatsAPI (R2API cannot be had from a registry here): once a handler is
// added, a hook on CharacterBody.RecalculateStats asks every handler for its coefficients after the game's own
// computation and applies them to the body's stats.
using System;
using RoR2;

namespace R2API
{
    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        static StatHookEventHandler handlers;
        static bool hooked;

        public static event StatHookEventHandler GetStatCoefficients
        {
            add
            {
                if (!hooked) { hooked = true; On.RoR2.CharacterBody.RecalculateStats += Apply; }
                handlers += value;
            }
            remove => handlers -= value;
        }

        static void Apply(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            orig(self);
            if (handlers == null) return;
            var args = new StatHookEventArgs();
            handlers(self, args);
            self.moveSpeed /= 1f + args.moveSpeedReductionMultAdd;
        }
    }

    public class StatHookEventArgs : EventArgs
    {
        /// <summary>Added reductions: the move speed is divided by (1 + the sum).</summary>
        public float moveSpeedReductionMultAdd;
    }
}
