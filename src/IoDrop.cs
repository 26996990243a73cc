/*
 * Registers a two-variant voice skill family on a body prefab, hooks the loadout panel so that
 * family's row gets its own title and sits right after the skin row, and converts old profiles
 * whose skin index stood for the voice. Register fills the shared entries list and installs the
 * three panel hooks once. Each Rebuild clears and refills the row state that the FromSkin and
 * FromSkillSlot hooks record. Get reads the chosen language from a loadout or from a live body.
 * VoiceMigration04 runs on every sign-in: it migrates a profile once, then resets its skin index
 * to zero.
 */
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace YoungNeji
{
    /// <summary>Shared Voice entry in the RoR2 Loadout panel.</summary>
    public static class VoiceLoadout
    {
        public enum Lang { Japanese, English }

        /// <summary>
        /// Holds one registered body: its prefab, its voice family, the title token for the row,
        /// and the language returned when no choice can be read.
        /// </summary>
        private sealed class Entry
        {
            public GameObject prefab;
            public SkillFamily family;
            public string titleToken;
            public Lang fallback;
            /// <summary>
            /// Index of the voice skill slot among the body's skill slots. It is -1 until For finds
            /// the family, and while it stays -1 For searches again on every call.
            /// </summary>
            public int slot = -1;
        }

        /// <summary>
        /// Every Register call appends here, and lookups match by prefab or prefab name, so the
        /// first matching entry wins.
        /// </summary>
        private static readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Guards hook installation so repeated Register calls don't add the panel hooks twice.
        /// </summary>
        private static bool hooked;
        /// <summary>
        /// Skin row built during the current Rebuild; the FromSkin hook sets it and each Rebuild
        /// clears it first.
        /// </summary>
        private static LoadoutPanelController.Row lastSkinRow;
        /// <summary>
        /// Voice rows built during the current Rebuild; the last one is the row Rebuild moves.
        /// </summary>
        private static readonly System.Collections.Generic.List<LoadoutPanelController.Row> voiceRows = new List<LoadoutPanelController.Row>();

        /// <summary>Adds a Voices skill family to the body's Loadout.</summary>
        public static GenericSkill Register(GameObject bodyPrefab,
            string tokenPrefix,
            Sprite japaneseIcon,
            Sprite englishIcon,
            Action<SkillFamily> addFamily,
            Action<SkillDef> addSkillDef,
            VoiceLoadout.Lang defaultLang = VoiceLoadout.Lang.Japanese)
        {
            string lt = tokenPrefix.ToUpperInvariant() + "_VOICELOADOUT_";
            LanguageAPI.Add(lt + "TITLE", "Voices");
            LanguageAPI.Add(lt + "JP_NAME", "Japanese");
            LanguageAPI.Add(lt + "JP_DESC", "Japanese voice lines (Storm 4).");
            LanguageAPI.Add(lt + "EN_NAME", "English");
            LanguageAPI.Add(lt + "EN_DESC", "English voice lines (Storm 4).");

            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = bodyPrefab.name + "VoiceLoadoutFamily";
            family.variants = new[]
            {
                Variant(Def(bodyPrefab.name + "VoiceJapanese", lt + "JP_NAME", lt + "JP_DESC", japaneseIcon, addSkillDef)),
                Variant(Def(bodyPrefab.name + "VoiceEnglish", lt + "EN_NAME", lt + "EN_DESC", englishIcon, addSkillDef)),
            };
            // Variant order follows the Lang enum, so Japanese is index 0 and English index 1, and
            // the enum value doubles as the default variant index.
            family.defaultVariantIndex = (uint)defaultLang;
            addFamily(family);

            var slot = bodyPrefab.AddComponent<GenericSkill>();
            slot.skillName = "VoiceLoadout";
            slot._skillFamily = family;
            // Because the slot is hidden in character select, the panel may build no row for it,
            // and Rebuild builds one in that case.
            slot.hideInCharacterSelect = true;
            slot.loadoutTitleToken = lt + "TITLE";

            entries.Add(new Entry { prefab = bodyPrefab, family = family, titleToken = lt + "TITLE", fallback = defaultLang });

            if (!hooked)
            {
                hooked = true;
                On.RoR2.UI.LoadoutPanelController.Row.FromSkin += FromSkin;
                // Wraps every skill-slot row. When the slot holds a registered voice family, the
                // row is recorded for Rebuild and any title text whose token starts with
                // LOADOUT_SKILL is switched to the entry's Voices title.
                On.RoR2.UI.LoadoutPanelController.Row.FromSkillSlot += (orig, owner, body, slotIndex, skillSlot) =>
                {
                    var row = orig(owner, body, slotIndex, skillSlot);
                    foreach (Entry e in entries)
                    {
                        if (!skillSlot || skillSlot.skillFamily != e.family) { continue; }
                        voiceRows.Add(row);
                        try
                        {
                            foreach (var tmp in row.rowPanelTransform.GetComponentsInChildren<LanguageTextMeshController>(true))
                            {
                                if (tmp.token != null && tmp.token.StartsWith("LOADOUT_SKILL")) { tmp.token = e.titleToken; }
                            }
                        }
                        catch { }
                    }
                    return row;
                };
                On.RoR2.UI.LoadoutPanelController.Rebuild += Rebuild;
            }
            return slot;
        }

        private static SkillFamily.Variant Variant(SkillDef d) => new SkillFamily.Variant
        {
            skillDef = d,
            viewableNode = new ViewablesCatalog.Node(d.skillNameToken, false, null)
        };

        private static SkillDef Def(string name, string nameToken, string descToken, Sprite icon, Action<SkillDef> add)
        {
            var sd = ScriptableObject.CreateInstance<SkillDef>();
            sd.skillName = name; sd.name = name;
            sd.skillNameToken = nameToken; sd.skillDescriptionToken = descToken; sd.icon = icon;
            // The skill only enters the idle state on the body machine. It has one stock that
            // never recharges or is consumed, and the required stock is far above that maximum.
            sd.activationState = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle));
            sd.activationStateMachineName = "Body";
            sd.baseMaxStock = 1; sd.rechargeStock = 0; sd.baseRechargeInterval = 0f;
            sd.requiredStock = 1000000; sd.stockToConsume = 0;
            sd.isCombatSkill = false;
            sd.canceledFromSprinting = false; sd.cancelSprintingOnActivation = false;
            sd.fullRestockOnAssign = false; sd.dontAllowPastMaxStocks = true;
            sd.mustKeyPress = true;
            sd.beginSkillCooldownOnSkillEnd = false;
            sd.interruptPriority = EntityStates.InterruptPriority.Any;
            add(sd);
            return sd;
        }

        private static LoadoutPanelController.Row FromSkin(On.RoR2.UI.LoadoutPanelController.Row.orig_FromSkin orig, LoadoutPanelController owner, BodyIndex bodyIndex)
        {
            lastSkinRow = orig(owner, bodyIndex);
            return lastSkinRow;
        }

        private static Entry For(BodyIndex bodyIndex)
        {
            if (bodyIndex == BodyIndex.None) { return null; }
            GameObject prefab = BodyCatalog.GetBodyPrefab(bodyIndex);
            if (!prefab) { return null; }
            foreach (Entry e in entries)
            {
                // Matching by name as well as by reference also finds the entry when the catalog
                // holds a different object with the same prefab name.
                if (e.prefab == prefab || prefab.name == e.prefab.name)
                {
                    if (e.slot < 0)
                    {
                        var slots = BodyCatalog.GetBodyPrefabSkillSlots(bodyIndex);
                        // Scans every slot without breaking, so if several slots hold the family
                        // the last index is kept.
                        for (int i = 0; i < slots.Length; i++)
                        {
                            if (slots[i] && slots[i].skillFamily == e.family) { e.slot = i; }
                        }
                    }
                    return e;
                }
            }
            return null;
        }

        public static int SlotIndex(BodyIndex bodyIndex)
        {
            Entry e = For(bodyIndex);
            return e != null ? e.slot : -1;
        }

        public static Lang Get(Loadout loadout, BodyIndex bodyIndex)
        {
            Entry e = For(bodyIndex);
            // With no entry the answer is Japanese; with an entry but no resolved slot or no
            // loadout, it is that entry's fallback.
            if (e == null || e.slot < 0 || loadout == null) { return e != null ? e.fallback : Lang.Japanese; }
            // Any stored variant other than 1 counts as Japanese, so an out-of-range value also
            // reads as Japanese.
            return loadout.bodyLoadoutManager.GetSkillVariant(bodyIndex, e.slot) == (uint)Lang.English ? Lang.English : Lang.Japanese;
        }

        /// <summary>Voice choice of a live body.</summary>
        public static Lang Get(RoR2.CharacterBody body)
        {
            // Unlike the loadout overload, a null or unregistered body yields English rather than
            // Japanese.
            if (!body) { return Lang.English; }
            Entry e = For(body.bodyIndex);
            if (e == null) { return Lang.English; }
            if (body.master && body.master.loadout != null && e.slot >= 0)
            {
                return Get(body.master.loadout, body.bodyIndex);
            }
            // With no usable master loadout, this reads the voice slot's base skill on the body
            // itself and compares it with the English variant's skill def.
            foreach (GenericSkill slot in body.GetComponents<GenericSkill>())
            {
                if (slot.skillFamily == e.family && slot.baseSkill)
                {
                    return slot.baseSkill == e.family.variants[(int)Lang.English].skillDef ? Lang.English : Lang.Japanese;
                }
            }
            return e.fallback;
        }

        /// <summary>
        /// Japanese maps to 1 and English to 0, the same pairing Migrate uses when it turns an old
        /// skin index into a voice choice.
        /// </summary>
        public static uint LegacyIndex(RoR2.CharacterBody body) => (uint)(Get(body) == Lang.Japanese ? 1 : 0);

        /// <summary>Places the Voice row right after the skin row, building it first if it is missing.</summary>
        private static void Rebuild(On.RoR2.UI.LoadoutPanelController.orig_Rebuild orig, RoR2.UI.LoadoutPanelController self)
        {
            // Clearing before orig means that only rows built by this rebuild are seen when the
            // voice row is placed.
            lastSkinRow = null;
            voiceRows.Clear();
            orig(self);
            try
            {
                BodyIndex bi = self.currentDisplayData.bodyIndex;
                Entry e = For(bi);
                if (e == null || e.slot < 0) { return; }

                // Orig built no voice row, so one is built here. The call passes through the
                // FromSkillSlot hook, which records it in voiceRows.
                if (voiceRows.Count == 0)
                {
                    var slots = BodyCatalog.GetBodyPrefabSkillSlots(bi);
                    LoadoutPanelController.Row fallback = LoadoutPanelController.Row.FromSkillSlot(self, bi, e.slot, slots[e.slot]);
                    self.rows.Add(fallback);
                }
                LoadoutPanelController.Row voiceRow = voiceRows.Count > 0 ? voiceRows[voiceRows.Count - 1] : null;
                if (voiceRow == null) { return; }
                // Skipped when no skin row was built; the voice row then stays where it was added.
                if (lastSkinRow != null && self.rows.Contains(lastSkinRow))
                {
                    self.rows.Remove(voiceRow);
                    // The row is removed before the skin row's index is read, so the insert lands
                    // directly after the skin row.
                    self.rows.Insert(self.rows.IndexOf(lastSkinRow) + 1, voiceRow);
                    int skinSib = lastSkinRow.rowPanelTransform.GetSiblingIndex();
                    int voiceSib = voiceRow.rowPanelTransform.GetSiblingIndex();
                    // Moving a transform earlier in the sibling list shifts later ones down. With
                    // the skin row at 3 and the voice row at 1, index 3 puts the voice row right
                    // after the skin row, which drops to 2. With the voice row at 5, it goes to 4.
                    voiceRow.rowPanelTransform.SetSiblingIndex(voiceSib < skinSib ? skinSib : skinSib + 1);
                }
                Plugin.instance.Log.LogInfo($"NEJI_VOICELOADOUT row placed sibling={voiceRow.rowPanelTransform.GetSiblingIndex()} skinSibling={(lastSkinRow != null ? lastSkinRow.rowPanelTransform.GetSiblingIndex() : -1)} rows={self.rows.Count}");
            }
            catch (Exception ex) { Plugin.instance.Log.LogError("VoiceLoadout row: " + ex); }
        }
    }

    /// <summary>One-time: old Skin 1 profiles may still carry it after RoR2 hides index 1.</summary>
    public static class VoiceMigration04
    {
        /// <summary>
        /// Text file in the BepInEx config folder holding one migrated profile file name per line.
        /// </summary>
        private static string ListFile => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Tellanix.YoungNeji.VoiceRowMigrated.txt");

        public static void Install()
        {
            RoR2.LocalUserManager.onUserSignIn += (u) =>
            {
                try
                {
                    // Migrate runs before ClampSkin so it still reads the old skin index before
                    // the clamp sets it to 0.
                    Migrate(u?.userProfile);
                    ClampSkin(u?.userProfile);
                }
                catch (Exception e) { Plugin.instance.Log.LogError("NEJI_VOICE_MIGRATION " + e); }
            };
        }

        /// <summary>Resets a nonzero saved skin index to the default skin.</summary>
        public static void ClampSkin(RoR2.UserProfile profile)
        {
            // Runs on every sign-in, not once: any nonzero skin index for this body is set back to
            // 0 through a copied loadout.
            if (profile == null) { return; }
            BodyIndex bi = BodyCatalog.FindBodyIndex("HenryYoungNejiBody");
            if (bi == BodyIndex.None) { return; }
            var loadout = new Loadout();
            profile.CopyLoadout(loadout);
            uint s = loadout.bodyLoadoutManager.GetSkinIndex(bi);
            if (s == 0) { return; }
            loadout.bodyLoadoutManager.SetSkinIndex(bi, 0);
            profile.SetLoadout(loadout);
            Plugin.instance.Log.LogInfo($"NEJI_SKIN_CLAMP profile={profile.fileName} savedSkin={s} -> 0");
        }

        /// <summary>Reads the skin index stored in the profile file; -1 when it cannot be read.</summary>
        private static int RawSavedSkin(RoR2.UserProfile profile)
        {
            try
            {
                // Looks up the static cloudStorage member by reflection, as a field or else as a
                // property, then opens the profile XML through its OpenFile method with a Zio
                // UPath.
                var f = typeof(RoR2.RoR2Application).GetField("cloudStorage", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                    ?? (System.Reflection.MemberInfo)typeof(RoR2.RoR2Application).GetProperty("cloudStorage", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                object storage = f is System.Reflection.FieldInfo fi ? fi.GetValue(null) : (f as System.Reflection.PropertyInfo)?.GetValue(null);
                if (storage == null) { return -1; }
                var upathType = storage.GetType().Assembly.GetType("Zio.UPath") ?? System.Type.GetType("Zio.UPath, Zio");
                if (upathType == null) { return -1; }
                object path = System.Activator.CreateInstance(upathType, "/UserProfiles/" + profile.fileName + ".xml");
                var open = storage.GetType().GetMethod("OpenFile", new System.Type[] { upathType, typeof(System.IO.FileMode), typeof(System.IO.FileAccess), typeof(System.IO.FileShare) });
                if (open == null) { return -1; }
                string xml;
                using (System.IO.Stream stream = (System.IO.Stream)open.Invoke(storage, new object[] { path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite }))
                using (System.IO.StreamReader sr = new System.IO.StreamReader(stream))
                {
                    xml = sr.ReadToEnd();
                }
                // The pattern needs the Skin element directly after this body's opening tag, with
                // no whitespace between them.
                var m = System.Text.RegularExpressions.Regex.Match(xml, "<BodyLoadout bodyName=\"HenryYoungNejiBody\"><Skin>(\\d+)</Skin>");
                // A readable file with no matching element counts as skin 0. Any exception,
                // including a number too large for int, gives -1.
                return m.Success ? int.Parse(m.Groups[1].Value) : 0;
            }
            catch (Exception e) { Plugin.instance.Log.LogWarning("NEJI_VOICE_MIGRATION raw skin read failed: " + e.Message); return -1; }
        }

        public static void Migrate(UserProfile profile)
        {
            if (profile == null || string.IsNullOrEmpty(profile.fileName)) { return; }
            // Each profile file name is checked against whole lines of the list, so a profile is
            // migrated at most once.
            string[] done = File.Exists(ListFile) ? File.ReadAllLines(ListFile) : new string[0];
            if (Array.IndexOf(done, profile.fileName) >= 0)
            {
                Plugin.instance.Log.LogInfo($"NEJI_VOICE_MIGRATION profile={profile.fileName} already migrated");
                return;
            }
            BodyIndex bi = BodyCatalog.FindBodyIndex("HenryYoungNejiBody");
            int voiceSlot = VoiceLoadout.SlotIndex(bi);
            // Returns without recording the profile, so migration is tried again on its next
            // sign-in.
            if (bi == BodyIndex.None || voiceSlot < 0) { return; }
            var loadout = new Loadout();
            profile.CopyLoadout(loadout);
            uint oldSkin = loadout.bodyLoadoutManager.GetSkinIndex(bi);
            int rawSaved = RawSavedSkin(profile);
            // A readable value from the file replaces the index from CopyLoadout.
            if (rawSaved >= 0) { oldSkin = (uint)rawSaved; }
            // Old skin 1 becomes Japanese, and any other index, including 0, becomes English. For
            // example, a saved skin of 1 ends as skin 0 with Voices variant 0.
            uint voice = oldSkin == 1 ? (uint)VoiceLoadout.Lang.Japanese : (uint)VoiceLoadout.Lang.English;
            loadout.bodyLoadoutManager.SetSkinIndex(bi, 0);
            loadout.bodyLoadoutManager.SetSkillVariant(bi, voiceSlot, voice);
            profile.SetLoadout(loadout);
            // The profile is recorded only after SetLoadout, so an exception before this point
            // leaves it unmigrated until the next sign-in.
            File.AppendAllText(ListFile, profile.fileName + Environment.NewLine);
            Plugin.instance.Log.LogInfo($"NEJI_VOICE_MIGRATION profile={profile.fileName} oldSkin={oldSkin} -> skin 0 + Voices {(voice == 0 ? "Japanese" : "English")}");
        }
    }
}
