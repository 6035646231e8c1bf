namespace FinanceApp.UI.ViewModels;

/// <summary>How the licence window was left: with a licence or trial in place, or by quitting.</summary>
public enum ActivationResult
{
    Activated,
    Quit,
}
