/*
 * Binds every player-adjustable value to the BepInEx config file, grouped by section, and keeps
 * each entry in a static field that other code reads through .Value. Bind writes the default only
 * when the key is new. Otherwise it returns the value already saved, so edited files override
 * these numbers. Init must run before anything reads an entry, and Plugin.Awake calls it first.
 * The three cooldowns are read once, when the skill defs are built.
 */
using BepInEx.Configuration;

namespace YoungNeji
{
    public static class Tuning
    {
        public static ConfigEntry<float> WallSpeed, WallMinimumAngle;
        public static ConfigEntry<float>[] Primary;
        public static ConfigEntry<float> PrimaryReach, PrimaryProc;
        public static ConfigEntry<int> StackCap;
        public static ConfigEntry<float> StackDuration, StackBonus, Awareness;
        public static ConfigEntry<float> RotationDuration, RotationRadius, RotationDamage, RotationInterval, RotationCooldown;
        public static ConfigEntry<float> SubDistance, SubCooldown;
        public static ConfigEntry<float> PalmsInnerRadius, PalmsRadius, PalmsHeight, PalmsLowerTolerance, PalmsDuration, PalmsDamage, PalmsProc, PalmsCooldown;
        public static void Init(ConfigFile c)
        {
            WallSpeed = c.Bind("Traversal", "WallSpeed", 9f, "Base wall travel speed, scaled by movement speed.");
            WallMinimumAngle = c.Bind("Traversal", "MinimumWallTravelAngle", -12f, "Downward travel cutoff in degrees on upright walls.");
            // The array has a fixed length of five, one entry per primary hit, so readers must
            // index it 0 to 4.
            Primary = new ConfigEntry<float>[5];
            // The defaults are written per mille and divided by 1000. 2550 becomes 2.55 for hits 1
            // and 2, 3187.5 becomes 3.1875 for hits 3 and 4, and 5100 becomes 5.1 for hit 5. The
            // keys run from Hit1Damage to Hit5Damage.
            for (int i = 0; i < 5; i++) Primary[i] = c.Bind("Gentle Fist", "Hit" + (i + 1) + "Damage", new[] { 2550f, 2550, 3187.5f, 3187.5f, 5100 }[i] / 1000f, "Provisional body-damage coefficient.");
            PrimaryReach = c.Bind("Gentle Fist", "Reach", 2.5f, "Metres, forward melee.");
            PrimaryProc = c.Bind("Gentle Fist", "ProcCoefficient", .7f, "Per victim per strike.");
            // StackCap is the only integer entry, so readers get an int rather than a float.
            StackCap = c.Bind("Byakugan", "StackCap", 8, "Personal per-enemy cap.");
            StackDuration = c.Bind("Byakugan", "StackDuration", 6f, "Seconds refreshed by direct primary hit.");
            StackBonus = c.Bind("Byakugan", "BonusPerStack", .05f, "Additional Rotation and barrage damage per stored point.");
            Awareness = c.Bind("Byakugan", "AwarenessRange", 60f, "Level-one local awareness range; gains 2.5 metres per character level.");
            RotationDuration = c.Bind("Rotation", "MaximumHold", 4f, "Seconds.");
            RotationRadius = c.Bind("Rotation", "Radius", 4f, "Metres.");
            RotationDamage = c.Bind("Rotation", "DamagePerPulse", 3.25f, "Body damage; provisional.");
            RotationInterval = c.Bind("Rotation", "PulseInterval", .25f, "Seconds, independent of attack speed.");
            // RotationCooldown, SubCooldown and PalmsCooldown feed baseRechargeInterval in
            // Plugin.Build.
            RotationCooldown = c.Bind("Rotation", "Cooldown", 8f, "Seconds after release.");
            SubDistance = c.Bind("Substitution", "Distance", 24f, "Maximum travel, metres.");
            SubCooldown = c.Bind("Substitution", "Cooldown", 6f, "Seconds.");
            PalmsInnerRadius = c.Bind("64 Palms", "ActivationRadius", 8f, "At least one reachable enemy inside the inner horizontal cylinder. Not rechecked after activation.");
            PalmsRadius = c.Bind("64 Palms", "TargetRadius", 22.5f, "Fixed world-space field horizontal radius, metres.");
            PalmsHeight = c.Bind("64 Palms", "CylinderHeight", 30f, "Vertical reach above activation core, minimum 15 metres. Diagram grounding is independent.");
            PalmsLowerTolerance = c.Bind("64 Palms", "LowerTolerance", 20f, "Vertical reach below activation core, minimum 20 metres.");
            PalmsDuration = c.Bind("64 Palms", "Duration", 5.5f, "Legacy authored duration setting; RC02 uses the fixed language timeline, independent of attack speed.");
            PalmsDamage = c.Bind("64 Palms", "DamagePerStrike", 1.875f, "Exactly 64 palms maximum. Final palm also damages collateral enemies once within 6 metres, excluding its direct victim.");
            PalmsProc = c.Bind("64 Palms", "ProcCoefficient", .1f, "Per scheduled strike.");
            PalmsCooldown = c.Bind("64 Palms", "Cooldown", 18f, "Seconds.");
        }
    }
}
