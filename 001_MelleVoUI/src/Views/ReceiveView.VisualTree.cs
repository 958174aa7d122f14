/*
 * Builds the receive screen in code and attaches it to the given view. It first adds view-local
 * styles keyed on button and text classes, with overrides that apply under a "mobile" class. It
 * then stacks three layers in one panel: a scrolling two-column card layout, a full-screen overlay
 * holding the new-address dialog, and a top banner. Texts, commands, visibility and enabled states
 * are bound by path to the inherited data context, and colours come from dynamic resource keys or
 * fixed ARGB values. Named elements go into one name scope, which is attached to the view and
 * completed only after the whole tree exists.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using MelleVo.Core.ViewModels;
using MelleVo.UI.Markup;

namespace MelleVo.UI.Views;

public partial class ReceiveView : UserControl
{
    /// <summary>
    /// Fills the given view with styles and content and returns nothing, because everything is
    /// attached straight to the view. The service provider is used in three places: to find an
    /// existing name scope, to resolve localized text in SetLocalizedText, and to build each
    /// address list item through ReceiveViewBuilder.
    /// </summary>
    private static void BuildViewTree(IServiceProvider serviceProvider, ReceiveView view)
    {
        // If the provider supplies a name scope, names are registered there. When the provider is
        // null or has no scope, a fresh one is created and later attached to the view itself.
        var nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope ?? new NameScope();
        // BeginInit holds back the view's initialized notification until the matching EndInit at
        // the end of the method. This way styles, content and bindings are all in place before the
        // view reports that it is initialized.
        view.BeginInit();

        // Desktop sizing for the main copy button: a fixed 220x42 with an 8 px corner radius. Its
        // colours come from resource keys, so they follow resource changes at runtime.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("copyMainBtn"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 220d),
                new Setter(Layoutable.HeightProperty, 42d),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimaryColor")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextWhite")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                new Setter(TemplatedControl.FontSizeProperty, 14d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
            }
        });
        // Same 220x42 footprint as copyMainBtn, but the background is a fixed ARGB brush rather
        // than a resource key, so it does not follow resource changes.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("genBtn"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 220d),
                new Setter(Layoutable.HeightProperty, 42d),
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFFFFD700)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextMuted")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                new Setter(TemplatedControl.FontSizeProperty, 14d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
            }
        });
        // No button built in this method carries selectBtn. The rule therefore only reaches other
        // elements placed under this view with that class.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("selectBtn"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 85d),
                new Setter(Layoutable.HeightProperty, 34d),
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFFFFD700)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextMuted")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
            }
        });
        // As with selectBtn, no text block built here uses walletName. The rule applies to
        // descendants that add the class elsewhere.
        view.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("walletName"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("WarningYellow")),
            }
        });
        // Applies only when an enclosing UserControl, such as this view, has the "mobile" class.
        // Avalonia lets later styles in the same collection win, and these rules come after the
        // desktop ones, so they override them where both match. Width NaN clears the fixed 220 so
        // the button sizes to its content plus 28 px of side padding. MinWidth 0 leaves no lower
        // bound.
        view.Styles.Add(new Style(x => x.Is<UserControl>().Class("mobile").Descendant().OfType<Button>().Class("copyMainBtn"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, double.NaN),
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.HeightProperty, 46d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(28, 0, 28, 0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(14)),
                new Setter(TemplatedControl.FontSizeProperty, 14d),
                new Setter(TemplatedControl.ForegroundProperty, Solid(0xFF04121C)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
            }
        });
        // A mobile-only class with no desktop counterpart in this collection. The content
        // alignment setters centre the glyph inside the 44x40 box.
        view.Styles.Add(new Style(x => x.Is<UserControl>().Class("mobile").Descendant().OfType<Button>().Class("copyIconBtn"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 44d),
                new Setter(Layoutable.HeightProperty, 40d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(TemplatedControl.FontSizeProperty, 17d),
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFF123047)),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("AccentPrimary")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentPrimary")),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            }
        });
        // The top byte of 0x00FFFFFF is the alpha, so the background is fully transparent. This
        // outline-style button relies on its 1.5 px resource-coloured border.
        view.Styles.Add(new Style(x => x.Is<UserControl>().Class("mobile").Descendant().OfType<Button>().Class("genBtn"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, double.NaN),
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.HeightProperty, 44d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(20, 0, 20, 0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(14)),
                new Setter(TemplatedControl.BackgroundProperty, Solid(0x00FFFFFF)),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("AccentPrimary")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1.5)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentPrimary")),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
            }
        });
        // Unlike the other mobile overrides, MinWidth is 72 rather than 0. A short label therefore
        // still produces a button at least 72 px wide once Width is cleared to NaN.
        view.Styles.Add(new Style(x => x.Is<UserControl>().Class("mobile").Descendant().OfType<Button>().Class("selectBtn"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, double.NaN),
                new Setter(Layoutable.MinWidthProperty, 72d),
                new Setter(Layoutable.HeightProperty, 40d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 0, 14, 0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(TemplatedControl.BackgroundProperty, Solid(0xFF123047)),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("AccentPrimary")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentPrimary")),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
            }
        });
        // Swaps the resource-driven colour for a fixed ARGB value in mobile layout. Being later in
        // the collection, it wins over the desktop walletName rule.
        view.Styles.Add(new Style(x => x.Is<UserControl>().Class("mobile").Descendant().OfType<TextBlock>().Class("walletName"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Solid(0xFFE8F4FF)),
            }
        });

        // A Panel places all its children in the same area, and later children draw on top. The
        // order of the three Add calls (scroll content, dialog overlay, banner) is therefore the
        // stacking order.
        var rootPanel = new Panel();
        view.Content = rootPanel;

        // Main content
        var scrollViewer = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        rootPanel.Children.Add(scrollViewer);

        // "420,*" gives the QR column a fixed 420 px and gives the list column whatever remains.
        // For example, at the 1100 MaxWidth cap the list column gets 1100 - 420 = 680 px. The 40
        // px margin sits outside that cap.
        var rootGrid = Named(nameScope, new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("420,*"),
            MaxWidth = 1100,
            Margin = new Thickness(40),
        }, "RootGrid");
        scrollViewer.Content = rootGrid;

        // QR code column
        var qrCodePanel = Named(nameScope, new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(30),
            Margin = new Thickness(0, 0, 20, 0),
        }, "QrCodePanel");
        // Inside the 420 px column, the 20 px right margin leaves a 400 px card and also serves as
        // the gap between the two cards.
        Grid.SetColumn(qrCodePanel, 0);
        // Background and border come from resource keys rather than fixed brushes, so the card
        // changes with the active resources.
        BindResource(qrCodePanel, Border.BackgroundProperty, "CardDark");
        BindResource(qrCodePanel, Border.BorderBrushProperty, "BorderColor");
        rootGrid.Children.Add(qrCodePanel);

        var qrStack = new StackPanel();
        qrCodePanel.Child = qrStack;

        var receiveTitle = Named(nameScope, new TextBlock
        {
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 5),
        }, "ReceiveTitle");
        // The title text comes from the data context's LocalizedReceiveIxlaza property. Like every
        // BindPath call here, it only shows text once a data context providing that path is in
        // place.
        BindPath(receiveTitle, TextBlock.TextProperty, "LocalizedReceiveIxlaza");
        BindResource(receiveTitle, TextBlock.ForegroundProperty, "TextWhite");
        qrStack.Children.Add(receiveTitle);

        var saveHint = new TextBlock
        {
            FontSize = 11,
            FontStyle = FontStyle.Italic,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 20),
        };
        BindPath(saveHint, TextBlock.TextProperty, "LocalizedRightClickSave");
        BindResource(saveHint, TextBlock.ForegroundProperty, "TextMuted");
        qrStack.Children.Add(saveHint);

        // A white frame with 20 px padding around the 200x200 image gives a 240x240 square. The
        // shadow string is offset-x 0, offset-y 4, blur 20, spread 0, and then an ARGB colour.
        var qrFrame = new Border
        {
            Background = Solid(0xFFFFFFFF),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(20),
            HorizontalAlignment = HorizontalAlignment.Center,
            BoxShadow = BoxShadows.Parse("0 4 20 0 #40000000"),
        };
        // No image source is set here. The Image is registered as QrCodeImage so that other code
        // can find it by name.
        qrFrame.Child = Named(nameScope, new Image { Width = 200, Height = 200 }, "QrCodeImage");
        qrStack.Children.Add(qrFrame);

        var currentAddressLabel = new TextBlock
        {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 25, 0, 8),
        };
        BindPath(currentAddressLabel, TextBlock.TextProperty, "LocalizedCurrentAddress");
        BindResource(currentAddressLabel, TextBlock.ForegroundProperty, "TextMuted");
        qrStack.Children.Add(currentAddressLabel);

        // Stretches to the card width so that the wrapped address inside it can use the full 400
        // px minus padding.
        var currentAddressBorder = Named(nameScope, new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 10, 12, 10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        }, "CurrentAddressBorder");
        BindResource(currentAddressBorder, Border.BackgroundProperty, "InputBackground");
        BindResource(currentAddressBorder, Border.BorderBrushProperty, "PrimaryColor");
        qrStack.Children.Add(currentAddressBorder);

        var currentAddressText = Named(nameScope, new TextBlock
        {
            FontSize = 13,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        }, "CurrentAddressText");
        // Wrapping plus centre alignment lets a long SelectedAddress break over several centred
        // lines instead of being cut off or widening the card.
        BindPath(currentAddressText, TextBlock.TextProperty, "SelectedAddress");
        BindResource(currentAddressText, TextBlock.ForegroundProperty, "PrimaryColor");
        currentAddressBorder.Child = currentAddressText;

        var copyAddressButton = Named(nameScope, new Button
        {
            Margin = new Thickness(0, 20, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        }, "CopyAddressButton");
        // The class hooks this button to the copyMainBtn rules, including the mobile override when
        // the view is in mobile mode.
        copyAddressButton.Classes.Add("copyMainBtn");
        BindPath(copyAddressButton, ContentControl.ContentProperty, "LocalizedCopyAddress");
        // Two actions are wired to the same click. The bound CopyAddressCommand and the view's
        // CopyAddress_Click handler are both attached, so changing one does not remove the other.
        BindPath(copyAddressButton, Button.CommandProperty, "CopyAddressCommand");
        copyAddressButton.AddHandler(Button.ClickEvent, view.CopyAddress_Click);
        qrStack.Children.Add(copyAddressButton);

        var generateButton = new Button
        {
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        generateButton.Classes.Add("genBtn");
        BindPath(generateButton, ContentControl.ContentProperty, "LocalizedGenerateNewAddress");
        BindPath(generateButton, Button.CommandProperty, "GenerateNewAddressCommand");
        // The enabled state is bound separately from the command, so CanGenerateNewAddress alone
        // controls whether the button can be pressed.
        BindPath(generateButton, InputElement.IsEnabledProperty, "CanGenerateNewAddress");
        qrStack.Children.Add(generateButton);

        var addressCountText = Named(nameScope, new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 15, 0, 0),
        }, "AddressCountText");
        // AddressCountDisplay is shown as given, with no string format applied in this view.
        BindPath(addressCountText, TextBlock.TextProperty, "AddressCountDisplay");
        BindResource(addressCountText, TextBlock.ForegroundProperty, "PrimaryColor");
        qrStack.Children.Add(addressCountText);

        // Address list column
        var addressListPanel = Named(nameScope, new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(25),
        }, "AddressListPanel");
        Grid.SetColumn(addressListPanel, 1);
        BindResource(addressListPanel, Border.BackgroundProperty, "CardDark");
        BindResource(addressListPanel, Border.BorderBrushProperty, "BorderColor");
        rootGrid.Children.Add(addressListPanel);

        var listStack = new StackPanel();
        addressListPanel.Child = listStack;

        var yourAddressesTitle = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 20),
        };
        BindPath(yourAddressesTitle, TextBlock.TextProperty, "LocalizedYourAddresses");
        BindResource(yourAddressesTitle, TextBlock.ForegroundProperty, "TextWhite");
        listStack.Children.Add(yourAddressesTitle);

        // The template ignores both the data item and the name scope arguments, and builds a fresh
        // control from ReceiveViewBuilder for every realized item. Each item control then takes
        // its WalletDisplayInfo item as its data context from the ItemsControl.
        var addressList = Named(nameScope, new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<WalletDisplayInfo>((_, _) => (Control)ReceiveViewBuilder.Build(serviceProvider)),
        }, "AddressList");
        // The ItemsControl is not wrapped in its own scroller. The outer ScrollViewer therefore
        // scrolls the whole page as the list grows.
        BindPath(addressList, ItemsControl.ItemsSourceProperty, "WalletAddresses");
        listStack.Children.Add(addressList);

        // Sits below the list inside the same stack, 20 px lower. It shows details bound to the
        // current data context, not to any single list item.
        var addressDetailsPanel = Named(nameScope, new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(20),
            Margin = new Thickness(0, 20, 0, 0),
        }, "AddressDetailsPanel");
        BindResource(addressDetailsPanel, Border.BackgroundProperty, "InputBackground");
        BindResource(addressDetailsPanel, Border.BorderBrushProperty, "PrimaryColor");
        listStack.Children.Add(addressDetailsPanel);

        var detailsStack = new StackPanel();
        addressDetailsPanel.Child = detailsStack;

        var addressDetailsTitle = Named(nameScope, new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 15),
        }, "AddressDetailsTitle");
        BindPath(addressDetailsTitle, TextBlock.TextProperty, "LocalizedAddressDetails");
        BindResource(addressDetailsTitle, TextBlock.ForegroundProperty, "PrimaryColor");
        detailsStack.Children.Add(addressDetailsTitle);

        // A 120 px label column and a value column taking the rest, with three auto-height rows.
        // Each row holds one label/value pair built by DetailCell.
        var detailsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
        };
        detailsStack.Children.Add(detailsGrid);

        // Row 0 gets no top margin. Rows 1 and 2 get a 10 px top margin on both cells so that
        // labels and values stay level.
        detailsGrid.Children.Add(DetailCell(0, 0, new Binding("LocalizedCreated"), "TextMuted", new Thickness(0)));
        detailsGrid.Children.Add(DetailCell(0, 1, new Binding("CreatedDate"), "TextWhite", new Thickness(0)));
        detailsGrid.Children.Add(DetailCell(1, 0, new Binding("LocalizedReceived"), "TextMuted", new Thickness(0, 10, 0, 0)));
        // N6 always shows six decimals with the current culture's grouping. For example, 1234.5
        // renders as "1,234.500000 IXLAZA" under an English culture.
        detailsGrid.Children.Add(DetailCell(1, 1, new Binding("ReceivedAmount") { StringFormat = "{0:N6} IXLAZA" }, "TextWhite", new Thickness(0, 10, 0, 0)));
        detailsGrid.Children.Add(DetailCell(2, 0, new Binding("LocalizedTransactions"), "TextMuted", new Thickness(0, 10, 0, 0)));
        // TransactionCount is shown without a format, unlike ReceivedAmount above.
        detailsGrid.Children.Add(DetailCell(2, 1, new Binding("TransactionCount"), "TextWhite", new Thickness(0, 10, 0, 0)));

        // New address dialog overlay
        var dialogOverlay = new Border { Background = Solid(0xDD000000) };
        // The whole overlay, dialog included, appears and disappears with ShowNewAddressDialog.
        // Its 0xDD alpha leaves the content behind faintly visible.
        BindPath(dialogOverlay, Visual.IsVisibleProperty, "ShowNewAddressDialog");
        // Added after the scroll viewer, so it draws above the page content. Because its
        // background is set, it also takes pointer input over the full area while it is visible.
        rootPanel.Children.Add(dialogOverlay);

        // Relative gradient points run from 0 to 1. The border runs diagonally from (0,0) to (1,1)
        // with a middle stop at 0.5, and the background runs top to bottom from (0,0) to (0,1).
        var genesisDialog = Named(nameScope, new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Width = 460,
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(0),
            BorderThickness = new Thickness(2),
            BorderBrush = Gradient(0, 0, 1, 1, (0, 0xFF00D4FF), (0.5, 0xFF7B2FFF), (1, 0xFF00D4FF)),
            Background = Gradient(0, 0, 0, 1, (0, 0xFF1A1A2E), (1, 0xFF0D0D1A)),
        }, "GenesisDialog");
        dialogOverlay.Child = genesisDialog;

        var dialogStack = new StackPanel { Margin = new Thickness(36, 30, 36, 30) };
        genesisDialog.Child = dialogStack;

        // A corner radius of half the 80 px size turns the square border into a circle.
        var eyeCircle = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Width = 80,
            Height = 80,
            CornerRadius = new CornerRadius(40),
            Margin = new Thickness(0, 0, 0, 20),
            BorderThickness = new Thickness(2),
            BorderBrush = Gradient(0, 0, 1, 1, (0, 0xFF7B2FFF), (1, 0xFFB44AFF)),
            Background = Gradient(0, 0, 1, 1, (0, 0xFF1A0A2E), (1, 0xFF2A1A4E)),
        };
        eyeCircle.Child = Named(nameScope, new TextBlock
        {
            Text = "👁",
            FontSize = 36,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        }, "GenesisEyeIcon");
        dialogStack.Children.Add(eyeCircle);

        var genesisTitle = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 6),
        };
        // Unlike the BindPath texts, this label is looked up by a localization key through the
        // service provider rather than through a data context property.
        SetLocalizedText(genesisTitle, "quantum_addr_genesis", serviceProvider);
        // Set after SetLocalizedText because it only affects the foreground. Start and end points
        // at y = 0.5 make the gradient run horizontally across the text.
        genesisTitle.Foreground = Gradient(0, 0.5, 1, 0.5, (0, 0xFF00D4FF), (1, 0xFFB44AFF));
        dialogStack.Children.Add(genesisTitle);

        var genesisSubtitle = new TextBlock
        {
            FontSize = 13,
            Foreground = Solid(0xFF8888AA),
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 2),
        };
        BindPath(genesisSubtitle, TextBlock.TextProperty, "LocalizedGenesisSubtitle");
        dialogStack.Children.Add(genesisSubtitle);

        var genesisIrreversible = new TextBlock
        {
            FontSize = 12,
            Foreground = Solid(0xFF666688),
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 12),
        };
        BindPath(genesisIrreversible, TextBlock.TextProperty, "LocalizedGenesisIrreversible");
        dialogStack.Children.Add(genesisIrreversible);

        // The background's 0x1A alpha gives only a faint tint, while the border uses the same
        // colour fully opaque.
        var seedWarningBorder = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 20),
            Background = Solid(0x1AFFAA00),
            BorderBrush = Solid(0xFFFFAA00),
            BorderThickness = new Thickness(1),
        };
        var seedWarningText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = Solid(0xFFFFCC55),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        BindPath(seedWarningText, TextBlock.TextProperty, "LocalizedGenesisUniqueSeedWarning");
        seedWarningBorder.Child = seedWarningText;
        dialogStack.Children.Add(seedWarningBorder);

        var codenameBorder = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(0, 0, 0, 18),
            BorderThickness = new Thickness(1),
            BorderBrush = Solid(0xFF2A2A4E),
            Background = Gradient(0, 0, 1, 0, (0, 0xFF0F0F22), (1, 0xFF1A1A30)),
        };
        dialogStack.Children.Add(codenameBorder);

        // The codename takes the remaining width, and the slot block on the right takes only the
        // width it needs.
        var codenameGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        codenameBorder.Child = codenameGrid;

        var codenameStack = new StackPanel();
        Grid.SetColumn(codenameStack, 0);
        codenameGrid.Children.Add(codenameStack);

        var codenameLabel = new TextBlock
        {
            FontSize = 10,
            Foreground = Solid(0xFF555577),
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 4),
        };
        SetLocalizedText(codenameLabel, "designated_codename", serviceProvider);
        codenameStack.Children.Add(codenameLabel);

        var nextAddressName = new TextBlock { FontSize = 20, FontWeight = FontWeight.Bold };
        // NextAddressName is the value shown under the codename label, coloured from the
        // WarningYellow resource.
        BindPath(nextAddressName, TextBlock.TextProperty, "NextAddressName");
        BindResource(nextAddressName, TextBlock.ForegroundProperty, "WarningYellow");
        codenameStack.Children.Add(nextAddressName);

        var slotStack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetColumn(slotStack, 1);
        codenameGrid.Children.Add(slotStack);

        var slotLabel = new TextBlock
        {
            FontSize = 10,
            Foreground = Solid(0xFF555577),
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 2),
        };
        SetLocalizedText(slotLabel, "slot_label", serviceProvider);
        slotStack.Children.Add(slotLabel);

        var slotNumberStack = new StackPanel { Orientation = Orientation.Horizontal };
        slotStack.Children.Add(slotNumberStack);

        // The slot number and the fixed "/5" text sit side by side in a horizontal stack. Only the
        // number is bound, to NextSlotNumber.
        var nextSlotNumber = new TextBlock { FontSize = 24, FontWeight = FontWeight.Bold };
        BindPath(nextSlotNumber, TextBlock.TextProperty, "NextSlotNumber");
        BindResource(nextSlotNumber, TextBlock.ForegroundProperty, "AccentPrimary");
        slotNumberStack.Children.Add(nextSlotNumber);

        var slotTotal = new TextBlock { Text = "/5", FontSize = 24, FontWeight = FontWeight.Bold };
        BindResource(slotTotal, TextBlock.ForegroundProperty, "TextMuted");
        slotNumberStack.Children.Add(slotTotal);

        // The whole card acts as a click target, with a hand cursor and a PointerPressed handler.
        // Its border and the track and orb below use mutable SolidColorBrush instances rather than
        // the immutable ones from Solid, so their Color can be changed in place.
        var stealthToggleBorder = Named(nameScope, new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(0, 0, 0, 24),
            BorderThickness = new Thickness(1),
            Cursor = new Cursor(StandardCursorType.Hand),
            BorderBrush = new SolidColorBrush(Color.FromUInt32(0xFF2A2A4E)),
            Background = Gradient(0, 0, 1, 0, (0, 0xFF0F0F22), (1, 0xFF1A1A30)),
        }, "StealthToggleBorder");
        // AddHandler attaches the view's StealthToggle_PointerPressed handler to the entire
        // bordered card, not just the track on the right.
        stealthToggleBorder.AddHandler(InputElement.PointerPressedEvent, view.StealthToggle_PointerPressed);
        dialogStack.Children.Add(stealthToggleBorder);

        // Three columns hold the icon circle, the text stack and the toggle track. The middle star
        // column absorbs any spare width.
        var stealthGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        stealthToggleBorder.Child = stealthGrid;

        var stealthIconCircle = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(22),
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = Gradient(0, 0, 1, 1, (0, 0xFF2A1A4E), (1, 0xFF1A0A2E)),
        };
        Grid.SetColumn(stealthIconCircle, 0);
        stealthIconCircle.Child = Named(nameScope, new TextBlock
        {
            Text = "👁",
            FontSize = 22,
            Foreground = Solid(0xFFB44AFF),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        }, "StealthEyeIcon");
        stealthGrid.Children.Add(stealthIconCircle);

        var stealthTextStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(stealthTextStack, 1);
        stealthGrid.Children.Add(stealthTextStack);

        var stealthTitle = new TextBlock
        {
            FontSize = 14,
            Foreground = Solid(0xFFB44AFF),
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 2),
        };
        SetLocalizedText(stealthTitle, "stealth_mode", serviceProvider);
        stealthTextStack.Children.Add(stealthTitle);

        stealthTextStack.Children.Add(new TextBlock
        {
            Text = "Quantum-cloaked private address",
            FontSize = 11,
            Foreground = Solid(0xFF666688),
        });

        // With a 1.5 px border on each side, the track's inner area is (52 - 3) x (28 - 3) = 49x25
        // px for the canvas.
        var stealthToggleTrack = Named(nameScope, new Border
        {
            Width = 52,
            Height = 28,
            CornerRadius = new CornerRadius(14),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromUInt32(0xFF1A1A2E)),
            BorderBrush = new SolidColorBrush(Color.FromUInt32(0xFF333355)),
            BorderThickness = new Thickness(1.5),
        }, "StealthToggleTrack");
        Grid.SetColumn(stealthToggleTrack, 2);
        stealthGrid.Children.Add(stealthToggleTrack);

        // A Canvas positions its children by explicit offsets. This lets the orb be placed
        // anywhere along the track instead of by alignment.
        var toggleCanvas = new Canvas();
        stealthToggleTrack.Child = toggleCanvas;

        var stealthToggleOrb = Named(nameScope, new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            Background = new SolidColorBrush(Color.FromUInt32(0xFF444466)),
        }, "StealthToggleOrb");
        // The starting position is the left end of the track. With top 2 and height 22, the orb
        // spans y 2 to 24 inside the 25 px-high inner area.
        Canvas.SetLeft(stealthToggleOrb, 2);
        Canvas.SetTop(stealthToggleOrb, 2);
        toggleCanvas.Children.Add(stealthToggleOrb);

        // Visible only while IsGeneratingAddress is true. The same flag disables both dialog
        // buttons, so the progress row and the disabled buttons appear together.
        var forgingStack = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 14) };
        BindPath(forgingStack, Visual.IsVisibleProperty, "IsGeneratingAddress");
        dialogStack.Children.Add(forgingStack);

        var forgingText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            LetterSpacing = 1.5,
            Foreground = Solid(0xFFB44AFF),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        SetLocalizedText(forgingText, "forging_address", serviceProvider);
        forgingStack.Children.Add(forgingText);

        // An indeterminate bar animates without a value, so no progress amount needs to be bound.
        forgingStack.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            Height = 4,
            Background = Solid(0xFF1A1A2E),
            Foreground = Solid(0xFFB44AFF),
        });

        // Two equal star columns with a fixed 16 px gap column between them. Abort goes in column
        // 0 and genesis in column 2.
        var dialogButtons = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*") };
        dialogStack.Children.Add(dialogButtons);

        var abortButton = new Button
        {
            Height = 46,
            CornerRadius = new CornerRadius(10),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontWeight = FontWeight.Bold,
            FontSize = 13,
            BorderThickness = new Thickness(1),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        Grid.SetColumn(abortButton, 0);
        BindResource(abortButton, TemplatedControl.ForegroundProperty, "TextMuted");
        BindResource(abortButton, TemplatedControl.BackgroundProperty, "CardDark");
        BindResource(abortButton, TemplatedControl.BorderBrushProperty, "BorderColor");
        // CancelNewAddressCommand is the action behind the abort button.
        BindPath(abortButton, Button.CommandProperty, "CancelNewAddressCommand");
        // The leading "!" is Avalonia's binding negation, so the button is enabled only while
        // IsGeneratingAddress is false.
        BindPath(abortButton, InputElement.IsEnabledProperty, "!IsGeneratingAddress");
        dialogButtons.Children.Add(abortButton);

        var abortContent = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        abortButton.Content = abortContent;
        abortContent.Children.Add(new TextBlock
        {
            Text = "✕",
            Foreground = Solid(0xFFFF4466),
            FontSize = 14,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var abortText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        SetLocalizedText(abortText, "abort_btn", serviceProvider);
        abortContent.Children.Add(abortText);

        // Fixed white text on a horizontal gradient from (0,0) to (1,0). Unlike the abort button,
        // its colours do not follow resources.
        var genesisButton = Named(nameScope, new Button
        {
            Height = 46,
            CornerRadius = new CornerRadius(10),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontWeight = FontWeight.Bold,
            FontSize = 13,
            Foreground = Solid(0xFFFFFFFF),
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Gradient(0, 0, 1, 0, (0, 0xFF00D4FF), (1, 0xFF7B2FFF)),
        }, "GenesisButton");
        Grid.SetColumn(genesisButton, 2);
        // Uses the same "!IsGeneratingAddress" enable rule as abort, so neither button can be
        // pressed while generation runs.
        BindPath(genesisButton, Button.CommandProperty, "ConfirmNewAddressCommand");
        BindPath(genesisButton, InputElement.IsEnabledProperty, "!IsGeneratingAddress");
        dialogButtons.Children.Add(genesisButton);

        var genesisContent = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        genesisButton.Content = genesisContent;
        genesisContent.Children.Add(new TextBlock
        {
            Text = "⚛",
            FontSize = 16,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var genesisText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        SetLocalizedText(genesisText, "initiate_genesis", serviceProvider);
        genesisContent.Children.Add(genesisText);

        var algorithmsText = new TextBlock
        {
            Text = "⟨ Kyber-768 · SPHINCS⁺ · Post-Quantum ⟩",
            FontSize = 10,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0),
        };
        // Only the colour is resource-driven. The text itself is a fixed literal, not localized.
        BindResource(algorithmsText, TextBlock.ForegroundProperty, "TextMuted");
        dialogStack.Children.Add(algorithmsText);

        // Banner shown after a new address was created
        var postGenesisBanner = Named(nameScope, new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 30, 0, 0),
            MaxWidth = 560,
            Padding = new Thickness(20, 16, 20, 16),
            CornerRadius = new CornerRadius(12),
            Cursor = new Cursor(StandardCursorType.Hand),
            BorderThickness = new Thickness(2),
            BoxShadow = BoxShadows.Parse("0 6 28 0 #6000D4FF"),
        }, "PostGenesisBanner");
        // Visibility and opacity are bound to separate properties, so the banner can fade through
        // PostGenesisBannerOpacity while still visible.
        BindPath(postGenesisBanner, Visual.IsVisibleProperty, "ShowPostGenesisBanner");
        BindPath(postGenesisBanner, Visual.OpacityProperty, "PostGenesisBannerOpacity");
        BindResource(postGenesisBanner, Border.BackgroundProperty, "CardDark");
        BindResource(postGenesisBanner, Border.BorderBrushProperty, "AccentPrimary");
        // Tapped fires for a press and release on the banner and is routed to the view's
        // PostGenesisBanner_Tapped handler.
        postGenesisBanner.AddHandler(InputElement.TappedEvent, view.PostGenesisBanner_Tapped);
        // Added last, so it draws above both the page and the dialog overlay. Top alignment with
        // MaxWidth 560 keeps it from covering the whole view.
        rootPanel.Children.Add(postGenesisBanner);

        var bannerStack = new StackPanel { Spacing = 6 };
        postGenesisBanner.Child = bannerStack;

        var bannerTitle = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        BindPath(bannerTitle, TextBlock.TextProperty, "LocalizedPostGenesisTitle");
        BindResource(bannerTitle, TextBlock.ForegroundProperty, "SuccessGreen");
        bannerStack.Children.Add(bannerTitle);

        var bannerSubtitle = new TextBlock
        {
            FontSize = 12,
            Foreground = Solid(0xFFA0C8E8),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        BindPath(bannerSubtitle, TextBlock.TextProperty, "LocalizedPostGenesisSubtitle");
        bannerStack.Children.Add(bannerSubtitle);

        // Ends the batch opened by BeginInit once every style and child is in place.
        view.EndInit();
        // Attaches the scope to the view so name lookups starting at the view resolve to the
        // elements registered through Named.
        NameScope.SetNameScope(view, nameScope);
        // Completed last, after every Named call has registered its element, so the scope holds
        // the full set of names when it is marked finished.
        nameScope.Complete();
    }

    /// <summary>
    /// Builds one cell of the details grid. It places the cell at the given row and column, binds
    /// its text with the caller's prepared Binding, which may carry a StringFormat, and colours it
    /// from a resource key. For example, DetailCell(1, 1, ...) lands in the second row and the
    /// star-width value column.
    /// </summary>
    private static TextBlock DetailCell(int row, int column, Binding textBinding, string foregroundKey, Thickness margin)
    {
        var cell = new TextBlock { FontSize = 12, Margin = margin };
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, column);
        cell.Bind(TextBlock.TextProperty, textBinding);
        BindResource(cell, TextBlock.ForegroundProperty, foregroundKey);
        return cell;
    }

    /// <summary>
    /// Sets the element's Name and registers it under the same name, so the name and the scope
    /// entry never differ. All names in this method share one scope, so each must be unique within
    /// it. The element is returned so the call can wrap a constructor inline.
    /// </summary>
    private static T Named<T>(INameScope nameScope, T element, string name) where T : StyledElement
    {
        element.Name = name;
        nameScope.Register(name, element);
        return element;
    }

    /// <summary>
    /// A plain path binding with no source. It resolves against the target's inherited data
    /// context, and a "!" prefix negates a boolean path.
    /// </summary>
    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path) =>
        target.Bind(property, new Binding(path));

    /// <summary>
    /// Binds to a resource key instead of setting a brush once. The property follows changes to
    /// that resource.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.Bind(property, new DynamicResourceExtension(key));

    /// <summary>
    /// Lets the localization extension decide whether the text can change. A returned binding keeps
    /// the text live, and any other value is set once as a string.
    /// </summary>
    private static void SetLocalizedText(TextBlock textBlock, string key, IServiceProvider serviceProvider)
    {
        // ProvideValue is given the same service provider that the view was built with.
        object value = new LocalizedBindingExtension { Key = key }.ProvideValue(serviceProvider);
        // When the result is not a binding, a null value leaves Text null, and anything else is
        // converted with ToString.
        if (value is IBinding binding)
            textBlock.Bind(TextBlock.TextProperty, binding);
        else
            textBlock.Text = value?.ToString();
    }

    /// <summary>
    /// The uint is read as ARGB, with the top byte as alpha. The brush is immutable, so its colour
    /// cannot be changed after it is created.
    /// </summary>
    private static IBrush Solid(uint color) => new ImmutableSolidColorBrush(color);

    /// <summary>
    /// Points are relative to the painted element's bounds, with (0,0) at top-left and (1,1) at
    /// bottom-right. For example, Gradient(0, 0, 0, 1, ...) runs top to bottom whatever the
    /// element's size.
    /// </summary>
    private static LinearGradientBrush Gradient(double startX, double startY, double endX, double endY, params (double Offset, uint Color)[] stops)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(startX, startY, RelativeUnit.Relative),
            EndPoint = new RelativePoint(endX, endY, RelativeUnit.Relative),
        };
        // Stops are added in the order given. Each pair's offset is the position along the
        // gradient line, and its colour is read as ARGB.
        foreach (var (offset, color) in stops)
            brush.GradientStops.Add(new GradientStop(Color.FromUInt32(color), offset));
        return brush;
    }
}
