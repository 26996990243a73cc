/*
 * Gives the model two skins, one per voice option, and installs them as its skin list. The two
 * differ only in name, language token and icon. Both reuse the model's base renderer infos and
 * carry no mesh, object or ghost replacements. The chosen skin index is what Feedback.Voice later
 * sends to clients. Icons are read from PNG files under Visual.Assets.
 */
using System;
using System.IO;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace YoungNeji
{
    public static class DefaultAppearance
    {
        public static void Build(GameObject model)
        {
            var skins = new[] { "HenryYoungNejiVoiceSkin0", "HenryYoungNejiVoiceSkin1" };
            var tokens = new[] { "HENRY_NEJI_ENGLISH", "HENRY_NEJI_JAPANESE" };
            var labels = new[] { "Young Neji - English Voice", "Young Neji - Japanese Voice" };
            var files = new[] { "Voice-EN.png", "Voice-JP.png" };
            var defs = new SkinDef[2];
            for (int i = 0; i < 2; i++)
            {
                var def = ScriptableObject.CreateInstance<SkinDef>();
                def.name = skins[i];
                def.nameToken = tokens[i];
                R2API.LanguageAPI.Add(tokens[i], labels[i]);
                // LoadImage resizes the texture to the PNG's dimensions, so the sprite rectangle
                // below uses the real size.
                var icon = new Texture2D(2, 2);
                ImageConversion.LoadImage(icon, File.ReadAllBytes(Path.Combine(Visual.Assets, "Icons", files[i])));
                def.icon = Sprite.Create(icon, new Rect(0f, 0f, icon.width, icon.height), new Vector2(.5f, .5f));
                def.rootObject = model;
                def.baseSkins = Array.Empty<SkinDef>();
                def.rendererInfos = model.GetComponent<CharacterModel>().baseRendererInfos;
                def.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                def.meshReplacements = Array.Empty<SkinDef.MeshReplacement>();
                def.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                def.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                // Fill the SkinDefParams cache when the game version has one.
                var paramsType = typeof(SkinDef).Assembly.GetType("RoR2.SkinDefParams");
                // Reflection avoids a compile-time reference, and FromSkinDef is searched among
                // both public and non-public static methods.
                var fromSkinDef = paramsType?.GetMethod("FromSkinDef", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (fromSkinDef != null)
                    typeof(SkinDef).GetField("skinDefParams").SetValue(def, fromSkinDef.Invoke(null, new object[] { def }));
                defs[i] = def;
            }
            var controller = model.GetComponent<ModelSkinController>() ?? model.AddComponent<ModelSkinController>();
            controller.skins = defs;
        }
    }
}
