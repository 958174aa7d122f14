using Avalonia;
using Avalonia.Controls;

namespace MelleVo.UI.Controls
{
    /// <summary>
    /// The layer of the mobile shell where bottom sheets open, above the pages. The shell's layout
    /// holds one; the one last attached is <see cref="SheetHost"/>.
    /// </summary>
    public class MobileShellHost : Panel
    {
        public static MobileShellHost? SheetHost { get; private set; }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            SheetHost = this;
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            if (SheetHost == this) SheetHost = null;
        }
    }
}
