using FinanceApp.UI.ViewModels;
using FinanceApp.UI.Views;

namespace FinanceApp.UI.Services;

/// <summary>
/// Central navigation service. Switches the content panel without creating new windows.
/// </summary>
public class NavigationService
{
    /// <summary>
    /// Route names map to factories rather than instances, so every navigation builds a fresh view
    /// model.
    /// </summary>
    private readonly Dictionary<string, Func<ViewModelBase>> _viewModelFactories = new();
    
    public event Action<ViewModelBase>? CurrentViewModelChanged;
    
    public ViewModelBase? CurrentViewModel { get; private set; }
    public string? CurrentRoute { get; private set; }

    /// <summary>
    /// Registers a view model factory for a route.
    /// </summary>
    public void RegisterRoute(string route, Func<ViewModelBase> factory)
    {
        // Registering an existing route replaces its factory instead of throwing.
        _viewModelFactories[route] = factory;
    }

    /// <summary>
    /// Navigates to a route, creating the view model if needed.
    /// </summary>
    public void NavigateTo(string route)
    {
        // An unknown route is logged and ignored; the current page and route stay as they were.
        if (!_viewModelFactories.TryGetValue(route, out var factory))
        {
            System.Diagnostics.Debug.WriteLine($"Error: Route '{route}' not registered in NavigationService");
            return;
        }

        try
        {
            // Create new view model and navigate
            var viewModel = factory();
            CurrentViewModel = viewModel;
            CurrentRoute = route;
            CurrentViewModelChanged?.Invoke(viewModel);
            System.Diagnostics.Debug.WriteLine($"✅ Navigated to route: {route}");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Navigation error for route '{route}': {ex.Message}");
            // On a failing factory the route is still recorded, so Refresh retries the same route.
            CurrentViewModel = null;
            CurrentRoute = route;
            // Subscribers receive null here despite the non-nullable signature and must handle it.
            CurrentViewModelChanged?.Invoke(null!);
        }
    }

    /// <summary>
    /// Refreshes the current view by recreating the view model.
    /// </summary>
    public void Refresh()
    {
        // Nothing happens before the first navigation, since no route has been recorded yet.
        if (CurrentRoute != null)
            NavigateTo(CurrentRoute);
    }
}
