using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using MelleVo.UI.Services;
using System;

namespace MelleVo.UI.Views;

public partial class HistoryView : UserControl
{
#if DUPLICATE // Left out: HistoryView.Attach.cs holds the copy built; this one asks for services that exist nowhere.
    /// <summary>
    /// Runs on every attach to the visual tree, so detaching and reattaching the view repeats this
    /// method; the type check below keeps an existing view model instead of replacing it.
    /// </summary>
    protected override void OnAttachedToVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        
        // Get services via Dependency Injection
        var blockchainApi = App.Services.GetService(typeof(IBlockchainApiService)) as IBlockchainApiService;
        var sessionService = App.Services.GetService(typeof(SessionService)) as SessionService;
        
        // When either service cannot be resolved, no DataContext is set here, and every binding in
        // the layout keeps resolving against whatever the DataContext already is.
        if (blockchainApi != null && sessionService != null)
        {
            // Initialize historyView only if DataContext is not already a HistoryViewViewModel
            if (DataContext is not MelleVo.Core.ViewModels.HistoryViewViewModel)
            {
                // A view model is built only when the current DataContext is not already this
                // type, so one supplied from outside is kept and its loaded rows and filter state
                // survive.
                var historyView = new MelleVo.Core.ViewModels.HistoryViewViewModel(blockchainApi, sessionService);
                DataContext = historyView;
            }
        }
    }
#endif

    /// <summary>
    /// Builds the whole visual tree in code. Each named element is registered in one NameScope,
    /// which is attached to the view and completed only after every child exists.
    /// </summary>
    private static void BuildLayout(IServiceProvider serviceProvider, HistoryView view)
    {
        var nameScope = new NameScope();

        static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
            target.Bind(property, new DynamicResourceExtension(key));

        static Style InputStyle(Func<Selector, Selector> selector, string borderKey)
        {
            var style = new Style(selector);
            style.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("InputBackground")));
            style.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension(borderKey)));
            return style;
        }

        static TextBlock HeaderCell(int column)
        {
            var cell = new TextBlock { FontSize = 12, FontWeight = FontWeight.Bold };
            Grid.SetColumn(cell, column);
            BindResource(cell, TextBlock.ForegroundProperty, "TableHeaderText");
            return cell;
        }

        // Returns a new Binding on each call, because one binding instance is applied to several
        // header cells. "#TransactionList" is looked up through the weak name scope reference, so
        // the lookup only works once TransactionList is registered in this scope.
        Binding DesktopOnly() => new Binding("#TransactionList.DataContext.IsDesktopLayout")
        {
            NameScope = new WeakReference<INameScope>(nameScope)
        };

        // Dynamic resource bindings are used so that theme or resource dictionary changes restyle
        // the view while it is running.
        BindResource(view, TemplatedControl.BackgroundProperty, "BackgroundDark");

        // Input styling for the compact layout
        view.Styles.Add(InputStyle(x => x.Class("mobile").Descendant().OfType<TextBox>().Template().OfType<Border>().Name("PART_BorderElement"), "BorderColor"));
        // Pointer-over and focus need their own selectors on the template border. Without them the
        // Fluent theme's own hover and focus brushes would take over from the plain background
        // style.
        view.Styles.Add(InputStyle(x => x.Class("mobile").Descendant().OfType<TextBox>().Class(":pointerover").Template().OfType<Border>().Name("PART_BorderElement"), "BorderColor"));
        // Only focus switches the border to the accent brush; hover keeps the normal border
        // colour.
        view.Styles.Add(InputStyle(x => x.Class("mobile").Descendant().OfType<TextBox>().Class(":focus").Template().OfType<Border>().Name("PART_BorderElement"), "AccentPrimary"));
        // The ComboBox template names its border "Background", while the TextBox template names it
        // "PART_BorderElement". Each selector must match the name used by its own template.
        view.Styles.Add(InputStyle(x => x.Class("mobile").Descendant().OfType<ComboBox>().Template().OfType<Border>().Name("Background"), "BorderColor"));
        view.Styles.Add(InputStyle(x => x.Class("mobile").Descendant().OfType<ComboBox>().Class(":pointerover").Template().OfType<Border>().Name("Background"), "BorderColor"));
        view.Styles.Add(InputStyle(x => x.Class("mobile").Descendant().OfType<ComboBox>().Class(":focus").Template().OfType<Border>().Name("Background"), "AccentPrimary"));

        var rootGrid = new Grid
        {
            Name = "RootGrid",
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(20, 15, 20, 15)
        };
        nameScope.Register("RootGrid", rootGrid);
        view.Content = rootGrid;

        // Title and filters
        var headerPanel = new StackPanel { Spacing = 12, Margin = new Thickness(0, 0, 0, 20) };
        Grid.SetRow(headerPanel, 0);
        rootGrid.Children.Add(headerPanel);

        var pageTitle = new TextBlock { Name = "PageTitle", FontSize = 24, FontWeight = FontWeight.Bold };
        nameScope.Register("PageTitle", pageTitle);
        pageTitle.Bind(TextBlock.TextProperty, new Binding("LocalizedTransactionHistory"));
        BindResource(pageTitle, TextBlock.ForegroundProperty, "TextWhite");
        headerPanel.Children.Add(pageTitle);

        var filterPanel = new WrapPanel();
        headerPanel.Children.Add(filterPanel);

        var searchBox = new TextBox
        {
            Name = "SearchBox",
            Width = 200,
            Margin = new Thickness(0, 0, 12, 8),
            Background = Brushes.Transparent
        };
        nameScope.Register("SearchBox", searchBox);
        searchBox.Bind(TextBox.TextProperty, new Binding("SearchQuery"));
        searchBox.Bind(TextBox.WatermarkProperty, new Binding("LocalizedSearchTxHash"));
        BindResource(searchBox, TemplatedControl.BorderBrushProperty, "BorderColor");
        BindResource(searchBox, TemplatedControl.ForegroundProperty, "TextWhite");
        filterPanel.Children.Add(searchBox);

        var filterCombo = new ComboBox
        {
            Name = "FilterCombo",
            Width = 180,
            Margin = new Thickness(0, 0, 0, 8),
            SelectedIndex = 0
        };
        nameScope.Register("FilterCombo", filterCombo);
        // The items come from FilterOptions and the selection is two-way bound to FilterType.
        // SelectedIndex 0 is set before these bindings, so the first option is only an initial
        // value until FilterType is applied.
        filterCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("FilterOptions"));
        filterCombo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("FilterType"));
        filterCombo.Background = Brushes.Transparent;
        BindResource(filterCombo, TemplatedControl.BorderBrushProperty, "BorderColor");
        BindResource(filterCombo, TemplatedControl.ForegroundProperty, "TextWhite");
        // The template ignores the item it is given, so any per-option text must come from the
        // built control's own bindings against the item DataContext.
        filterCombo.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)HistoryViewBuilder.BuildTextBlock(serviceProvider));
        filterPanel.Children.Add(filterCombo);

        // Transaction table
        var tableBorder = new Border
        {
            Name = "TableBorder",
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1)
        };
        nameScope.Register("TableBorder", tableBorder);
        Grid.SetRow(tableBorder, 1);
        BindResource(tableBorder, Border.BackgroundProperty, "TablePlate");
        BindResource(tableBorder, Border.BorderBrushProperty, "BorderColor");
        rootGrid.Children.Add(tableBorder);

        var tableGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        tableBorder.Child = tableGrid;

        // Radius 12 on the header and footer against 8 on the outer border means the inner corners
        // are rounder than the frame that holds them.
        var tableHeader = new Border
        {
            Name = "TableHeader",
            CornerRadius = new CornerRadius(12, 12, 0, 0),
            Padding = new Thickness(20, 15, 20, 15),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        nameScope.Register("TableHeader", tableHeader);
        Grid.SetRow(tableHeader, 0);
        BindResource(tableHeader, Border.BackgroundProperty, "TableHeaderFill");
        BindResource(tableHeader, Border.BorderBrushProperty, "TableRowSeparator");
        tableGrid.Children.Add(tableHeader);

        // Eight columns, with the address in the only star column so it takes the leftover width.
        // Row templates need the same column order, or the headers drift out of line with the
        // cells.
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto,Auto,Auto,Auto") };
        tableHeader.Child = headerGrid;

        var leadingHeader = HeaderCell(0);
        // The leading and trailing cells stay blank. They keep columns 0 and 7 in place, and their
        // width comes from content placed in those columns.
        leadingHeader.Text = "";
        headerGrid.Children.Add(leadingHeader);

        var dateHeader = HeaderCell(1);
        dateHeader.Margin = new Thickness(0, 0, 18, 0);
        dateHeader.Bind(TextBlock.TextProperty, new Binding("LocalizedDate"));
        headerGrid.Children.Add(dateHeader);

        var typeHeader = HeaderCell(2);
        typeHeader.Margin = new Thickness(0, 0, 18, 0);
        typeHeader.Bind(TextBlock.TextProperty, new Binding("LocalizedType"));
        headerGrid.Children.Add(typeHeader);

        var addressHeader = HeaderCell(3);
        addressHeader.Margin = new Thickness(0, 0, 18, 0);
        addressHeader.Bind(TextBlock.TextProperty, new Binding("LocalizedAddress"));
        headerGrid.Children.Add(addressHeader);

        var amountHeader = HeaderCell(4);
        amountHeader.Bind(TextBlock.TextProperty, new Binding("LocalizedAmount"));
        amountHeader.TextWrapping = TextWrapping.NoWrap;
        amountHeader.Margin = new Thickness(10, 0, 4, 0);
        amountHeader.HorizontalAlignment = HorizontalAlignment.Right;
        headerGrid.Children.Add(amountHeader);

        var feeHeader = HeaderCell(5);
        // The fee, status and trailing header cells are hidden when the view model behind
        // TransactionList reports IsDesktopLayout as false, which leaves only the first five
        // columns in the compact layout.
        feeHeader.Bind(Visual.IsVisibleProperty, DesktopOnly());
        feeHeader.Bind(TextBlock.TextProperty, new Binding("LocalizedFee"));
        feeHeader.HorizontalAlignment = HorizontalAlignment.Right;
        headerGrid.Children.Add(feeHeader);

        var statusHeader = HeaderCell(6);
        statusHeader.Bind(Visual.IsVisibleProperty, DesktopOnly());
        statusHeader.Bind(TextBlock.TextProperty, new Binding("LocalizedStatus"));
        statusHeader.HorizontalAlignment = HorizontalAlignment.Center;
        headerGrid.Children.Add(statusHeader);

        var trailingHeader = HeaderCell(7);
        trailingHeader.Bind(Visual.IsVisibleProperty, DesktopOnly());
        trailingHeader.Text = "";
        headerGrid.Children.Add(trailingHeader);

        // Loading state
        var loadingOverlay = new Border { Background = Brushes.Transparent, ZIndex = 100 };
        // This overlay, the empty state and the scroller share table row 1. ZIndex 100 keeps the
        // loading message drawn above whichever of the other two is visible.
        Grid.SetRow(loadingOverlay, 1);
        loadingOverlay.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));
        tableGrid.Children.Add(loadingOverlay);

        var loadingPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        loadingOverlay.Child = loadingPanel;

        var loadingText = new TextBlock { FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center };
        loadingText.Bind(TextBlock.TextProperty, new Binding("LocalizedLoadingTransactions"));
        BindResource(loadingText, TextBlock.ForegroundProperty, "PrimaryColor");
        loadingPanel.Children.Add(loadingText);

        // Empty state
        var emptyState = new Border { Background = Brushes.Transparent };
        Grid.SetRow(emptyState, 1);
        // The empty-state panel is visible only when the count is zero. "!" turns a zero count
        // into true and any positive count into false.
        emptyState.Bind(Visual.IsVisibleProperty, new Binding("!Transactions.Count"));
        tableGrid.Children.Add(emptyState);

        var emptyPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        emptyState.Child = emptyPanel;

        var emptyTitle = new TextBlock { FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center };
        emptyTitle.Bind(TextBlock.TextProperty, new Binding("LocalizedNoTransactions"));
        BindResource(emptyTitle, TextBlock.ForegroundProperty, "TableHeaderText");
        emptyPanel.Children.Add(emptyTitle);

        var emptyDescription = new TextBlock
        {
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF336699)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0)
        };
        emptyDescription.Bind(TextBlock.TextProperty, new Binding("LocalizedNoTransactionsDesc"));
        emptyPanel.Children.Add(emptyDescription);

        // Transaction rows
        var transactionScroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(transactionScroller, 1);
        // A count greater than zero converts to true, which shows the list. Together with the
        // empty-state binding, exactly one of the two panels is visible at any count.
        transactionScroller.Bind(Visual.IsVisibleProperty, new Binding("Transactions.Count"));
        tableGrid.Children.Add(transactionScroller);

        var transactionList = new ItemsControl { Name = "TransactionList" };
        nameScope.Register("TransactionList", transactionList);
        transactionList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Transactions"));
        // The factory receives the service provider so each row can resolve its services. Every
        // row template is built fresh for each item.
        transactionList.ItemTemplate = new FuncDataTemplate<TransactionDisplayItem>((_, _) => (Control)HistoryViewBuilder.BuildContent(serviceProvider));
        transactionScroller.Content = transactionList;

        // Footer
        var tableFooter = new Border
        {
            Name = "TableFooter",
            CornerRadius = new CornerRadius(0, 0, 12, 12),
            Padding = new Thickness(20, 12, 20, 12),
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        nameScope.Register("TableFooter", tableFooter);
        Grid.SetRow(tableFooter, 2);
        BindResource(tableFooter, Border.BackgroundProperty, "TableHeaderFill");
        BindResource(tableFooter, Border.BorderBrushProperty, "TableRowSeparator");
        tableGrid.Children.Add(tableFooter);

        // The star columns on both sides keep the load-more button centred, whatever the width of
        // the total text or the refresh button.
        var footerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*") };
        tableFooter.Child = footerGrid;

        var totalText = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(totalText, 0);
        totalText.Bind(TextBlock.TextProperty, new Binding("TotalTransactionsDisplay"));
        BindResource(totalText, TextBlock.ForegroundProperty, "TableHeaderText");
        footerGrid.Children.Add(totalText);

        var loadMoreButton = new Button
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(20, 8, 20, 8),
            CornerRadius = new CornerRadius(5),
            FontSize = 12
        };
        Grid.SetColumn(loadMoreButton, 1);
        loadMoreButton.Bind(ContentControl.ContentProperty, new Binding("LocalizedLoadMore"));
        loadMoreButton.Bind(Button.CommandProperty, new Binding("LoadMoreCommand"));
        // Load-more is shown only while HasMore is true. Refresh is always shown.
        loadMoreButton.Bind(Visual.IsVisibleProperty, new Binding("HasMore"));
        BindResource(loadMoreButton, TemplatedControl.BackgroundProperty, "TableBtnAccentFill");
        BindResource(loadMoreButton, TemplatedControl.ForegroundProperty, "TableBtnAccentText");
        BindResource(loadMoreButton, TemplatedControl.BorderBrushProperty, "TableBtnAccentEdge");
        footerGrid.Children.Add(loadMoreButton);

        var refreshButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(15, 8, 15, 8),
            CornerRadius = new CornerRadius(5),
            FontSize = 12
        };
        Grid.SetColumn(refreshButton, 2);
        refreshButton.Bind(ContentControl.ContentProperty, new Binding("LocalizedRefresh"));
        refreshButton.Bind(Button.CommandProperty, new Binding("RefreshCommand"));
        BindResource(refreshButton, TemplatedControl.BackgroundProperty, "TableBtnPositiveFill");
        BindResource(refreshButton, TemplatedControl.ForegroundProperty, "TableBtnPositiveText");
        BindResource(refreshButton, TemplatedControl.BorderBrushProperty, "TableBtnPositiveEdge");
        footerGrid.Children.Add(refreshButton);

        // The scope is attached to the view and then completed. Named lookups, including the
        // "#TransactionList" binding, resolve from this point on.
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }
}
