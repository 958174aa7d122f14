/*
 * Factory methods that each build a fresh object for the offer view: a converter, and a
 * horizontally oriented WrapPanel.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using MelleVo.UI.Converters;
using System;

namespace MelleVo.UI.Views
{
    public partial class OfferView : UserControl
    {
        private static partial class OfferViewBuilder
        {
            public static object CreateGreaterThanZeroConverter(IServiceProvider serviceProvider)
            {
                return new GreaterThanZeroConverter();
            }

            public static object CreateWrapPanel(IServiceProvider serviceProvider)
            {
                var panel = new WrapPanel();
                panel.BeginInit();
                // Template priority lets a local value set later on the panel override this
                // orientation, while style setters cannot.
                panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                panel.EndInit();
                return panel;
            }
        }
    }
}
