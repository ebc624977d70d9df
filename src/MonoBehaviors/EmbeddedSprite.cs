/*
 * Provides sprites for card art: a cached 1x1 white square, and a loader that reads a PNG embedded
 * in the assembly, optionally turns dark strokes into a white alpha mask, crops to the visible
 * pixels and scales the result to a maximum size in world units.
 */
using System;
using System.IO;
using UnityEngine;

namespace IxraVex.MonoBehaviors;

internal static class EmbeddedSprite
{
    private static Sprite? square;

    /// <summary>
    /// Built on first use from Unity's white texture at one pixel per unit, so it is one unit
    /// square and can be tinted through the renderer color.
    /// </summary>
    internal static Sprite Square => square ??= Sprite.Create(
        Texture2D.whiteTexture, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1.0f);

    /// <summary>
    /// Throws if the resource is missing, undecodable or fully transparent, destroying the texture
    /// in the last two cases.
    /// </summary>
    internal static Sprite Load(string name, float maxWidth, int backgroundCutoff = 205,
        float maxHeight = float.PositiveInfinity, bool preserveColor = false)
    {
        using var source = typeof(EmbeddedSprite).Assembly.GetManifestResourceStream($"IxraVex.Art.{name}.png")
            ?? throw new InvalidOperationException($"Missing sprite {name}.");
        using var destination = new MemoryStream();
        source.CopyTo(destination);

        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
        {
            name = name,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };

        if (!texture.LoadImage(destination.ToArray()))
        {
            UnityEngine.Object.Destroy(texture);
            throw new InvalidOperationException($"Could not load sprite {name}.");
        }

        var pixels = texture.GetPixels32();
        var width = texture.width;
        var height = texture.height;
        var left = int.MaxValue;
        var bottom = int.MaxValue;
        var right = -1;
        var top = -1;

        for (var i = 0; i < pixels.Length; i++)
        {
            var alpha = pixels[i].a;
            if (!preserveColor)
            {
                // Alpha falls linearly from 255 at red 0 to 0 at the cutoff; with the default 205,
                // red 100 gives 105*255/205 = 130, and anything brighter than 205 becomes
                // transparent. Every pixel is made white so the sprite can be tinted.
                alpha = (byte)Math.Max(0, (backgroundCutoff - pixels[i].r) * 255 / backgroundCutoff);
                pixels[i] = new Color32(255, 255, 255, alpha);
            }
            if (alpha == 0)
                continue;

            var x = i % texture.width;
            var y = i / texture.width;
            left = Math.Min(left, x);
            bottom = Math.Min(bottom, y);
            right = Math.Max(right, x);
            top = Math.Max(top, y);
        }

        // right stays -1 when no pixel had nonzero alpha.
        if (right < left)
        {
            UnityEngine.Object.Destroy(texture);
            throw new InvalidOperationException($"Sprite {name} has no visible silhouette.");
        }

        if (!preserveColor)
            texture.SetPixels32(pixels);
        // Rebuilds mipmaps and releases the CPU-side pixel copy, so the texture is no longer
        // readable afterwards.
        texture.Apply(true, true);
        var measuredWidth = (float)(right - left + 1);
        var measuredHeight = (float)(top - bottom + 1);
        // Pixels per unit is chosen so the cropped sprite fits both limits: a 400x200 crop with
        // maxWidth 2 gets 200 px per unit, giving 2 by 1 units; an infinite maxHeight contributes
        // 0.
        var scale = Mathf.Max(measuredWidth / maxWidth, measuredHeight / maxHeight);

        return Sprite.Create(texture, new Rect(left, bottom, measuredWidth, measuredHeight),
            new Vector2(0.5f, 0.5f), scale);
    }
}
