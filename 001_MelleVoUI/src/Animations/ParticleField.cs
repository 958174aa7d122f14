/*
 * Moves a fixed array of particles at constant random velocities inside a width-by-height area and
 * wraps them at the edges. Draw fills each particle as a dot and then strokes a faint line between
 * every pair closer than 100 units. Update only changes positions, and Draw only reads them. The
 * pair check in Draw grows with the square of the particle count.
 */
using System;
using SkiaSharp;

namespace MelleVo.UI.Animations;

public class ParticleField
{
    private readonly Particle[] _particles;
    private readonly float _width;
    private readonly float _height;
    private readonly Random _random = new();

    public ParticleField(float width, float height, int count = 100)
    {
        _width = width;
        _height = height;
        _particles = new Particle[count];
        
        for (int i = 0; i < count; i++)
            _particles[i] = CreateParticle();
    }

    /// <summary>
    /// Size falls in [1, 4) and alpha in [0.3, 1.0). Velocity falls in [-10, 10) per second on each
    /// axis and stays fixed for the particle's life.
    /// </summary>
    private Particle CreateParticle() => new()
    {
        X = (float)_random.NextDouble() * _width,
        Y = (float)_random.NextDouble() * _height,
        VX = (float)(_random.NextDouble() - 0.5) * 20,
        VY = (float)(_random.NextDouble() - 0.5) * 20,
        Size = 1 + (float)_random.NextDouble() * 3,
        Alpha = 0.3f + (float)_random.NextDouble() * 0.7f
    };

    public void Update(float deltaTime)
    {
        foreach (var p in _particles)
        {
            p.X += p.VX * deltaTime;
            p.Y += p.VY * deltaTime;
            
            // Crossing an edge moves the particle to the opposite edge instead of bouncing it, so
            // an X of -0.5 becomes _width.
            if (p.X < 0) p.X = _width;
            if (p.X > _width) p.X = 0;
            if (p.Y < 0) p.Y = _height;
            if (p.Y > _height) p.Y = 0;
        }
    }

    public void Draw(SKCanvas canvas)
    {
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        
        foreach (var p in _particles)
        {
            paint.Color = new SKColor(0, 212, 255, (byte)(255 * p.Alpha));
            canvas.DrawCircle(p.X, p.Y, p.Size, paint);
        }
        
        // Connect nearby particles
        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = 0.5f;
        
        for (int i = 0; i < _particles.Length; i++)
        {
            for (int j = i + 1; j < _particles.Length; j++)
            {
                var pi = _particles[i];
                var pj = _particles[j];
                var dist = (float)Math.Sqrt((pi.X - pj.X) * (pi.X - pj.X) + 
                                          (pi.Y - pj.Y) * (pi.Y - pj.Y));
                                          
                // Line alpha fades linearly from 0.3 at distance 0 to 0 at distance 100. For
                // example, a pair 50 apart gets 0.15, which is byte 38.
                if (dist < 100)
                {
                    var alpha = (1 - dist / 100) * 0.3f;
                    paint.Color = new SKColor(0, 212, 255, (byte)(255 * alpha));
                    canvas.DrawLine(pi.X, pi.Y, pj.X, pj.Y, paint);
                }
            }
        }
    }

    private class Particle
    {
        public float X, Y, VX, VY, Size, Alpha;
    }
}
