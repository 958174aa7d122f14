/*
 * Builds the roundtable chat view's visual tree in code instead of markup. It first adds
 * view-level styles (timed fade-in animations and hover backgrounds), then creates a root Grid
 * with four layers in draw order: the chat layer, a leave-confirmation overlay, a denial overlay
 * and an entry-gate overlay. All four layers start hidden. Every element that other view code must
 * reach by name goes through Register into one NameScope, which is attached to the view and
 * completed only after the whole tree exists. Click, key, tap and pointer events are wired to the
 * view's handlers as each control is created, and localized texts are set through ApplyValue.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia;
using Avalonia.Threading;
using System.Collections.Concurrent;
using Avalonia.Animation;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using MelleVo.UI.Markup;

namespace MelleVo.UI.Views
{
    public partial class RoundtableChatView : UserControl
    {
        /// <summary>
        /// Runs once per view and fills an empty view; serviceProvider is used only to resolve the
        /// two localized texts. Calling it twice on the same view would add the styles again and
        /// replace Content with a second tree, so it expects a fresh view.
        /// </summary>
        private static void BuildViewTree(IServiceProvider serviceProvider, RoundtableChatView view)
        {
            // One scope for the whole tree, so every Name passed to Register below must be unique
            // within it.
            var nameScope = new NameScope();

            // The inscription font is used in two ways: it is published as the "RiseInside"
            // resource for resource lookups, and the same instance is assigned directly to most
            // text below.
            var riseInside = InscriptionFont;
            view.Resources["RiseInside"] = riseInside;

            // Matches any Border with class "msg-fog" that is placed under this view, including
            // ones added at run time; nothing built here carries the class. Over 1.8 s the opacity
            // goes from 0 to 0.15 at 40 % (0.72 s) and then to 1. FillMode.Forward keeps the final
            // opacity of 1 after the animation ends.
            view.Styles.Add(new Style(x => x.OfType<Border>().Class("msg-fog"))
            {
                Animations = { FadeIn(TimeSpan.FromSeconds(1.8), (0d, 0d), (0.4, 0.15), (1d, 1d)) }
            });
            // Over 2.2 s each cue equals its opacity, so the fade is effectively linear: at 0.66 s
            // (cue 0.3) the opacity is 0.3, and it holds at 1 once finished.
            view.Styles.Add(new Style(x => x.OfType<Border>().Class("msg-inscription"))
            {
                Animations = { FadeIn(TimeSpan.FromSeconds(2.2), (0d, 0d), (0.3, 0.3), (0.6, 0.6), (1d, 1d)) }
            });
            // The ":pointerover" class is Avalonia's pseudo-class selector, so this setter applies
            // only while the pointer is over a button with class "send-btn". The button built
            // below carries that class.
            view.Styles.Add(new Style(x => x.OfType<Button>().Class("send-btn").Class(":pointerover"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFFFA500)) }
            });
            // Hover background for buttons with class "leave-btn". It is used by the hidden leave
            // button in the input footer.
            view.Styles.Add(new Style(x => x.OfType<Button>().Class("leave-btn").Class(":pointerover"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF8B0000)) }
            });
            // Hover style for the final leave button in the confirmation overlay. It sets both a
            // background and a full opacity of 1; the button's own Opacity is set to 0.85.
            view.Styles.Add(new Style(x => x.OfType<Button>().Class("leave-confirm").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFCC0000)),
                    new Setter(Visual.OpacityProperty, 1d)
                }
            });

            // The root Grid has no row or column definitions, so every child shares its single
            // cell. The four layers therefore overlap, and later children draw above earlier ones.
            var root = new Grid();
            view.Content = root;

            // Chat layer
            var chatLayer = Register(nameScope, new Border
            {
                Name = "ChatLayer",
                [!Border.BackgroundProperty] = new DynamicResourceExtension("CardDark"),
                CornerRadius = new CornerRadius(0),
                ClipToBounds = true,
                IsVisible = false
            });
            // The chat layer is added first, so any visible overlay covers it. It starts hidden,
            // so some other code must set IsVisible before anything shows.
            root.Children.Add(chatLayer);

            // The rows hold the header, the seat-loading line, the message area and the input row.
            // Only the message row is "*", so it takes whatever height the three Auto rows leave
            // over inside the 20-pixel margin.
            var chatGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
                Margin = new Thickness(20)
            };
            // The chat layer's Border clips to its bounds, so the grid's content cannot draw
            // outside it.
            chatLayer.Child = chatGrid;

            // Header
            var header = new Grid
            {
                [Grid.RowProperty] = 0,
                Margin = new Thickness(0, 0, 0, 8),
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto")
            };
            // The header columns are badge (Auto), title (*), flame score (Auto) and back button
            // (Auto). The title column absorbs the spare width, which pushes the score and back
            // button to the right edge.
            chatGrid.Children.Add(header);

            // The badge slot starts hidden and has a transparent background. While hidden it takes
            // no layout space, so the title sits at the left edge. Other code finds it and its
            // image through the names "BadgeContainer" and "BadgeImage".
            var badgeContainer = Register(nameScope, new Border
            {
                Name = "BadgeContainer",
                [Grid.ColumnProperty] = 0,
                Width = 85,
                Height = 85,
                Margin = new Thickness(0, 0, 14, 0),
                CornerRadius = new CornerRadius(0),
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                BorderThickness = new Thickness(0),
                IsVisible = false,
                VerticalAlignment = VerticalAlignment.Center,
                [ToolTip.TipProperty] = "Your Seat Badge"
            });
            // Register returns the element it was given, so the registered Image can be assigned
            // inline as the Child.
            badgeContainer.Child = Register(nameScope, new Image
            {
                Name = "BadgeImage",
                Stretch = Stretch.Uniform,
                Width = 85,
                Height = 85,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            // The badge is added to column 0 of the header.
            header.Children.Add(badgeContainer);

            // The title block has no name and no handlers; its two lines are fixed text in the
            // inscription font.
            header.Children.Add(new StackPanel
            {
                [Grid.ColumnProperty] = 1,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        Text = "SERAPHIM ROUNDTABLE",
                        FontSize = TitleSize,
                        FontWeight = FontWeight.Bold,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("WarningYellow"),
                        FontFamily = riseInside
                    },
                    new TextBlock
                    {
                        Text = "Exclusive encrypted whisper chat for the Inner Circle. Only the top 7 Flame bearers may enter.",
                        FontSize = 11,
                        FontStyle = FontStyle.Italic,
                        Foreground = new ImmutableSolidColorBrush(0xFFFFA500),
                        Margin = new Thickness(0, 4, 0, 0),
                        FontFamily = riseInside
                    }
                }
            });

            // The score box is aligned to the top rather than centred, so it stays at the header's
            // top edge when the 85-pixel badge makes the row taller.
            var flameScoreBorder = Register(nameScope, new Border
            {
                Name = "FlameScoreBorder",
                [Grid.ColumnProperty] = 2,
                [!Border.BackgroundProperty] = new DynamicResourceExtension("CardDark"),
                BorderBrush = new ImmutableSolidColorBrush(0x44FFD700),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Top,
                [ToolTip.TipProperty] = "Your total burned IXLAZA (private)"
            });
            // A horizontal icon and label pair. Only the label is registered, as "FlameScoreText",
            // so code can replace its starting text of "0 … burned".
            flameScoreBorder.Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new TextBlock
                    {
                        Text = "𓆃",
                        FontSize = 14,
                        Foreground = new ImmutableSolidColorBrush(0xFFFFA500),
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    Register(nameScope, new TextBlock
                    {
                        Name = "FlameScoreText",
                        Text = "0 IXLAZA burned",
                        FontSize = 10,
                        Foreground = new ImmutableSolidColorBrush(0x99FFD700),
                        FontFamily = riseInside,
                        VerticalAlignment = VerticalAlignment.Center
                    })
                }
            };
            // The score box is added to column 2 of the header.
            header.Children.Add(flameScoreBorder);

            // The back button is not registered, so its only hook is the Click handler wired
            // below. Its glyph is sized by TitleSize to match the title text.
            var backButton = new Button
            {
                [Grid.ColumnProperty] = 3,
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                BorderBrush = new ImmutableSolidColorBrush(0xFFFFD700),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(8),
                Width = 50,
                Height = 50,
                Padding = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand),
                [ToolTip.TipProperty] = "Back to Stake Vault",
                Content = new TextBlock
                {
                    Text = "⇇",
                    FontSize = TitleSize,
                    FontWeight = FontWeight.Bold,
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("WarningYellow"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            // The same BackButton_Click handler is also wired to the entry gate's "Return to
            // Vault" button, so both routes share one exit path.
            backButton.Click += view.BackButton_Click;
            // The back button is added to column 3 of the header.
            header.Children.Add(backButton);

            // Seat loading row
            chatGrid.Children.Add(new StackPanel
            {
                [Grid.RowProperty] = 1,
                Margin = new Thickness(0, 0, 0, 4),
                Children =
                {
                    Register(nameScope, new TextBlock
                    {
                        Name = "BadgesLoading",
                        Text = "Loading seats...",
                        FontSize = 10,
                        Foreground = new ImmutableSolidColorBrush(0xFF556677),
                        FontFamily = riseInside,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        IsVisible = false
                    })
                }
            });

            // Message area
            chatGrid.Children.Add(new Border
            {
                [Grid.RowProperty] = 2,
                BorderBrush = new ImmutableSolidColorBrush(0xFFFFD700),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 0, 12),
                ClipToBounds = true,
                Child = new Grid
                {
                    Children =
                    {
                        new Image
                        {
                            // The message area stacks three children in one Grid cell: the
                            // background image at 0.55 opacity, a 0.72-opacity CardDark veil over
                            // it, and the scrolling MessagesPanel on top. The image is loaded
                            // while the tree is built, so a failure to open the asset propagates
                            // out of BuildViewTree. The panel's 50-pixel bottom margin leaves
                            // empty room below the last message.
                            Source = LoadBitmap("avares://MelleVo.UI/Assets/Images/1111x666.png"),
                            Stretch = Stretch.UniformToFill,
                            Opacity = 0.55
                        },
                        new Border
                        {
                            [!Border.BackgroundProperty] = new DynamicResourceExtension("CardDark"),
                            Opacity = 0.72,
                            CornerRadius = new CornerRadius(6)
                        },
                        Register(nameScope, new ScrollViewer
                        {
                            Name = "ChatScrollViewer",
                            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                            Content = Register(nameScope, new StackPanel
                            {
                                Name = "MessagesPanel",
                                Spacing = 6,
                                Margin = new Thickness(12, 10, 12, 50)
                            })
                        })
                    }
                }
            });

            // Input row
            var inputGrid = new Grid
            {
                [Grid.RowProperty] = 3,
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto")
            };
            // The input row's grid uses two columns (text box, send button) and two rows. Row 1
            // holds the footer, which spans both columns.
            chatGrid.Children.Add(inputGrid);

            // MaxLength 500 caps what can be typed or pasted. With AcceptsReturn false, Enter does
            // not insert a line break.
            var messageInput = Register(nameScope, new TextBox
            {
                Name = "MessageInput",
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                FontFamily = riseInside,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(12, 8, 12, 8),
                Watermark = "Whisper to the Roundtable...",
                MaxLength = 500,
                AcceptsReturn = false
            });
            // Subscribing with += receives only key events the TextBox has not already marked
            // handled.
            messageInput.KeyDown += view.MessageInput_KeyDown;
            // The TextBox itself is borderless and transparent, so this wrapping Border provides
            // the visible frame, its rounded corners and the CardDark fill.
            inputGrid.Children.Add(new Border
            {
                [Grid.RowProperty] = 0,
                [Grid.ColumnProperty] = 0,
                [!Border.BackgroundProperty] = new DynamicResourceExtension("CardDark"),
                BorderBrush = new ImmutableSolidColorBrush(0xFFFFA500),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 8, 0),
                Child = messageInput
            });

            // The send label is built apart from the button because its text comes from the
            // localized "send" key rather than a literal.
            var sendText = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                FontFamily = riseInside,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMuted"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // ProvideValue may return either a binding or a plain value; ApplyValue binds the
            // first and assigns the second, so the label works in both cases.
            ApplyValue(sendText, TextBlock.TextProperty, new LocalizedBindingExtension { Key = "send" }.ProvideValue(serviceProvider));

            // The "send-btn" class links this button to the hover style added at the top. Its
            // fixed 100×45 size keeps the input row steady whatever the label text becomes.
            var sendButton = Register(nameScope, new Button
            {
                Name = "SendButton",
                [Grid.RowProperty] = 0,
                [Grid.ColumnProperty] = 1,
                Classes = { "send-btn" },
                Background = new ImmutableSolidColorBrush(0xFFFFD700),
                [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("TextMuted"),
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                FontFamily = riseInside,
                CornerRadius = new CornerRadius(8),
                Width = 100,
                Height = 45,
                Padding = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand),
                [ToolTip.TipProperty] = "Send message",
                Content = sendText
            });
            // Clicking Send goes to SendButton_Click. Enter in the text box reaches
            // MessageInput_KeyDown instead, so each path has its own handler.
            sendButton.Click += view.SendButton_Click;
            inputGrid.Children.Add(sendButton);

            // The footer grid sits in row 1 and spans both columns of the input grid. Its own
            // "*,Auto" columns put the cooldown text on the left and the leave controls on the
            // right.
            var footerGrid = new Grid
            {
                [Grid.RowProperty] = 1,
                [Grid.ColumnSpanProperty] = 2,
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 4, 0, 0)
            };
            inputGrid.Children.Add(footerGrid);

            // CooldownText starts hidden and empty. Code that shows a cooldown must set both its
            // Text and its IsVisible through the registered name.
            footerGrid.Children.Add(Register(nameScope, new TextBlock
            {
                Name = "CooldownText",
                [Grid.ColumnProperty] = 0,
                FontSize = 10,
                Foreground = new ImmutableSolidColorBrush(0xFFFFA500),
                FontFamily = riseInside,
                Margin = new Thickness(4, 0, 0, 0),
                IsVisible = false
            }));

            // The leave button is created here, before the panel that holds it, so its Click
            // handler can be wired first. It starts hidden, and its tooltip states the cost of
            // leaving.
            var leaveButton = Register(nameScope, new Button
            {
                Name = "LeaveButton",
                Classes = { "leave-btn" },
                Background = new ImmutableSolidColorBrush(0xFF330000),
                [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("ErrorRed"),
                BorderBrush = new ImmutableSolidColorBrush(0xFF444466),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 3, 10, 3),
                FontSize = 9,
                Cursor = new Cursor(StandardCursorType.Hand),
                IsVisible = false,
                [ToolTip.TipProperty] = "Leave the Roundtable forever — burns 5 IXLAZA",
                Content = new TextBlock
                {
                    Text = "𓉸 LEAVE FOREVER",
                    FontSize = 9,
                    FontWeight = FontWeight.Bold,
                    FontFamily = riseInside,
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ErrorRed")
                }
            });
            // This click does not leave at once. Its handler is what the confirmation overlay's
            // confirm and cancel buttons are paired with.
            leaveButton.Click += view.LeaveButton_Click;

            // The checkbox comes before the leave button in Children, so in this horizontal panel
            // it sits to the left. Its tooltip says it unlocks the leave button; that link is made
            // by code outside this tree.
            footerGrid.Children.Add(new StackPanel
            {
                [Grid.ColumnProperty] = 1,
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    Register(nameScope, new CheckBox
                    {
                        Name = "LeaveCheckbox",
                        Width = 18,
                        Height = 18,
                        VerticalAlignment = VerticalAlignment.Center,
                        [ToolTip.TipProperty] = "Unlock the leave button",
                        Cursor = new Cursor(StandardCursorType.Hand)
                    }),
                    leaveButton
                }
            });

            // Leave confirmation overlay
            var leaveConfirmOverlay = Register(nameScope, new Border
            {
                Name = "LeaveConfirmOverlay",
                [!Border.BackgroundProperty] = new DynamicResourceExtension("CardDark"),
                IsVisible = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            });
            // The confirmation overlay is the root's second child and stretches over the whole
            // view, so when visible it hides the chat layer entirely.
            root.Children.Add(leaveConfirmOverlay);

            // The caution heading is created before the overlay's panel so its localized "warning"
            // text can be applied before it is placed in Children.
            var warningCaution = Register(nameScope, new TextBlock
            {
                Name = "WarningCaution",
                FontSize = 20,
                FontWeight = FontWeight.Bold,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ErrorRed"),
                FontFamily = riseInside,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            // The caution text goes through the same bind-or-assign path as the send label.
            ApplyValue(warningCaution, TextBlock.TextProperty, new LocalizedBindingExtension { Key = "warning" }.ProvideValue(serviceProvider));

            // The horizontal padding reuses TitleSize, the same constant as the entry burn button,
            // so both large action buttons are padded alike. The "leave-confirm" class links it to
            // the hover style at the top.
            var leaveConfirmButton = Register(nameScope, new Button
            {
                Name = "LeaveConfirmButton",
                Classes = { "leave-confirm" },
                Background = new ImmutableSolidColorBrush(0xFF8B0000),
                [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("WarningYellow"),
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                FontFamily = riseInside,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(TitleSize, 10, TitleSize, 10),
                HorizontalAlignment = HorizontalAlignment.Center,
                Opacity = 0.85,
                Cursor = new Cursor(StandardCursorType.Hand),
                Content = new TextBlock
                {
                    Text = "𓉸 BURN 5 IXLAZA — LEAVE FOREVER",
                    FontSize = 13,
                    FontWeight = FontWeight.Bold,
                    FontFamily = riseInside,
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("WarningYellow")
                }
            });
            // The irreversible action is wired to its own handler, separate from the first
            // LeaveButton_Click.
            leaveConfirmButton.Click += view.LeaveConfirmButton_Click;

            // The cancel button is not registered; only its Click handler ties it to the view.
            var leaveCancelButton = new Button
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                BorderBrush = new ImmutableSolidColorBrush(0xFF444466),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16, 6, 16, 6),
                HorizontalAlignment = HorizontalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
                Content = new TextBlock
                {
                    Text = "⇇ Return to the Roundtable",
                    FontSize = 11,
                    Foreground = new ImmutableSolidColorBrush(0xFFFFA500),
                    FontFamily = riseInside
                }
            };
            // Cancelling goes to LeaveCancelButton_Click, which is wired only to this button.
            leaveCancelButton.Click += view.LeaveCancelButton_Click;

            // The panel is centred and capped at 440 pixels, so the long explanation wraps instead
            // of spreading across a wide window. The children run top to bottom: glyph, caution,
            // explanation, status line, confirm, cancel.
            leaveConfirmOverlay.Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 440,
                Spacing = 14,
                Children =
                {
                    new TextBlock
                    {
                        Text = "𓉸",
                        FontSize = 52,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ErrorRed"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Opacity = 0.8
                    },
                    warningCaution,
                    new TextBlock
                    {
                        Text = "This will completely reset your FlameScore to zero.\nThis is a permanent expulsion for this address.\nYou will never re-enter the Roundtable with it.\n\nOnly do this if you wish to return to\nthe warmth of false comfort —\nthe chains of ignorance most call bliss.\n\nIt will cost you 5 IXLAZA to leave.",
                        FontSize = 12,
                        Foreground = new ImmutableSolidColorBrush(0xFFFFA500),
                        TextWrapping = TextWrapping.Wrap,
                        FontFamily = riseInside,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        TextAlignment = TextAlignment.Center,
                        LineHeight = 20,
                        Opacity = 0.9
                    },
                    Register(nameScope, new TextBlock
                    {
                        Name = "LeaveConfirmStatus",
                        FontSize = 11,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ErrorRed"),
                        FontFamily = riseInside,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap,
                        IsVisible = false
                    }),
                    leaveConfirmButton,
                    leaveCancelButton
                }
            };

            // Denial overlay
            var denialOverlay = Register(nameScope, new Border
            {
                Name = "DenialOverlay",
                [!Border.BackgroundProperty] = new DynamicResourceExtension("CardDark"),
                IsVisible = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                ClipToBounds = true,
                Focusable = true
            });
            // The denial overlay can take keyboard focus. Only Tapped is wired here, and it routes
            // a click anywhere on the overlay to DenialOverlay_Tapped.
            denialOverlay.Tapped += view.DenialOverlay_Tapped;
            // The denial overlay is the third root child, so it draws above the chat layer and the
            // leave overlay.
            root.Children.Add(denialOverlay);

            // All three layers start at opacity 0: the ember glow, the text panel and the back
            // hint. The overlay therefore shows only its CardDark background until other code
            // raises those opacities. The glow's 90-pixel top margin moves it below the centred
            // text.
            denialOverlay.Child = new Grid
            {
                Children =
                {
                    Register(nameScope, new Border
                    {
                        Name = "DenialEmberGlow",
                        Width = 6,
                        Height = 6,
                        CornerRadius = new CornerRadius(3),
                        Background = new ImmutableSolidColorBrush(0xFFFFD700),
                        Opacity = 0,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 90, 0, 0),
                        BoxShadow = BoxShadows.Parse("0 0 40 12 #44FF6A00")
                    }),
                    Register(nameScope, new StackPanel
                    {
                        Name = "DenialTextPanel",
                        Opacity = 0,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Spacing = 12,
                        MaxWidth = 500,
                        Children =
                        {
                            new StackPanel
                            {
                                // The main line and "yet." are separate TextBlocks in a horizontal
                                // panel with no spacing, so they read as one sentence while
                                // keeping separate opacities (0.85 and 0.3). NoWrap keeps them on
                                // one line.
                                Orientation = Orientation.Horizontal,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Spacing = 0,
                                Children =
                                {
                                    Register(nameScope, new TextBlock
                                    {
                                        Name = "DenialMainText",
                                        Text = "The pyre does not open for you... ",
                                        FontSize = 20,
                                        FontWeight = FontWeight.Bold,
                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("WarningYellow"),
                                        Opacity = 0.85,
                                        FontFamily = riseInside,
                                        TextWrapping = TextWrapping.NoWrap
                                    }),
                                    Register(nameScope, new TextBlock
                                    {
                                        Name = "DenialYetText",
                                        Text = "yet.",
                                        FontSize = 20,
                                        FontWeight = FontWeight.Bold,
                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("WarningYellow"),
                                        Opacity = 0.3,
                                        FontFamily = riseInside,
                                        TextWrapping = TextWrapping.NoWrap
                                    })
                                }
                            },
                            Register(nameScope, new TextBlock
                            {
                                Name = "DenialFlameTeaseText",
                                FontSize = 12,
                                Foreground = new ImmutableSolidColorBrush(0xFFDC143C),
                                FontFamily = riseInside,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                TextAlignment = TextAlignment.Center,
                                TextWrapping = TextWrapping.Wrap
                            })
                        }
                    }),
                    Register(nameScope, new TextBlock
                    {
                        Name = "DenialBackHint",
                        Text = "Press ESC or click anywhere to return",
                        FontSize = 10,
                        Foreground = new ImmutableSolidColorBrush(0xFF666666),
                        Opacity = 0,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        Margin = new Thickness(0, 0, 0, 32),
                        IsHitTestVisible = false
                    })
                }
            };

            // Entry gate overlay
            var entryGateOverlay = Register(nameScope, new Border
            {
                Name = "EntryGateOverlay",
                [!Border.BackgroundProperty] = new DynamicResourceExtension("CardDark"),
                IsVisible = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                ClipToBounds = true
            });
            // The entry gate is the last root child, so when visible it covers every other layer,
            // the denial overlay included.
            root.Children.Add(entryGateOverlay);

            // Besides Click, the burn button reports pointer enter and exit to the view, so hover
            // effects beyond the style system can be driven from code.
            var entryBurnButton = Register(nameScope, new Button
            {
                Name = "EntryBurnButton",
                Background = new ImmutableSolidColorBrush(0xFFFFD700),
                [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("TextMuted"),
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                FontFamily = riseInside,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(TitleSize, 10, TitleSize, 10),
                HorizontalAlignment = HorizontalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
                Content = new TextBlock
                {
                    Text = "BURN 0.1 IXLAZA TO ENTER",
                    FontSize = 14,
                    FontWeight = FontWeight.Bold,
                    FontFamily = riseInside,
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMuted")
                }
            });
            // The entry burn is handled by EntryBurnButton_Click, a separate path from the leave
            // burn.
            entryBurnButton.Click += view.EntryBurnButton_Click;
            entryBurnButton.PointerEntered += view.EntryBurnButton_PointerEntered;
            entryBurnButton.PointerExited += view.EntryBurnButton_PointerExited;

            // This unregistered button reuses the header back button's handler, so leaving from
            // the gate behaves the same as leaving from the chat.
            var returnToVaultButton = new Button
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                BorderBrush = new ImmutableSolidColorBrush(0x66DC143C),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16, 6, 16, 6),
                HorizontalAlignment = HorizontalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
                Content = new TextBlock
                {
                    Text = "⇇ Return to Vault",
                    FontSize = 11,
                    Foreground = new ImmutableSolidColorBrush(0xFFDC143C),
                    FontFamily = riseInside
                }
            };
            // Shares BackButton_Click with the header back button.
            returnToVaultButton.Click += view.BackButton_Click;

            // The gate's grid layers, from bottom to top: the ember canvas, the eyes image, the
            // centred text and buttons, and the pulse checkbox in the bottom-right corner. The
            // canvas and image have hit-testing off so they never take pointer input. The image's
            // negative margins let it extend 200 pixels past each side and 100 past the top and
            // bottom.
            entryGateOverlay.Child = new Grid
            {
                Children =
                {
                    Register(nameScope, new Canvas
                    {
                        Name = "EmberCanvas",
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        IsHitTestVisible = false
                    }),
                    Register(nameScope, new Image
                    {
                        Name = "TigerEyes",
                        Source = LoadBitmap("avares://MelleVo.UI/Assets/Images/eyes.png"),
                        Stretch = Stretch.Uniform,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Opacity = 0,
                        IsHitTestVisible = false,
                        Margin = new Thickness(-200, -100, -200, -100)
                    }),
                    new StackPanel
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        MaxWidth = 420,
                        Spacing = 16,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "𓆃",
                                FontSize = 48,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("WarningYellow"),
                                HorizontalAlignment = HorizontalAlignment.Center
                            },
                            new TextBlock
                            {
                                Text = "SERAPHIM GATE",
                                FontSize = 22,
                                FontWeight = FontWeight.Bold,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("WarningYellow"),
                                FontFamily = riseInside,
                                HorizontalAlignment = HorizontalAlignment.Center
                            },
                            new TextBlock
                            {
                                Text = "To enter the Roundtable, you must burn 0.1 IXLAZA.\nThis grants 24 hours of access.\nCommitment is the price of communion.",
                                FontSize = 12,
                                Foreground = new ImmutableSolidColorBrush(0xFFFFA500),
                                TextWrapping = TextWrapping.Wrap,
                                FontFamily = riseInside,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                TextAlignment = TextAlignment.Center,
                                LineHeight = 20
                            },
                            entryBurnButton,
                            Register(nameScope, new TextBlock
                            {
                                Name = "EntryStatusText",
                                FontSize = 11,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ErrorRed"),
                                FontFamily = riseInside,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                TextWrapping = TextWrapping.Wrap,
                                IsVisible = false
                            }),
                            returnToVaultButton
                        }
                    },
                    Register(nameScope, new CheckBox
                    {
                        Name = "HeartbeatToggle",
                        IsChecked = true,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        Margin = new Thickness(16),
                        Opacity = 0.5,
                        Cursor = new Cursor(StandardCursorType.Hand),
                        Content = new TextBlock
                        {
                            Text = "♥ pulse",
                            FontSize = 9,
                            Foreground = new ImmutableSolidColorBrush(0x88FFD700),
                            FontFamily = riseInside
                        }
                    })
                }
            };

            // The scope is attached to the view only after every Register call, so lookups against
            // the view see the complete set of names.
            NameScope.SetNameScope(view, nameScope);
            // Completing the scope marks registration as finished; after this the scope takes no
            // more names.
            nameScope.Complete();
        }

        /// <summary>
        /// Every caller sets Name in the object initializer before this runs, so the name is
        /// present when it is registered. Returning the element lets a registration sit inline
        /// inside another control's initializer or Children list.
        /// </summary>
        private static T Register<T>(INameScope nameScope, T element) where T : StyledElement
        {
            nameScope.Register(element.Name!, element);
            return element;
        }

        /// <summary>
        /// Builds one key frame per tuple. At is the cue as a fraction from 0 to 1 of the duration,
        /// and Opacity is the value at that cue. Frames are added in the order given.
        /// FillMode.Forward keeps the last frame's opacity after the animation ends rather than
        /// snapping back.
        /// </summary>
        private static Animation FadeIn(TimeSpan duration, params (double At, double Opacity)[] frames)
        {
            var animation = new Animation { Duration = duration, FillMode = FillMode.Forward };
            // Frames are taken in the order given; both callers pass them with rising cues from 0
            // to 1.
            foreach (var (at, opacity) in frames)
            {
                animation.Children.Add(new KeyFrame
                {
                    Cue = new Cue(at),
                    Setters = { new Setter(Visual.OpacityProperty, opacity) }
                });
            }
            // With no frames the animation has no key frames.
            return animation;
        }

        private static Bitmap LoadBitmap(string uri)
        {
            return new Bitmap(AssetLoader.Open(new Uri(uri)));
        }

        /// <summary>
        /// Lets one call site accept whatever a markup extension's ProvideValue returns. A binding
        /// is attached so the property follows its source; any other value, including null, is
        /// stored directly as the property's local value.
        /// </summary>
        private static void ApplyValue(AvaloniaObject target, AvaloniaProperty property, object? value)
        {
            // The type check decides between the two branches; values that are not bindings fall
            // through to SetValue.
            if (value is IBinding binding)
            {
                // Bind keeps the property tied to the binding's source rather than copying a
                // single value.
                target.Bind(property, binding);
            }
            else
            {
                // SetValue stores the value as a local value.
                target.SetValue(property, value);
            }
        }
    }
}
