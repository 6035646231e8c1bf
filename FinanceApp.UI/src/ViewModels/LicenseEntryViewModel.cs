/*
 * Drives a startup dialog that either starts a free trial or activates a license key through a
 * LicenseGate, then closes its window. Each command sets IsBusy and a status message before
 * awaiting the gate. The generated change notifications then refresh derived properties such as
 * CanActivate, the button text and the message colors. Result starts as Quit and becomes Activated
 * only after a successful trial start or activation, so the caller can read it once the window
 * closes. On failure the busy flag is cleared so the user can retry.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.Services.Licensing;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace FinanceApp.UI.ViewModels;

/// <summary>
/// View-model for the startup license dialog.
/// </summary>
public partial class LicenseEntryViewModel : ObservableObject
{
    private readonly Window _window;
    private readonly LicenseGate _gate;

    /// <summary>Result of the dialog.</summary>
    public ActivationResult Result { get; private set; } = ActivationResult.Quit;

    // ---- Observable state ----

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanActivate))]
    [NotifyPropertyChangedFor(nameof(ActivateButtonText))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMessage))]
    [NotifyPropertyChangedFor(nameof(MessageBg))]
    [NotifyPropertyChangedFor(nameof(MessageBorder))]
    [NotifyPropertyChangedFor(nameof(MessageFg))]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MessageBg))]
    [NotifyPropertyChangedFor(nameof(MessageBorder))]
    [NotifyPropertyChangedFor(nameof(MessageFg))]
    private bool _isError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanActivate))]
    private string _licenseKey = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderTitle))]
    [NotifyPropertyChangedFor(nameof(HeaderSubtitle))]
    private bool _canStartTrial;

    public LicenseEntryViewModel(Window window, LicenseGate? gate = null)
    {
        _window = window;

        // A bare VM (no DI) gets a self-contained gate.
        _gate = gate ?? new LicenseGate(null, null);

        // Read once at construction and never reassigned, so the header texts reflect the gate's
        // state at the moment the dialog opens.
        CanStartTrial = _gate.Current.CanStartTrial;
    }

    public bool HasMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public bool CanActivate => !IsBusy && !string.IsNullOrWhiteSpace(LicenseKey);

    public string ActivateButtonText => IsBusy ? "Activating…" : "Activate";

    public string HeaderTitle =>
        CanStartTrial ? "WELCOME TO VAULTLY" : "YOUR TRIAL HAS ENDED";

    public string HeaderSubtitle =>
        CanStartTrial
            ? "Try it free for 30 days, or activate with a license key."
            : "Enter a license key to keep using Vaultly.";

    // Message panel colors: green success / red error.
    public string MessageBg => IsError ? "#FCE9E7" : "#E6F5EC";
    public string MessageBorder => IsError ? "#F5C6C2" : "#B7DFC8";
    public string MessageFg => IsError ? "#A8302A" : "#1A7A3C";

    /// <summary>One-click start of the free 30-day trial.</summary>
    [RelayCommand]
    private async Task StartTrialAsync()
    {
        // Re-entry guard: the command has no CanExecute, so this check is what stops a second
        // click from starting a parallel trial request.
        if (IsBusy) return;

        IsBusy = true;
        StatusMessage = "Starting trial…";
        IsError = false;

        LicenseInfo info = await _gate.StartTrialAsync();

        if (info.State == LicenseState.TrialActive)
        {
            // If the gate reports TrialActive but gives no day count, the message falls back to
            // 30, e.g. "Trial started. 30 days…".
            int days = info.TrialDaysRemaining ?? 30;
            StatusMessage = $"Trial started. {days} days of full access — enjoy.";
            IsError = false;
            Result = ActivationResult.Activated;

            // Close the dialog so startup continues into the app.
            await Task.Delay(700);
            // IsBusy is deliberately left true on success, so Activate stays disabled during the
            // delay until the window closes.
            _window.Close();
            return;
        }

        IsBusy = false;
        IsError = true;
        StatusMessage = info.Message ?? "Couldn't start trial.";
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        // CanActivate is false while busy or when the key is blank, e.g. a key of only spaces
        // makes this return without contacting the gate.
        if (!CanActivate) return;

        IsBusy = true;
        StatusMessage = "Contacting license server…";
        IsError = false;

        LicenseInfo info = await _gate.ActivateAsync(LicenseKey);

        // Active or UpdatesExpired both count as "activated"; both may launch.
        if (info.State == LicenseState.Active || info.State == LicenseState.UpdatesExpired)
        {
            StatusMessage = info.State == LicenseState.UpdatesExpired
                ? "Activated. Note: your update window has ended — the app will keep working, but new versions require a renewal."
                : "Activated. Welcome to Vaultly.";
            IsError = false;
            Result = ActivationResult.Activated;

            // Give the user a beat to read the confirmation, then close.
            await Task.Delay(600);
            _window.Close();
            return;
        }

        IsBusy = false;
        IsError = true;
        // Uses the gate's message unless it is null or whitespace, in which case a generic failure
        // text is shown.
        StatusMessage = string.IsNullOrWhiteSpace(info.Message)
            ? "Activation failed. Check your key and try again."
            : info.Message;
    }

    [RelayCommand]
    private void Quit()
    {
        // Set explicitly so the caller sees Quit and does not continue into the app.
        Result = ActivationResult.Quit;
        _window.Close();
    }

    [RelayCommand]
    private static void OpenStore()
    {
        try
        {
            // UseShellExecute lets the operating system open the address in the default browser;
            // without it the address would be started as an executable. Any exception is swallowed
            // so the dialog keeps running.
            Process.Start(new ProcessStartInfo("https://www.vaultly-store.example/software/vaultly")
            { UseShellExecute = true });
        }
        catch { /* non-fatal */ }
    }
}
