/*
 * Holds the data the net worth screen binds to: an observable form for the asset overlay, plus
 * plain row, group, liability and option items for the lists. In the form, SelectedType drives the
 * three asset-type flags and PurchaseDateText drives the parsed PurchaseDate, so setting either
 * one refreshes the values that depend on it. The row and option classes have no change
 * notification, so a value set on them after binding is not pushed to the view.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using FinanceApp.Data.Enums;

namespace FinanceApp.UI.ViewModels;

/// <summary>
/// The asset overlay's form. Observable, because NetWorthViewModel changes it while the overlay
/// is open (fetched coin price, total value).
/// </summary>
public partial class AssetDialogVM : ObservableObject
{
    /// <summary>
    /// Flipping IsEdit also raises Title, so the overlay header switches between "Add Asset" and
    /// "Edit Asset".
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title))] private bool _isEdit;
    [ObservableProperty] private int     _id;
    [ObservableProperty] private string  _name = "";
    /// <summary>
    /// A new type index raises all three type flags, so fields shown only for real estate, vehicles
    /// or crypto follow the selection.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRealEstate), nameof(IsVehicle), nameof(IsCrypto))]
    private int _selectedType;
    [ObservableProperty] private decimal _currentValue;
    [ObservableProperty] private decimal _purchasePrice;
    /// <summary>
    /// PurchaseDate is computed from this text, so its notification rides on it. For example,
    /// "03/15/2021" parses to 15 March 2021, while "2021-03-15" or blank text yields today. The
    /// slash in the format stands for the current culture's date separator.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PurchaseDate))] private string _purchaseDateText = "";
    [ObservableProperty] private string  _notes = "";
    [ObservableProperty] private string  _cryptoSymbol = "";
    [ObservableProperty] private decimal _cryptoQty;
    [ObservableProperty] private int?    _linkedAccountId;
    [ObservableProperty] private string  _address = "";
    [ObservableProperty] private string  _fetchedPriceDisplay = "";
    [ObservableProperty] private bool    _hasFetchedPrice;
    [ObservableProperty] private bool    _isFetchingPrice;

    public string Title => IsEdit ? "Edit Asset" : "Add Asset";

    /// <summary>SelectedType is the AssetType value (the type list's index).</summary>
    public bool IsRealEstate => SelectedType == (int)AssetType.RealEstate;
    public bool IsVehicle    => SelectedType == (int)AssetType.Vehicle;
    public bool IsCrypto     => SelectedType == (int)AssetType.Crypto;

    /// <summary>The date typed as MM/dd/yyyy (as the edit fills it in); today when none is typed.</summary>
    public DateTime PurchaseDate =>
        DateTime.TryParseExact(PurchaseDateText.Trim(), "MM/dd/yyyy", CultureInfo.CurrentCulture, DateTimeStyles.None, out var d)
            ? d : DateTime.Today;
}

/// <summary>
/// One asset line inside a group. The display strings are already formatted, while Value,
/// PurchasePrice and GainLoss keep the raw numbers. The row also carries a reference to a
/// NetWorthViewModel, which bindings on the row's own data can reach.
/// </summary>
public class AssetRowItem
{
    public int      Id              { get; set; }
    public string   Name            { get; set; } = "";
    public decimal  Value           { get; set; }
    public string   ValueDisplay    { get; set; } = "";
    public decimal  PurchasePrice   { get; set; }
    public decimal  GainLoss        { get; set; }
    public string   GainLossDisplay { get; set; } = "";
    public string   GainLossColor   { get; set; } = "";
    public string   UpdatedAt       { get; set; } = "";
    public string   Notes           { get; set; } = "";
    public string   EquityDisplay   { get; set; } = "";
    public bool     HasEquity       { get; set; }
    public string   Color           { get; set; } = "";
    public string   Icon            { get; set; } = "";
    public bool     IsCrypto        { get; set; }
    public string   CryptoSymbol    { get; set; } = "";
    public string   CryptoQty       { get; set; } = "";
    public string   LivePrice       { get; set; } = "";
    public AssetType AssetType      { get; set; }
    public NetWorthViewModel? ViewModel { get; set; }
}

/// <summary>
/// A labelled group of asset rows with its own total text. Items is observable, so rows added to or
/// removed from it after binding appear without replacing the group.
/// </summary>
public class AssetGroupItem
{
    public string Label        { get; set; } = "";
    public string Icon         { get; set; } = "";
    public string Color        { get; set; } = "";
    public string TotalDisplay { get; set; } = "";
    public ObservableCollection<AssetRowItem> Items { get; set; } = new();
}

public class LiabilityRowItem
{
    public string  Name      { get; set; } = "";
    /// <summary>What is owed, as a positive amount.</summary>
    public decimal Amount    { get; set; }
    public string  TypeLabel { get; set; } = "";
    public string  Color     { get; set; } = "";
    /// <summary>
    /// Formatted from Amount on each read, for example 1234.5 gives "$1,234.50" in an en-US
    /// culture.
    /// </summary>
    public string  AmountDisplay => $"${Amount:N2}";
}

/// <summary>
/// Id is nullable, so an option can carry no account id at all.
/// </summary>
public class AssetAccountOption
{
    public int?   Id   { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>One entry of the overlay's type list; Value is the AssetType value.</summary>
public record AssetTypeOption(int Value, string Label);
