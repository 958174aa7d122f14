/*
 * Navigation contract keyed by page-name strings, exposing the current page, a change event and
 * back navigation.
 */
using System;

namespace MelleVo.UI.Services
{
    public interface INavigationService
    {
        string CurrentPage { get; }

        event EventHandler<string>? NavigationChanged;
        void NavigateTo(string pageName);

        void NavigateBack();
        bool CanNavigateBack { get; }
    }
}
