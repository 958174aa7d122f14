using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Xunit;

namespace MelleVo.Tests.UI;

/// <summary>App.axaml with the resource dictionaries and style files it includes.</summary>
public class AppResourcesTests
{
    [AvaloniaFact]
    public void ResourcesAndStylesLoad_WithTheTypesTheirReadersNeed()
    {
        var app = Application.Current!;
        Assert.IsAssignableFrom<IBrush>(app.FindResource("PrimaryColor"));   // Resources1
        Assert.IsAssignableFrom<IBrush>(app.FindResource("AccentBrush"));    // Resources2
        Assert.IsType<Thickness>(app.FindResource("TableRowMargin"));        // Resources3
        Assert.IsType<CornerRadius>(app.FindResource("TableRowRadius"));

        // Pages bind these from C# through GetResourceObservable, which hands over the raw value.
        var muted = new TextBlock();
        var title = new TextBlock { Classes = { "PageTitle" } };
        var dialog = new Border { Classes = { "qDialogRoot" } };
        var window = new Window { Content = new StackPanel { Children = { muted, title, dialog } } };
        muted.Bind(TextBlock.ForegroundProperty, muted.GetResourceObservable("TextMuted"));
        window.Show();
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(Color.Parse("#64748B"), Assert.IsAssignableFrom<ISolidColorBrush>(muted.Foreground).Color);
        Assert.Equal(22, title.FontSize);                       // Styles2, the mobile kit
        Assert.Equal(new CornerRadius(18), dialog.CornerRadius); // Styles1, the dialog kit
        window.Close();

        // The fonts the Roundtable and the glyph fallbacks name by family resolve to the bundled files.
        foreach (var font in new[] { "avares://MelleVo.UI/Assets/Fonts/RiseInside.otf#Rise Inside", "avares://MelleVo.UI/Assets/Fonts#Noto Color Emoji Flags" })
            Assert.True(FontManager.Current.TryGetGlyphTypeface(new Typeface(new FontFamily(font)), out _), font);
    }
}
