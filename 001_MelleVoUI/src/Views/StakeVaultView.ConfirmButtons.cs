/*
 * Builds the visuals for two "confirm" buttons, each a rounded Border with a gradient background
 * that wraps a centered, bold label. The two builders differ only in corner radius, gradient
 * direction and stops, and label font size. Only the large button gets a name, and it is
 * registered in the caller's name scope. Both builders share CreateConfirmLabel, which resolves
 * the localized "confirm" text from the same service provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using MelleVo.UI.Markup;

namespace MelleVo.UI.Views
{
    public partial class StakeVaultView : UserControl
    {
        private partial class XamlClosure
        {
            public static object BuildLargeLockButton(IServiceProvider serviceProvider)
            {
                var border = new Border { Name = "LockBtnBorder" };
                (serviceProvider?.GetService(typeof(INameScope)) as INameScope)?.Register("LockBtnBorder", border);
                border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12), BindingPriority.Template);
                border.SetValue(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand), BindingPriority.Template);

                // The gradient runs diagonally, from the top-left corner to the bottom-right
                // corner.
                var background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative)
                };
                background.GradientStops.Add(new GradientStop(Color.FromUInt32(0xFF00C8FF), 0));
                background.GradientStops.Add(new GradientStop(Color.FromUInt32(0xFF0096FF), 1));
                border.SetValue(Border.BackgroundProperty, background, BindingPriority.Template);

                border.Child = CreateConfirmLabel(serviceProvider, 18);
                return border;
            }

            public static object BuildSmallLockButton(IServiceProvider serviceProvider)
            {
                var border = new Border();
                border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8), BindingPriority.Template);
                border.SetValue(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand), BindingPriority.Template);

                // The end point (1, 0) makes this gradient run horizontally, left to right.
                var background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative)
                };
                // Both ends use the same color and a different color sits at 0.5, so the band is
                // symmetric around the middle.
                background.GradientStops.Add(new GradientStop(Color.FromUInt32(0xFFBF00FF), 0));
                background.GradientStops.Add(new GradientStop(Color.FromUInt32(0xFFFFB300), 0.5));
                background.GradientStops.Add(new GradientStop(Color.FromUInt32(0xFFBF00FF), 1));
                border.SetValue(Border.BackgroundProperty, background, BindingPriority.Template);

                border.Child = CreateConfirmLabel(serviceProvider, 16);
                return border;
            }

            private static TextBlock CreateConfirmLabel(IServiceProvider serviceProvider, double fontSize)
            {
                var label = new TextBlock();

                // The extension may return either a binding or a plain value, so both cases are
                // handled below.
                var text = new LocalizedBindingExtension { Key = "confirm" }.ProvideValue(serviceProvider);
                // A binding is attached so the text can update later; any non-string plain value
                // becomes null through the "as" cast.
                if (text is IBinding binding)
                    label.Bind(TextBlock.TextProperty, binding);
                else
                    label.SetValue(TextBlock.TextProperty, text as string, BindingPriority.Template);

                label.SetValue(TextBlock.FontSizeProperty, fontSize, BindingPriority.Template);
                label.SetValue(TextBlock.FontWeightProperty, FontWeight.Bold, BindingPriority.Template);
                // The dynamic resource makes the foreground follow later changes to the
                // "TextWhite" resource.
                label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextWhite"));
                label.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
                label.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                return label;
            }
        }
    }
}
