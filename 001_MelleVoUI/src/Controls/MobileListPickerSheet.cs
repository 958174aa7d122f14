using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace MelleVo.UI.Controls
{
    /// <summary>
    /// A bottom sheet with a title and one row an item, over a scrim. Returns the text of the item
    /// tapped, or null when the scrim is tapped (or there is no sheet layer).
    /// </summary>
    public static class MobileListPickerSheet
    {
        public static Task<string?> ShowAsync(MobileShellHost? host, string title, params string[] items)
        {
            var done = new TaskCompletionSource<string?>();
            if (host == null)
            {
                done.SetResult(null);
                return done.Task;
            }

            var scrim = new Border { Classes = { "Scrim", "open" } };
            var list = new StackPanel { Spacing = 8 };
            list.Children.Add(new Border { Classes = { "SheetHandle" } });
            list.Children.Add(new TextBlock { Classes = { "Label" }, Text = title, Margin = new Thickness(4, 0, 0, 4) });
            var sheet = new Border { Classes = { "Sheet", "open" }, Child = list };

            void Close(string? picked)
            {
                host.Children.Remove(scrim);
                host.Children.Remove(sheet);
                done.TrySetResult(picked);
            }

            foreach (var item in items)
            {
                var row = new Button
                {
                    Classes = { "Sea" },
                    Content = item,
                    MinHeight = 48,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                row.Click += (_, _) => Close(item);
                list.Children.Add(row);
            }
            scrim.PointerPressed += (_, _) => Close(null);

            host.Children.Add(scrim);
            host.Children.Add(sheet);
            return done.Task;
        }
    }
}
