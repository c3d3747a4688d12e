/*
 * Xunit tests for companion coat colour and body scale. They read the texture a companion's
 * renderer shows through its per-slot material property block and compare its pixels with the
 * shared material's texture. They also recreate a companion from its saved ZDO to check that the
 * coat and scale return. Finally, they check localScale and the compensated capsule collider
 * against per-species and robustness values.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CompanionTraining.Tests;

public sealed class CoatAndSizeTests : WorldTest
{
    /// <summary>
    /// Reads the renderer's property block rather than its material, so null means no _MainTex
    /// override was set for that slot.
    /// </summary>
    private static Texture Shown(Character c, int slot)
    {
        var block = new MaterialPropertyBlock();
        c.GetComponentInChildren<Renderer>().GetPropertyBlock(block, slot);
        return block.GetTexture(Shader.PropertyToID("_MainTex"));
    }

    [Fact]
    public void TheChosenColourRecoloursOnlyTheDominantCoat()
    {
        Character wolf = Companion(colour: "Nuit");
        Assert.Equal("282B30", Zdo(wolf).GetString("AllaRio.Companion.CoatColor"));
        Material[] materials = wolf.GetComponentInChildren<Renderer>().sharedMaterials;
        Color[] before = ((Texture2D)materials[0].mainTexture).GetPixels();
        Color[] after = ((Texture2D)Shown(wolf, 0)).GetPixels();
        Assert.Null(Shown(wolf, 1));

        // Only the hue of pixel 100 is compared, to two decimals, with the hue of the stored
        // 282B30. That pixel's red must also fall below 60% of its original, while pixels 0 and
        // 255 must stay exactly as they were.
        Color.RGBToHSV(after[100], out float hue, out float saturation, out _);
        Color.RGBToHSV(new Color(0x28 / 255f, 0x2B / 255f, 0x30 / 255f), out float tintHue, out _, out _);
        Assert.Equal(tintHue, hue, 2);
        Assert.True(after[100].r < before[100].r * 0.6f);
        Assert.Equal(before[0], after[0]);
        Assert.Equal(before[255], after[255]);
    }

    [Fact]
    public void NaturalKeepsTheOriginalTextureAndALoadedCompanionGetsItsCoatAgain()
    {
        Character wolf = Companion(colour: "Naturel");
        // With Naturel, the shown texture must be the very same object as the shared material's
        // texture, not a recoloured copy.
        Assert.Same(wolf.GetComponentInChildren<Renderer>().sharedMaterials[0].mainTexture, Shown(wolf, 0));

        Character dark = Companion("Skoll", colour: "Nuit", position: new Vector3(-2f, 0f, 0f));
        ZDO zdo = Zdo(dark);
        Texture coat = Shown(dark, 0);
        // After destroying the dark companion and recreating it from its ZDO, one frame must give
        // it a texture distinct from its material's and identical to the first coat instance, with
        // its 1.1 scale restored.
        Object.Destroy(dark.gameObject);
        Character loaded = ZNetScene.instance.CreateObject(zdo).GetComponent<Character>();
        Engine.RunFrame();
        Assert.NotNull(Shown(loaded, 0));
        Assert.NotSame(loaded.GetComponentInChildren<Renderer>().sharedMaterials[0].mainTexture, Shown(loaded, 0));
        Assert.Same(coat, Shown(loaded, 0));
        Assert.Equal(1.1f, loaded.transform.localScale.x, 3);
    }

    [Fact]
    public void ScaleGrowsBySpeciesAndRobustnessWithTheColliderCompensated()
    {
        Assert.Equal(1.03f, Companion("Bjorn", "Lox").transform.localScale.y, 3);
        Assert.Equal(1.08f, Companion("Ask", "Asksvin", new Vector3(-3f, 0f, 0f)).transform.localScale.y, 3);
        Character wolf = Companion("Fenrir", "Wolf", new Vector3(0f, 0f, 3f));
        var capsule = wolf.GetComponent<CapsuleCollider>();
        Assert.Equal(1.1f, wolf.transform.localScale.x, 3);
        // The capsule is divided by the scale so its world size stays put: radius 0.6 / 1.1 ≈
        // 0.545, height 1.2 / 1.1 ≈ 1.091, and centre y equal to the radius.
        Assert.Equal(0.6f / 1.1f, capsule.radius, 3);
        Assert.Equal(1.2f / 1.1f, capsule.height, 3);
        Assert.Equal(0.6f / 1.1f, capsule.center.y, 3);

        // Writing RobustSkill 50 into the ZDO and running two half-second batches of frames must
        // grow the wolf to 1.15 and shrink the radius to 0.6 / 1.15 ≈ 0.522.
        Zdo(wolf).Set("AllaRio.Companion.RobustSkill", 50f);
        Frames(0.5f);
        Frames(0.5f);
        Assert.Equal(1.15f, wolf.transform.localScale.z, 3);
        Assert.Equal(0.6f / 1.15f, capsule.radius, 3);
    }
}
