/*
 * Builds the whole dashboard visual tree in code and attaches it to a DashboardView. Shared card
 * and button styles and three deferred converters go onto the view first. Each of the five
 * sections is then built as a standalone control and placed by row index into a scrolling root
 * grid. Text, amounts and commands come from bindings resolved against the view's inherited
 * DataContext, and colors come from dynamic resource keys, so a resource change restyles the tree
 * without rebuilding it. Elements passed through the local Named helper are collected in a private
 * name scope, which is attached to the view and completed only after the root content is set.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using MelleVo.Core.Models;

namespace MelleVo.UI.Views;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// Builds the dashboard layout: header with logos, balance card, action buttons,
    /// info cards and the recent transaction list.
    /// </summary>
    private static void PopulateFromXaml(IServiceProvider serviceProvider, DashboardView view)
    {
        // The scope stays local to this method until the end: every Named call below registers
        // into it, and the view exposes none of those names until the full tree exists and the
        // scope is attached.
        var nameScope = new NameScope();

        // Local helper that lets an element be named inline inside object initializers. It sets
        // Name, registers the same element under that name, and returns the element, so the whole
        // expression can sit directly in a Children collection or a Child or Content slot. Names
        // must be unique within the scope: NameScope.Register throws when a different element is
        // already registered under the same name, and it also throws once the scope has been
        // completed.
        T Named<T>(T element, string name) where T : StyledElement
        {
            // Setting Name alone does not make the element findable through this scope; lookups
            // use the registration on the next line.
            element.Name = name;
            // Both steps use the same string, so an element's Name and its key in the scope match
            // for every element that goes through this helper.
            nameScope.Register(name, element);
            return element;
        }

        // Builds the base style for one neon button variant. The selector matches Buttons carrying
        // the given style class, the accent resource key drives both the text color and the
        // 2-pixel border, and the face stays on the shared ButtonFace resource. For example,
        // NeonButtonStyle("NeonGreen", "SuccessGreen") gives every Button with class NeonGreen a
        // SuccessGreen foreground and border. The setters hold DynamicResourceExtension values, so
        // brushes are looked up when the style applies and follow later changes to those
        // resources.
        Style NeonButtonStyle(string className, string accentKey) => new Style(x => x.OfType<Button>().Class(className))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("ButtonFace")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension(accentKey)),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension(accentKey)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(2)),
                new Setter(TemplatedControl.FontFamilyProperty, new FontFamily("Consolas")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(15)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            }
        };

        // Companion style that matches only while the pointer is over a Button with the given
        // class, through the :pointerover pseudo-class. It swaps just the face to ButtonFaceHover;
        // accent, border, font and padding still come from the base style. It is added right after
        // its base in the view's Styles, so while it is active its Background setter takes
        // precedence over the base one.
        Style NeonButtonHoverStyle(string className) => new Style(x => x.OfType<Button>().Class(className).Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("ButtonFaceHover")),
            }
        };

        // Converters used by the transaction item template
        var resources = (ResourceDictionary)view.Resources;
        // AddDeferred stores a factory instead of an instance, so each converter is created on the
        // first lookup of its key rather than while the view is built. The keys are plain strings
        // that any lookup must spell exactly; a misspelled key simply finds no resource instead of
        // failing here.
        resources.AddDeferred("TxAmountColorConverter", _ => new Converters.TxAmountColorConverter());
        // Each factory ignores the argument it is given and builds a fresh converter with no
        // dependencies, so creation order between the three keys does not matter.
        resources.AddDeferred("TxTypeIconConverter", _ => new Converters.TxTypeIconConverter());
        resources.AddDeferred("TxTypeLocalizedConverter", _ => new Converters.TxTypeLocalizedConverter());

        // Card look shared by the balance card, the three info cards and the transaction history
        // card, all of which carry the GlassCard class. A style setter has lower priority than a
        // value set on the control itself. That is why the balance card's own Background, bound to
        // HeroPlate, wins over CardDark here, while the card still takes its border, corner radius
        // and 20-pixel padding from this style.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("GlassCard"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CardDark")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("CardBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Decorator.PaddingProperty, new Thickness(20)),
            }
        });
        // The three variants map classes to accent keys as NeonRed to ErrorRed, NeonGreen to
        // SuccessGreen and NeonCyan to PrimaryColor. Send uses NeonRed, Receive uses NeonGreen,
        // and both the vault and history buttons use NeonCyan, so changing one accent resource
        // restyles every button in that class.
        view.Styles.Add(NeonButtonStyle("NeonRed", "ErrorRed"));
        // Each hover style is added directly after its base. Keeping that pairing order matters,
        // because a base style added later would override the hover background while the pointer
        // is over the button.
        view.Styles.Add(NeonButtonHoverStyle("NeonRed"));
        view.Styles.Add(NeonButtonStyle("NeonGreen", "SuccessGreen"));
        // The icon glyph inside each button sets its own Foreground from the same accent key. The
        // glyph therefore keeps that color even though the button's foreground also comes from the
        // style, and the caption below it inherits the style's color.
        view.Styles.Add(NeonButtonHoverStyle("NeonGreen"));
        // The action buttons use these classes inside a four-column equal star grid. Their margins
        // of 0,0,8,0, then 4,0,4,0 twice, then 8,0,0,0 leave gaps of 12, 8 and 12 pixels between
        // neighbors and none at the outer edges. Every button stretches to its column at a fixed
        // height of 70. Each Command is bound by property name, so a bound ICommand whose
        // CanExecute is false disables its button.
        view.Styles.Add(NeonButtonStyle("NeonCyan", "PrimaryColor"));
        // Last pair added; no other styles are added to the view after this point, so later local
        // values on individual controls are what override these setters.
        view.Styles.Add(NeonButtonHoverStyle("NeonCyan"));

        // Header logos
        var tigerLogoImage = Named(new Image
        {
            [Grid.ColumnProperty] = 0,
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://MelleVo.UI/Assets/Images/tiger_light.png"))),
            Width = 75,
            Height = 75,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 0, 15, 0),
        }, "TigerLogoImage");
        // High-quality interpolation applies when the bitmap is drawn at a size other than its
        // pixel size, here inside the 75 by 75 box. Uniform stretch keeps the aspect ratio, so a
        // non-square source leaves empty bands on one axis rather than being distorted.
        RenderOptions.SetBitmapInterpolationMode(tigerLogoImage, BitmapInterpolationMode.HighQuality);

        // The coin image has no column index of its own; it sits in the Panel placed in column 2,
        // which overlays its children in the same space. The halo ellipse is added before it, so
        // the halo draws beneath the 133-pixel coin. At 182 pixels, the halo would reach 24.5
        // pixels past the coin on each side when shown.
        var coinLogoImage = Named(new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://MelleVo.UI/Assets/Images/Sx.png"))),
            Width = 133,
            Height = 133,
            Stretch = Stretch.Uniform,
        }, "CoinLogoImage");
        // Same resampling setting as the tiger logo, here for the 133-pixel box. Both images load
        // synchronously from avares URIs in the assembly while the tree is built, so if an asset
        // cannot be found, AssetLoader.Open throws and construction of the whole view stops.
        RenderOptions.SetBitmapInterpolationMode(coinLogoImage, BitmapInterpolationMode.HighQuality);

        // Header row 0 uses Auto,*,Auto columns. The tiger logo takes 90 pixels (75 wide plus its
        // 15-pixel right margin), column 2 takes the width of its visible content, and the title
        // stack in column 1 gets the rest, vertically centered. While the halo is hidden it takes
        // no layout space, so column 2 is 133 wide; showing it widens that column to 182 and
        // narrows the title column by 49. The halo is not hit-testable, so pointer input passes
        // through it.
        var headerGrid = new Grid
        {
            [Grid.RowProperty] = 0,
            Margin = new Thickness(0, 0, 0, 5),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Children =
            {
                tigerLogoImage,
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            // Bindings written with the [!Property] indexer have no explicit
                            // source, so they resolve against the DataContext inherited from the
                            // view; the title comes from a localized property rather than literal
                            // text. Foreground uses the same indexer with a
                            // DynamicResourceExtension, so it tracks the TextWhite resource
                            // instead of taking a brush once.
                            [!TextBlock.TextProperty] = new Binding("LocalizedIxlazaWallet"),
                            FontSize = 24,
                            FontWeight = FontWeight.Bold,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextWhite"),
                            LetterSpacing = 4,
                        },
                        Named(new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("LocalizedLayer1Blockchain"),
                            FontSize = 11,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PrimaryColor"),
                            Margin = new Thickness(0, 3, 0, 0),
                        }, "SubtitleText"),
                    }
                },
                new Panel
                {
                    [Grid.ColumnProperty] = 2,
                    Children =
                    {
                        Named(new Ellipse
                        {
                            Width = 182,
                            Height = 182,
                            IsVisible = false,
                            IsHitTestVisible = false,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            Fill = new RadialGradientBrush
                            {
                                GradientStops =
                                {
                                    new GradientStop(Color.FromUInt32(0xB8FFFFFF), 0.34),
                                    new GradientStop(Color.FromUInt32(0x66F6F9FF), 0.62),
                                    new GradientStop(Color.FromUInt32(0x00FFFFFF), 1),
                                }
                            },
                        }, "CoinHalo"),
                        coinLogoImage,
                    }
                },
            }
        };

        // Balance card
        var balanceCard = Named(new Border
        {
            [Grid.RowProperty] = 1,
            Classes = { "GlassCard" },
            Margin = new Thickness(0, 5, 0, 15),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("HeroPlate"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*"),
                Children =
                {
                    new StackPanel
                    {
                        // The balance card stacks three centered rows: the label row, the amount
                        // row and the USD line. TotalBalance is formatted with N8, so 125847.5
                        // becomes 125,847.50000000 in a culture with comma grouping and a period
                        // decimal mark; that same text is the FallbackValue shown when the binding
                        // cannot produce a value. In the UsdValue format the dollar sign is
                        // literal, so 1234.5 becomes ≈ $1,234.50 USD.
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Children =
                        {
                            new StackPanel
                            {
                                // Horizontal row for the muted 12-point balance label, centered
                                // inside the card. The amount row below is spaced 15 pixels down,
                                // and its unit text is pushed 15 pixels right of the 48-point
                                // number and vertically centered against it.
                                Orientation = Orientation.Horizontal,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Children =
                                {
                                    Named(new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("LocalizedTotalBalance"),
                                        FontSize = 12,
                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMuted"),
                                    }, "BalanceLabel"),
                                    new TextBlock
                                    {
                                        Text = "",
                                        FontSize = 12,
                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMuted"),
                                    },
                                }
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Margin = new Thickness(0, 15, 0, 0),
                                Children =
                                {
                                    Named(new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("TotalBalance")
                                        {
                                            StringFormat = "{0:N8}",
                                            FallbackValue = "125,847.50000000",
                                        },
                                        FontSize = 48,
                                        FontWeight = FontWeight.Bold,
                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PrimaryColor"),
                                    }, "BalanceValue"),
                                    Named(new TextBlock
                                    {
                                        Text = "  IXLAZA",
                                        FontSize = 20,
                                        FontWeight = FontWeight.Bold,
                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextWhite"),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Margin = new Thickness(15, 0, 0, 0),
                                    }, "IxlazaLabel"),
                                }
                            },
                            Named(new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("UsdValue")
                                {
                                    StringFormat = "≈ ${0:N2} USD",
                                    FallbackValue = "≈ $0.00 USD",
                                },
                                FontSize = 14,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PrimaryColor"),
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Margin = new Thickness(0, 8, 0, 0),
                            }, "UsdValue"),
                        }
                    },
                }
            },
        }, "BalanceCard");

        // Action buttons
        var actionButtonsGrid = Named(new Grid
        {
            [Grid.RowProperty] = 2,
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*"),
            Margin = new Thickness(0, 0, 0, 25),
            Children =
            {
                Named(new Button
                {
                    [Grid.ColumnProperty] = 0,
                    Classes = { "NeonRed" },
                    Margin = new Thickness(0, 0, 8, 0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Height = 70,
                    [!Button.CommandProperty] = new Binding("SendCommand"),
                    Content = new StackPanel
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Spacing = 5,
                        Children =
                        {
                            Named(new TextBlock
                            {
                                Text = "↑",
                                FontSize = 22,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ErrorRed"),
                            }, "SendIcon"),
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("LocalizedSend"),
                                FontSize = 12,
                                HorizontalAlignment = HorizontalAlignment.Center,
                            },
                        }
                    },
                }, "SendButton"),
                Named(new Button
                {
                    [Grid.ColumnProperty] = 1,
                    Classes = { "NeonGreen" },
                    Margin = new Thickness(4, 0, 4, 0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Height = 70,
                    [!Button.CommandProperty] = new Binding("ReceiveCommand"),
                    Content = new StackPanel
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Spacing = 5,
                        Children =
                        {
                            Named(new TextBlock
                            {
                                Text = "↓",
                                FontSize = 22,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SuccessGreen"),
                            }, "ReceiveIcon"),
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("LocalizedReceive"),
                                FontSize = 12,
                                HorizontalAlignment = HorizontalAlignment.Center,
                            },
                        }
                    },
                }, "ReceiveButton"),
                Named(new Button
                {
                    [Grid.ColumnProperty] = 2,
                    Classes = { "NeonCyan" },
                    Margin = new Thickness(4, 0, 4, 0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Height = 70,
                    [!Button.CommandProperty] = new Binding("StakeCommand"),
                    Content = new StackPanel
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Spacing = 5,
                        Children =
                        {
                            Named(new TextBlock
                            {
                                Text = "◉",
                                FontSize = 18,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PrimaryColor"),
                            }, "VaultIcon"),
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("LocalizedSynergyVault"),
                                FontSize = 11,
                                HorizontalAlignment = HorizontalAlignment.Center,
                            },
                        }
                    },
                }, "VaultButton"),
                Named(new Button
                {
                    [Grid.ColumnProperty] = 3,
                    Classes = { "NeonCyan" },
                    Margin = new Thickness(8, 0, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Height = 70,
                    [!Button.CommandProperty] = new Binding("HistoryCommand"),
                    Content = new StackPanel
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Spacing = 5,
                        Children =
                        {
                            Named(new TextBlock
                            {
                                Text = "🗓\uFE0F",
                                FontSize = 18,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PrimaryColor"),
                            }, "HistoryIcon"),
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("LocalizedHistory"),
                                FontSize = 12,
                                HorizontalAlignment = HorizontalAlignment.Center,
                            },
                        }
                    },
                }, "HistoryButton"),
            }
        }, "ActionButtonsGrid");

        // Info cards
        var infoCardsGrid = new Grid
        {
            [Grid.RowProperty] = 3,
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            Margin = new Thickness(0, 0, 0, 25),
            Children =
            {
                Named(new Border
                {
                    [Grid.ColumnProperty] = 0,
                    Classes = { "GlassCard" },
                    Margin = new Thickness(0, 0, 8, 0),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new StackPanel
                            {
                                // The info cards share row 3, split into three equal star columns.
                                // Their margins of 0,0,8,0, then 4,0,4,0, then 8,0,0,0 leave
                                // 12-pixel gaps, as in the action row. This first card's header
                                // pairs a glyph with a bold label, with 12 pixels of space before
                                // the lines below it.
                                Orientation = Orientation.Horizontal,
                                Margin = new Thickness(0, 0, 0, 12),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The glyph is literal text, not a localized binding, and
                                        // it sets no Foreground, so any color it takes is
                                        // inherited from its ancestors.
                                        Text = "🔐",
                                        FontSize = 18,
                                        Margin = new Thickness(0, 0, 10, 0),
                                    },
                                    Named(new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("LocalizedSelfCustodial"),
                                        FontSize = 12,
                                        FontWeight = FontWeight.Bold,
                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextWhite"),
                                    }, "SelfCustodialLabel"),
                                }
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("LocalizedSeedPhrase24"),
                                FontSize = 12,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMuted"),
                            },
                            Named(new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("LocalizedWalletsMax5"),
                                FontSize = 12,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMuted"),
                                Margin = new Thickness(0, 5, 0, 0),
                            }, "WalletsMaxText"),
                        }
                    },
                }, "SelfCustodialCard"),
                Named(new Border
                {
                    [Grid.ColumnProperty] = 1,
                    Classes = { "GlassCard" },
                    Margin = new Thickness(4, 0, 4, 0),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock
                            {
                                // Locking card title. The rows beneath it each pair a muted label
                                // with a value block, and a one-pixel divider drawn in the
                                // BorderColor resource, with 10 pixels above and below, separates
                                // the balance rows from the yield row.
                                [!TextBlock.TextProperty] = new Binding("LocalizedLocking"),
                                FontSize = 14,
                                FontWeight = FontWeight.Bold,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextWhite"),
                                Margin = new Thickness(0, 0, 0, 12),
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The StringFormat appends a colon and a space to the
                                        // localized label, so "Staked" renders as "Staked: "
                                        // before the value. StakedBalance uses N0, so 25848 shows
                                        // as "25,848 IXLAZA".
                                        [!TextBlock.TextProperty] = new Binding("LocalizedStaked") { StringFormat = "{0}: " },
                                        FontSize = 12,
                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMuted"),
                                    },
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("StakedBalance")
                                        {
                                            StringFormat = "{0:N0} IXLAZA",
                                            FallbackValue = "25,848 IXLAZA",
                                        },
                                        FontSize = 12,
                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextWhite"),
                                    },
                                }
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Margin = new Thickness(0, 5, 0, 0),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // Same label pattern as above. Rewards keep eight
                                        // decimals, so 1234.56 shows as "1,234.56000000 IXLAZA".
                                        [!TextBlock.TextProperty] = new Binding("LocalizedRewards") { StringFormat = "{0}: " },
                                        FontSize = 12,
                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMuted"),
                                    },
                                    Named(new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("StakingRewards")
                                        {
                                            StringFormat = "{0:N8} IXLAZA",
                                            FallbackValue = "1,234.56000000 IXLAZA",
                                        },
                                        FontSize = 12,
                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SuccessGreen"),
                                    }, "RewardsValue"),
                                }
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Margin = new Thickness(0, 5, 0, 0),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The unlock row follows the same label pattern, but its
                                        // value is another localized string bound directly, with
                                        // no number format and no fallback, so it shows whatever
                                        // text the LocalizedNotStaking property holds.
                                        [!TextBlock.TextProperty] = new Binding("LocalizedUnlock") { StringFormat = "{0}: " },
                                        FontSize = 12,
                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMuted"),
                                    },
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("LocalizedNotStaking"),
                                        FontSize = 12,
                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMuted"),
                                    },
                                }
                            },
                            Named(new Rectangle
                            {
                                Height = 1,
                                [!Shape.FillProperty] = new DynamicResourceExtension("BorderColor"),
                                Margin = new Thickness(0, 10, 0, 10),
                            }, "CardDivider"),
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // In the yield format the percent sign sits outside the
                                        // braces, so it is literal text after an N2 number, not
                                        // the P specifier that multiplies by 100. StakingApy must
                                        // therefore already be in percent units: 8.5 shows as
                                        // 8.50%, while a fraction such as 0.085 would show as
                                        // 0.09%. The value uses the ErrorRed resource and bold
                                        // weight.
                                        [!TextBlock.TextProperty] = new Binding("LocalizedYield") { StringFormat = "{0}: " },
                                        FontSize = 12,
                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMuted"),
                                    },
                                    Named(new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("StakingApy")
                                        {
                                            StringFormat = "{0:N2}%",
                                            FallbackValue = "8.50%",
                                        },
                                        FontSize = 12,
                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ErrorRed"),
                                        FontWeight = FontWeight.Bold,
                                    }, "YieldValue"),
                                }
                            },
                        }
                    },
                }, "LockingCard"),
                Named(new Border
                {
                    [Grid.ColumnProperty] = 2,
                    Classes = { "GlassCard" },
                    Margin = new Thickness(8, 0, 0, 0),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new StackPanel
                            {
                                // P2P card header: a small dot followed by a bold label, both
                                // colored from the SuccessGreen resource, with 12 pixels below the
                                // header before the muted description line.
                                Orientation = Orientation.Horizontal,
                                Margin = new Thickness(0, 0, 0, 12),
                                Children =
                                {
                                    new Ellipse
                                    {
                                        // The fixed 10 by 10 size, the 10-pixel right margin and
                                        // vertical centering keep the dot in the middle of the
                                        // label line, since the text sets the height of this
                                        // horizontal stack.
                                        Width = 10,
                                        Height = 10,
                                        [!Shape.FillProperty] = new DynamicResourceExtension("SuccessGreen"),
                                        Margin = new Thickness(0, 0, 10, 0),
                                        VerticalAlignment = VerticalAlignment.Center,
                                    },
                                    Named(new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("LocalizedP2PAnonymousPurchase"),
                                        FontSize = 12,
                                        FontWeight = FontWeight.Bold,
                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SuccessGreen"),
                                    }, "P2PLabel"),
                                }
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("LocalizedBuyWithUsdc"),
                                FontSize = 12,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMuted"),
                            },
                            Named(new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("LocalizedInstantPurchase"),
                                FontSize = 12,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SuccessGreen"),
                                Margin = new Thickness(0, 5, 0, 0),
                            }, "P2PInstant"),
                        }
                    },
                }, "P2PCard"),
            }
        };

        // Recent transactions
        var transactionHistoryCard = Named(new Border
        {
            [Grid.RowProperty] = 4,
            Classes = { "GlassCard" },
            Child = new StackPanel
            {
                Children =
                {
                    new Grid
                    {
                        // The heading grid has no column definitions, so the title and the
                        // view-all button share one cell: the title text stays left-aligned while
                        // the button aligns right, and both sit on one row. The button has no neon
                        // class, and its transparent background, zero border and zero padding
                        // leave only the link text visible. The link's format appends an arrow, so
                        // a localized label X renders as X →.
                        Margin = new Thickness(0, 0, 0, 15),
                        Children =
                        {
                            Named(new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("LocalizedRecentActivity"),
                                FontSize = 16,
                                FontWeight = FontWeight.Bold,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextWhite"),
                            }, "RecentActivityLabel"),
                            new Button
                            {
                                [!Button.CommandProperty] = new Binding("ViewAllHistoryCommand"),
                                HorizontalAlignment = HorizontalAlignment.Right,
                                VerticalAlignment = VerticalAlignment.Center,
                                Background = Brushes.Transparent,
                                BorderThickness = new Thickness(0),
                                Padding = new Thickness(0),
                                Cursor = new Cursor(StandardCursorType.Hand),
                                Content = Named(new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("LocalizedViewAll") { StringFormat = "{0} →" },
                                    FontSize = 12,
                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PrimaryColor"),
                                }, "ViewAllLink"),
                            },
                        }
                    },
                    Named(new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("RecentTransactions"),
                        ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<Transaction>(
                            (_, _) => (Control)TransactionItemTemplate.BuildContent(serviceProvider)),
                    }, "TransactionsItemsControl"),
                    new Border
                    {
                        [!Visual.IsVisibleProperty] = new Binding("!HasTransactions"),
                        [!Border.BackgroundProperty] = new DynamicResourceExtension("InputBackground"),
                        CornerRadius = new CornerRadius(10),
                        Padding = new Thickness(30),
                        [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderColor"),
                        BorderThickness = new Thickness(1),
                        Child = new StackPanel
                        {
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Spacing = 10,
                            Children =
                            {
                                new TextBlock
                                {
                                    // The ItemsControl above draws RecentTransactions through a
                                    // FuncDataTemplate that matches only Transaction items. The
                                    // template ignores both arguments it receives and builds each
                                    // row from the captured service provider, so each row gets its
                                    // values through the DataContext that the ItemsControl gives
                                    // it. This empty-state box binds IsVisible to
                                    // !HasTransactions; the leading exclamation mark negates the
                                    // boolean, so the box shows exactly when HasTransactions is
                                    // false.
                                    Text = "📭",
                                    FontSize = 32,
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("LocalizedNoTransactions"),
                                    FontSize = 14,
                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMuted"),
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("LocalizedNoTransactionsDesc"),
                                    FontSize = 11,
                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMuted"),
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                },
                            }
                        },
                    },
                }
            },
        }, "TransactionHistoryCard");

        // The root ScrollViewer becomes the view's content, and its grid places each section by
        // the row index set on it, 0 to 4, with rows Auto,Auto,Auto,Auto,*. Because the viewer
        // scrolls vertically, the grid is measured with unbounded height, so the final star row
        // sizes to the transaction card's content and a long list scrolls the whole dashboard.
        // Margins are 20 on the sides and bottom and 0 on top, so the header starts at the top
        // edge.
        view.Content = Named(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            [!TemplatedControl.BackgroundProperty] = new DynamicResourceExtension("BackgroundDark"),
            Content = new Grid
            {
                Margin = new Thickness(20, 0, 20, 20),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*"),
                Children =
                {
                    headerGrid,
                    balanceCard,
                    actionButtonsGrid,
                    infoCardsGrid,
                    transactionHistoryCard,
                }
            },
        }, "MainScrollViewer");

        // Attached after view.Content is set, once every Named call has registered its element;
        // name lookups that reach the view go through this scope.
        NameScope.SetNameScope(view, nameScope);
        // Complete marks registration as finished, and any later Register on this scope throws, so
        // this must stay the final step after all Named calls.
        nameScope.Complete();
    }
}
