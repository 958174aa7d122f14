using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

namespace MelleVo.UI.Views;

/// <summary>
/// What the C# layout builders (DashboardView, HistoryView, ReceiveView) are handed in place of
/// the XAML loader's service provider: the view as root object, as the parent whose resources a
/// StaticResource looks in, and its name scope once the builder has set one.
/// </summary>
internal sealed class ViewBuilderServices : IServiceProvider, IRootObjectProvider, IAvaloniaXamlIlParentStackProvider
{
    private readonly StyledElement _view;

    public ViewBuilderServices(StyledElement view) => _view = view;

    public object RootObject => _view;
    public object IntermediateRootObject => _view;
    public IEnumerable<object> Parents => new object[] { _view };

    public object? GetService(Type serviceType) =>
        serviceType == typeof(INameScope) ? NameScope.GetNameScope(_view)
        : serviceType.IsInstanceOfType(this) ? this
        : null;
}
