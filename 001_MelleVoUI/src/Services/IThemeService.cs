/*
 * Theme contract: themes are chosen by string name from an array of available names, plus three
 * separate on/off style switches.
 */
using System;

namespace MelleVo.UI.Services
{
    public interface IThemeService
    {
        string CurrentTheme { get; }
        bool IsGlassmorphismEnabled { get; }
        bool IsQuantumBlueEnabled { get; }
        bool IsCrimsonDominionEnabled { get; }

        event EventHandler<string>? ThemeChanged;

        void SetTheme(string themeName);

        string[] GetAvailableThemes();

        /// <summary>
        /// Each Apply method takes one bool and pairs by name with an Is...Enabled property above.
        /// </summary>
        void ApplyGlassmorphism(bool enabled);

        void ApplyQuantumBlueTheme(bool enabled);

        void ApplyCrimsonDominionTheme(bool enabled);
    }
}
