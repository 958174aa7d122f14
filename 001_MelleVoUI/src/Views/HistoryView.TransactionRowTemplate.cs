/*
 * Builds in code the visual tree for one transaction row in the history list. The row has a
 * summary line laid out in an eight-column grid, and below it a details panel that shows only
 * while the row item's IsExpanded is true. BuildContent takes the name scope and the root
 * HistoryView from the service provider. It then uses three local helpers to bind controls to the
 * row's data, to theme resources and to localized text. Paths that start with "#TransactionList"
 * resolve through that name scope to a named element and read shared commands and labels from its
 * DataContext, while plain paths read the row item. Mining transactions are drawn by twin elements
 * whose visibility is bound to IsMiningTransaction and to its negation, and those elements are
 * filled with brushes from CreateMiningGradient.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Interactivity;
using System;
using QRCoder;
using SkiaSharp;

using MelleVo.UI.Services;
using MelleVo.UI.Markup;
using Avalonia.Data;

namespace MelleVo.UI.Views
{
    public partial class HistoryView : UserControl
    {
        private partial class HistoryViewBuilder
        {
            /// <summary>
            /// Returns the row's root Border with the whole tree already built. No data value is
            /// read here: every data-dependent property is a binding, resolved later against
            /// whatever DataContext the row receives. The serviceProvider is used again by each
            /// Localized call, so it must stay usable until this method returns.
            /// </summary>
            public static object BuildContent(IServiceProvider serviceProvider)
            {
                // This is the scope that the "#TransactionList" segments in binding paths are
                // looked up in. If the provider offers none, the `as` cast leaves it null.
                var nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;
                // Null when the provider has no root object provider or the root is not a
                // HistoryView; in that case the hash tap handler further down is simply not
                // attached.
                var view = (serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as HistoryView;

                // Every data binding goes through this helper so that "#Name" path segments can
                // find their element through the captured scope, held only weakly by each binding.
                // A path of "" binds to the DataContext itself, which is the row item, and a
                // leading "!" negates a boolean value.
                Binding CreateBinding(string path) =>
                    new Binding(path) { NameScope = new WeakReference<INameScope>(nameScope) };

                // Binds to the resource observable instead of reading the resource once. The
                // property therefore takes the value as soon as the control joins a tree that
                // defines the key, and it follows later changes to that key.
                static void Resource(Control target, AvaloniaProperty property, string key) =>
                    target.Bind(property, target.GetResourceObservable(key));

                // A new LocalizedBindingExtension is created for each call. If ProvideValue
                // returns an IBinding, the target stays bound to it; any other result is set once
                // as a fixed value.
                void Localized(AvaloniaObject target, AvaloniaProperty property, string key)
                {
                    object value = new LocalizedBindingExtension { Key = key }.ProvideValue(serviceProvider);
                    if (value is IBinding binding)
                        target.Bind(property, binding);
                    else
                        target.SetValue(property, value);
                }

                // Row container
                var rowBorder = new Border();
                // Separator brush, thickness, corner radius, margin and fill all come from theme
                // resources, so the row matches the rest of the table's styling.
                Resource(rowBorder, Border.BorderBrushProperty, "TableRowSeparator");
                Resource(rowBorder, Border.BorderThicknessProperty, "TableRowThickness");
                Resource(rowBorder, Border.CornerRadiusProperty, "TableRowRadius");
                Resource(rowBorder, Layoutable.MarginProperty, "TableRowMargin");
                Resource(rowBorder, Border.BackgroundProperty, "TableRowFill");

                // The vertical stack holds the summary grid first and the details border second,
                // so expanding a row pushes its details in below the summary.
                var rowPanel = new StackPanel();
                rowBorder.Child = rowPanel;

                // Summary line
                var summaryGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto,Auto,Auto,Auto"),
                    MinHeight = 55,
                    Margin = new Thickness(20, 8, 20, 8)
                };
                // The columns hold, in order, the expand arrow, date, type, address, amount, fee,
                // status and delete button. Only column 3 is star-sized, so the address takes the
                // leftover width and trims with an ellipsis while the other columns size to their
                // content.
                rowPanel.Children.Add(summaryGrid);

                // In Color's ARGB layout, the background's alpha byte of 00 makes it fully
                // transparent, so only the arrow glyph shows.
                var expandButton = new Button
                {
                    Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                    BorderThickness = new Thickness(0),
                    FontSize = 14,
                    FontWeight = FontWeight.Bold,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Padding = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(expandButton, 0);
                expandButton.Bind(ContentControl.ContentProperty, CreateBinding("ExpandArrow"));
                // The toggle command lives on the list's DataContext, not on the row item. Binding
                // the parameter to "" hands the row item itself to the command, so one shared
                // command can tell which row to toggle.
                expandButton.Bind(Button.CommandProperty, CreateBinding("#TransactionList.DataContext.ToggleExpandCommand"));
                expandButton.Bind(Button.CommandParameterProperty, CreateBinding(""));
                Resource(expandButton, TemplatedControl.ForegroundProperty, "PrimaryColor");
                summaryGrid.Children.Add(expandButton);

                var dateText = new TextBlock
                {
                    Margin = new Thickness(0, 0, 18, 0),
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(dateText, 1);
                dateText.Bind(TextBlock.TextProperty, CreateBinding("DateDisplay"));
                Resource(dateText, TextBlock.ForegroundProperty, "TextWhite");
                summaryGrid.Children.Add(dateText);

                var typePanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(typePanel, 2);
                summaryGrid.Children.Add(typePanel);

                var typeDot = new Border
                {
                    Width = 8,
                    Height = 8,
                    CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(0, 0, 8, 0)
                };
                // Non-mining rows show this dot, filled from the item's TypeColor. Mining rows
                // hide it and show miningDot instead, and because the two visibility bindings are
                // exact opposites, only one dot is ever shown.
                typeDot.Bind(Visual.IsVisibleProperty, CreateBinding("!IsMiningTransaction"));
                // TypeColor is colour text ("#FF4444"), which a Background takes and a brush's Color
                // does not.
                typeDot.Bind(Border.BackgroundProperty, CreateBinding("TypeColor"));
                typePanel.Children.Add(typeDot);

                // The mining dot uses a fixed diagonal gradient, top-left to bottom-right, in
                // place of the data-bound colour.
                var miningDot = new Border
                {
                    Width = 8,
                    Height = 8,
                    CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(0, 0, 8, 0),
                    Background = CreateMiningGradient(1, 1, 0xFF7B1FA2u)
                };
                miningDot.Bind(Visual.IsVisibleProperty, CreateBinding("IsMiningTransaction"));
                typePanel.Children.Add(miningDot);

                // For the type label, endY is 0, so the gradient runs horizontally across the
                // text.
                var miningTypeText = new TextBlock
                {
                    FontSize = 12,
                    Foreground = CreateMiningGradient(1, 0, 0xFF9C27B0u)
                };
                miningTypeText.Bind(TextBlock.TextProperty, CreateBinding("TypeDisplay"));
                miningTypeText.Bind(Visual.IsVisibleProperty, CreateBinding("IsMiningTransaction"));
                typePanel.Children.Add(miningTypeText);

                // This shows the same TypeDisplay text as miningTypeText but in the theme's plain
                // text colour; IsMiningTransaction decides which of the two is visible.
                var typeText = new TextBlock { FontSize = 12 };
                typeText.Bind(TextBlock.TextProperty, CreateBinding("TypeDisplay"));
                Resource(typeText, TextBlock.ForegroundProperty, "TextWhite");
                typeText.Bind(Visual.IsVisibleProperty, CreateBinding("!IsMiningTransaction"));
                typePanel.Children.Add(typeText);

                var addressText = new TextBlock
                {
                    Margin = new Thickness(0, 0, 18, 0),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(addressText, 3);
                // The summary text comes from Address, while the tooltip and the details panel's
                // From field use FullAddress, so the two properties may hold different text.
                addressText.Bind(TextBlock.TextProperty, CreateBinding("Address"));
                Resource(addressText, TextBlock.ForegroundProperty, "PrimaryColor");
                addressText.Bind(ToolTip.TipProperty, CreateBinding("FullAddress"));
                summaryGrid.Children.Add(addressText);

                // A plain Panel places both amount texts in the same cell. Because their
                // visibility bindings are opposites, and a hidden element takes no space, the cell
                // sizes to whichever one is shown.
                var amountPanel = new Panel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                Grid.SetColumn(amountPanel, 4);
                summaryGrid.Children.Add(amountPanel);

                var amountText = new TextBlock
                {
                    FontSize = 14,
                    FontWeight = FontWeight.Bold
                };
                amountText.Bind(TextBlock.TextProperty, CreateBinding("AmountDisplay"));
                // Non-mining amounts take their brush from the item's AmountColor; the mining
                // amount next to it uses a fixed gradient.
                amountText.Bind(TextBlock.ForegroundProperty, CreateBinding("AmountColor"));
                amountText.Bind(Visual.IsVisibleProperty, CreateBinding("!IsMiningTransaction"));
                amountPanel.Children.Add(amountText);

                var miningAmountText = new TextBlock
                {
                    FontSize = 14,
                    FontWeight = FontWeight.Bold,
                    Foreground = CreateMiningGradient(1, 1, 0xFF7B1FA2u)
                };
                miningAmountText.Bind(TextBlock.TextProperty, CreateBinding("AmountDisplay"));
                miningAmountText.Bind(Visual.IsVisibleProperty, CreateBinding("IsMiningTransaction"));
                amountPanel.Children.Add(miningAmountText);

                var feeText = new TextBlock
                {
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                Grid.SetColumn(feeText, 5);
                // Fee, status and delete in columns 5 to 7 are shown only while the list's
                // IsDesktopLayout is true. When they are hidden, those Auto columns shrink to zero
                // width and the address column gets the space.
                feeText.Bind(Visual.IsVisibleProperty, CreateBinding("#TransactionList.DataContext.IsDesktopLayout"));
                feeText.Bind(TextBlock.TextProperty, CreateBinding("FeeDisplay"));
                feeText.Bind(TextBlock.ForegroundProperty, CreateBinding("FeeDisplayColor"));
                summaryGrid.Children.Add(feeText);

                var statusBorder = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(12, 5, 12, 5),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The status appears as a pill: corner radius 12 with padding around the text.
                // Both its background and its text colour come from the row item.
                Grid.SetColumn(statusBorder, 6);
                statusBorder.Bind(Visual.IsVisibleProperty, CreateBinding("#TransactionList.DataContext.IsDesktopLayout"));
                statusBorder.Bind(Border.BackgroundProperty, CreateBinding("StatusBackground"));
                summaryGrid.Children.Add(statusBorder);

                var statusText = new TextBlock { FontSize = 11 };
                statusText.Bind(TextBlock.TextProperty, CreateBinding("StatusDisplay"));
                statusText.Bind(TextBlock.ForegroundProperty, CreateBinding("StatusColor"));
                statusBorder.Child = statusText;

                // The red border brush is set directly on the button, while its background comes
                // from the CardDark resource.
                var deleteButton = new Button
                {
                    BorderBrush = new ImmutableSolidColorBrush(0xFFFF4444u),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8, 5, 8, 5),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(deleteButton, 7);
                deleteButton.Bind(Visual.IsVisibleProperty, CreateBinding("#TransactionList.DataContext.IsDesktopLayout"));
                // As with the expand button, the "" parameter passes the whole row item to the
                // list-level delete command.
                deleteButton.Bind(Button.CommandProperty, CreateBinding("#TransactionList.DataContext.DeleteTransactionCommand"));
                deleteButton.Bind(Button.CommandParameterProperty, CreateBinding(""));
                Resource(deleteButton, TemplatedControl.BackgroundProperty, "CardDark");
                deleteButton.Bind(ToolTip.TipProperty, CreateBinding("#TransactionList.DataContext.LocalizedDeleteTooltip"));
                summaryGrid.Children.Add(deleteButton);

                var deleteIcon = new TextBlock
                {
                    Text = "🗑",
                    FontSize = 14
                };
                Resource(deleteIcon, TextBlock.ForegroundProperty, "ErrorRed");
                deleteButton.Content = deleteIcon;

                // Expanded details
                var detailsBorder = new Border
                {
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Margin = new Thickness(20, 0, 20, 12),
                    Padding = new Thickness(20, 15, 20, 15)
                };
                // Every row builds this section up front; it only appears while the item's
                // IsExpanded is true.
                detailsBorder.Bind(Visual.IsVisibleProperty, CreateBinding("IsExpanded"));
                Resource(detailsBorder, Border.BackgroundProperty, "CardDark");
                Resource(detailsBorder, Border.BorderBrushProperty, "BorderColor");
                rowPanel.Children.Add(detailsBorder);

                // The five Auto rows hold the hash, the from address, a three-cell row
                // (item-defined value, fee, confirmations), the proof token and the footer. Rows
                // 0, 1, 3 and 4 span all three star columns.
                var detailsGrid = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
                    ColumnDefinitions = new ColumnDefinitions("*,*,*")
                };
                detailsBorder.Child = detailsGrid;

                var hashPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
                Grid.SetRow(hashPanel, 0);
                Grid.SetColumnSpan(hashPanel, 3);
                detailsGrid.Children.Add(hashPanel);

                var hashLabel = new TextBlock { FontSize = 11 };
                hashLabel.Bind(TextBlock.TextProperty, CreateBinding("#TransactionList.DataContext.LocalizedTransactionHashLabel"));
                Resource(hashLabel, TextBlock.ForegroundProperty, "TableHeaderText");
                hashPanel.Children.Add(hashLabel);

                var hashBorder = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(10, 8, 10, 8),
                    Margin = new Thickness(0, 4, 0, 0),
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                Resource(hashBorder, Border.BackgroundProperty, "InputBackground");
                Localized(hashBorder, ToolTip.TipProperty, "hist_click_copy");
                // Tag carries the hash on the element that receives the tap, so the view's
                // TxHash_Tapped handler can reach it through the event's sender.
                hashBorder.Bind(Control.TagProperty, CreateBinding("TxHash"));
                if (view != null)
                {
                    // Routing covers Direct and Bubble, so the handler also runs when a tap on the
                    // inner text block bubbles up to this border, not only for taps on the
                    // border's padding. The handler is registered without handledEventsToo, so a
                    // tap that a child marks handled does not reach it.
                    hashBorder.AddHandler(InputElement.TappedEvent, new EventHandler<TappedEventArgs>(view.TxHash_Tapped), RoutingStrategies.Direct | RoutingStrategies.Bubble);
                }
                hashPanel.Children.Add(hashBorder);

                // The hash sits in a SelectableTextBlock so users can select part of it; wrapping
                // keeps a long hash inside the three-column span.
                var hashText = new SelectableTextBlock
                {
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    SelectionBrush = new ImmutableSolidColorBrush(0xFF00D4FFu)
                };
                hashText.Bind(TextBlock.TextProperty, CreateBinding("TxHash"));
                Resource(hashText, TextBlock.ForegroundProperty, "PrimaryColor");
                hashBorder.Child = hashText;

                // The context menu gives a second way to copy the hash. Unlike the row-level
                // commands, its command parameter is the TxHash string rather than the row item.
                var hashMenu = new ContextMenu();
                hashText.ContextMenu = hashMenu;

                var copyHashItem = new MenuItem();
                Localized(copyHashItem, MenuItem.HeaderProperty, "copy");
                copyHashItem.Bind(MenuItem.CommandProperty, CreateBinding("#TransactionList.DataContext.CopyTxHashCommand"));
                copyHashItem.Bind(MenuItem.CommandParameterProperty, CreateBinding("TxHash"));
                hashMenu.Items.Add(copyHashItem);

                // The From row spans all three columns and shows FullAddress untrimmed.
                var fromPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
                Grid.SetRow(fromPanel, 1);
                Grid.SetColumnSpan(fromPanel, 3);
                detailsGrid.Children.Add(fromPanel);

                var fromLabel = new TextBlock { FontSize = 11 };
                fromLabel.Bind(TextBlock.TextProperty, CreateBinding("#TransactionList.DataContext.LocalizedFromAddressLabel"));
                Resource(fromLabel, TextBlock.ForegroundProperty, "TableHeaderText");
                fromPanel.Children.Add(fromLabel);

                var fromBorder = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(10, 8, 10, 8),
                    Margin = new Thickness(0, 4, 0, 0)
                };
                Resource(fromBorder, Border.BackgroundProperty, "InputBackground");
                fromPanel.Children.Add(fromBorder);

                var fromText = new TextBlock { FontSize = 11 };
                fromText.Bind(TextBlock.TextProperty, CreateBinding("FullAddress"));
                Resource(fromText, TextBlock.ForegroundProperty, "TextWhite");
                fromBorder.Child = fromText;

                var leftPanel = new StackPanel();
                Grid.SetRow(leftPanel, 2);
                Grid.SetColumn(leftPanel, 0);
                detailsGrid.Children.Add(leftPanel);

                var leftLabel = new TextBlock { FontSize = 11 };
                // Both the label and the value of this cell come from the row item, through
                // BottomLeftLabel and BottomLeftValue, so the item decides what appears here.
                leftLabel.Bind(TextBlock.TextProperty, CreateBinding("BottomLeftLabel"));
                Resource(leftLabel, TextBlock.ForegroundProperty, "TableHeaderText");
                leftPanel.Children.Add(leftLabel);

                var leftValue = new TextBlock
                {
                    FontSize = 13,
                    FontWeight = FontWeight.Bold,
                    Margin = new Thickness(0, 4, 0, 0)
                };
                leftValue.Bind(TextBlock.TextProperty, CreateBinding("BottomLeftValue"));
                Resource(leftValue, TextBlock.ForegroundProperty, "TextWhite");
                leftPanel.Children.Add(leftValue);

                var feePanel = new StackPanel();
                Grid.SetRow(feePanel, 2);
                Grid.SetColumn(feePanel, 1);
                detailsGrid.Children.Add(feePanel);

                var feeLabel = new TextBlock { FontSize = 11 };
                feeLabel.Bind(TextBlock.TextProperty, CreateBinding("FeeLabelDisplay"));
                Resource(feeLabel, TextBlock.ForegroundProperty, "TableHeaderText");
                feePanel.Children.Add(feeLabel);

                var feeValue = new TextBlock
                {
                    FontSize = 13,
                    FontWeight = FontWeight.Bold,
                    Margin = new Thickness(0, 4, 0, 0)
                };
                // This reuses FeeDisplay and FeeDisplayColor from the summary's fee column. The
                // fee therefore stays visible in the details even when IsDesktopLayout hides that
                // column.
                feeValue.Bind(TextBlock.TextProperty, CreateBinding("FeeDisplay"));
                feeValue.Bind(TextBlock.ForegroundProperty, CreateBinding("FeeDisplayColor"));
                feePanel.Children.Add(feeValue);

                var confirmationsPanel = new StackPanel();
                Grid.SetRow(confirmationsPanel, 2);
                Grid.SetColumn(confirmationsPanel, 2);
                detailsGrid.Children.Add(confirmationsPanel);

                var confirmationsLabel = new TextBlock { FontSize = 11 };
                // The label is shared by all rows through the list's DataContext; the value comes
                // from each item.
                confirmationsLabel.Bind(TextBlock.TextProperty, CreateBinding("#TransactionList.DataContext.LocalizedConfirmationsLabel"));
                Resource(confirmationsLabel, TextBlock.ForegroundProperty, "TableHeaderText");
                confirmationsPanel.Children.Add(confirmationsLabel);

                var confirmationsValue = new TextBlock
                {
                    FontSize = 13,
                    FontWeight = FontWeight.Bold,
                    Margin = new Thickness(0, 4, 0, 0)
                };
                confirmationsValue.Bind(TextBlock.TextProperty, CreateBinding("ConfirmationsDisplay"));
                Resource(confirmationsValue, TextBlock.ForegroundProperty, "TextWhite");
                confirmationsPanel.Children.Add(confirmationsValue);

                // Payment proof
                var proofBorder = new Border
                {
                    BorderBrush = new ImmutableSolidColorBrush(0xFF6B21A8u),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(12, 10, 12, 10),
                    Margin = new Thickness(0, 12, 0, 0)
                };
                Grid.SetRow(proofBorder, 3);
                Grid.SetColumnSpan(proofBorder, 3);
                // The proof block appears only while the item's HasProofToken is true, and it
                // spans all three columns.
                proofBorder.Bind(Visual.IsVisibleProperty, CreateBinding("HasProofToken"));
                Resource(proofBorder, Border.BackgroundProperty, "CardDark");
                detailsGrid.Children.Add(proofBorder);

                // The token text gets the star column and the copy button the Auto column, so the
                // button keeps its natural size while the token wraps beside it.
                var proofGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                proofBorder.Child = proofGrid;

                var proofPanel = new StackPanel();
                Grid.SetColumn(proofPanel, 0);
                proofGrid.Children.Add(proofPanel);

                var proofLabel = new TextBlock
                {
                    FontSize = 11,
                    FontWeight = FontWeight.Bold
                };
                Localized(proofLabel, TextBlock.TextProperty, "transaction_proof_token_label");
                Resource(proofLabel, TextBlock.ForegroundProperty, "TableAccentText");
                proofPanel.Children.Add(proofLabel);

                var proofText = new SelectableTextBlock
                {
                    FontSize = 10,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 10, 0),
                    SelectionBrush = new ImmutableSolidColorBrush(0xFFA855F7u)
                };
                proofText.Bind(TextBlock.TextProperty, CreateBinding("ProofToken"));
                Resource(proofText, TextBlock.ForegroundProperty, "TableAccentText");
                proofPanel.Children.Add(proofText);

                var copyProofButton = new Button
                {
                    Background = new ImmutableSolidColorBrush(0x6B21A833u),
                    BorderBrush = new ImmutableSolidColorBrush(0xFFA855F7u),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(14, 8, 14, 8),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(copyProofButton, 1);
                // CopyProofCommand receives the whole row item, in the same way as the expand and
                // delete commands.
                copyProofButton.Bind(Button.CommandProperty, CreateBinding("#TransactionList.DataContext.CopyProofCommand"));
                copyProofButton.Bind(Button.CommandParameterProperty, CreateBinding(""));
                // Unlike the neighbouring labels, this tooltip is set as a literal string and does
                // not go through Localized.
                ToolTip.SetTip(copyProofButton, "Share this off-chain only. Expires in 30 min.");
                proofGrid.Children.Add(copyProofButton);

                var copyProofContent = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6
                };
                // The button's content is a horizontal stack, spaced by 6, that places an icon
                // glyph before the localized caption.
                copyProofButton.Content = copyProofContent;

                copyProofContent.Children.Add(new TextBlock
                {
                    Text = "📋",
                    FontSize = 14
                });

                var copyProofText = new TextBlock
                {
                    FontSize = 12,
                    FontWeight = FontWeight.Bold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Localized(copyProofText, TextBlock.TextProperty, "transaction_copy_proof");
                Resource(copyProofText, TextBlock.ForegroundProperty, "TableAccentText");
                copyProofContent.Children.Add(copyProofText);

                // Footer
                var footerBorder = new Border
                {
                    Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Padding = new Thickness(0, 10, 0, 0),
                    Margin = new Thickness(0, 12, 0, 0)
                };
                // A border of thickness 1 on the top edge only draws a separator line above the
                // footer, and the padding and margin space it away from the proof block.
                Grid.SetRow(footerBorder, 4);
                Grid.SetColumnSpan(footerBorder, 3);
                Resource(footerBorder, Border.BorderBrushProperty, "BorderColor");
                detailsGrid.Children.Add(footerBorder);

                // A WrapPanel lets the footer items flow onto another line when the details area
                // is too narrow to fit them, rather than clipping them.
                var footerPanel = new WrapPanel();
                footerBorder.Child = footerPanel;

                var shieldText = new TextBlock
                {
                    Text = "⛨",
                    Margin = new Thickness(0, 0, 8, 2),
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Resource(shieldText, TextBlock.ForegroundProperty, "SuccessGreen");
                footerPanel.Children.Add(shieldText);

                // Literal text set in a monospace font; it is not passed through Localized.
                var signedText = new TextBlock
                {
                    Text = "Signed SPHINCS+",
                    FontFamily = new FontFamily("monospace"),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Resource(signedText, TextBlock.ForegroundProperty, "TableHeaderText");
                footerPanel.Children.Add(signedText);

                var firstSeparator = new TextBlock
                {
                    Text = "·",
                    FontSize = 11,
                    Margin = new Thickness(8, 0, 8, 2),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Resource(firstSeparator, TextBlock.ForegroundProperty, "TableHeaderText");
                footerPanel.Children.Add(firstSeparator);

                var sealedText = new TextBlock
                {
                    Text = "Sealed Kyber768",
                    FontFamily = new FontFamily("monospace"),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Resource(sealedText, TextBlock.ForegroundProperty, "TableHeaderText");
                footerPanel.Children.Add(sealedText);

                var secondSeparator = new TextBlock
                {
                    Text = "·",
                    FontSize = 11,
                    Margin = new Thickness(8, 0, 8, 2),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Resource(secondSeparator, TextBlock.ForegroundProperty, "TableHeaderText");
                footerPanel.Children.Add(secondSeparator);

                var footerConfirmationsLabel = new TextBlock
                {
                    FontFamily = new FontFamily("monospace"),
                    FontSize = 11,
                    Margin = new Thickness(0, 0, 5, 2),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The footer repeats the confirmations label and value in monospace. It is bound
                // to the same sources as the confirmations cell in row 2, so the two always agree.
                footerConfirmationsLabel.Bind(TextBlock.TextProperty, CreateBinding("#TransactionList.DataContext.LocalizedConfirmationsLabel"));
                Resource(footerConfirmationsLabel, TextBlock.ForegroundProperty, "TableHeaderText");
                footerPanel.Children.Add(footerConfirmationsLabel);

                var footerConfirmationsValue = new TextBlock
                {
                    FontFamily = new FontFamily("monospace"),
                    FontSize = 11,
                    Margin = new Thickness(0, 0, 0, 2),
                    VerticalAlignment = VerticalAlignment.Center
                };
                footerConfirmationsValue.Bind(TextBlock.TextProperty, CreateBinding("ConfirmationsDisplay"));
                Resource(footerConfirmationsValue, TextBlock.ForegroundProperty, "TableHeaderText");
                footerPanel.Children.Add(footerConfirmationsValue);

                // Only rowBorder is returned; every other element built above is attached to it,
                // directly or through its children.
                return rowBorder;
            }

            /// <summary>
            /// Builds a three-stop linear gradient that starts at the top-left of the target. endX
            /// and endY are relative coordinates: (1,1) runs diagonally to the bottom-right and
            /// (1,0) runs straight from left to right. The first two stops are fixed, and lastColor
            /// sets the final stop.
            /// </summary>
            private static LinearGradientBrush CreateMiningGradient(double endX, double endY, uint lastColor)
            {
                // Relative units scale the gradient to whatever size the element is given, whether
                // an 8x8 dot or a line of text.
                var brush = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(endX, endY, RelativeUnit.Relative)
                };
                brush.GradientStops.Add(new GradientStop(Color.FromUInt32(0xFFE040FBu), 0));
                brush.GradientStops.Add(new GradientStop(Color.FromUInt32(0xFFBF00FFu), 0.5));
                // For example, CreateMiningGradient(1, 0, 0xFF9C27B0u) gives the type text a
                // horizontal gradient with its fixed stops at offsets 0 and 0.5, ending at the
                // passed colour at offset 1.
                brush.GradientStops.Add(new GradientStop(Color.FromUInt32(lastColor), 1));
                return brush;
            }
        }
    }
}
