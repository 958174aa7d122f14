/*
 * Renders a progress panel: three translucent sine-wave bands whose resting level rises with
 * Progress, and the percentage as centred text. Update only advances the shared phase, so the
 * waves scroll at the same rate however Progress is set.
 */
using System;
using SkiaSharp;
using Avalonia;

namespace MelleVo.UI.Animations;

/// <summary>
/// Animated progress wave with cyan to purple gradient
/// </summary>
public class SyncWaveAnimation
{
    private float _phase;
    private readonly float _width;
    private readonly float _height;
    
    /// <summary>
    /// Treated as a fraction: 0 puts the wave baseline on the bottom edge and 1 on the top. Values
    /// outside that range are not clamped.
    /// </summary>
    public float Progress { get; set; }
    
    public SyncWaveAnimation(float width, float height)
    {
        _width = width;
        _height = height;
    }
    
    public void Update(float deltaTime)
    {
        // The sine argument is multiplied by π, so a phase gain of 2 per second moves the wave
        // through one full cycle each second.
        _phase += deltaTime * 2; // Wave animation speed
    }
    
    public void Draw(SKCanvas canvas)
    {
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        };
        
        // Draw background
        paint.Color = new SKColor(15, 15, 20, 150);
        canvas.DrawRect(0, 0, _width, _height, paint);
        
        // Draw animated wave layers
        for (int layer = 0; layer < 3; layer++)
        {
            float offset = layer * 0.3f;
            // Layers 0, 1 and 2 get amplitudes of 10%, 8% and 6% of the height, each shifted 0.3
            // further in phase.
            float amplitude = _height * 0.1f * (1 - layer * 0.2f);
            
            using var path = new SKPath();
            path.MoveTo(0, _height);
            
            for (float x = 0; x <= _width; x += 2)
            {
                float normalizedX = x / _width;
                // normalizedX * 4 spans two full sine periods across the width.
                float waveY = _height * (1 - Progress) + 
                             MathF.Sin((normalizedX * 4 + _phase + offset) * MathF.PI) * amplitude;
                path.LineTo(x, waveY);
            }
            
            path.LineTo(_width, _height);
            path.Close();
            
            // Gradient from cyan to purple
            float t = layer / 3f;
            // With t = 0, 1/3 and 2/3, red and green come out as (0,212), (41,178) and (82,145),
            // at alpha 100, 75 and 50.
            byte r = (byte)(0 + 123 * t);    // 0 -> 123
            byte g = (byte)(212 - 100 * t);   // 212 -> 112
            byte b = (byte)(255);             // 255
            byte alpha = (byte)(100 - layer * 25);
            
            paint.Color = new SKColor(r, g, b, alpha);
            canvas.DrawPath(path, paint);
        }
        
        // Draw percentage text
        paint.Color = SKColors.White;
        paint.TextSize = 24;
        paint.TextAlign = SKTextAlign.Center;
        paint.Typeface = SKTypeface.FromFamilyName("Inter", SKFontStyle.Bold);
        // F1 formats a Progress of 0.456 as "45.6%". The text baseline sits on the vertical
        // midpoint.
        canvas.DrawText($"{Progress * 100:F1}%", _width / 2, _height / 2, paint);
    }
}
