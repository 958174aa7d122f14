/*
 * Draws a field of gold ellipses and moves them on a 33 ms render-priority timer that runs only
 * while the control is attached. The static methods reach the instance through _live, which is set
 * on attach and cleared on detach only if it still points at this instance. NotifyMiningActive and
 * SetExcited only set static flags that Step reads, so they keep their value across instances.
 * Each Step refills an empty list, moves every particle by its velocity times the pace, replaces
 * or drops the ones that leave the bounds, and then asks for a redraw.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace MelleVo.UI.Controls
{
    /// <summary>
    /// The "Quantum Gold" layer: gold particles drifting over the whole window, which the main
    /// window shows while IsQuantumParticleEnabled. The statics steer the instance on screen and do
    /// nothing while there is none: a page change scatters the particles, mining and a send under
    /// way speed them up, a confirmed send bursts them from the centre.
    /// </summary>
    public class QuantumParticleHUD : Control
    {
        private const int ParticleCount = 90;
        private static readonly IBrush Gold = new SolidColorBrush(Color.Parse("#FFD700"));

        private static QuantumParticleHUD? _live;
        private static bool _mining;
        private static bool _excited;

        private readonly List<Particle> _particles = new();
        private readonly Random _random = new();
        private readonly DispatcherTimer _timer;

        private sealed class Particle
        {
            public double X, Y, VX, VY, Size, Alpha;
        }

        public QuantumParticleHUD()
        {
            // Hit testing is off so the layer over the window never takes pointer input from the
            // controls beneath it.
            IsHitTestVisible = false;
            _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Render, (_, _) => Step());
        }

        public static void NotifyPageChanged() => _live?.Scatter();

        public static void NotifyMiningActive(bool active) => _mining = active;

        public static void SetExcited(bool excited) => _excited = excited;

        public static void PlayAuthSuccess() => _live?.Burst();

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            _live = this;
            _timer.Start();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            _timer.Stop();
            if (_live == this) _live = null;
        }

        public override void Render(DrawingContext context)
        {
            foreach (var p in _particles)
                using (context.PushOpacity(p.Alpha))
                    context.DrawEllipse(Gold, null, new Point(p.X, p.Y), p.Size, p.Size);
        }

        private void Scatter()
        {
            _particles.Clear();
            // Bounds are zero before the first layout, so a scatter at that point puts every
            // particle at the origin; Step skips frames until the size is non-zero.
            for (int i = 0; i < ParticleCount; i++)
                _particles.Add(NewParticle(_random.NextDouble() * Bounds.Width, _random.NextDouble() * Bounds.Height, 0.4));
        }

        private void Burst()
        {
            // The burst adds 40 particles on top of the field, pushing the count above
            // ParticleCount; that excess is what lets Step remove them once they leave the bounds.
            for (int i = 0; i < 40; i++)
                _particles.Add(NewParticle(Bounds.Width / 2, Bounds.Height / 2, 6));
        }

        private Particle NewParticle(double x, double y, double speed)
        {
            // With speed 0.4, each axis is scaled by 0.2 to 0.6 pixels per frame before pace. The
            // extra -0.2 on VY moves particles upward, since Y grows downward.
            double angle = _random.NextDouble() * Math.PI * 2;
            return new Particle
            {
                X = x,
                Y = y,
                VX = Math.Cos(angle) * speed * (0.5 + _random.NextDouble()),
                VY = Math.Sin(angle) * speed * (0.5 + _random.NextDouble()) - 0.2,
                Size = 1 + _random.NextDouble() * 2.2,
                Alpha = 0.25 + _random.NextDouble() * 0.6,
            };
        }

        private void Step()
        {
            if (!IsVisible || Bounds.Width <= 0 || Bounds.Height <= 0) return;
            if (_particles.Count == 0) Scatter();

            // For example, mining alone gives a pace of 2, excited alone gives 3, and both
            // together give 6.
            double pace = (_mining ? 2 : 1) * (_excited ? 3 : 1);
            // The loop walks backward so that RemoveAt does not shift an unvisited particle into
            // the current index.
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                var p = _particles[i];
                p.X += p.VX * pace;
                p.Y += p.VY * pace;
                bool outside = p.X < -5 || p.Y < -5 || p.X > Bounds.Width + 5 || p.Y > Bounds.Height + 5;
                if (!outside) continue;
                // Burst particles leave for good; the drifting field stays the same size.
                if (_particles.Count > ParticleCount) _particles.RemoveAt(i);
                else _particles[i] = NewParticle(_random.NextDouble() * Bounds.Width, _random.NextDouble() * Bounds.Height, 0.4);
            }
            InvalidateVisual();
        }
    }
}
