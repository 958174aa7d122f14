using Avalonia;
using Avalonia.Controls;

namespace MelleVo.UI.Controls
{
    /// <summary>
    /// Keeps its child clear of the device's notch, status bar and gesture bar: each side is padded
    /// by the safe-area inset the mobile shell sets.
    /// </summary>
    public class SafeAreaDecorator : Decorator
    {
        public double Top { get => Padding.Top; set => Padding = new Thickness(Padding.Left, value, Padding.Right, Padding.Bottom); }
        public double Bottom { get => Padding.Bottom; set => Padding = new Thickness(Padding.Left, Padding.Top, Padding.Right, value); }
        public double Left { get => Padding.Left; set => Padding = new Thickness(value, Padding.Top, Padding.Right, Padding.Bottom); }
        public double Right { get => Padding.Right; set => Padding = new Thickness(Padding.Left, Padding.Top, value, Padding.Bottom); }
    }
}
