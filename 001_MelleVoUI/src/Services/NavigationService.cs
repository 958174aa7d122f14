/*
 * Keeps a back-stack of page names. The app starts on "Dashboard", and every change of page is
 * announced through NavigationChanged. NavigateTo pushes the page being left onto the stack, and
 * NavigateBack pops it; there is no forward history.
 */
using System;
using System.Collections.Generic;

namespace MelleVo.UI.Services
{
    public class NavigationService : INavigationService
    {
        private readonly Stack<string> _navigationStack = new Stack<string>();
        /// <summary>
        /// Initial page, and the bottom of every back-stack.
        /// </summary>
        private string _currentPage = "Dashboard";
        
        public string CurrentPage => _currentPage;
        public bool CanNavigateBack => _navigationStack.Count > 0;
        
        public event EventHandler<string>? NavigationChanged;
        
        public void NavigateTo(string pageName)
        {
            // Navigating to the current page does nothing, so repeated requests neither push
            // duplicates nor raise the event.
            if (_currentPage != pageName)
            {
                _navigationStack.Push(_currentPage);
                _currentPage = pageName;
                NavigationChanged?.Invoke(this, pageName);
            }
        }
        
        public void NavigateBack()
        {
            if (_navigationStack.Count > 0)
            {
                // Trace: Dashboard to Settings to Profile leaves the stack as [Dashboard,
                // Settings]. Back returns to Settings, and back again returns to Dashboard with an
                // empty stack.
                _currentPage = _navigationStack.Pop();
                NavigationChanged?.Invoke(this, _currentPage);
            }
        }
    }
}
