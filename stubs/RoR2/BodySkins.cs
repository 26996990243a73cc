// Stand-in for the game's model skins (RoR2.SkinDef, ModelSkinController): the game cannot be had here, and
// the mod builds its body's and display's skins and applies them. Applying a skin sets its renderers'
// materials and its object activations; nothing is drawn.
using System;
using UnityEngine;

namespace RoR2
{
    /// <summary>Something a profile unlocks (kept: everything is unlocked).</summary>
    public class UnlockableDef : ScriptableObject { }

    public class SkinDef : ScriptableObject
    {
        [Serializable] public struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; }
        [Serializable] public struct MeshReplacement { }
        [Serializable] public struct ProjectileGhostReplacement { }
        [Serializable] public struct MinionSkinReplacement { }

        public string nameToken = "";
        public Sprite icon;
        public UnlockableDef unlockableDef;
        public GameObject rootObject;
        public SkinDef[] baseSkins = new SkinDef[0];
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public ProjectileGhostReplacement[] projectileGhostReplacements = new ProjectileGhostReplacement[0];
        public MinionSkinReplacement[] minionSkinReplacements = new MinionSkinReplacement[0];

        /// <summary>Puts the base skins', then this skin's, materials and activations on the model.</summary>
        public void Apply(GameObject model)
        {
            foreach (var b in baseSkins) if (b) b.Apply(model);
            foreach (var r in rendererInfos) if (r.renderer) r.renderer.sharedMaterial = r.defaultMaterial;
            foreach (var a in gameObjectActivations) if (a.gameObject) a.gameObject.SetActive(a.shouldActivate);
            var characterModel = model ? model.GetComponent<CharacterModel>() : null;
            if (characterModel && rendererInfos.Length > 0) characterModel.baseRendererInfos = (CharacterModel.RendererInfo[])rendererInfos.Clone();
        }
    }

    /// <summary>A model's skins; ApplySkin puts one on.</summary>
    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public void ApplySkin(int skinIndex) { if (skinIndex >= 0 && skinIndex < skins.Length && skins[skinIndex]) skins[skinIndex].Apply(gameObject); }
    }
}
