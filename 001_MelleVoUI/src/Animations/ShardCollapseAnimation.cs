/*
 * Places a ring of triangular shards around the centre and moves them in to the centre and back
 * out, repeating forever. Update ping-pongs one shared progress value between 0 and 1 at 0.5 per
 * second, so a full in-and-out cycle takes four seconds. Draw eases that value and derives each
 * shard's position, size and alpha from it, while the spin follows the raw value. A centre glow is
 * added while progress is above one half.
 */
using System;
using SkiaSharp;

namespace MelleVo.UI.Animations;

/// <summary>
/// Dynamic animation with shards that collapse into the center
/// </summary>
public class ShardCollapseAnimation
{
    private readonly Shard[] _shards;
    private readonly int _shardCount;
    private readonly float _centerX;
    private readonly float _centerY;
    private float _progress;
    /// <summary>
    /// Decides which way Update moves _progress, and it flips at each end of the range.
    /// </summary>
    private bool _isCollapsing = true;

    public ShardCollapseAnimation(float width, float height, int shardCount = 12)
    {
        _centerX = width / 2;
        _centerY = height / 2;
        _shardCount = shardCount;
        _shards = new Shard[shardCount];
        
        InitializeShards(width, height);
    }

    private void InitializeShards(float width, float height)
    {
        // The fixed seed gives the same shard sizes and rotation offsets on every run and for
        // every instance.
        var random = new Random(42);
        var angleStep = 360f / _shardCount;
        
        for (int i = 0; i < _shardCount; i++)
        {
            var angle = i * angleStep;
            // Start points lie on a circle whose radius is 0.7 times the larger dimension, spaced
            // 360/count degrees apart, so 12 shards sit 30 degrees apart.
            var distance = Math.Max(width, height) * 0.7f;
            
            _shards[i] = new Shard
            {
                BaseAngle = angle,
                StartX = _centerX + (float)Math.Cos(angle * Math.PI / 180) * distance,
                StartY = _centerY + (float)Math.Sin(angle * Math.PI / 180) * distance,
                Size = 30 + random.Next(40),
                RotationOffset = random.Next(360),
                Color = GetShardColor(i)
            };
        }
    }

    private SKColor GetShardColor(int index)
    {
        // Gradient colors: cyan-blue to purple-blue
        var ratio = (float)index / _shardCount;
        // Colour is interpolated by index: with 12 shards, index 6 has ratio 0.5 and gives r = 61
        // and g = 129. The ratio never reaches 1.
        var r = (byte)(0 + (123 * ratio));
        var g = (byte)(212 - (165 * ratio));
        var b = (byte)(255);
        return new SKColor(r, g, b, 200);
    }

    public void Update(float deltaTime)
    {
        var speed = 0.5f; // Adjust for faster/slower animation
        
        if (_isCollapsing)
        {
            _progress += deltaTime * speed;
            // Clamping at each end before reversing keeps _progress in [0, 1], the range that Lerp
            // and the easing expect.
            if (_progress >= 1f)
            {
                _progress = 1f;
                _isCollapsing = false;
            }
        }
        else
        {
            _progress -= deltaTime * speed;
            if (_progress <= 0f)
            {
                _progress = 0f;
                _isCollapsing = true;
            }
        }
    }

    public void Draw(SKCanvas canvas)
    {
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        };

        // Easing function for smooth animation
        var easedProgress = EaseInOutCubic(_progress);

        foreach (var shard in _shards)
        {
            // Calculate current position
            var x = Lerp(shard.StartX, _centerX, easedProgress);
            var y = Lerp(shard.StartY, _centerY, easedProgress);
            
            // Rotation
            var rotation = shard.RotationOffset + (_progress * 720f);
            
            // Save and Restore around each shard stop its translate and rotate from piling onto
            // the next shard.
            canvas.Save();
            canvas.Translate(x, y);
            canvas.RotateDegrees(rotation);
            
            // Draw triangular shard
            using var path = new SKPath();
            // Shards shrink to half size when fully collapsed. Because 0.866 and 0.5 are the
            // cosine and sine of 30 degrees, the three points form an equilateral triangle inside
            // a circle of radius size.
            var size = shard.Size / 2 * (1f - easedProgress * 0.5f);
            
            path.MoveTo(0, -size);
            path.LineTo(size * 0.866f, size * 0.5f);
            path.LineTo(-size * 0.866f, size * 0.5f);
            path.Close();
            
            // The outer-blur pass is drawn first, with alpha falling from 200 to 140 as shards
            // converge. The filter is then cleared so the solid shard drawn on top stays crisp.
            paint.Color = shard.Color.WithAlpha((byte)(200 * (1 - easedProgress * 0.3f)));
            using var blur = SKMaskFilter.CreateBlur(SKBlurStyle.Outer, 8);
            paint.MaskFilter = blur;
            canvas.DrawPath(path, paint);
            
            paint.MaskFilter = null;
            paint.Color = shard.Color;
            canvas.DrawPath(path, paint);
            
            canvas.Restore();
        }
        
        // Glow at center when collapsed
        if (_progress > 0.5f)
        {
            // Eased progress is 0.5 when raw progress is 0.5, so intensity rises from 0 at the
            // threshold to 1 at full collapse. This scales alpha up to 150, blur up to 30 and
            // radius up to 50.
            var glowIntensity = (easedProgress - 0.5f) * 2f;
            paint.Color = new SKColor(0, 212, 255, (byte)(150 * glowIntensity));
            using var glow = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 30 * glowIntensity);
            paint.MaskFilter = glow;
            canvas.DrawCircle(_centerX, _centerY, 50 * glowIntensity, paint);
        }
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>
    /// The curve is 4t³ on the first half and mirrored on the second, meeting at 0.5, so t = 0.25
    /// gives 0.0625.
    /// </summary>
    private static float EaseInOutCubic(float t) => 
        t < 0.5f ? 4f * t * t * t : 1f - (float)Math.Pow(-2 * t + 2, 3) / 2;

    private class Shard
    {
        public float BaseAngle;
        public float StartX;
        public float StartY;
        public float Size;
        public float RotationOffset;
        public SKColor Color;
    }
}
