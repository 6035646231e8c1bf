namespace FinanceApp.UI.ViewModels;

/// <summary>The view-model type NavigationService's routes create.</summary>
public class ViewModelBase : CommunityToolkit.Mvvm.ComponentModel.ObservableObject { }
