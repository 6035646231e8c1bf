/*
 * Models one sidebar navigation entry whose background, text and icon colours, font weight and
 * active bar depend on whether it is the current item and on the app's dark mode. Changing
 * IsActive raises notifications for all five derived properties. A theme change raises only the
 * three colour properties, since weight and bar do not depend on the theme.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace FinanceApp.UI.ViewModels;

public partial class NavItem : ObservableObject
{
    public string Label { get; }
    public string Icon  { get; }
    public string Route { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NavBackground))]
    [NotifyPropertyChangedFor(nameof(NavForeground))]
    [NotifyPropertyChangedFor(nameof(NavIconColor))]
    [NotifyPropertyChangedFor(nameof(NavFontWeight))]
    [NotifyPropertyChangedFor(nameof(ShowActiveBar))]
    private bool _isActive;

    public NavItem(string label, string icon, string route)
    {
        Label = label;
        Icon  = icon;
        Route = route;
        // Each item subscribes to the static theme event so its colours refresh when the theme
        // switches.
        App.ThemeChanged += RefreshColors;
    }

    private void RefreshColors()
    {
        OnPropertyChanged(nameof(NavBackground));
        OnPropertyChanged(nameof(NavForeground));
        OnPropertyChanged(nameof(NavIconColor));
    }

    /// <summary>
    /// Read on every getter call, so colours reflect the theme at the time of binding refresh.
    /// </summary>
    private static bool Dark => App.IsDarkModeActive;

    public string NavBackground
    {
        get
        {
            // Inactive entries have a transparent background in both themes.
            if (!IsActive) return "Transparent";
            return Dark ? "#1E3A5F" : "#EBF3FF";
        }
    }

    public string NavForeground
    {
        get
        {
            if (!IsActive) return Dark ? "#B8CCE4" : "#2D3748";
            return Dark ? "#FFFFFF" : "#1C3A5F";
        }
    }

    public string NavIconColor
    {
        get
        {
            if (!IsActive) return Dark ? "#7B9EC8" : "#5580A8";
            return Dark ? "#5AB0FF" : "#1E6EC8";
        }
    }

    public string NavFontWeight => IsActive ? "SemiBold" : "Regular";
    public bool   ShowActiveBar => IsActive;
}
