/*
 * Mobile page contract: attempt to close the topmost overlay, reporting the outcome as a bool.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MelleVo.UI.Views.Mobile;

public interface IMobileOverlayPage
{
    bool TryCloseTopOverlay();
}
