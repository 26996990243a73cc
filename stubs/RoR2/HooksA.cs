// Stand-in for the game's hook assembly (On.*) for the bodies and combat: each event keeps the handlers
// added to it (HookList, Hooks.cs), and the stand-in's method runs through them, so a hook the mod or R2API
// installs takes effect when the method is called.
namespace On.RoR2
{
    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        static readonly HookList<hook_TakeDamage> takeDamage = new HookList<hook_TakeDamage>();
        /// <summary>
        /// Adding a handler here only stores it in the list, unlike the game's hook assembly, which
        /// detours the method itself; the handler runs only when a call is built through the
        /// matching chain method, as the motor's PreMove and the golem laser's OnEnter do with
        /// PreMoveChain and OnEnterChain.
        /// </summary>
        public static event hook_TakeDamage TakeDamage { add => takeDamage.Add(value); remove => takeDamage.Remove(value); }
        internal static orig_TakeDamage TakeDamageChain(orig_TakeDamage orig) => takeDamage.Chain(orig, (h, o) => (s, d) => h(o, s, d));
    }

    public static class BulletAttack
    {
        public delegate void orig_Fire(global::RoR2.BulletAttack self);
        public delegate void hook_Fire(orig_Fire orig, global::RoR2.BulletAttack self);
        static readonly HookList<hook_Fire> fire = new HookList<hook_Fire>();
        public static event hook_Fire Fire { add => fire.Add(value); remove => fire.Remove(value); }
        internal static orig_Fire FireChain(orig_Fire orig) => fire.Chain(orig, (h, o) => s => h(o, s));

        public delegate bool orig_ProcessHit(global::RoR2.BulletAttack self, ref global::RoR2.BulletAttack.BulletHit bulletHit);
        public delegate bool hook_ProcessHit(orig_ProcessHit orig, global::RoR2.BulletAttack self, ref global::RoR2.BulletAttack.BulletHit bulletHit);
        static readonly HookList<hook_ProcessHit> processHit = new HookList<hook_ProcessHit>();
        public static event hook_ProcessHit ProcessHit { add => processHit.Add(value); remove => processHit.Remove(value); }
        internal static orig_ProcessHit ProcessHitChain(orig_ProcessHit orig) =>
            processHit.Chain(orig, (h, o) => (global::RoR2.BulletAttack s, ref global::RoR2.BulletAttack.BulletHit b) => h(o, s, ref b));
    }

    public static class CharacterMotor
    {
        public delegate void orig_PreMove(global::RoR2.CharacterMotor self, float deltaTime);
        public delegate void hook_PreMove(orig_PreMove orig, global::RoR2.CharacterMotor self, float deltaTime);
        static readonly HookList<hook_PreMove> preMove = new HookList<hook_PreMove>();
        public static event hook_PreMove PreMove { add => preMove.Add(value); remove => preMove.Remove(value); }
        internal static orig_PreMove PreMoveChain(orig_PreMove orig) => preMove.Chain(orig, (h, o) => (s, d) => h(o, s, d));
    }

    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        static readonly HookList<hook_RecalculateStats> recalculateStats = new HookList<hook_RecalculateStats>();
        public static event hook_RecalculateStats RecalculateStats { add => recalculateStats.Add(value); remove => recalculateStats.Remove(value); }
        internal static orig_RecalculateStats RecalculateStatsChain(orig_RecalculateStats orig) => recalculateStats.Chain(orig, (h, o) => s => h(o, s));
    }
}

namespace On.EntityStates.GolemMonster
{
    public static class FireLaser
    {
        public delegate void orig_OnEnter(global::EntityStates.GolemMonster.FireLaser self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.GolemMonster.FireLaser self);
        static readonly HookList<hook_OnEnter> onEnter = new HookList<hook_OnEnter>();
        public static event hook_OnEnter OnEnter { add => onEnter.Add(value); remove => onEnter.Remove(value); }
        internal static orig_OnEnter OnEnterChain(orig_OnEnter orig) => onEnter.Chain(orig, (h, o) => s => h(o, s));
    }
}
