// Stand-in for the game's character-select loadout panel (RoR2.UI.LoadoutPanelController and its rows,
// LanguageTextMeshController), which no registry serves. Nothing is drawn: Rebuild builds, through the On.*
// hook chains of Rebuild, Row.FromSkin and Row.FromSkillSlot, one row per shown skill slot and one for the
// skins of the displayed body. A row is a panel object under the panel (its sibling order is the row order
// on screen) with a title text and the name tokens of its choices, as plain data a host can print.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2.UI
{
    /// <summary>A text that shows the language string of its token.</summary>
    public class LanguageTextMeshController : MonoBehaviour
    {
        public string token;
        public string text => Language.GetString(token);
    }

    public class LoadoutPanelController : MonoBehaviour
    {
        public struct DisplayData
        {
            public BodyIndex bodyIndex;
        }

        /// <summary>The body whose loadout the panel shows; Rebuild reads it.</summary>
        public DisplayData currentDisplayData = new DisplayData { bodyIndex = BodyIndex.None };
        public readonly List<Row> rows = new List<Row>();

        public void Rebuild() => On.RoR2.UI.LoadoutPanelController.RebuildChain(s => s.RebuildOrig())(this);

        void RebuildOrig()
        {
            foreach (var row in rows) if (row.rowPanelTransform) DestroyImmediate(row.rowPanelTransform.gameObject);
            rows.Clear();
            var bodyIndex = currentDisplayData.bodyIndex;
            if (!BodyCatalog.GetBodyPrefab(bodyIndex)) return;
            var slots = BodyCatalog.GetBodyPrefabSkillSlots(bodyIndex);
            for (int i = 0; i < slots.Length; i++)
                if (slots[i] && slots[i].skillFamily && !slots[i].hideInCharacterSelect) rows.Add(Row.FromSkillSlot(this, bodyIndex, i, slots[i]));
            var skinRow = Row.FromSkin(this, bodyIndex);
            if (skinRow != null) rows.Add(skinRow);
        }

        public class Row
        {
            public Transform rowPanelTransform;
            /// <summary>The row's title text.</summary>
            public LanguageTextMeshController title;
            /// <summary>The name token of each choice, in order.</summary>
            public readonly List<string> choiceTokens = new List<string>();

            Row(LoadoutPanelController owner, string titleToken)
            {
                rowPanelTransform = new GameObject("Row").transform;
                rowPanelTransform.SetParent(owner.transform, false);
                title = new GameObject("Title").AddComponent<LanguageTextMeshController>();
                title.transform.SetParent(rowPanelTransform, false);
                title.token = titleToken;
            }

            /// <summary>The body's skins; none when its model has no skins.</summary>
            public static Row FromSkin(LoadoutPanelController owner, BodyIndex bodyIndex) =>
                On.RoR2.UI.LoadoutPanelController.Row.FromSkinChain(FromSkinOrig)(owner, bodyIndex);

            static Row FromSkinOrig(LoadoutPanelController owner, BodyIndex bodyIndex)
            {
                var prefab = BodyCatalog.GetBodyPrefab(bodyIndex);
                var model = prefab ? prefab.GetComponent<ModelLocator>()?.modelTransform : null;
                var skins = model ? model.GetComponent<ModelSkinController>() : null;
                if (!skins || skins.skins == null || skins.skins.Length == 0) return null;
                var row = new Row(owner, "LOADOUT_SKIN");
                row.choiceTokens.AddRange(skins.skins.Select(s => s ? s.nameToken : ""));
                return row;
            }

            /// <summary>The variants of one skill slot; the title names the slot's place in the skill locator.</summary>
            public static Row FromSkillSlot(LoadoutPanelController owner, BodyIndex bodyIndex, int skillSlotIndex, GenericSkill skillSlot) =>
                On.RoR2.UI.LoadoutPanelController.Row.FromSkillSlotChain(FromSkillSlotOrig)(owner, bodyIndex, skillSlotIndex, skillSlot);

            static Row FromSkillSlotOrig(LoadoutPanelController owner, BodyIndex bodyIndex, int skillSlotIndex, GenericSkill skillSlot)
            {
                var locator = skillSlot.GetComponent<SkillLocator>();
                string title = !locator ? "LOADOUT_SKILL_MISC" : skillSlot == locator.primary ? "LOADOUT_SKILL_PRIMARY"
                    : skillSlot == locator.secondary ? "LOADOUT_SKILL_SECONDARY" : skillSlot == locator.utility ? "LOADOUT_SKILL_UTILITY"
                    : skillSlot == locator.special ? "LOADOUT_SKILL_SPECIAL" : "LOADOUT_SKILL_MISC";
                var row = new Row(owner, title);
                if (skillSlot.skillFamily) row.choiceTokens.AddRange(skillSlot.skillFamily.variants.Select(v => v.skillDef ? v.skillDef.skillNameToken : ""));
                return row;
            }
        }
    }
}
