using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace MelleVo.UI.Controls
{
    /// <summary>
    /// A full-window wait curtain (spinner, title, subtitle) over the window that holds the host
    /// control, so a long step such as saving a wallet doesn't look frozen. One at a time: Show
    /// replaces the one showing.
    /// </summary>
    public static class QuantumLoadingOverlay
    {
        private static OverlayLayer? _layer;
        private static Control? _curtain;

        public static void Show(Control host, string title, string? subtitle = null)
        {
            Hide();
            var layer = OverlayLayer.GetOverlayLayer(host);
            if (layer == null) return;

            var text = new StackPanel
            {
                Spacing = 14,
                MaxWidth = 420,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new ProgressBar { IsIndeterminate = true, Width = 220, Foreground = new SolidColorBrush(Color.Parse("#00D4FF")) },
                    new TextBlock
                    {
                        Text = title, FontSize = 18, FontWeight = FontWeight.Bold, Foreground = Brushes.White,
                        TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center
                    },
                }
            };
            if (!string.IsNullOrEmpty(subtitle))
                text.Children.Add(new TextBlock
                {
                    Text = subtitle, FontSize = 13, Foreground = new SolidColorBrush(Color.Parse("#8FD8FF")),
                    TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center
                });

            // The overlay layer is a canvas: the curtain takes the layer's size itself.
            var curtain = new Border { Background = new SolidColorBrush(Color.Parse("#E6050810")), Child = text };
            curtain.Bind(Layoutable.WidthProperty, layer.GetObservable(Visual.BoundsProperty, b => b.Width));
            curtain.Bind(Layoutable.HeightProperty, layer.GetObservable(Visual.BoundsProperty, b => b.Height));
            layer.Children.Add(curtain);
            _layer = layer;
            _curtain = curtain;
        }

        public static void Hide()
        {
            if (_layer != null && _curtain != null)
                _layer.Children.Remove(_curtain);
            _layer = null;
            _curtain = null;
        }
    }
}
