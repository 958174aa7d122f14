using System;
using System.Collections.Concurrent;
using System.IO;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;

namespace MelleVo.UI.Services;

/// <summary>
/// Baked luminance plates for chrome imagery: a fixed per-pixel tone map
/// (colour channels are rebuilt from the scaled luminance around neutral
/// while alpha stays untouched), so an emblem carries its <em>own</em>
/// apparent light level instead of inheriting the chrome's.
/// <list type="bullet">
/// <item><c>Silver</c> — emblem contrast style: luminance deviation ×1.22,
/// +6% lift, magnesium tint (R 96.5 / G 99.5 / B 107%).</item>
/// <item><c>Pearl</c> — flat-paint style: luminance deviation ×0.72, +40%
/// lift and a near-neutral tint (R 100 / G 99.8 / B 100.6%).</item>
/// </list>
/// Plates are baked once per distinct asset+parameter set.
/// </summary>
public static class ChromeImagery
{
    private const float LumR = 0.2126f, LumG = 0.7152f, LumB = 0.0722f;

    private static readonly ConcurrentDictionary<string, Bitmap?> _cache = new();

    /// <summary>Magnesium-emblem contrast plate (alpha preserved).</summary>
    public static Bitmap? Silver(string assetUri, float contrast = 1.22f, float lift = 0.06f)
        => Plate(assetUri, contrast, lift, 0.965f, 0.995f, 1.070f);

    /// <summary>Pearl flat-paint plate (alpha preserved).</summary>
    public static Bitmap? Pearl(string assetUri, float contrast = 0.72f, float lift = 0.40f)
        => Plate(assetUri, contrast, lift, 1f, 0.998f, 1.006f);

    private static Bitmap? Plate(string assetUri, float contrast, float lift, float tintR, float tintG, float tintB)
    {
        // The key includes every tone parameter, so one asset baked with different contrast or
        // lift gets its own cache entry.
        var key = $"{assetUri}|{contrast}|{lift}|{tintR}|{tintG}|{tintB}";
        // A failed decode or load is never stored, so it is retried on each call rather than
        // cached as null.
        if (_cache.TryGetValue(key, out var cached)) return cached;

        try
        {
            using var stream = AssetLoader.Open(new Uri(assetUri));
            using var src = SKBitmap.Decode(stream);
            if (src is null)
                return null;

            // Unpremultiplied output so the colour matrix acts on straight colour values; alpha is
            // passed through unchanged by the last matrix row.
            using var dst = new SKBitmap(src.Width, src.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            using (var canvas = new SKCanvas(dst))
            using (var paint = new SKPaint())
            {
                // Clearing to transparent keeps pixels the source does not cover at zero alpha.
                canvas.Clear(SKColors.Transparent);
                paint.ColorFilter = SKColorFilter.CreateColorMatrix(
                    ToneMatrix(contrast, lift, tintR, tintG, tintB));
                paint.FilterQuality = SKFilterQuality.High;
                canvas.DrawBitmap(src, 0, 0, paint);
            }

            using var image = SKImage.FromBitmap(dst);
            // The plate is round-tripped through PNG because an Avalonia Bitmap is built from an
            // encoded stream here; quality 100 is ignored by lossless PNG.
            using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
            using var ms = encoded.AsStream();
            var bitmap = new Bitmap(ms);
            // Concurrent callers may bake the same key twice; the last write wins and both results
            // are usable.
            _cache[key] = bitmap;
            return bitmap;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CHROME] Could not plate '{assetUri}': {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Luminance tone map. Row i is channel i's new value from [R,G,B,A,1]
    /// inputs: <c>out = (contrast·L + offset)·tint</c> with L the Rec. 709
    /// luminance, alpha passthrough. With offset = 0.5 − 0.5·contrast + lift,
    /// neutral 128 maps to 128 + 255·lift before the tint.
    /// </summary>
    private static float[] ToneMatrix(float contrast, float lift, float tintR, float tintG, float tintB)
    {
        // Centres contrast on 0.5: for Silver, 0.5 − 0.61 + 0.06 = −0.05, so mid-grey 0.5 becomes
        // 1.22·0.5 − 0.05 = 0.56 before the tint.
        float offset = 0.5f - 0.5f * contrast + lift;
        // Each row uses luminance weights only, so the output is greyscale scaled by the channel's
        // tint; the source hue is discarded.
        float[] Row(float tint) => new[]
        {
            LumR * contrast * tint, LumG * contrast * tint, LumB * contrast * tint, 0f, offset * tint,
        };

        var r = Row(tintR);
        var g = Row(tintG);
        var b = Row(tintB);

        return new[]
        {
            r[0], r[1], r[2], r[3], r[4],
            g[0], g[1], g[2], g[3], g[4],
            b[0], b[1], b[2], b[3], b[4],
            0f,   0f,   0f,   1f,   0f
        };
    }
}
