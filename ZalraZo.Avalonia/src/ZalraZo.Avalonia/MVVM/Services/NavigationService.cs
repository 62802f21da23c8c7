using System;
using System.Collections.Generic;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Services
{
    /// <summary>
    /// Avalonia implementation of navigation service.
    /// </summary>
    public class NavigationService : INavigationService, IService
    {
        /// <summary>
        /// The top of the stack is the current view model.
        /// </summary>
        private readonly Stack<ViewModelBase> _navigationStack = new();
        private readonly Dictionary<Type, Func<ViewModelBase>> _viewModelFactories;
        
        public NavigationService()
        {
            _viewModelFactories = new Dictionary<Type, Func<ViewModelBase>>();
        }
        
        public string ServiceName => "Navigation Service";

        /// <summary>
        /// Gets whether backward navigation is possible
        /// </summary>
        public bool CanGoBack => _navigationStack.Count > 1;

        /// <summary>
        /// Navigates to a view model of the specified type
        /// </summary>
        public void NavigateTo<T>() where T : ViewModelBase
        {
            NavigateTo<T>(null);
        }

        /// <summary>
        /// Navigates to a view model of the specified type with parameters
        /// </summary>
        public void NavigateTo<T>(object? parameter) where T : ViewModelBase
        {
            // An unregistered type is a silent no-op: nothing is pushed and the current view model
            // stays the same.
            if (_viewModelFactories.TryGetValue(typeof(T), out var factory))
            {
                // The factory runs on every navigation, including repeats to the same type.
                var viewModel = factory();
                
                // Push the new view model onto the stack
                _navigationStack.Push(viewModel);
            }
        }

        /// <summary>
        /// Navigates back to the previous view
        /// </summary>
        public void GoBack()
        {
            // Requiring more than one entry keeps the first pushed view model from ever being
            // popped, so CurrentViewModel stays non-null once anything has been navigated to.
            if (CanGoBack)
            {
                _navigationStack.Pop();
            }
        }

        /// <summary>
        /// Registers a view model with its factory
        /// </summary>
        public void RegisterViewModel<T>(Func<ViewModelBase> factory) where T : ViewModelBase
        {
            // Registering a type again replaces its factory instead of throwing.
            _viewModelFactories[typeof(T)] = factory;
        }

        /// <summary>
        /// Gets the current view model
        /// </summary>
        public ViewModelBase? CurrentViewModel => _navigationStack.Count > 0 ? _navigationStack.Peek() : null;
    }
}
