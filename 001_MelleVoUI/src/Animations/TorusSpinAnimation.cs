/*
 * Draws a spinning torus as a wireframe of rings, projected onto the canvas by dropping the depth
 * axis. Update accumulates rotation angles in degrees at fixed rates per second. Draw translates
 * to the given centre and, for each of 24 rings, samples 49 points through CalculateTorusPoint.
 * That method builds a point on the torus surface and rotates it by the current X and Y angles.
 */
using System;
using SkiaSharp;

namespace MelleVo.UI.Animations;

/// <summary>
/// Spinning 3D torus wireframe animation
/// </summary>
public class TorusSpinAnimation
{
    private float _rotationX;
    private float _rotationY;
    private float _rotationZ;
    private readonly float _majorRadius;
    private readonly float _minorRadius;
    
    public TorusSpinAnimation(float majorRadius = 100f, float minorRadius = 30f)
    {
        _majorRadius = majorRadius;
        _minorRadius = minorRadius;
    }

    public void Update(float deltaTime)
    {
        // Angles are never wrapped and are only read through sine and cosine.
        _rotationX += deltaTime * 45f; // 45 degrees per second
        _rotationY += deltaTime * 30f;
        _rotationZ += deltaTime * 15f;
    }

    public void Draw(SKCanvas canvas, float centerX, float centerY)
    {
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2f
        };

        const int segmentsU = 48;
        const int segmentsV = 24;
        
        canvas.Save();
        canvas.Translate(centerX, centerY);
        
        // Draw torus wireframe
        for (int i = 0; i < segmentsV; i++)
        {
            // Each ring is one 15-degree step (360/24), and its colour shifts with i: ring 12 gets
            // red 61 and green 162.
            var v = (float)i / segmentsV * 360f;
            var depth = (float)i / segmentsV;
            
            // Color based on depth
            var intensity = (byte)(0 + (123 * depth)); // 0 to 123
            var g = (byte)(212 - (100 * depth)); // 212 to 112
            var b = (byte)(255); // Full blue
            paint.Color = new SKColor(intensity, g, b, 180);
            
            using var path = new SKPath();
            
            // Running j up to segmentsU inclusive puts the last point at 360 degrees on top of the
            // first, which closes the ring without calling Close.
            for (int j = 0; j <= segmentsU; j++)
            {
                var u = (float)j / segmentsU * 360f;
                
                // Torus parametric equation with rotation
                var point = CalculateTorusPoint(v, u);
                
                if (j == 0)
                    path.MoveTo(point.X, point.Y);
                else
                    path.LineTo(point.X, point.Y);
            }
            
            canvas.DrawPath(path, paint);
        }
        
        canvas.Restore();
    }

    private SKPoint CalculateTorusPoint(float u, float v)
    {
        var uRad = u * MathF.PI / 180f;
        var vRad = v * MathF.PI / 180f;
        
        // Apply rotations
        var rotX = _rotationX * MathF.PI / 180f;
        var rotY = _rotationY * MathF.PI / 180f;
        
        // Torus equations
        var x = (_majorRadius + _minorRadius * (float)Math.Cos(vRad)) * (float)Math.Cos(uRad);
        var y = (_majorRadius + _minorRadius * (float)Math.Cos(vRad)) * (float)Math.Sin(uRad);
        var z = _minorRadius * (float)Math.Sin(vRad);
        
        // Apply 3D rotations and project to 2D
        var tempY = y * (float)Math.Cos(rotX) - z * (float)Math.Sin(rotX);
        var tempZ = y * (float)Math.Sin(rotX) + z * (float)Math.Cos(rotX);
        
        var rotatedX = x * (float)Math.Cos(rotY) + tempZ * (float)Math.Sin(rotY);
        var rotatedY = tempY;
        
        return new SKPoint(rotatedX, rotatedY);
    }
}
