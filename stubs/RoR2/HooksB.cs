// Stand-in for the game's hook assembly (namespaces On.*), for the player controller and the loadout panel:
// each event keeps the handlers the mod adds, and the stand-in's method runs through them (see Hooks.cs).
namespace On.RoR2
{
    public static class PlayerCharacterMasterController
    {
        public delegate void orig_Update(global::RoR2.PlayerCharacterMasterController self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.PlayerCharacterMasterController self);
        static readonly HookList<hook_Update> update = new HookList<hook_Update>();
        /// <summary>
        /// Adding a handler only stores it, unlike the game's hook assembly, which detours the
        /// method for every caller; here it runs only when a call goes through UpdateChain or one
        /// of the other chain methods.
        /// </summary>
        public static event hook_Update Update { add => update.Add(value); remove => update.Remove(value); }
        internal static orig_Update UpdateChain(orig_Update orig) => update.Chain(orig, (h, o) => s => h(o, s));

        public delegate void orig_FixedUpdate(global::RoR2.PlayerCharacterMasterController self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.PlayerCharacterMasterController self);
        static readonly HookList<hook_FixedUpdate> fixedUpdate = new HookList<hook_FixedUpdate>();
        public static event hook_FixedUpdate FixedUpdate { add => fixedUpdate.Add(value); remove => fixedUpdate.Remove(value); }
        internal static orig_FixedUpdate FixedUpdateChain(orig_FixedUpdate orig) => fixedUpdate.Chain(orig, (h, o) => s => h(o, s));
    }
}

namespace On.RoR2.UI
{
    public static class LoadoutPanelController
    {
        public delegate void orig_Rebuild(global::RoR2.UI.LoadoutPanelController self);
        public delegate void hook_Rebuild(orig_Rebuild orig, global::RoR2.UI.LoadoutPanelController self);
        static readonly HookList<hook_Rebuild> rebuild = new HookList<hook_Rebuild>();
        public static event hook_Rebuild Rebuild { add => rebuild.Add(value); remove => rebuild.Remove(value); }
        internal static orig_Rebuild RebuildChain(orig_Rebuild orig) => rebuild.Chain(orig, (h, o) => s => h(o, s));

        public static class Row
        {
            public delegate global::RoR2.UI.LoadoutPanelController.Row orig_FromSkin(global::RoR2.UI.LoadoutPanelController owner, global::RoR2.BodyIndex bodyIndex);
            public delegate global::RoR2.UI.LoadoutPanelController.Row hook_FromSkin(orig_FromSkin orig, global::RoR2.UI.LoadoutPanelController owner, global::RoR2.BodyIndex bodyIndex);
            static readonly HookList<hook_FromSkin> fromSkin = new HookList<hook_FromSkin>();
            public static event hook_FromSkin FromSkin { add => fromSkin.Add(value); remove => fromSkin.Remove(value); }
            internal static orig_FromSkin FromSkinChain(orig_FromSkin orig) => fromSkin.Chain(orig, (h, o) => (w, b) => h(o, w, b));

            public delegate global::RoR2.UI.LoadoutPanelController.Row orig_FromSkillSlot(global::RoR2.UI.LoadoutPanelController owner, global::RoR2.BodyIndex bodyIndex, int skillSlotIndex, global::RoR2.GenericSkill skillSlot);
            public delegate global::RoR2.UI.LoadoutPanelController.Row hook_FromSkillSlot(orig_FromSkillSlot orig, global::RoR2.UI.LoadoutPanelController owner, global::RoR2.BodyIndex bodyIndex, int skillSlotIndex, global::RoR2.GenericSkill skillSlot);
            static readonly HookList<hook_FromSkillSlot> fromSkillSlot = new HookList<hook_FromSkillSlot>();
            public static event hook_FromSkillSlot FromSkillSlot { add => fromSkillSlot.Add(value); remove => fromSkillSlot.Remove(value); }
            internal static orig_FromSkillSlot FromSkillSlotChain(orig_FromSkillSlot orig) => fromSkillSlot.Chain(orig, (h, o) => (w, b, i, s) => h(o, w, b, i, s));
        }
    }
}
