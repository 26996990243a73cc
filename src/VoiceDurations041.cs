/*
 * Looks up a voice or sound clip's length in seconds by exact, case-sensitive name match. Most
 * names come as en_ and jp_ pairs whose lengths differ, so callers must pass the language-prefixed
 * name. Names with no prefix, such as swipe or rotation_loop, are shared short sounds. Any unknown
 * name, including null, falls to the 6-second default, which is longer than every listed value.
 */
using EntityStates.Loader;
using R2API.Networking.Interfaces;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.AddressableAssets;
using TMPro;
using RoR2.Navigation;

namespace YoungNeji
{
    public static class VoiceDurations041
    {
        public static float Get(string name)
        {
            switch (name)
            {
                case "en_counts": return 5.5f;
                case "en_counts_fast": return 3.7f;
                case "en_palms": return 1.301167f;
                case "en_rotation": return 3.617604f;
                case "en_victory_0": return 2.953813f;
                case "en_victory_1": return 1.219156f;
                case "en_victory_2": return 2.696156f;
                case "en_victory_3": return 2.247937f;
                case "finisher": return 0.22f;
                case "jp_counts": return 5.5f;
                case "jp_counts_fast": return 3.7f;
                case "jp_palms": return 1.456f;
                case "jp_rotation": return 3.865937f;
                case "jp_victory_0": return 3.020781f;
                case "jp_victory_1": return 1.006969f;
                case "jp_victory_2": return 3.070844f;
                case "jp_victory_3": return 3.848781f;
                case "palm_hit": return 0.1f;
                case "rotation_end": return 0.244969f;
                case "rotation_loop": return 0.73f;
                case "rotation_start": return 0.16f;
                case "substitute": return 0.3f;
                case "substitute_departure": return 0.5f;
                case "swipe": return 0.16f;
                default: return 6f;
            }
        }
    }
}
