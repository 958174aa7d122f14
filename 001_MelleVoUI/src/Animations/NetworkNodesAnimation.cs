/*
 * Builds a fixed set of nodes at construction, each with a random position, velocity and active
 * flag, plus random links between node pairs. Update moves every node, bounces it off the
 * width-by-height bounds and advances one pulse phase shared by all nodes. Draw first strokes the
 * links, fading them with length, and then fills the nodes on top, making active ones larger and
 * giving them a blurred halo. Node and link counts never change after construction, so the indices
 * stored in links stay valid.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace MelleVo.UI.Animations;

/// <summary>
/// Animated network visualization with pulsing nodes
/// </summary>
public class NetworkNodesAnimation
{
    private readonly List<Node> _nodes = new();
    private readonly List<Connection> _connections = new();
    private readonly float _width;
    private readonly float _height;
    private readonly Random _random = new();
    /// <summary>
    /// Grows by 2 per second in Update and feeds a sine in Draw, so every node pulses in step; it
    /// only accumulates and is never wrapped.
    /// </summary>
    private float _pulsePhase;

    public NetworkNodesAnimation(float width, float height, int nodeCount = 12)
    {
        _width = width;
        _height = height;
        
        // Positions are whole numbers in [0, width) and [0, height), and a negative size makes
        // Random.Next throw. Velocities fall in [-10, 10) units per second, and about 70% of nodes
        // start active.
        for (int i = 0; i < nodeCount; i++)
        {
            _nodes.Add(new Node
            {
                X = _random.Next((int)width),
                Y = _random.Next((int)height),
                VelocityX = (_random.NextSingle() - 0.5f) * 20,
                VelocityY = (_random.NextSingle() - 0.5f) * 20,
                IsActive = _random.NextDouble() > 0.3
            });
        }
        
        // Each unordered pair i < j is tried once with about a 30% chance, so no pair is linked
        // twice and no node is linked to itself.
        for (int i = 0; i < _nodes.Count; i++)
        {
            for (int j = i + 1; j < _nodes.Count; j++)
            {
                if (_random.NextDouble() > 0.7)
                {
                    _connections.Add(new Connection
                    {
                        NodeA = i,
                        NodeB = j
                    });
                }
            }
        }
    }

    public void Update(float deltaTime)
    {
        _pulsePhase += deltaTime * 2f;
        
        foreach (var node in _nodes)
        {
            node.X += node.VelocityX * deltaTime;
            node.Y += node.VelocityY * deltaTime;
            
            // The velocity flips only once a node has left the bounds, and the clamp then pulls it
            // back onto the edge, so next frame it moves inward.
            if (node.X < 0 || node.X > _width) node.VelocityX *= -1;
            if (node.Y < 0 || node.Y > _height) node.VelocityY *= -1;
            
            node.X = Math.Clamp(node.X, 0, _width);
            node.Y = Math.Clamp(node.Y, 0, _height);
        }
    }

    public void Draw(SKCanvas canvas)
    {
        using var paint = new SKPaint { IsAntialias = true };
        
        // Draw connections
        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = 1f;
        
        foreach (var connection in _connections)
        {
            var nodeA = _nodes[connection.NodeA];
            var nodeB = _nodes[connection.NodeB];
            
            var distance = MathF.Sqrt(
                MathF.Pow(nodeA.X - nodeB.X, 2) + 
                MathF.Pow(nodeA.Y - nodeB.Y, 2)
            );
            
            // Opacity drops 0.5 per unit of length: nodes 40 apart get 80, and nodes 200 or more
            // apart get 0, so long links vanish.
            var opacity = (byte)Math.Max(0, 100 - distance * 0.5f);
            
            if (nodeA.IsActive && nodeB.IsActive)
            {
                paint.Color = new SKColor(0, 212, 255, opacity);
            }
            else
            {
                // Links that touch an inactive node are grey at half opacity, so 80 becomes 40.
                paint.Color = new SKColor(100, 100, 120, (byte)(opacity / 2));
            }
            
            canvas.DrawLine(nodeA.X, nodeA.Y, nodeB.X, nodeB.Y, paint);
        }
        
        // Draw nodes
        paint.Style = SKPaintStyle.Fill;
        
        foreach (var node in _nodes)
        {
            // Every radius is scaled between 0.8 and 1.2 in step; at the peak an active node has
            // radius 7.2 and an inactive one 4.8.
            var pulse = 1f + MathF.Sin(_pulsePhase) * 0.2f;
            var radius = (node.IsActive ? 6f : 4f) * pulse;
            
            if (node.IsActive)
            {
                // Glow effect for active nodes
                paint.Color = new SKColor(0, 212, 255, 50);
                // The halo is drawn at twice the radius with alpha 50. The mask filter is cleared
                // before the solid core is drawn so the core and later nodes stay sharp.
                using var blur = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 8);
                paint.MaskFilter = blur;
                canvas.DrawCircle(node.X, node.Y, radius * 2, paint);
                paint.MaskFilter = null;
                
                paint.Color = new SKColor(0, 212, 255);
            }
            else
            {
                paint.Color = new SKColor(80, 80, 100);
            }
            
            canvas.DrawCircle(node.X, node.Y, radius, paint);
        }
    }

    private class Node
    {
        public float X, Y;
        public float VelocityX, VelocityY;
        public bool IsActive;
    }

    private class Connection
    {
        public int NodeA, NodeB;
    }
}
