namespace MelleVo.UI.Views
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Data;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using MelleVo.Core.Helpers;

    public partial class ReceiveView : UserControl
    {
        private class ReceiveViewBuilder
        {
            public static object Build(System.IServiceProvider serviceProvider)
            {
                var view = GetRootView(serviceProvider);
                var nameScope = new NameScope();

                var root = new Border
                {
                    CornerRadius = new CornerRadius(10, 10, 10, 10),
                    Padding = new Thickness(15, 12, 15, 12),
                    Margin = new Thickness(0, 0, 0, 10),
                    BorderThickness = new Thickness(2, 2, 2, 2)
                };
                NameScope.SetNameScope(root, nameScope);
                root.Bind(Border.BackgroundProperty, new DynamicResourceExtension("InputBackground"));
                root.Bind(Border.BorderBrushProperty, new Binding("IsPrivacyEnabled")
                {
                    Converter = PrivacyBorderConverter.Instance
                });

                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto")
                };
                root.Child = grid;

                var infoPanel = new StackPanel();
                Grid.SetColumn(infoPanel, 0);
                grid.Children.Add(infoPanel);

                var namePanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal
                };
                infoPanel.Children.Add(namePanel);

                var walletName = new TextBlock
                {
                    FontSize = 15,
                    FontWeight = FontWeight.Bold
                };
                walletName.Classes.Add("walletName");
                walletName.Bind(TextBlock.TextProperty, new Binding("PrivacyDisplayName"));
                namePanel.Children.Add(walletName);

                var addressText = new TextBlock
                {
                    FontSize = 12,
                    Margin = new Thickness(0, 4, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                addressText.Bind(TextBlock.TextProperty, new Binding("Address"));
                addressText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextWhite"));
                infoPanel.Children.Add(addressText);

                var balancePanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 6, 0, 0)
                };
                infoPanel.Children.Add(balancePanel);

                var balanceText = new TextBlock
                {
                    Name = "BalanceText",
                    FontSize = 13,
                    FontWeight = FontWeight.Bold,
                    Foreground = new ImmutableSolidColorBrush(4278255487)
                };
                nameScope.Register("BalanceText", balanceText);
                balanceText.Bind(TextBlock.TextProperty, new Binding("AnimatedBalanceText"));
                balanceText.Bind(Visual.OpacityProperty, new Binding("BalanceOpacity"));
                balancePanel.Children.Add(balanceText);

                var privateBadge = new Border
                {
                    Background = new ImmutableSolidColorBrush(4279913098),
                    CornerRadius = new CornerRadius(4, 4, 4, 4),
                    Padding = new Thickness(6, 2, 6, 2),
                    Margin = new Thickness(10, 0, 0, 0),
                    Child = new TextBlock
                    {
                        Text = OsGlyphs.PrivateBadge,
                        FontSize = 10,
                        Foreground = new ImmutableSolidColorBrush(4283079386)
                    }
                };
                privateBadge.Bind(Visual.IsVisibleProperty, new Binding("IsPrivacyEnabled"));
                balancePanel.Children.Add(privateBadge);

                var selectButton = new Button
                {
                    Margin = new Thickness(10, 0, 0, 0),
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(selectButton, 1);
                selectButton.Classes.Add("selectBtn");
                selectButton.Bind(ContentControl.ContentProperty, new Binding("DataContext.LocalizedSelect")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                });
                selectButton.Bind(Control.TagProperty, new Binding());
                selectButton.AddHandler(Button.ClickEvent, view.SelectAddress_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);
                grid.Children.Add(selectButton);

                var copyButton = new Button
                {
                    Content = "⧉",
                    Width = 34,
                    Height = 34,
                    Margin = new Thickness(8, 0, 0, 0),
                    Foreground = new ImmutableSolidColorBrush(4294967295),
                    FontSize = 14,
                    CornerRadius = new CornerRadius(8, 8, 8, 8),
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(copyButton, 2);
                copyButton.Classes.Add("copyIconBtn");
                copyButton.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("AccentPrimary"));
                copyButton.Bind(Control.TagProperty, new Binding("Address"));
                copyButton.AddHandler(Button.ClickEvent, view.CopyAddressButton_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);
                grid.Children.Add(copyButton);

                return root;
            }

            private static ReceiveView GetRootView(System.IServiceProvider serviceProvider)
            {
                if (serviceProvider == null)
                {
                    return null;
                }

                var service = serviceProvider.GetService(typeof(IRootObjectProvider));
                if (service == null)
                {
                    return null;
                }

                return (ReceiveView)((IRootObjectProvider)service).RootObject;
            }
        }
    }
}
