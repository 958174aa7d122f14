using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Media;
using MelleVo.Core.Services;

namespace MelleVo.UI.Controls
{
    /// <summary>
    /// Adapts the desktop-authored views to the mobile viewport WITHOUT
    /// per-view editing. Every logical descendant gets its inline desktop
    /// sizing scaled down, so fixed-width panels, long logs and tall
    /// panes fit a phone screen instead of clipping.
    ///
    /// Deliberately conservative: only sizes are scaled; layout
    /// *relationships* (two-pane grids, side-by-side panels) are kept so
    /// the desktop look survives. Readability minimums are enforced so a
    /// 0.66 scale can never push text or tap targets below usable size.
    /// </summary>
    public static class MobileFit
    {
        private const double MinFontSize = 10.0;

        /// <summary>Scale every logical descendant of <paramref name="root"/>
        /// into the phone viewport. Tags the root with the "mobile" class.</summary>
        public static void Apply(Control? root, double scale = 0.66, double maxContentWidth = 400)
        {
            if (root == null) return;
            try
            {
                // Adding the class only when it is absent keeps repeated Apply calls from stacking
                // duplicate "mobile" entries.
                if (!root.Classes.Contains("mobile")) root.Classes.Add("mobile");

                // Every descendant is visited, not only direct children, so nested templates and
                // panels are scaled too; each call scales them again, so calling Apply twice
                // shrinks sizes twice.
                foreach (var c in root.GetLogicalDescendants().OfType<Control>())
                    ShrinkOne(c, scale, maxContentWidth);
            }
            catch (Exception ex)
            {
                LogService.Instance.LogError("MOBILE-FIT", "Fit pass failed on " + root.GetType().Name, ex);
            }
        }

        private static void ShrinkOne(Control c, double scale, double maxContentWidth)
        {
            // ── horizontal: only clamp *desktop-fixed* widths down ────────
            // A *finite* explicit Width that exceeds the content width is
            // pulled back to NaN (fill the available width); everything
            // smaller is left alone.
            if (!double.IsNaN(c.Width) && c.Width > maxContentWidth)
            {
                // NaN means auto width, so the control fills whatever the phone gives it instead
                // of overflowing, e.g. a 600 px panel against a 400 px content width.
                c.Width = double.NaN;
                c.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            }
            if (!double.IsNaN(c.MinWidth) && c.MinWidth > maxContentWidth)
                c.MinWidth = 0; // a 420-px desktop floor must not win over the phone width
            // Leave finite maxima within the content width alone; only fold
            // caps wider than the viewport.
            if (c.MaxWidth > maxContentWidth && !double.IsInfinity(c.MaxWidth))
                c.MaxWidth = double.PositiveInfinity;

            // ── sizes: scale uniformly ─────────────────────────────────────
            c.Margin = Scale(c.Margin, scale);

            switch (c)
            {
                case TextBlock tb:
                    // The floor keeps text readable: a 12 pt label at 0.66 would be 7.92 pt, so it
                    // is raised to 10.
                    tb.FontSize = Math.Max(MinFontSize, tb.FontSize * scale);
                    // Wrapping lets long lines use the now-narrower width instead of being cut off
                    // at the edge.
                    tb.TextWrapping = TextWrapping.Wrap;
                    break;
                case TextBox tb:
                    tb.FontSize = Math.Max(MinFontSize, tb.FontSize * scale);
                    tb.Padding = Scale(tb.Padding, scale);
                    // Tap-target floor is on the SCREEN, not the design px:
                    // 44 device px ≈ an Avalonia-space 44·scale with a floor
                    // of 22, or the floor would scale away under scale<1.0.
                    tb.MinHeight = Math.Max(22, tb.MinHeight * scale);
                    // The incoming MinWidth is discarded: at 0.66 the result is always 29.04, and
                    // 24 only wins when scale is below about 0.55.
                    tb.MinWidth = Math.Max(44 * scale, 24);
                    if (!double.IsNaN(tb.Height)) tb.Height = Math.Max(22, tb.Height * scale);
                    break;
                case Button b:
                    // Buttons get a slightly higher font floor than text: a 14 pt caption becomes
                    // 11 rather than 9.24.
                    b.FontSize = Math.Max(11.0, b.FontSize * scale);
                    b.Padding = Scale(b.Padding, scale);
                    // Just the floor — NaN Height on a non-compact button is
                    // "auto", and a finite scaled value could cap tall panel
                    // buttons well below their real content height.
                    if (b.Height > 0)
                        b.Height = Math.Max(44 * scale, b.Height);
                    if (b.MinWidth > 0)
                        b.MinWidth = Math.Max(44 * scale, b.MinWidth * scale);
                    if (b.MinHeight > 0)
                        b.MinHeight = Math.Max(44 * scale, b.MinHeight);
                    break;
                case Border br:
                    br.Padding = Scale(br.Padding, scale);
                    if (br.MinHeight > 0) br.MinHeight *= scale;
                    break;
                case StackPanel sp:
                    sp.Spacing *= scale;
                    break;
                case Image img:
                    // Cap large images such as QR codes to the screen.
                    if (!double.IsNaN(img.Width) && img.Width > 160)
                    {
                        img.Width = 160;
                        img.Height = 160;
                    }
                    break;
            }

            // A fixed desktop height that no longer fits: release it so the
            // control grows with its (already-scaled) content instead.
            if (!double.IsNaN(c.Height) && c.Height > 700)
                c.Height = double.NaN;
        }

        /// <summary>
        /// Rewire side-by-side panels into a single column for the phone.
        /// Trigger = exactly two column definitions whose FIRST is an
        /// absolute width of at least 85% of the screen width. The grid is
        /// rewritten to a single star column with an Auto and a star row:
        /// the first-column panel keeps row 0 with an 8px bottom gap, the
        /// second-column panel drops beneath it into row 1.
        /// </summary>
        public static void StackWideColumns(Control? root, double screenWidth = 411)
        {
            try
            {
                // Materialised with ToList so rewriting grids does not disturb the tree walk; a
                // null root throws here and ends up in the catch below.
                foreach (var grid in root.GetLogicalDescendants().OfType<Grid>().ToList())
                {
                    if (grid.ColumnDefinitions.Count != 2) continue;

                    var c0 = grid.ColumnDefinitions[0];
                    // Only a fixed first column close to the phone width triggers stacking: at 411
                    // the threshold is 349.35 px, so star or Auto columns never match.
                    if (!(c0.Width.IsAbsolute && c0.Width.Value >= screenWidth * 0.85))
                        continue;

                    // Children are copied first because the grid's definitions are replaced below
                    // while they are being repositioned.
                    var children = grid.Children.OfType<Control>().ToList();

                    grid.ColumnDefinitions = new ColumnDefinitions("*");
                    grid.RowDefinitions    = new RowDefinitions("Auto,*");

                    foreach (var child in children)
                    {
                        int oldCol = Grid.GetColumn(child);
                        Grid.SetColumn(child, 0);
                        // Column 0 goes to row 0 and every higher column to row 1, so the Auto row
                        // sizes to the first panel and the star row takes the rest.
                        Grid.SetRow(child, Math.Min(oldCol, 1));

                        child.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
                        if (oldCol == 0)
                            child.Margin = new Thickness(0, 0, 0, 8);
                    }

                    grid.MaxWidth = double.PositiveInfinity;
                    grid.Margin = new Thickness(10, 8);
                }
            }
            catch (Exception ex)
            {
                LogService.Instance.LogError("MOBILE-FIT", "StackWideColumns failed", ex);
            }
        }

        /// <summary>
        /// Disables both scroll bars on every ScrollViewer below
        /// <paramref name="root"/>: a residual wider-than-viewport subtree is
        /// clipped instead of scrolling the whole screen.
        /// </summary>
        public static void DisableScrolling(Control? root)
        {
            try
            {
                foreach (var sv in root.GetLogicalDescendants().OfType<ScrollViewer>())
                {
                    // Disabled, unlike Hidden, also stops the viewer from scrolling, so content
                    // wider or taller than the viewport is clipped.
                    sv.VerticalScrollBarVisibility   = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
                    sv.HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
                }
            }
            catch (Exception ex)
            {
                LogService.Instance.LogError("MOBILE-FIT", "DisableScrolling failed", ex);
            }
        }

        private static Thickness Scale(Thickness t, double s) =>
            new Thickness(t.Left * s, t.Top * s, t.Right * s, t.Bottom * s);
    }
}
