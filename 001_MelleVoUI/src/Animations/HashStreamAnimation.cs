/*
 * Drives a falling-character effect. Update spawns one random hex glyph once more than 0.05 s has
 * built up, moves each glyph down at its own speed and fades it. Draw paints the glyphs that
 * remain in cyan on a Skia canvas. Both methods share the glyph list, so Update runs once per
 * frame before Draw.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;
using Avalonia;

namespace MelleVo.UI.Animations;

/// <summary>
/// Falling hex characters for mining activity visualization
/// </summary>
public class HashStreamAnimation
{
    private readonly List<HashCharacter> _chars = new();
    private readonly float _width;
    private readonly float _height;
    private readonly Random _random = new();
    /// <summary>
    /// Seconds since the last spawn. It is reset to zero rather than reduced, so at most one glyph
    /// spawns per Update call.
    /// </summary>
    private float _spawnTimer;
    
    public HashStreamAnimation(float width, float height)
    {
        _width = width;
        _height = height;
    }
    
    public void Update(float deltaTime)
    {
        _spawnTimer += deltaTime;
        
        // Spawn new characters
        if (_spawnTimer > 0.05f) // 20 chars per second
        {
            _spawnTimer = 0;
            SpawnCharacter();
        }
        
        // Update existing characters
        for (int i = _chars.Count - 1; i >= 0; i--)
        {
            _chars[i].Y += deltaTime * _chars[i].Speed;
            // Opacity falls by 0.5 per second, so a glyph lives at most 2 s even if it never
            // reaches the bottom edge.
            _chars[i].Opacity -= deltaTime * 0.5f;
            
            if (_chars[i].Y > _height || _chars[i].Opacity <= 0)
            {
                _chars.RemoveAt(i);
            }
        }
    }
    
    private void SpawnCharacter()
    {
        // Hex characters: 0-9, A-F
        const string hexChars = "0123456789ABCDEF";
        
        // Random.Next(100) yields 0 to 99, so speeds run from 50 to 149 px/s and sizes from 10 to
        // 19. X ranges from 0 to one less than the truncated width.
        _chars.Add(new HashCharacter
        {
            X = _random.Next((int)_width),
            Y = 0,
            Character = hexChars[_random.Next(hexChars.Length)],
            Speed = 50 + _random.Next(100), // 50-150 px/s
            Opacity = 1.0f,
            Size = 10 + _random.Next(10) // 10-20px
        });
    }
    
    public void Draw(SKCanvas canvas)
    {
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Typeface = SKTypeface.FromFamilyName("Consolas", SKFontStyle.Bold)
        };
        
        foreach (var c in _chars)
        {
            // The clamp keeps the alpha byte at zero when opacity has dipped below zero during the
            // frame.
            byte alpha = (byte)(255 * Math.Max(0, c.Opacity));
            paint.Color = new SKColor(0, 212, 255, alpha); // Cyan color
            paint.TextSize = c.Size;
            
            canvas.DrawText(c.Character.ToString(), c.X, c.Y, paint);
        }
    }
    
    private class HashCharacter
    {
        public float X;
        public float Y;
        public char Character;
        public float Speed;
        public float Opacity;
        public float Size;
    }
}
