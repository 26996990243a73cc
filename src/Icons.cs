/*
 * Reads PNG files under Visual.Assets into textures or sprites. LoadImage resizes the 2×2
 * placeholder texture to the image's real size. Each sprite covers the whole texture with a
 * centred pivot. A missing file makes File.ReadAllBytes throw.
 */
using RoR2;
using System.IO;
using UnityEngine;

namespace YoungNeji
{
    public static class Icons
    {
        public static Texture2D Texture(string name)
        {
            Texture2D tx = new Texture2D(2, 2);
            tx.LoadImage(File.ReadAllBytes(Path.Combine(Visual.Assets, name + ".png")));
            return tx;
        }
        public static Sprite LoadFile(string rel)
        {
            Texture2D tx = new Texture2D(2, 2);
            tx.LoadImage(File.ReadAllBytes(Path.Combine(Visual.Assets, rel)));
            // Only LoadFile clamps the texture edges.
            tx.wrapMode = TextureWrapMode.Clamp;
            return Sprite.Create(tx, new Rect(0, 0, tx.width, tx.height), new Vector2(.5f, .5f));
        }
        public static Sprite Load(string name)
        {
            Texture2D tx = Texture(name);
            return Sprite.Create(tx, new Rect(0, 0, tx.width, tx.height), new Vector2(.5f, .5f));
        }
    }
}
