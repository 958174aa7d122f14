/*
 * Animates a vault locking at a fixed centre. StartLock places eight gold coins on a 100 px circle
 * and resets progress. Update eases the coins into the centre with a slight overshoot while
 * spinning them. Draw paints the dark core, a gradient ring, the coins and a green padlock. When
 * progress reaches 1, the coins are cleared and the locking flag drops, after which Draw shows the
 * padlock at full strength. Update does nothing while no lock is running.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;
using Avalonia;

namespace MelleVo.UI.Animations;

/// <summary>
/// Lock securing animation with coin particles
/// </summary>
public class VaultLockAnimation
{
    private float _lockProgress;
    /// <summary>
    /// Starts false, so even before any StartLock call Draw shows the fully opaque padlock.
    /// </summary>
    private bool _isLocking;
    private readonly float _centerX;
    private readonly float _centerY;
    private readonly List<CoinParticle> _coins = new();
    private readonly Random _random = new();
    
    public VaultLockAnimation(float centerX, float centerY)
    {
        _centerX = centerX;
        _centerY = centerY;
    }
    
    public void StartLock()
    {
        _isLocking = true;
        _lockProgress = 0;
        
        // Create coin particles swirling inward
        for (int i = 0; i < 8; i++)
        {
            // Converts i * 45 degrees to radians, which places the coins at 0°, 45°, … 315°.
            float angle = i * 45 * MathF.PI / 180f;
            _coins.Add(new CoinParticle
            {
                X = _centerX + MathF.Cos(angle) * 100,
                Y = _centerY + MathF.Sin(angle) * 100,
                StartX = _centerX + MathF.Cos(angle) * 100,
                StartY = _centerY + MathF.Sin(angle) * 100,
                Rotation = _random.Next(360)
            });
        }
    }
    
    public void Update(float deltaTime)
    {
        if (!_isLocking) return;
        
        _lockProgress += deltaTime * 0.8f; // 0.8 progress per second (1.25s total)
        // Clamping makes the final frame land exactly on 1, where EaseOutBack returns 1 and every
        // coin sits on the centre.
        if (_lockProgress > 1.0f) _lockProgress = 1.0f;
        
        // Animate coins swirling to center
        float t = EaseOutBack(_lockProgress);
        
        // EaseOutBack exceeds 1 partway through, so Lerp carries each coin slightly past the
        // centre before it settles back.
        foreach (var coin in _coins)
        {
            coin.X = Lerp(coin.StartX, _centerX, t);
            coin.Y = Lerp(coin.StartY, _centerY, t);
            // Rotation is in degrees, so each coin turns one full revolution per second on top of
            // its random starting angle.
            coin.Rotation += deltaTime * 360; // Spin as they come
        }
        
        if (_lockProgress >= 1.0f)
        {
            _coins.Clear();
            _isLocking = false;
        }
    }
    
    public void Draw(SKCanvas canvas)
    {
        using var paint = new SKPaint
        {
            IsAntialias = true
        };
        
        // Draw vault core
        paint.Style = SKPaintStyle.Fill;
        paint.Color = new SKColor(26, 26, 46, 200);
        canvas.DrawCircle(_centerX, _centerY, 60, paint);
        
        // Draw energy rings
        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = 4;
        
        using (var shader = SKShader.CreateSweepGradient(
            new SKPoint(_centerX, _centerY),
            new[] { new SKColor(0, 212, 255), new SKColor(123, 47, 255), new SKColor(0, 212, 255) }))
        {
            paint.Shader = shader;
            canvas.DrawCircle(_centerX, _centerY, 65, paint);
            // The shader is cleared so the coin fills below use plain colours instead of the sweep
            // gradient.
            paint.Shader = null;
            
            // Draw coin particles
            foreach (var coin in _coins)
            {
                // Save and Restore bracket each coin, so its translate and rotate apply to that
                // coin alone.
                canvas.Save();
                canvas.Translate(coin.X, coin.Y);
                canvas.RotateDegrees(coin.Rotation);
                
                paint.Style = SKPaintStyle.Fill;
                paint.Color = new SKColor(255, 215, 0, 230); // Gold
                canvas.DrawCircle(0, 0, 15, paint);
                
                // Draw rim and 'S' letter
                paint.Style = SKPaintStyle.Stroke;
                paint.StrokeWidth = 2;
                paint.Color = new SKColor(218, 165, 32);
                canvas.DrawCircle(0, 0, 15, paint);
                
                paint.Style = SKPaintStyle.Fill;
                paint.Color = new SKColor(139, 101, 8);
                paint.TextSize = 16;
                paint.TextAlign = SKTextAlign.Center;
                // The baseline sits 5 px below the coin centre, which roughly centres the 16 px
                // glyph vertically.
                canvas.DrawText("S", 0, 5, paint);
                
                canvas.Restore();
            }
            
            // Draw lock indicator when locking
            if (_isLocking && _lockProgress > 0.5f)
            {
                // Maps progress 0.5 to 1 onto opacity 0 to 1, so the padlock fades in over the
                // second half of the lock.
                float lockOpacity = (_lockProgress - 0.5f) * 2; // 0 to 1
                DrawLockIcon(canvas, lockOpacity);
            }
            else if (!_isLocking)
            {
                // Vault is locked
                DrawLockIcon(canvas, 1.0f);
            }
        }
    }
    
    private void DrawLockIcon(SKCanvas canvas, float opacity)
    {
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 3,
            Color = new SKColor(0, 255, 136, (byte)(255 * opacity))
        };
        
        // Simple lock icon (rectangle with arc)
        float size = 25;
        
        // Body
        canvas.DrawRoundRect(
            _centerX - size * 0.5f,
            _centerY - size * 0.2f,
            size,
            size * 0.8f,
            4, 4, paint);
        
        // Shackle
        using var path = new SKPath();
        // With size 25, the body spans 12.5 px either side of centre and runs from 5 px above it
        // to 15 px below. The shackle rises from the body top to 12.5 px above centre. A 180° arc
        // across the 15 px square above then bends over and comes down on the right.
        path.MoveTo(_centerX - size * 0.3f, _centerY - size * 0.2f);
        path.LineTo(_centerX - size * 0.3f, _centerY - size * 0.5f);
        path.ArcTo(
            new SKRect(
                _centerX - size * 0.3f,
                _centerY - size * 0.8f,
                _centerX + size * 0.3f,
                _centerY - size * 0.2f
            ),
            180, 180, false);
        path.LineTo(_centerX + size * 0.3f, _centerY - size * 0.2f);
        
        canvas.DrawPath(path, paint);
    }
    
    private static float Lerp(float a, float b, float t) => a + (b - a) * t;
    
    private static float EaseOutBack(float t)
    {
        float c1 = 1.70158f;
        float c3 = c1 + 1;
        // An ease-out-back curve: 0 at t = 0 and 1 at t = 1, rising above 1 in between. At t = 0.5
        // it gives about 1.09.
        return 1 + c3 * MathF.Pow(t - 1, 3) + c1 * MathF.Pow(t - 1, 2);
    }
    
    private class CoinParticle
    {
        public float X;
        public float Y;
        public float StartX;
        public float StartY;
        public float Rotation;
    }
}
