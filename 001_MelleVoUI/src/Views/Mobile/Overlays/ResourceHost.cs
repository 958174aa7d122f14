using System;
using Avalonia.Markup.Xaml.Styling;

namespace MelleVo.UI.Views.Mobile.Overlays
{
    /// <summary>
    /// The shared mobile style kit (Styles/Styles2.axaml: buttons, cards, sheets, state classes) for
    /// the pages that build their layout in code.
    /// </summary>
    public static class ResourceHost
    {
        private static readonly Uri KitUri = new("avares://MelleVo.UI/Styles/Styles2.axaml");

        public static object BuildSharedStyles(IServiceProvider serviceProvider) =>
            new StyleInclude(KitUri) { Source = KitUri };
    }
}
