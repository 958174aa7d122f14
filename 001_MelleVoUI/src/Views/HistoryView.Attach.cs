/*
 * When the view joins the visual tree, it hooks its clipboard and theme handlers to static events,
 * looks up named controls into fields, applies theme styles and starts the view model's
 * initialization. A nested builder creates a text block that shows its data context.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using MelleVo.Core.ViewModels;
using Microsoft.Win32;
using MelleVo.Core.Models;
using MelleVo.Core.Services;
using MelleVo.UI.Services;

namespace MelleVo.UI.Views;

public partial class HistoryView : UserControl
{
    /// <summary>
    /// Being async void, this method has no caller to receive its exceptions, so the try block
    /// catches and logs them.
    /// </summary>
    protected override async void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        try
        {
            base.OnAttachedToVisualTree(e);

            // Register OnCopyToClipboard handler
            HistoryViewModel.OnCopyToClipboard -= CopyToClipboard;
            HistoryViewModel.OnCopyToClipboard += CopyToClipboard;
            
            // Removing before adding keeps one subscription per handler on these static events
            // when the view is attached again.
            ThemeService.OnThemeChanged -= ApplyThemeStyles;
            ThemeService.OnThemeChanged += ApplyThemeStyles;

            _rootGrid       = this.FindControl<Grid>("RootGrid");
            _pageTitle      = this.FindControl<TextBlock>("PageTitle");
            _searchBox      = this.FindControl<TextBox>("SearchBox");
            _filterCombo    = this.FindControl<ComboBox>("FilterCombo");
            _tableBorder    = this.FindControl<Border>("TableBorder");
            _tableHeader    = this.FindControl<Border>("TableHeader");
            _tableFooter    = this.FindControl<Border>("TableFooter");

            ApplyThemeStyles();

            // Initialization only runs when the data context is a HistoryViewModel.
            if (DataContext is HistoryViewModel vm)
                await vm.InitializeAsync();
        }
        catch (Exception ex)
        {
            LogService.Instance.LogError("VIEW", "HistoryView.OnAttachedToVisualTree failed", ex);
        }
    }

    private partial class HistoryViewBuilder
    {
        public static object BuildTextBlock(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // A path-less Binding binds Text to the data context itself.
            textBlock.Bind(TextBlock.TextProperty, new Binding());
            // The foreground follows the "TextWhite" resource, so it updates whenever that
            // resource changes.
            textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable("TextWhite"));
            return textBlock;
        }
    }
}
