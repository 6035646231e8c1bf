/*
 * Hosts the app's main window, publishing the most recently constructed instance through a static
 * property so other code can switch it between the sign-in screen, onboarding and the post-install
 * setup modal.
 */
using Avalonia.Controls;
using FinanceApp.UI.Services;
using FinanceApp.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace FinanceApp.UI.Views;

public partial class AppRootView : Window
{
    public static AppRootView? Instance { get; private set; }

    public AppRootView()
    {
        InitializeComponent();
        Instance = this;
        // Show onboarding automatically on first launch when no profiles exist.
        FinanceApp.UI.ViewModels.OnboardingViewModel.ShowOnFirstLaunchIfNeeded();
        Closed += (_, _) =>
        {
            // Cleared only when this window is still the registered one, so closing an older
            // window cannot null out a newer instance.
            if (Instance == this) Instance = null;
        };
    }

    /// <summary>Called by <see cref="AppShellViewModel"/> when user logs out — only show Sign In.</summary>
    public void ShowSignInOnly()
    {
        ViewModels.OnboardingViewModel.HideIfShowing();
        var signIn = App.Services.GetRequiredService<SignInView>();
        MainContent.Child = signIn;
    }

    public void ShowSetup()
    {
        PostInstallModal.Close();
        ViewModels.OnboardingViewModel.ShowIfNeeded();
    }

    public void ShowPostInstall()
    {
        ViewModels.OnboardingViewModel.HideIfShowing();
        // Falls back to a fresh view model when the container returns none.
        var setupVm = App.Services.GetService(typeof(SetupWizardViewModel)) as SetupWizardViewModel
            ?? new SetupWizardViewModel();
        PostInstallModal.Open(setupVm);
    }
}
