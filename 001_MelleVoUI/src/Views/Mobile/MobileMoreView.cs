using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace MelleVo.UI.Views.Mobile;

/// <summary>
/// The More tab: the pages that have no tab of their own (History, Address book, Synergy Vault,
/// Settings) and the wallet lock. Its DataContext is the shell's (MainWindowViewModel).
/// </summary>
public class MobileMoreView : UserControl
{
    /// <param name="navigate">Opens a page by the shell's name for it.</param>
    public MobileMoreView(Action<string> navigate)
    {
        var list = new StackPanel { Margin = new Thickness(18, 4, 18, 18), Spacing = 10 };
        list.Children.Add(new TextBlock
        {
            Classes = { "PageTitle" },
            Margin = new Thickness(0, 0, 0, 6),
            [!TextBlock.TextProperty] = new Binding("ActiveWalletName")
        });
        foreach (var (page, key) in new[]
        {
            ("History", "L.history"), ("AddressBook", "L.address_book"),
            ("StakeVault", "L.synergy_vault"), ("Settings", "L.settings"),
        })
        {
            var row = Row(key);
            row.Click += (_, _) => navigate(page);
            list.Children.Add(row);
        }
        var lockRow = Row("L.lock");
        lockRow.Classes.Add("Ghost");
        lockRow.Margin = new Thickness(0, 12, 0, 0);
        lockRow.Bind(Button.CommandProperty, new Binding("LockWalletCommand"));
        list.Children.Add(lockRow);

        Content = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = list };
    }

    private static Button Row(string labelKey)
    {
        var row = new Button
        {
            Classes = { "Sea" },
            MinHeight = 58,
            FontSize = 14.5,
            Padding = new Thickness(18, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        row.Bind(ContentProperty, row.GetResourceObservable(labelKey));
        return row;
    }
}
