/*
 * Lets the player pick one of twelve coat colours from an on-screen grid, stores the chosen hex on
 * a companion's networked ZDO, and later tints that companion's coat textures to match.
 * DrawPalette only changes a static selection and SaveSelected writes it to a ZDO, so the grid
 * must be used before saving. Apply reads the hex back from the ZDO, so each client repaints from
 * the same shared value, and EnsureApplied limits that work per creature. Recolouring reads the
 * source texture back, finds its most common coat colour, and shifts only similar pixels toward
 * the tint. Results are cached by texture and colour.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AllaRio.CompanionTraining
{
    internal static class CompanionCoatPalette
    {
        /// <summary>
        /// ZDO key under which the chosen swatch's six-digit hex is stored; Apply reads the same
        /// key back.
        /// </summary>
        internal const string CoatKey = "AllaRio.Companion.CoatColor";
        /// <summary>
        /// The hex is kept without its '#', and the constructor parses it once so the drawing loop
        /// can reuse Color.
        /// </summary>
        internal struct Swatch { internal string Name; internal string Hex; internal Color Color;
            internal Swatch(string name, string hex) { Name = name; Hex = hex; ColorUtility.TryParseHtmlString("#" + hex, out Color); } }
        /// <summary>
        /// DrawPalette indexes these as row * 6 + col over two rows, so the grid assumes exactly
        /// twelve entries; index 0 is the selection ResetSelection restores.
        /// </summary>
        internal static readonly Swatch[] Palette = {
            new Swatch("Naturel","FFFFFF"), new Swatch("Neige","E8EDF1"), new Swatch("Crème","D8C59D"), new Swatch("Miel","B98145"),
            new Swatch("Fauve","98572F"), new Swatch("Cuivre","8D3E28"), new Swatch("Brun","593A2B"), new Swatch("Cendre","77736F"),
            new Swatch("Ardoise","4D5660"), new Swatch("Nuit","282B30"), new Swatch("Mousse","667052"), new Swatch("Givre","9DB7C5") };
        /// <summary>
        /// Index into Palette of the swatch last clicked; it is shared by every companion and is
        /// not tied to any creature until SaveSelected writes it.
        /// </summary>
        private static int _selected;
        /// <summary>
        /// Property IDs are resolved once so the per-material loop in Apply avoids string lookups.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        /// <summary>
        /// Recoloured textures keyed by source texture instance ID plus hex, reused across
        /// creatures and calls.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> CoatTextures = new Dictionary<string, Texture2D>();

        internal static void DrawPalette()
        {
            // Centres a 432-pixel-wide box and places it 72 pixels below mid-height; e.g. on
            // 1920x1080 it starts at x = (1920 - 432) / 2 = 744, y = 540 + 72 = 612.
            Rect r = new Rect((Screen.width - 432f) * 0.5f, Screen.height * 0.5f + 72f, 432f, 126f);
            GUI.Box(r, "Couleur du pelage");
            // The layout area is inset 12 px at the sides and 27 px at the top so the buttons sit
            // below the box title.
            GUILayout.BeginArea(new Rect(r.x + 12f, r.y + 27f, r.width - 24f, r.height - 32f));
            for (int row = 0; row < 2; row++)
            {
                GUILayout.BeginHorizontal();
                for (int col = 0; col < 6; col++)
                {
                    // The button background takes the swatch colour, and the previous colour is
                    // restored right after so later IMGUI controls are not tinted.
                    int i = row * 6 + col; Color previous = GUI.backgroundColor; GUI.backgroundColor = Palette[i].Color;
                    // The selected swatch gets a check-mark prefix; a click only updates
                    // _selected.
                    if (GUILayout.Button(i == _selected ? "✓ " + Palette[i].Name : Palette[i].Name, GUILayout.Width(66f), GUILayout.Height(34f))) _selected = i;
                    GUI.backgroundColor = previous;
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndArea();
        }
        /// <summary>
        /// Clamp keeps the index inside Palette, e.g. an index of 15 would save Palette[11].
        /// </summary>
        internal static void SaveSelected(ZDO zdo) { int index = Mathf.Clamp(_selected, 0, Palette.Length - 1); zdo.Set(CoatKey, Palette[index].Hex); }
        internal static void ResetSelection() { _selected = 0; }

        private static readonly Dictionary<Character, float> NextApply = new Dictionary<Character, float>();
        /// <summary>
        /// A character is repainted at most once every two seconds of game time, with its next
        /// allowed time stored per character.
        /// </summary>
        internal static void EnsureApplied(Character character)
        {
            if (character == null) return;
            if (NextApply.TryGetValue(character, out float next) && Time.time < next) return;
            // The next time is recorded before Apply runs, so even a repaint that returns early
            // waits two seconds before another try.
            NextApply[character] = Time.time + 2f;
            Apply(character);
        }
        internal static void Apply(Character character)
        {
            // Returns without touching renderers when the character has no valid ZDO, or when no
            // coat hex is stored, leaving its default look.
            ZNetView nview = character.GetComponent<ZNetView>(); if (nview == null || !nview.IsValid() || nview.GetZDO() == null) return;
            string hex = nview.GetZDO().GetString(CoatKey); if (string.IsNullOrEmpty(hex)) return;
            // An unparsable stored hex falls back to white.
            Color tint; if (!ColorUtility.TryParseHtmlString("#" + hex, out tint)) tint = Color.white;
            // Passing true includes inactive child renderers, so parts hidden right now are tinted
            // as well.
            foreach (Renderer renderer in character.GetComponentsInChildren<Renderer>(true))
            {
                // All changes go through per-submesh property blocks rather than edits to the
                // materials themselves.
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null || !IsCoat(renderer, materials[i])) continue;
                    MaterialPropertyBlock block = new MaterialPropertyBlock();
                    // Reading the existing block first keeps any other overrides already set on
                    // this submesh.
                    renderer.GetPropertyBlock(block, i);
                    // _Color is set to white so the material's own tint does not multiply with the
                    // recoloured texture.
                    if (materials[i].HasProperty(ColorId)) block.SetColor(ColorId, Color.white);
                    Texture source = materials[i].mainTexture;
                    // The FFFFFF swatch skips recolouring, and the else branch puts the original
                    // texture back, undoing an earlier coat.
                    if (source != null && hex != "FFFFFF")
                    {
                        // The key is the source texture and the colour, so changing colour builds
                        // a new texture while creatures sharing a coat reuse the cached one.
                        string key = source.GetInstanceID() + ":" + hex;
                        // A failed recolour returns null and is not cached, so it is tried again
                        // on the next Apply.
                        if (!CoatTextures.TryGetValue(key, out Texture2D texture)) { texture = Recolor(source, tint, key); if (texture != null) CoatTextures[key] = texture; }
                        if (texture != null) block.SetTexture(MainTexId, texture);
                    }
                    else if (source != null) block.SetTexture(MainTexId, source);
                    renderer.SetPropertyBlock(block, i);
                }
            }
        }
        /// <summary>
        /// Returns a new RGBA32 copy of source with coat pixels shifted toward tint, or null if any
        /// step throws.
        /// </summary>
        private static Texture2D Recolor(Texture source, Color tint, string name)
        {
            // The active render target is saved so the finally block can restore it on every path.
            RenderTexture temporary = null; RenderTexture previous = RenderTexture.active;
            try
            {
                // The source is blitted into a temporary render texture so ReadPixels, which reads
                // the active target, can copy it into a CPU-side texture.
                temporary = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(source, temporary); RenderTexture.active = temporary;
                Texture2D coloured = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false) { name = "CompanionCoat_" + name };
                coloured.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
                Color[] pixels = coloured.GetPixels();
                // Protect the underlying eye/teeth/content and recolour only the dominant local coat.
                Color.RGBToHSV(FindDominantCoatColour(pixels), out float sourceHue, out float sourceSaturation, out float sourceValue);
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color pixel = pixels[i]; float hue, saturation, value; Color.RGBToHSV(pixel, out hue, out saturation, out value);
                    float luminance = pixel.r * 0.2126f + pixel.g * 0.7152f + pixel.b * 0.0722f;
                    // Hue wraps around at 1, so the shorter way round is used; e.g. hues 0.95 and
                    // 0.05 are 0.1 apart, not 0.9.
                    float hueDistance = Mathf.Min(Mathf.Abs(hue - sourceHue), 1f - Mathf.Abs(hue - sourceHue));
                    // Near-transparent, very dark, or bright and nearly grey pixels are never
                    // tinted; FindDominantCoatColour skips the same pixels.
                    bool content = pixel.a < 0.05f || (value < 0.10f) || (saturation < 0.13f && value > 0.58f);
                    // A pixel counts as coat only when its hue, saturation and value all fall
                    // within these windows around the dominant colour.
                    bool localCoat = hueDistance <= 0.13f && Mathf.Abs(saturation - sourceSaturation) <= 0.38f && Mathf.Abs(value - sourceValue) <= 0.48f;
                    if (content || !localCoat) continue;
                    // Preserve fur guard-hairs and shadows: palettes decide the dominant coat, not a forced flat fill.
                    float tonalScale = Mathf.Lerp(0.28f, 1.35f, Mathf.Pow(luminance, 0.55f));
                    // Alpha comes from the source pixel so cut-outs stay intact; channels are
                    // clamped because scales above 1 can go past full brightness.
                    pixels[i] = new Color(Mathf.Clamp01(tint.r * tonalScale),Mathf.Clamp01(tint.g * tonalScale),Mathf.Clamp01(tint.b * tonalScale), pixel.a);
                }
                // Apply(false, false) uploads the pixels without generating mipmaps and keeps the
                // texture readable.
                coloured.SetPixels(pixels); coloured.Apply(false, false); return coloured;
            }
            catch (Exception exception) { CompanionTrainingPlugin.Log.LogWarning("[COAT] texture recolour failed for " + source.name + ": " + exception.Message); return null; }
            finally { RenderTexture.active = previous; if (temporary != null) RenderTexture.ReleaseTemporary(temporary); }
        }
        /// <summary>
        /// Sorts qualifying pixels into 12 hue × 4 saturation × 4 value bins and returns the
        /// average colour of the fullest bin, or a fixed fallback colour when no pixel qualifies.
        /// </summary>
        private static Color FindDominantCoatColour(Color[] pixels)
        {
            const int hueBuckets = 12, saturationBuckets = 4, valueBuckets = 4, buckets = hueBuckets * saturationBuckets * valueBuckets;
            int[] counts = new int[buckets]; Color[] sums = new Color[buckets];
            foreach (Color pixel in pixels)
            {
                if (pixel.a < 0.05f) continue; float hue, saturation, value; Color.RGBToHSV(pixel, out hue, out saturation, out value);
                if (value < 0.10f || (saturation < 0.13f && value > 0.58f)) continue;
                // Min puts a value of exactly 1 into the last bin; e.g. hue 1.0 would give 12 and
                // is clamped to 11.
                int h = Mathf.Min(hueBuckets - 1, (int)(hue * hueBuckets));
                int s = Mathf.Min(saturationBuckets - 1, (int)(saturation * saturationBuckets));
                int v = Mathf.Min(valueBuckets - 1, (int)(value * valueBuckets));
                // Flattens the three bin indices into one of 192 slots; e.g. h = 3, s = 2, v = 1
                // gives (3 * 4 + 2) * 4 + 1 = 57.
                int bucket = (h * saturationBuckets + s) * valueBuckets + v;
                counts[bucket]++; sums[bucket] += pixel;
            }
            // On a tie the lower-numbered bin wins, because only a strictly larger count replaces
            // best.
            int best = 0; for (int i = 1; i < counts.Length; i++) if (counts[i] > counts[best]) best = i;
            return counts[best] > 0 ? sums[best] / counts[best] : new Color(0.35f, 0.25f, 0.20f, 1f);
        }
        /// <summary>
        /// A material counts as coat unless the lower-cased renderer or material name contains one
        /// of the listed words as a substring, e.g. "Wolf_Eyes" is excluded.
        /// </summary>
        private static bool IsCoat(Renderer renderer, Material material)
        {
            string identity = ((renderer == null ? "" : renderer.name) + " " + (material == null ? "" : material.name)).ToLowerInvariant();
            foreach (string protectedName in new[] { "eye", "eyes", "tusk", "tooth", "teeth", "fang", "horn", "claw", "nail", "mouth", "tongue" }) if (identity.Contains(protectedName)) return false;
            return true;
        }
    }
}
