/*
 * After Game.Start, the survivor is found in the catalog by its cached name and checked against
 * the language tokens, the body catalog, the four skill slots with their state types, the voice
 * family and its registration, the passive, and the config file on disk. The body prefab must
 * resolve to the same index by name and by object. The voice variants must keep the order Japanese
 * then English.
 */
using System.IO;
using System.Linq;
using RoR2;
using RoR2.ContentManagement;
using Xunit;

namespace YoungNeji.Tests;

public class StartTests
{
    [Fact]
    public void TheGameRegistersTheSurvivorItsSkillsVoicesAndTokens()
    {
        Game.Start();
        var survivor = SurvivorCatalog.orderedSurvivorDefs.Single(s => s.cachedName == "YoungNeji");
        Assert.Equal("Young Neji Hyuga", Language.GetString(survivor.displayNameToken));
        Assert.Equal("HenryYoungNejiBody", survivor.bodyPrefab.name);
        Assert.Equal(BodyCatalog.FindBodyIndex("HenryYoungNejiBody"), BodyCatalog.FindBodyIndex(survivor.bodyPrefab));
        var l = survivor.bodyPrefab.GetComponent<SkillLocator>();
        // The slots are read in primary, secondary, utility, special order.
        Assert.Equal(new[] { "Gentle Fist: Chakra Points", "Eight Trigrams: Palm Rotation", "Substitution Jutsu", "Eight Trigrams: 64 Palms" },
            new[] { l.primary, l.secondary, l.utility, l.special }.Select(s => Language.GetString(s.skillDef.skillNameToken)));
        Assert.Equal(new[] { typeof(GentleFist), typeof(Rotation), typeof(Substitution), typeof(SixtyFourPalms) },
            new[] { l.primary, l.secondary, l.utility, l.special }.Select(s => s.skillDef.activationState.stateType));
        var voices = survivor.bodyPrefab.GetComponents<GenericSkill>().Single(s => s.skillName == "VoiceLoadout");
        Assert.Equal(new[] { "Japanese", "English" }, voices.skillFamily.variants.Select(v => Language.GetString(v.skillDef.skillNameToken)));
        Assert.Contains(voices.skillFamily, SkillCatalog.allSkillFamilies);
        Assert.Equal("Byakugan", Language.GetString(l.passiveSkill.skillNameToken));
        // Starting the plug-in writes its settings file under its id.
        Assert.True(File.Exists(Path.Combine(Game.ConfigFolder, Plugin.Id + ".cfg")));
    }
}
