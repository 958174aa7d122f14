// Stand-in for the AnimatedImage.Avalonia package (not served by the package source here): only
// the attached property MiningView.axaml sets. It shows the first frame of the GIF; it does not
// play the animation.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace AnimatedImage.Avalonia;

/// <summary>
/// <c>ImageBehavior.AnimatedSource</c> on an <see cref="Image"/>: an image URI (avares:// or a
/// file path) whose first frame becomes the image's source.
/// </summary>
public sealed class ImageBehavior
{
    public static readonly AttachedProperty<object?> AnimatedSourceProperty =
        AvaloniaProperty.RegisterAttached<ImageBehavior, Image, object?>("AnimatedSource");

    static ImageBehavior()
    {
        AnimatedSourceProperty.Changed.AddClassHandler<Image>((image, e) => image.Source = FirstFrame(e.NewValue));
    }

    private ImageBehavior()
    {
    }

    public static object? GetAnimatedSource(Image image) => image.GetValue(AnimatedSourceProperty);

    public static void SetAnimatedSource(Image image, object? value) => image.SetValue(AnimatedSourceProperty, value);

    private static Bitmap? FirstFrame(object? source)
    {
        Uri? uri = source as Uri ?? (source is string text && text.Length > 0 ? new Uri(text, UriKind.RelativeOrAbsolute) : null);
        if (uri == null) return null;
        if (uri.IsAbsoluteUri && uri.Scheme == "avares")
        {
            using var stream = AssetLoader.Open(uri);
            return new Bitmap(stream);
        }
        return new Bitmap(uri.IsAbsoluteUri ? uri.LocalPath : uri.OriginalString);
    }
}
