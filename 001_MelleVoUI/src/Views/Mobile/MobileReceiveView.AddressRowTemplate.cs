/*
 * Builds, in code, the visual tree for one address row in the mobile receive view, for use as an
 * item template. Most bindings resolve against the row's own item: selection, name, privacy flag,
 * balance and address. Localized labels come instead from the DataContext of an enclosing
 * UserControl, through ParentViewBinding. The select and copy buttons route their clicks to
 * handlers on the MobileReceiveView, which Build finds as the XAML root object through the service
 * provider. Each button's Tag carries the data that the handler will read from the sender.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;

namespace MelleVo.UI.Views.Mobile
{
    public partial class MobileReceiveView : UserControl, IMobileOverlayPage
    {
        /// <summary>
        /// Static factory that a template loader calls with a service provider, so it keeps no
        /// state between rows.
        /// </summary>
        private class ViewBuilder
        {
            public static object Build(IServiceProvider serviceProvider)
            {
                // Gets the hosting MobileReceiveView from the XAML root object provider. The click
                // handlers wired below are instance methods of that view.
                var view = (serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as MobileReceiveView;

                var row = new Border();
                row.Classes.Add("AddrRow");
                // Adds or removes the "sel" style class as the item's IsSelected value changes, so
                // selected rows can be styled apart from the rest.
                row.BindClass("sel", new Binding("IsSelected"), null);

                // Two-by-two layout. Column 0 takes the remaining width (star) and column 1 sizes
                // to its content, so the balance and the buttons keep their natural width while
                // the left side gets whatever is left.
                var grid = new Grid
                {
                    RowDefinitions = new RowDefinitions
                    {
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto)
                    },
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(GridLength.Auto)
                    }
                };
                row.Child = grid;

                var namePanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 7,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Top-left cell holds the name, with the privacy badge after it on the same line.
                Grid.SetRow(namePanel, 0);
                Grid.SetColumn(namePanel, 0);
                grid.Children.Add(namePanel);

                var nameText = new TextBlock
                {
                    FontSize = 14,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = new ImmutableSolidColorBrush(4293457151u),
                    VerticalAlignment = VerticalAlignment.Center
                };
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                namePanel.Children.Add(nameText);

                var privateBadge = new Border
                {
                    Background = new ImmutableSolidColorBrush(4280425022u),
                    BorderBrush = new ImmutableSolidColorBrush(4283187078u),
                    BorderThickness = new Thickness(1, 1, 1, 1),
                    CornerRadius = new CornerRadius(5, 5, 5, 5),
                    Padding = new Thickness(6, 2, 6, 2),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The badge is shown only while the item's IsPrivacyEnabled is true.
                privateBadge.Bind(Visual.IsVisibleProperty, new Binding("IsPrivacyEnabled"));
                namePanel.Children.Add(privateBadge);

                var privateText = new TextBlock
                {
                    FontSize = 9,
                    FontWeight = FontWeight.Bold,
                    Foreground = new ImmutableSolidColorBrush(4291081725u)
                };
                // The badge text is localized, so it binds to the ancestor view's DataContext
                // instead of the row item.
                privateText.Bind(TextBlock.TextProperty, ParentViewBinding("DataContext.LocalizedPrivate"));
                privateBadge.Child = privateText;

                var balanceText = new TextBlock
                {
                    FontSize = 14,
                    FontWeight = FontWeight.Bold,
                    Foreground = new ImmutableSolidColorBrush(4293446010u),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 0, 0)
                };
                balanceText.Classes.Add("Mono");
                // Top-right cell, which lines the balance up with the name on the same line.
                Grid.SetRow(balanceText, 0);
                Grid.SetColumn(balanceText, 1);
                // Opacity and text are bound separately, so the item can fade the balance while
                // its animated text changes.
                balanceText.Bind(Visual.OpacityProperty, new Binding("BalanceOpacity"));
                balanceText.Bind(TextBlock.TextProperty, new Binding("AnimatedBalanceText"));
                grid.Children.Add(balanceText);

                var addressText = new TextBlock
                {
                    FontSize = 10.5,
                    Foreground = new ImmutableSolidColorBrush(4286486453u),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 8, 8, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                addressText.Classes.Add("Mono");
                Grid.SetRow(addressText, 1);
                Grid.SetColumn(addressText, 0);
                addressText.Bind(TextBlock.TextProperty, new Binding("ShortAddress"));
                grid.Children.Add(addressText);

                var actionPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Margin = new Thickness(0, 6, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Bottom-right cell, beneath the balance.
                Grid.SetRow(actionPanel, 1);
                Grid.SetColumn(actionPanel, 1);
                grid.Children.Add(actionPanel);

                var selectButton = new Button
                {
                    MinHeight = 36
                };
                selectButton.Classes.Add("SelectBtn");
                // Mirrors the row's selection state on the button through the "on" class.
                selectButton.BindClass("on", new Binding("IsSelected"), null);
                selectButton.AddHandler(Button.ClickEvent, view.OnSelectRowClick, RoutingStrategies.Bubble | RoutingStrategies.Direct);
                // An empty binding path binds Tag to the DataContext itself, so the select handler
                // can get the whole row item from the sender's Tag.
                selectButton.Bind(Control.TagProperty, new Binding());
                var selectText = new TextBlock();
                selectText.Bind(TextBlock.TextProperty, ParentViewBinding("DataContext.LocalizedSelect"));
                selectButton.Content = selectText;
                actionPanel.Children.Add(selectButton);

                var copyButton = new Button
                {
                    MinHeight = 36,
                    Width = 44,
                    Padding = new Thickness(0, 0, 0, 0)
                };
                copyButton.Classes.Add("SelectBtn");
                copyButton.AddHandler(Button.ClickEvent, view.OnRowCopyClick, RoutingStrategies.Bubble | RoutingStrategies.Direct);
                // Unlike the select button, the copy button's Tag holds only the item's Address
                // value.
                copyButton.Bind(Control.TagProperty, new Binding("Address"));
                copyButton.Bind(ToolTip.TipProperty, ParentViewBinding("DataContext.LocalizedCopyAddress"));
                // A fixed 15 by 15 icon, scaled uniformly from parsed path geometry, serves as the
                // button's only content, which is why Padding is zero and Width is fixed at 44.
                copyButton.Content = new Path
                {
                    Width = 15,
                    Height = 15,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Fill = new ImmutableSolidColorBrush(4287617279u),
                    Data = Geometry.Parse("M19,3H14.82C14.4,1.84 13.3,1 12,1C10.7,1 9.6,1.84 9.18,3H5A2,2 0 0,0 3,5V21A2,2 0 0,0 5,23H19A2,2 0 0,0 21,21V5A2,2 0 0,0 19,3M12,3A1,1 0 0,1 13,4A1,1 0 0,1 12,5A1,1 0 0,1 11,4A1,1 0 0,1 12,3M19,21H5V5H7V7H17V5H19V21Z")
                };
                actionPanel.Children.Add(copyButton);

                return row;
            }

            /// <summary>
            /// Makes a binding that resolves against the nearest UserControl ancestor rather than
            /// the row's own DataContext. The path is read from that control, so callers start it
            /// with "DataContext." to reach the view's model, for example
            /// "DataContext.LocalizedSelect".
            /// </summary>
            private static Binding ParentViewBinding(string path)
            {
                return new Binding(path)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                };
            }
        }
    }
}
