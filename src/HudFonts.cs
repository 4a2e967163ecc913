/*
 * Wraps a Unity Font in a dynamic TextMeshPro SDF asset with 110-point sampling, 12-pixel padding
 * and a 2048 atlas, and sets sharpness to 0.45 when the shader exposes it.
 */
using TMPro;
using UnityEngine;

namespace MeldeMex
{
    public static class HudFonts
    {
        public static TMP_FontAsset Create(Font source)
        {
            var font = TMP_FontAsset.CreateFontAsset(source, 110, 12,
                UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 2048, 2048,
                AtlasPopulationMode.Dynamic, true);
            var material = font.material;
            if (material && material.HasProperty("_Sharpness")) material.SetFloat("_Sharpness", .45f);
            return font;
        }
    }
}
