// Stand-in for the game's buffs and items (BuffDef, ItemDef, Inventory, RoR2Content's built-in defs): the
// game cannot be had here. The mod checks the invincibility buffs (the stand-in gives none) and gives items
// whose counts the body's stat recalculation reads (Syringe: attack speed, Hoof: move speed).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum ItemTier { Tier1, NoTier = 5 }

    public class BuffDef : ScriptableObject { }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public ItemTier tier = ItemTier.NoTier;
    }

    /// <summary>A master's items: counts by item, read by its body's stats.</summary>
    public class Inventory : MonoBehaviour
    {
        readonly Dictionary<ItemIndex, int> counts = new Dictionary<ItemIndex, int>();
        public int GetItemCount(ItemDef item) => item ? GetItemCount(item.itemIndex) : 0;
        public int GetItemCount(ItemIndex index) => counts.TryGetValue(index, out int c) ? c : 0;
        public void GiveItem(ItemDef item, int count = 1) { if (item) GiveItem(item.itemIndex, count); }
        public void GiveItem(ItemIndex index, int count = 1)
        {
            if (index == ItemIndex.None || count <= 0) return;
            counts[index] = GetItemCount(index) + count;
            Changed();
        }
        public void RemoveItem(ItemIndex index, int count = 1)
        {
            if (index == ItemIndex.None || count <= 0) return;
            counts[index] = Mathf.Max(0, GetItemCount(index) - count);
            Changed();
        }
        public int GetTotalItemCountOfTier(ItemTier tier) => counts.Where(c => RoR2Content.Items.All.Any(i => i.itemIndex == c.Key && i.tier == tier)).Sum(c => c.Value);
        void Changed()
        {
            var m = GetComponent<CharacterMaster>();
            var b = m ? m.GetBody() : null;
            if (b) b.MarkAllStatsDirty();
        }
    }

    /// <summary>The base game's content the mod names directly.</summary>
    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef Immune = Make("Immune"), HiddenInvincibility = Make("HiddenInvincibility");
            static BuffDef Make(string name)
            {
                var b = ScriptableObject.CreateInstance<BuffDef>();
                b.name = "bd" + name;
                return b;
            }
        }

        public static class Items
        {
            public static readonly ItemDef Syringe = Make("Syringe", 0, ItemTier.Tier1), Hoof = Make("Hoof", 1, ItemTier.Tier1);
            internal static readonly ItemDef[] All = { Syringe, Hoof };
            static ItemDef Make(string name, int index, ItemTier tier)
            {
                var i = ScriptableObject.CreateInstance<ItemDef>();
                i.name = name; i.itemIndex = (ItemIndex)index; i.tier = tier;
                return i;
            }
        }
    }
}
