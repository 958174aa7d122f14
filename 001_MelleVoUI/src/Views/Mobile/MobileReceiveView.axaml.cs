/*
 * Builds the mobile receive screen in code: it registers view-local styles, constructs the control
 * tree, binds properties and commands by name against the view's DataContext, and attaches a name
 * scope. Content is a root Grid that layers three children. The first is a scrolling page with the
 * QR code, the address actions, a capacity bar and the address list. The second is a modal sheet
 * for generating a new address, shown when ShowNewAddressDialog is true. The third is a bottom
 * banner shown when ShowPostGenesisBanner is true. A few buttons also send Click to the view's own
 * handlers, and four controls are registered by name before the scope is attached and completed.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using MelleVo.Core.ViewModels;
using MelleVo.UI.Views.Mobile.Overlays;

namespace MelleVo.UI.Views.Mobile
{
    public partial class MobileReceiveView : UserControl, IMobileOverlayPage
    {
        /// <summary>
        /// Static builder that fills the given view and returns nothing, so all of its results
        /// appear only as changes to view.Styles, view.Content and the view's name scope. The
        /// service provider is used twice: by the shared-style factory and by the item template
        /// that builds one control per wallet address.
        /// </summary>
        private static void PopulateComponent(IServiceProvider serviceProvider, MobileReceiveView view)
        {
            // Holds the four named controls registered below (QrImage, CopyCtaLabel,
            // CopyCtaButton, StealthDot). It stays detached from the view until SetNameScope at
            // the end of the method.
            var nameScope = new NameScope();

            // Shared styles are added first. When two styles in one collection have equal
            // specificity, the later one wins in Avalonia, so the local styles added after this
            // can override shared settings. The cast to IStyle throws InvalidCastException here,
            // before any control is built, if BuildSharedStyles returns something else.
            view.Styles.Add((IStyle)ResourceHost.BuildSharedStyles(serviceProvider));
            // Colors are ARGB packed into a uint, with alpha in the top byte, so 0x3300D4FF is the
            // RGB of 0xFF00D4FF at 0x33/0xFF, about 20% opacity. The well adds a 1 px border and
            // 14 px padding around the white inner frame, so its outer size is 196 + 2×10 + 2×14 +
            // 2×1 = 246 px square.
            view.Styles.Add(new Style(x => x.OfType<Border>().Class("QrWell"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF060C16)),
                    new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x3300D4FF)),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(22)),
                    new Setter(Border.PaddingProperty, new Thickness(14)),
                    new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 0 34 2 #1F00D4FF"))
                }
            });
            // Base look for any Border with class AddrRow. Styles in view.Styles reach every
            // descendant, including the per-address controls the ItemsControl builds from its
            // template, so a row gets this look just by carrying the class. The margin is only at
            // the bottom (8 px), which spaces stacked rows without adding a gap above the first
            // one.
            view.Styles.Add(new Style(x => x.OfType<Border>().Class("AddrRow"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF0C1626)),
                    new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF1E2F47)),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(16)),
                    new Setter(Border.PaddingProperty, new Thickness(13, 10, 13, 10)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 8))
                }
            });
            // Requires both AddrRow and sel, so it is more specific than the base row style and is
            // also added later. It replaces the border brush and background and adds a glow.
            // Padding, corner radius and margin still come from the base style, so toggling sel
            // changes colors only and never shifts the layout.
            view.Styles.Add(new Style(x => x.OfType<Border>().Class("AddrRow").Class("sel"))
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF00D4FF)),
                    new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 0 18 1 #3300D4FF")),
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF0D1B30))
                }
            });
            // Outline-only button: background alpha 00 makes it fully transparent, with a 1 px
            // border. MinHeight 40 keeps the touch target at least 40 px tall even with short
            // labels. The hand cursor only shows with a pointer device.
            view.Styles.Add(new Style(x => x.OfType<Button>().Class("SelectBtn"))
            {
                Setters =
                {
                    new Setter(Layoutable.MinHeightProperty, 40d),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(11)),
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                    new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF2B4A6B)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFF8FD8FF)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 0, 14, 0)),
                    new Setter(TemplatedControl.FontSizeProperty, 11.5),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
                }
            });
            // The on state overrides only background, border and foreground. Height, font, padding
            // and corner radius stay from the SelectBtn style above, so switching a button on
            // never changes its size.
            view.Styles.Add(new Style(x => x.OfType<Button>().Class("SelectBtn").Class("on"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF12324A)),
                    new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF00D4FF)),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFF00D4FF))
                }
            });
            // Avalonia starts a style animation when its selector begins to match, so this plays
            // each time a Button comes to carry both CopyCta and ok. No button built in this
            // method has the CopyCta class when it is created. Opacity dips to 0.55 at cue 0.35,
            // which is 0.35 × 700 = 245 ms, then returns to 1.
            view.Styles.Add(new Style(x => x.OfType<Button>().Class("CopyCta").Class("ok"))
            {
                Animations =
                {
                    new Animation
                    {
                        // FillMode.Forward keeps the last keyframe's value after the 700 ms run
                        // ends. That value is opacity 1, so the button finishes fully opaque.
                        Duration = TimeSpan.FromMilliseconds(700),
                        Easing = new SineEaseInOut(),
                        FillMode = FillMode.Forward,
                        Children =
                        {
                            new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(Visual.OpacityProperty, 1d) } },
                            new KeyFrame { Cue = new Cue(0.35), Setters = { new Setter(Visual.OpacityProperty, 0.55) } },
                            new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(Visual.OpacityProperty, 1d) } }
                        }
                    }
                }
            });
            // The track is fixed at 10 px tall with a 1 px border, leaving 8 px inside. The tick
            // layer and the sliding shard inside it each take a 1 px margin so they stay within
            // that border. The track's ClipToBounds hides whatever part of the shard lies outside
            // it.
            view.Styles.Add(new Style(x => x.OfType<Border>().Class("ForgeTrack"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 10d),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(3)),
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF0B1420)),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF2B3D55))
                }
            });
            // The shard's gradient runs left to right. It is transparent at both ends and at alpha
            // 0xCC (about 80%) between offsets 0.45 and 0.62, so the moving bar fades in and out
            // at its edges instead of showing hard ends.
            view.Styles.Add(new Style(x => x.OfType<Border>().Class("ForgeShard"))
            {
                Animations =
                {
                    new Animation
                    {
                        // One pass takes 1150 ms and repeats forever, moving translate X from -78
                        // to 430. The shard is 72 px wide, left-aligned, with a 1 px margin, so at
                        // -78 its right edge sits at 1 + 72 − 78 = −5, just outside the track's
                        // left edge. No PlaybackDirection is set, so each pass starts again from
                        // the left rather than sweeping back.
                        Duration = TimeSpan.FromMilliseconds(1150),
                        IterationCount = IterationCount.Infinite,
                        Easing = new SineEaseInOut(),
                        Children =
                        {
                            new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(TranslateTransform.XProperty, -78d) } },
                            new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(TranslateTransform.XProperty, 430d) } }
                        }
                    }
                },
                Setters =
                {
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(3)),
                    new Setter(Layoutable.MarginProperty, new Thickness(1)),
                    new Setter(Border.BackgroundProperty, new LinearGradientBrush
                    {
                        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                        EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                        GradientStops =
                        {
                            new GradientStop { Offset = 0, Color = Color.FromUInt32(0x0000D4FF) },
                            new GradientStop { Offset = 0.45, Color = Color.FromUInt32(0xCC00D4FF) },
                            new GradientStop { Offset = 0.62, Color = Color.FromUInt32(0xCCB44AFF) },
                            new GradientStop { Offset = 1, Color = Color.FromUInt32(0x00B44AFF) }
                        }
                    })
                }
            });
            // The blinking cursor block: the style sets a solid fill, and the animation below
            // drives only its opacity.
            view.Styles.Add(new Style(x => x.OfType<Border>().Class("ForgeCursor"))
            {
                Animations =
                {
                    new Animation
                    {
                        // With Alternate, the animation plays 0.15→1 and then 1→0.15, each leg
                        // taking 530 ms, so one full blink lasts 1060 ms. Without Alternate,
                        // opacity would jump straight from 1 back to 0.15 at the start of each
                        // pass.
                        Duration = TimeSpan.FromMilliseconds(530),
                        IterationCount = IterationCount.Infinite,
                        PlaybackDirection = PlaybackDirection.Alternate,
                        Easing = new SineEaseInOut(),
                        Children =
                        {
                            new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(Visual.OpacityProperty, 0.15) } },
                            new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(Visual.OpacityProperty, 1d) } }
                        }
                    }
                },
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF00D4FF))
                }
            });
            // The colon in ":vertical" makes Class match a pseudo-class, so this applies to every
            // vertical ScrollBar under the view, including the page scroller's. It narrows the bar
            // to 5 px and sets it 4 px away from the content.
            view.Styles.Add(new Style(x => x.OfType<ScrollBar>().Class(":vertical"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 5d),
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF0B1420)),
                    new Setter(Layoutable.MarginProperty, new Thickness(4, 0, 0, 0))
                }
            });
            // Descendant() reaches the Thumb inside the scrollbar's template. MinHeight 28 keeps
            // the thumb large enough to grab when long content would otherwise shrink the
            // proportional thumb to a sliver.
            view.Styles.Add(new Style(x => x.OfType<ScrollBar>().Class(":vertical").Descendant().OfType<Thumb>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x5500D4FF)),
                    new Setter(Layoutable.MinHeightProperty, 28d)
                }
            });
            // The same thumb raises its alpha from 0x55 to 0xAA while the pointer is over it. This
            // style is added after the base thumb style and is more specific, so it wins.
            view.Styles.Add(new Style(x => x.OfType<ScrollBar>().Class(":vertical").Descendant().OfType<Thumb>().Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xAA00D4FF))
                }
            });

            // Host for the QR bitmap. It is fixed at 196 px square, and Uniform stretch keeps the
            // source's aspect ratio, so a non-square source is letterboxed rather than distorted.
            // Source is not set in this method.
            var qrImage = new Image
            {
                Name = "QrImage",
                Width = 196,
                Height = 196,
                Stretch = Stretch.Uniform
            };
            // Sets how the bitmap is resampled when its pixel size differs from the 196 px display
            // size.
            RenderOptions.SetBitmapInterpolationMode(qrImage, BitmapInterpolationMode.HighQuality);
            // Name and the registration key use the same string, so looking up "QrImage" through
            // the scope returns this control once the scope is attached.
            nameScope.Register("QrImage", qrImage);

            // The label text is bound to LocalizedCopyAddress. The label is a separate named
            // control, so it can be looked up as CopyCtaLabel independently of the button that
            // contains it.
            var copyCtaLabel = new TextBlock
            {
                Name = "CopyCtaLabel",
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                [!TextBlock.TextProperty] = new Binding("LocalizedCopyAddress")
            };
            nameScope.Register("CopyCtaLabel", copyCtaLabel);

            // Left half of the two-column action row: column 0 with a 5 px right margin, matching
            // the neighbour's 5 px left margin for a 10 px gap. One tap does two things: the bound
            // CopyAddressCommand runs, and Click is raised to view.OnCopyClick. Changes to either
            // path therefore affect the same tap.
            var copyCtaButton = new Button
            {
                Name = "CopyCtaButton",
                Classes = { "Sea", "GradientCta" },
                MinHeight = 50,
                CornerRadius = new CornerRadius(15),
                Margin = new Thickness(0, 0, 5, 0),
                [Grid.ColumnProperty] = 0,
                [!Button.CommandProperty] = new Binding("CopyAddressCommand"),
                Content = copyCtaLabel
            };
            copyCtaButton.Click += view.OnCopyClick;
            nameScope.Register("CopyCtaButton", copyCtaButton);

            // Icon inside the stealth toggle, scaled uniformly into 15×15. Its fill is a local
            // value rather than a binding, and the control is registered as StealthDot, so it can
            // be looked up by that name.
            var stealthDot = new Path
            {
                Name = "StealthDot",
                Width = 15,
                Height = 15,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                Fill = new ImmutableSolidColorBrush(0xFF444466),
                Data = Geometry.Parse("M12,9A3,3 0 0,0 9,12A3,3 0 0,0 12,15A3,3 0 0,0 15,12A3,3 0 0,0 12,9M12,17A5,5 0 0,1 7,12A5,5 0 0,1 12,7A5,5 0 0,1 17,12A5,5 0 0,1 12,17M12,4.5C7,4.5 2.73,7.61 1,12C2.73,16.39 7,19.5 12,19.5C17,19.5 21.27,16.39 23,12C21.27,7.61 17,4.5 12,4.5Z")
            };
            nameScope.Register("StealthDot", stealthDot);

            // Toggle inside the new-address sheet. The leading "!" in "!IsGeneratingAddress"
            // negates the boolean, so the toggle is disabled while an address is being generated.
            // It has no Command, so a tap reaches only view.OnStealthToggleClick. Its label is
            // bound to LocalizedPrivate.
            var stealthToggleButton = new Button
            {
                Classes = { "Sea", "Ghost" },
                MinHeight = 46,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                [!InputElement.IsEnabledProperty] = new Binding("!IsGeneratingAddress"),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        stealthDot,
                        new TextBlock
                        {
                            FontSize = 12.5,
                            FontWeight = FontWeight.Bold,
                            Foreground = new ImmutableSolidColorBrush(0xFFC4B5FD),
                            [!TextBlock.TextProperty] = new Binding("LocalizedPrivate")
                        }
                    }
                }
            };
            stealthToggleButton.Click += view.OnStealthToggleClick;

            // The banner body is a Button with a transparent background, zero border and zero
            // padding, so the whole banner can be tapped without button chrome around its two text
            // lines.
            var postGenesisBannerButton = new Button
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Content = new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        new TextBlock
                        {
                            // Title bound to LocalizedPostGenesisTitle. The subtitle below it,
                            // bound to LocalizedPostGenesisSubtitle, wraps and centers within the
                            // banner's MaxWidth of 440.
                            FontSize = 15,
                            FontWeight = FontWeight.Bold,
                            Foreground = new ImmutableSolidColorBrush(0xFF00FFC8),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            [!TextBlock.TextProperty] = new Binding("LocalizedPostGenesisTitle")
                        },
                        new TextBlock
                        {
                            Classes = { "Body" },
                            FontSize = 11.5,
                            TextAlignment = TextAlignment.Center,
                            TextWrapping = TextWrapping.Wrap,
                            [!TextBlock.TextProperty] = new Binding("LocalizedPostGenesisSubtitle")
                        }
                    }
                }
            };
            // Taps on the banner go only to view.OnPostGenesisBannerTap; the button has no Command
            // binding.
            postGenesisBannerButton.Click += view.OnPostGenesisBannerTap;

            // The root grid has no row or column definitions, so all three children share one cell
            // and stack in z-order, with later children drawn on top. When visible, the
            // new-address overlay covers the page, and the banner, being last, sits above both.
            view.Content = new Grid
            {
                Children =
                {
                    new ScrollViewer
                    {
                        // The vertical bar appears only when content is taller than the viewport.
                        // Horizontal scrolling is disabled, which limits content to the viewport
                        // width, so wrapping text wraps instead of running sideways.
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        Content = new Grid
                        {
                            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                            Margin = new Thickness(14, 6, 14, 14),
                            Children =
                            {
                                new Grid
                                {
                                    // Header row: "*,Auto" gives the title all the width the
                                    // right-hand hint does not need. The hint, bound to
                                    // LocalizedRightClickSave, is bottom-aligned so it lines up
                                    // with the lower edge of the larger title.
                                    [Grid.RowProperty] = 0,
                                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                    Margin = new Thickness(4, 8, 4, 10),
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // Title bound to LocalizedReceiveIxlaza. The PageTitle
                                            // class takes its look from the shared styles.
                                            [Grid.ColumnProperty] = 0,
                                            Classes = { "PageTitle" },
                                            [!TextBlock.TextProperty] = new Binding("LocalizedReceiveIxlaza")
                                        },
                                        new TextBlock
                                        {
                                            [Grid.ColumnProperty] = 1,
                                            FontSize = 10,
                                            Foreground = new ImmutableSolidColorBrush(0xFF5E7A99),
                                            VerticalAlignment = VerticalAlignment.Bottom,
                                            [!TextBlock.TextProperty] = new Binding("LocalizedRightClickSave")
                                        }
                                    }
                                },
                                new Border
                                {
                                    [Grid.RowProperty] = 1,
                                    Classes = { "SeaCard" },
                                    Padding = new Thickness(14, 12, 14, 12),
                                    Margin = new Thickness(0, 0, 0, 10),
                                    Child = new StackPanel
                                    {
                                        Spacing = 10,
                                        Children =
                                        {
                                            new Grid
                                            {
                                                // A grid with no definitions puts the pattern border
                                                // and the QR well in the same cell, with the well
                                                // drawn on top. The grid is centered, so it sizes to
                                                // its larger child, the 246 px well, rather than to
                                                // the card's full width.
                                                HorizontalAlignment = HorizontalAlignment.Center,
                                                Children =
                                                {
                                                    new Border
                                                    {
                                                        CornerRadius = new CornerRadius(22),
                                                        Opacity = 0.55,
                                                        IsHitTestVisible = false,
                                                        Background = new DrawingBrush
                                                        {
                                                            TileMode = TileMode.Tile,
                                                            DestinationRect = new RelativeRect(0, 0, 26, 26, RelativeUnit.Absolute),
                                                            Stretch = Stretch.None,
                                                            AlignmentX = AlignmentX.Left,
                                                            AlignmentY = AlignmentY.Top,
                                                            Drawing = new GeometryDrawing
                                                            {
                                                                Pen = new Pen { Brush = new ImmutableSolidColorBrush(0x1200D4FF), Thickness = 1 },
                                                                Geometry = new PathGeometry { Figures = PathFigures.Parse("M0,13 H26 M13,0 V26") }
                                                            }
                                                        }
                                                    },
                                                    new Border
                                                    {
                                                        Classes = { "QrWell" },
                                                        HorizontalAlignment = HorizontalAlignment.Center,
                                                        Child = new Border
                                                        {
                                                            Background = new ImmutableSolidColorBrush(0xFFFFFFFF),
                                                            CornerRadius = new CornerRadius(12),
                                                            Padding = new Thickness(10),
                                                            ClipToBounds = true,
                                                            Child = qrImage
                                                        }
                                                    }
                                                }
                                            },
                                            new Button
                                            {
                                                Classes = { "Ghost" },
                                                MinHeight = 40,
                                                CornerRadius = new CornerRadius(12),
                                                Padding = new Thickness(12, 0, 12, 0),
                                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                                HorizontalContentAlignment = HorizontalAlignment.Center,
                                                [!Button.CommandProperty] = new Binding("CopyAddressCommand"),
                                                Content = new StackPanel
                                                {
                                                    Orientation = Orientation.Horizontal,
                                                    Spacing = 8,
                                                    HorizontalAlignment = HorizontalAlignment.Center,
                                                    Children =
                                                    {
                                                        new TextBlock
                                                        {
                                                            // The selected address (SelectedAddress) and a small
                                                            // icon sit inside a Ghost button that runs the same
                                                            // CopyAddressCommand as the main copy button, so
                                                            // tapping the address text also copies it. Unlike
                                                            // CopyCtaButton, this button has no Click handler.
                                                            Classes = { "Mono" },
                                                            FontSize = 11,
                                                            Foreground = new ImmutableSolidColorBrush(0xFF8FD8FF),
                                                            VerticalAlignment = VerticalAlignment.Center,
                                                            [!TextBlock.TextProperty] = new Binding("SelectedAddress")
                                                        },
                                                        new Path
                                                        {
                                                            Width = 12,
                                                            Height = 12,
                                                            Stretch = Stretch.Uniform,
                                                            VerticalAlignment = VerticalAlignment.Center,
                                                            Fill = new ImmutableSolidColorBrush(0xFF3E5A78),
                                                            Data = Geometry.Parse("M19,3H14.82C14.4,1.84 13.3,1 12,1C10.7,1 9.6,1.84 9.18,3H5A2,2 0 0,0 3,5V21A2,2 0 0,0 5,23H19A2,2 0 0,0 21,21V5A2,2 0 0,0 19,3M12,3A1,1 0 0,1 13,4A1,1 0 0,1 12,5A1,1 0 0,1 11,4A1,1 0 0,1 12,3M19,21H5V5H7V7H17V5H19V21Z")
                                                        }
                                                    }
                                                }
                                            },
                                            new Grid
                                            {
                                                ColumnDefinitions = new ColumnDefinitions("*,*"),
                                                Children =
                                                {
                                                    copyCtaButton,
                                                    new Button
                                                    {
                                                        [Grid.ColumnProperty] = 1,
                                                        Classes = { "Sea", "Ghost" },
                                                        MinHeight = 50,
                                                        CornerRadius = new CornerRadius(15),
                                                        Margin = new Thickness(5, 0, 0, 0),
                                                        [!Button.CommandProperty] = new Binding("GenerateNewAddressCommand"),
                                                        [!InputElement.IsEnabledProperty] = new Binding("CanGenerateNewAddress"),
                                                        Content = new TextBlock
                                                        {
                                                            FontSize = 12.5,
                                                            FontWeight = FontWeight.Bold,
                                                            HorizontalAlignment = HorizontalAlignment.Center,
                                                            [!TextBlock.TextProperty] = new Binding("LocalizedGenerateNewAddress")
                                                        }
                                                    }
                                                }
                                            },
                                            new Grid
                                            {
                                                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                                                Margin = new Thickness(2, 0, 2, 0),
                                                Children =
                                                {
                                                    new TextBlock
                                                    {
                                                        // Capacity row: a label, a thin bar and a count,
                                                        // with "Auto,*,Auto" giving the bar the width left
                                                        // between the two texts. The ProgressBar spans 0..5
                                                        // and is bound to WalletAddresses.Count, so 3
                                                        // addresses fill 3/5 = 60%; RangeBase coerces counts
                                                        // above 5 to 5. The 4 px clipped border gives the
                                                        // track its thin, rounded shape. The count text on
                                                        // the right uses its own AddressCount binding,
                                                        // independent of the bar.
                                                        [Grid.ColumnProperty] = 0,
                                                        FontSize = 10,
                                                        LetterSpacing = 1.2,
                                                        Foreground = new ImmutableSolidColorBrush(0xFF5E7A99),
                                                        VerticalAlignment = VerticalAlignment.Center,
                                                        [!TextBlock.TextProperty] = new Binding("LocalizedAddresses")
                                                    },
                                                    new Border
                                                    {
                                                        [Grid.ColumnProperty] = 1,
                                                        CornerRadius = new CornerRadius(2),
                                                        ClipToBounds = true,
                                                        Height = 4,
                                                        Background = new ImmutableSolidColorBrush(0xFF141E30),
                                                        Margin = new Thickness(10, 0, 10, 0),
                                                        VerticalAlignment = VerticalAlignment.Center,
                                                        Child = new ProgressBar
                                                        {
                                                            Minimum = 0,
                                                            Maximum = 5,
                                                            [!RangeBase.ValueProperty] = new Binding("WalletAddresses.Count"),
                                                            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                                                            Foreground = new ImmutableSolidColorBrush(0xFF00D4FF)
                                                        }
                                                    },
                                                    new TextBlock
                                                    {
                                                        [Grid.ColumnProperty] = 2,
                                                        Classes = { "Mono" },
                                                        FontSize = 10.5,
                                                        Foreground = new ImmutableSolidColorBrush(0xFF8FD8FF),
                                                        VerticalAlignment = VerticalAlignment.Center,
                                                        [!TextBlock.TextProperty] = new Binding("AddressCount")
                                                    }
                                                }
                                            }
                                        }
                                    }
                                },
                                new Border
                                {
                                    [Grid.RowProperty] = 2,
                                    Classes = { "SeaCard" },
                                    Padding = new Thickness(14, 12, 14, 12),
                                    Child = new StackPanel
                                    {
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                // List card: a header bound to
                                                // LocalizedYourAddresses, then an ItemsControl over
                                                // WalletAddresses.
                                                // FuncDataTemplate<WalletDisplayInfo> matches only
                                                // items of that type. Its callback ignores both the
                                                // item and the scope arguments and builds a fresh
                                                // control per item with ViewBuilder.Build, and that
                                                // control gets the item as its DataContext through
                                                // its container. The cast to Control throws if Build
                                                // returns anything else.
                                                Classes = { "Label" },
                                                [!TextBlock.TextProperty] = new Binding("LocalizedYourAddresses")
                                            },
                                            new ItemsControl
                                            {
                                                Margin = new Thickness(0, 10, 0, 0),
                                                [!ItemsControl.ItemsSourceProperty] = new Binding("WalletAddresses"),
                                                ItemTemplate = new FuncDataTemplate<WalletDisplayInfo>((_, _) => (Control)ViewBuilder.Build(serviceProvider))
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    },
                    new Grid
                    {
                        [!Visual.IsVisibleProperty] = new Binding("ShowNewAddressDialog"),
                        Children =
                        {
                            new Border { Classes = { "Scrim" } },
                            new Border
                            {
                                Classes = { "Sheet" },
                                Child = new StackPanel
                                {
                                    Spacing = 12,
                                    Children =
                                    {
                                        new Border { Classes = { "SheetHandle" } },
                                        new StackPanel
                                        {
                                            Spacing = 2,
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    // The overlay grid holding this sheet is visible
                                                    // only while ShowNewAddressDialog is true, with the
                                                    // Scrim border behind the sheet covering the page.
                                                    // The sheet title uses the
                                                    // LocalizedGenerateNewAddress binding, like the
                                                    // page's Generate button and the sheet's Confirm
                                                    // button, so all three show the same text.
                                                    FontSize = 16,
                                                    FontWeight = FontWeight.Bold,
                                                    Foreground = new ImmutableSolidColorBrush(0xFFF2FAFF),
                                                    [!TextBlock.TextProperty] = new Binding("LocalizedGenerateNewAddress")
                                                },
                                                new TextBlock
                                                {
                                                    Classes = { "Body" },
                                                    FontSize = 11.5,
                                                    [!TextBlock.TextProperty] = new Binding("LocalizedGenesisSubtitle")
                                                }
                                            }
                                        },
                                        new Border
                                        {
                                            Classes = { "InnerWell" },
                                            Child = new StackPanel
                                            {
                                                Spacing = 6,
                                                Children =
                                                {
                                                    new Grid
                                                    {
                                                        // Label and value rows inside the InnerWell:
                                                        // "Auto,*" keeps the label at its natural width and
                                                        // right-aligns the value in the remaining space. The
                                                        // value in this row is bound to NextAddressName.
                                                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                                                        Children =
                                                        {
                                                            new TextBlock
                                                            {
                                                                // "NAME" is a literal string, unlike the
                                                                // neighbouring labels, which bind localized text, so
                                                                // it reads the same in every language.
                                                                [Grid.ColumnProperty] = 0,
                                                                Classes = { "Label" },
                                                                VerticalAlignment = VerticalAlignment.Center,
                                                                Text = "NAME"
                                                            },
                                                            new TextBlock
                                                            {
                                                                [Grid.ColumnProperty] = 1,
                                                                FontSize = 15,
                                                                FontWeight = FontWeight.Bold,
                                                                Foreground = new ImmutableSolidColorBrush(0xFFF2FAFF),
                                                                HorizontalAlignment = HorizontalAlignment.Right,
                                                                [!TextBlock.TextProperty] = new Binding("NextAddressName")
                                                            }
                                                        }
                                                    },
                                                    new Grid
                                                    {
                                                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                                                        Children =
                                                        {
                                                            new TextBlock
                                                            {
                                                                // StringFormat "{0}/5" shows NextSlotNumber as a
                                                                // slot count, so 4 becomes "4/5". This 5 and the
                                                                // capacity ProgressBar's Maximum of 5 are separate
                                                                // literals with the same value.
                                                                [Grid.ColumnProperty] = 0,
                                                                Classes = { "Label" },
                                                                VerticalAlignment = VerticalAlignment.Center,
                                                                [!TextBlock.TextProperty] = new Binding("LocalizedAddresses")
                                                            },
                                                            new TextBlock
                                                            {
                                                                [Grid.ColumnProperty] = 1,
                                                                Classes = { "Mono" },
                                                                FontSize = 12,
                                                                Foreground = new ImmutableSolidColorBrush(0xFF8FD8FF),
                                                                HorizontalAlignment = HorizontalAlignment.Right,
                                                                [!TextBlock.TextProperty] = new Binding("NextSlotNumber") { StringFormat = "{0}/5" }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        },
                                        new TextBlock
                                        {
                                            Classes = { "Body" },
                                            FontSize = 10.5,
                                            Foreground = new ImmutableSolidColorBrush(0xFFE0A34A),
                                            TextWrapping = TextWrapping.Wrap,
                                            [!TextBlock.TextProperty] = new Binding("LocalizedGenesisUniqueSeedWarning")
                                        },
                                        new TextBlock
                                        {
                                            Classes = { "Body" },
                                            FontSize = 10.5,
                                            Foreground = new ImmutableSolidColorBrush(0xFFFF9AAB),
                                            TextWrapping = TextWrapping.Wrap,
                                            [!TextBlock.TextProperty] = new Binding("LocalizedGenesisIrreversible")
                                        },
                                        stealthToggleButton,
                                        new StackPanel
                                        {
                                            Spacing = 7,
                                            [!Visual.IsVisibleProperty] = new Binding("IsGeneratingAddress"),
                                            Children =
                                            {
                                                new Grid
                                                {
                                                    // The panel holding this row is visible only while
                                                    // IsGeneratingAddress is true. It shows a label with
                                                    // a blinking cursor beside it, then the tick track
                                                    // with the sliding shard. "Auto,Auto" sizes both
                                                    // cells to their content, and centering the grid
                                                    // keeps the label and cursor together.
                                                    ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
                                                    HorizontalAlignment = HorizontalAlignment.Center,
                                                    Children =
                                                    {
                                                        new TextBlock
                                                        {
                                                            // The text comes from a Run whose Text is a dynamic
                                                            // resource looked up by key "L.forging_address"
                                                            // rather than from a view-model binding. A dynamic
                                                            // resource updates if the resource under that key is
                                                            // replaced. FontSize 9.5 is set locally and
                                                            // overrides any size from the Label class.
                                                            [Grid.ColumnProperty] = 0,
                                                            Classes = { "Label" },
                                                            FontSize = 9.5,
                                                            Inlines =
                                                            {
                                                                new Run
                                                                {
                                                                    [!Run.TextProperty] = new DynamicResourceExtension("L.forging_address")
                                                                }
                                                            }
                                                        },
                                                        new Border
                                                        {
                                                            [Grid.ColumnProperty] = 1,
                                                            Classes = { "ForgeCursor" },
                                                            Width = 7,
                                                            Height = 11,
                                                            Margin = new Thickness(5, 0, 0, 0),
                                                            VerticalAlignment = VerticalAlignment.Center
                                                        }
                                                    }
                                                },
                                                new Border
                                                {
                                                    Classes = { "ForgeTrack" },
                                                    ClipToBounds = true,
                                                    Child = new Panel
                                                    {
                                                        Children =
                                                        {
                                                            new Border
                                                            {
                                                                // Tick layer: each 14×10 absolute tile draws one
                                                                // vertical line at x = 0, so a tick appears every 14
                                                                // px along the track. It has a 1 px margin inside
                                                                // the track border and ignores hit testing. Because
                                                                // it comes first in the Panel, the shard listed
                                                                // after it is drawn on top.
                                                                IsHitTestVisible = false,
                                                                Margin = new Thickness(1),
                                                                Opacity = 0.6,
                                                                Background = new DrawingBrush
                                                                {
                                                                    TileMode = TileMode.Tile,
                                                                    DestinationRect = new RelativeRect(0, 0, 14, 10, RelativeUnit.Absolute),
                                                                    Stretch = Stretch.None,
                                                                    AlignmentX = AlignmentX.Left,
                                                                    AlignmentY = AlignmentY.Top,
                                                                    Drawing = new GeometryDrawing
                                                                    {
                                                                        Pen = new Pen { Brush = new ImmutableSolidColorBrush(0xFF1A2E45), Thickness = 1 },
                                                                        Geometry = new PathGeometry { Figures = PathFigures.Parse("M0,0 V10") }
                                                                    }
                                                                }
                                                            },
                                                            new Border
                                                            {
                                                                Classes = { "ForgeShard" },
                                                                Width = 72,
                                                                HorizontalAlignment = HorizontalAlignment.Left
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        },
                                        new Grid
                                        {
                                            ColumnDefinitions = new ColumnDefinitions("*,*"),
                                            Children =
                                            {
                                                new Button
                                                {
                                                    // Cancel and Confirm split the "*,*" row, with 6 px
                                                    // margins on each side of the seam giving a 12 px
                                                    // gap. Both are disabled while IsGeneratingAddress
                                                    // is true, like the stealth toggle. The bound
                                                    // commands' CanExecute can disable them further.
                                                    // Cancel's label comes from the dynamic resource key
                                                    // "L.cancel".
                                                    [Grid.ColumnProperty] = 0,
                                                    Classes = { "Sea", "Ghost" },
                                                    MinHeight = 50,
                                                    Margin = new Thickness(0, 0, 6, 0),
                                                    [!Button.CommandProperty] = new Binding("CancelNewAddressCommand"),
                                                    [!InputElement.IsEnabledProperty] = new Binding("!IsGeneratingAddress"),
                                                    Content = new TextBlock
                                                    {
                                                        FontSize = 13,
                                                        FontWeight = FontWeight.Bold,
                                                        [!TextBlock.TextProperty] = new DynamicResourceExtension("L.cancel")
                                                    }
                                                },
                                                new Button
                                                {
                                                    [Grid.ColumnProperty] = 1,
                                                    Classes = { "Sea", "GradientCta" },
                                                    MinHeight = 50,
                                                    Margin = new Thickness(6, 0, 0, 0),
                                                    [!Button.CommandProperty] = new Binding("ConfirmNewAddressCommand"),
                                                    [!InputElement.IsEnabledProperty] = new Binding("!IsGeneratingAddress"),
                                                    Content = new TextBlock
                                                    {
                                                        FontSize = 13.5,
                                                        FontWeight = FontWeight.Bold,
                                                        [!TextBlock.TextProperty] = new Binding("LocalizedGenerateNewAddress")
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    },
                    new Border
                    {
                        [!Visual.IsVisibleProperty] = new Binding("ShowPostGenesisBanner"),
                        [!Visual.OpacityProperty] = new Binding("PostGenesisBannerOpacity"),
                        Classes = { "Sheet" },
                        MaxWidth = 440,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        Child = postGenesisBannerButton
                    }
                }
            };

            // Attaching the scope to the view makes the registered names resolvable from the view
            // and its descendants, for example through FindControl.
            NameScope.SetNameScope(view, nameScope);
            // Complete marks registration as finished. After this, Avalonia's NameScope rejects
            // further Register calls and resolves any lookups that were waiting for it, so every
            // registration has to happen before this line.
            nameScope.Complete();
        }
    }
}
