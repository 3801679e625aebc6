/*
 * Lazily builds one texture and one sprite from the PNG embedded in this assembly, for inventory
 * and shop UI. Reading either property runs Build once, and Build fills both fields together.
 */
using System.IO;
using System.Reflection;
using UnityEngine;

namespace EVTAVIA.HealerDrone
{
    /// <summary>Loads embedded icon.png into a UI Sprite (for inventory/shop).</summary>
    internal static class EvtaviaIcon
    {
        /// <summary>
        /// Unity's overloaded null check also treats a destroyed sprite or texture as null, so the
        /// next read rebuilds both.
        /// </summary>
        private static Sprite _sprite;
        private static Texture2D _tex;

        internal static Sprite Sprite
        {
            get
            {
                if (_sprite == null) Build();
                return _sprite;
            }
        }

        internal static Texture2D Texture
        {
            get
            {
                if (_tex == null) Build();
                return _tex;
            }
        }

        private static void Build()
        {
            // The 2x2 size is only a starting value, since LoadImage resizes the texture to the
            // PNG's dimensions; no mipmaps are made.
            _tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            _tex.filterMode = FilterMode.Bilinear;
            _tex.wrapMode = TextureWrapMode.Clamp;
            var asm = Assembly.GetExecutingAssembly();
            byte[] bytes = null;
            // A missing resource gives a null stream and leaves bytes null.
            using (var stream = asm.GetManifestResourceStream("EVTAVIA.icon.png"))
            {
                if (stream != null)
                {
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        bytes = ms.ToArray();
                    }
                }
            }
            // With no bytes the texture stays at its initial 2x2 and the sprite is still created,
            // so callers always get a non-null sprite.
            if (bytes != null && bytes.Length > 0)
                ImageConversion.LoadImage(_tex, bytes, false);
            _tex.name = "EVTAVIA Icon";
            // The rect covers the whole texture with a centre pivot at 100 pixels per unit, so a
            // 64x64 image gives a sprite 0.64 units square.
            _sprite = Sprite.Create(_tex, new Rect(0, 0, _tex.width, _tex.height), new Vector2(0.5f, 0.5f), 100f);
            _sprite.name = "EVTAVIA Icon";
        }
    }
}
