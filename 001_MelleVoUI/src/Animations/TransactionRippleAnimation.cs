/*
 * Plays a success burst around a fixed centre. Trigger queues three rings, Update grows and fades
 * them, and Draw strokes those that have reached a non-negative radius. Draw also overlays a green
 * check while the first ring is past 50 px. IsComplete turns true once every ring has faded out,
 * which tells a caller when it can stop updating and drawing.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;
using Avalonia;

namespace MelleVo.UI.Animations;

/// <summary>
/// Expanding ripple effect with checkmark glyph for successful transactions
/// </summary>
public class TransactionRippleAnimation
{
    private readonly List<Ripple> _ripples = new();
    private readonly float _centerX;
    private readonly float _centerY;
    
    public bool IsComplete => _ripples.Count == 0;
    
    public TransactionRippleAnimation(float centerX, float centerY)
    {
        _centerX = centerX;
        _centerY = centerY;
    }
    
    public void Trigger()
    {
        // Create multiple ripples for stronger effect
        _ripples.Add(new Ripple { Radius = 0, Opacity = 1.0f });
        // Negative starting radii stagger the rings. At 200 px/s the second becomes visible after
        // 0.1 s and the third after 0.2 s, but all three start fading as soon as Trigger runs.
        _ripples.Add(new Ripple { Radius = -20, Opacity = 1.0f });  // Delayed start
        _ripples.Add(new Ripple { Radius = -40, Opacity = 1.0f });  // More delay
    }
    
    public void Update(float deltaTime)
    {
        const float speed = 200f; // pixels per second
        
        for (int i = _ripples.Count - 1; i >= 0; i--)
        {
            var ripple = _ripples[i];
            ripple.Radius += deltaTime * speed;
            // At 0.8 opacity lost per second, each ring lasts about 1.25 s and ends near 250 px,
            // or 230 and 210 px for the staggered ones.
            ripple.Opacity -= deltaTime * 0.8f;
            
            if (ripple.Opacity <= 0)
            {
                _ripples.RemoveAt(i);
            }
        }
    }
    
    public void Draw(SKCanvas canvas)
    {
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 3
        };
        
        // Draw expanding circles
        foreach (var ripple in _ripples)
        {
            // Staggered rings are skipped until their radius climbs past zero.
            if (ripple.Radius < 0) continue; // Delayed ripples
            
            byte alpha = (byte)(255 * Math.Max(0, ripple.Opacity));
            
            // Cyan to purple gradient based on distance
            float t = Math.Min(ripple.Radius / 150, 1);
            // The colour shifts over the first 150 px of radius. At 75 px, t is 0.5, giving red 61
            // and green 129.
            byte r = (byte)(0 + 123 * t);      // 0 -> 123
            byte g = (byte)(212 - 165 * t);    // 212 -> 47
            byte b = (byte)(255);
            
            paint.Color = new SKColor(r, g, b, alpha);
            canvas.DrawCircle(_centerX, _centerY, ripple.Radius, paint);
        }
        
        // Draw checkmark if first ripple is large enough
        if (_ripples.Count > 0 && _ripples[0].Radius > 50)
        {
            // _ripples[0] is the earliest ring added, which after a single Trigger is the
            // undelayed one. The check appears from about 0.25 s and fades with that ring's
            // opacity.
            DrawCheckmark(canvas, _ripples[0].Opacity);
        }
    }
    
    private void DrawCheckmark(SKCanvas canvas, float opacity)
    {
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 4,
            StrokeCap = SKStrokeCap.Round,
            Color = new SKColor(0, 255, 136, (byte)(255 * opacity))
        };
        
        // Simple checkmark path
        using var path = new SKPath();
        // The stroke runs from the left tip down to a low point and up to the right tip. It spans
        // 30 px wide and 24 px tall around the centre.
        float s = 30; // size
        path.MoveTo(_centerX - s * 0.5f, _centerY);
        path.LineTo(_centerX - s * 0.1f, _centerY + s * 0.4f);
        path.LineTo(_centerX + s * 0.5f, _centerY - s * 0.4f);
        
        canvas.DrawPath(path, paint);
    }
    
    private class Ripple
    {
        public float Radius;
        public float Opacity;
    }
}
