// Replacement of R2API's content helpers (R2API cannot be had from a registry here): LanguageAPI adds a token
// to the game's language table, PrefabAPI makes a prefab by copying an object under an inactive holder (so the
// copy is never awake nor updated), SoundAPI keeps the sound banks it is given (nothing plays them).
using System.Collections.Generic;
using UnityEngine;

namespace R2API
{
    public static class LanguageAPI
    {
        /// <summary>From now on Language.GetString(token) returns text.</summary>
        public static void Add(string token, string text) => RoR2.Language.strings[token] = text;
    }

    public static class PrefabAPI
    {
        static GameObject holder;

        /// <summary>A copy of g named name, kept as a prefab. Network registration is not needed: the host is the only peer.</summary>
        public static GameObject InstantiateClone(GameObject g, string name, bool registerNetwork = true)
        {
            if (!holder)
            {
                holder = new GameObject("PrefabAPI prefabs");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
            }
            var copy = Object.Instantiate(g, holder.transform, false);
            copy.name = name;
            return copy;
        }
    }

    public static class SoundAPI
    {
        public static class SoundBanks
        {
            /// <summary>Every bank added, in order.</summary>
            public static readonly List<byte[]> Banks = new List<byte[]>();

            /// <summary>Keeps the bank and returns its id (its position in Banks, from 1).</summary>
            public static uint Add(byte[] bank)
            {
                Banks.Add(bank);
                return (uint)Banks.Count;
            }
        }
    }
}
