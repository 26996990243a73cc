// Stand-in for the game's users, profiles and loadouts (LocalUser, LocalUserManager, UserProfile, Loadout,
// NetworkUser), which no registry serves. A profile keeps a loadout (per body: the skin index and the
// chosen variant of each skill slot); a local user signs in with a profile; when the host hosts, each local
// user gets a NetworkUser carrying its body choice and a copy of its loadout. Nothing is saved to disk.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class Loadout
    {
        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        /// <summary>Makes dest hold the same choices as this loadout.</summary>
        public void Copy(Loadout dest) => bodyLoadoutManager.Copy(dest.bodyLoadoutManager);

        public class BodyLoadoutManager
        {
            class BodyLoadout
            {
                public uint skin;
                public readonly Dictionary<int, uint> variants = new Dictionary<int, uint>();
            }
            readonly Dictionary<BodyIndex, BodyLoadout> bodies = new Dictionary<BodyIndex, BodyLoadout>();

            BodyLoadout For(BodyIndex body)
            {
                if (!bodies.TryGetValue(body, out var b)) bodies[body] = b = new BodyLoadout();
                return b;
            }

            public uint GetSkinIndex(BodyIndex body) => bodies.TryGetValue(body, out var b) ? b.skin : 0;
            public void SetSkinIndex(BodyIndex body, uint skinIndex) { if (body != BodyIndex.None) For(body).skin = skinIndex; }

            /// <summary>The chosen variant of a skill slot; unchosen, the slot family's default variant.</summary>
            public uint GetSkillVariant(BodyIndex body, int skillSlotIndex)
            {
                if (bodies.TryGetValue(body, out var b) && b.variants.TryGetValue(skillSlotIndex, out var v)) return v;
                var slots = BodyCatalog.GetBodyPrefabSkillSlots(body);
                return skillSlotIndex >= 0 && skillSlotIndex < slots.Length && slots[skillSlotIndex] && slots[skillSlotIndex].skillFamily
                    ? slots[skillSlotIndex].skillFamily.defaultVariantIndex : 0;
            }
            public void SetSkillVariant(BodyIndex body, int skillSlotIndex, uint skillVariant) { if (body != BodyIndex.None) For(body).variants[skillSlotIndex] = skillVariant; }

            internal void Copy(BodyLoadoutManager dest)
            {
                dest.bodies.Clear();
                foreach (var pair in bodies)
                {
                    var b = dest.For(pair.Key);
                    b.skin = pair.Value.skin;
                    foreach (var v in pair.Value.variants) b.variants[v.Key] = v.Value;
                }
            }
        }
    }

    public class UserProfile
    {
        /// <summary>The profile new profiles start from (LoadDefaultProfile makes it).</summary>
        public static UserProfile defaultProfile;
        public string fileName;
        public string name;
        public bool canSave = true;
        public readonly Loadout loadout = new Loadout();

        public UserProfile() { }
        /// <summary>A copy of source's name and loadout.</summary>
        UserProfile(UserProfile source)
        {
            name = source.name;
            source.loadout.Copy(loadout);
        }

        public static void LoadDefaultProfile() => defaultProfile = new UserProfile { name = "Default" };

        public void CopyLoadout(Loadout dest) => loadout.Copy(dest);

        /// <summary>Takes src's choices; a hosted local user's NetworkUser gets them too.</summary>
        public void SetLoadout(Loadout src)
        {
            src.Copy(loadout);
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
                if (user.userProfile == this && user.currentNetworkUser) user.currentNetworkUser.networkLoadout.SetLoadout(loadout);
        }
    }

    public class LocalUser
    {
        public UserProfile userProfile;
        /// <summary>Set while the user is in a hosted game.</summary>
        public NetworkUser currentNetworkUser;
        public CharacterBody cachedBody => currentNetworkUser && currentNetworkUser.master ? currentNetworkUser.master.GetBody() : null;
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static IReadOnlyList<LocalUser> readOnlyLocalUsersList => users;
        public static bool isAnyUserSignedIn => users.Count > 0;
        public static event Action<LocalUser> onUserSignIn;

        /// <summary>Signs in the first local user with the given profile.</summary>
        public static void AddMainUser(UserProfile profile)
        {
            var user = new LocalUser { userProfile = profile };
            users.Add(user);
            onUserSignIn?.Invoke(user);
        }
    }

    /// <summary>A loadout as the network sees it: the copy a master's body is built from.</summary>
    public class NetworkLoadout
    {
        readonly Loadout loadout = new Loadout();
        public void CopyLoadout(Loadout dest) => loadout.Copy(dest);
        public void SetLoadout(Loadout src) => src.Copy(loadout);
    }

    /// <summary>A player in the hosted game. The host is the only peer, so every NetworkUser is a local player.</summary>
    public class NetworkUser : MonoBehaviour
    {
        static readonly List<NetworkUser> instances = new List<NetworkUser>();
        public static IReadOnlyList<NetworkUser> readOnlyInstancesList => instances;

        public LocalUser localUser;
        public CharacterMaster master;
        public BodyIndex bodyIndexPreference = BodyIndex.None;
        public readonly NetworkLoadout networkLoadout = new NetworkLoadout();
        public bool isLocalPlayer => localUser != null;

        public void SetBodyPreference(BodyIndex bodyIndex) => bodyIndexPreference = bodyIndex;

        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
    }
}

namespace RoR2.Stats { internal static class Namespace { } }
