using System;
using Avalonia;
using Avalonia.Data;

namespace MelleVo.UI.Views;

/// <summary>
/// Bind with an anchor, as the layout builders call it to bind a brush (which has no DataContext)
/// to the item of the control that wears it. Avalonia 11.3's extension of that form drops the
/// anchor; this one, nearer to the views, is taken in its place and keeps it.
/// </summary>
internal static class AnchoredBindingExtensions
{
    public static IDisposable Bind(this AvaloniaObject target, AvaloniaProperty property, IBinding binding, object? anchor)
    {
#pragma warning disable CS0618 // Initiate and Apply are the calls that still take an anchor.
        var instanced = binding.Initiate(target, property, anchor)!;
        return BindingOperations.Apply(target, property, instanced, anchor);
#pragma warning restore CS0618
    }
}
