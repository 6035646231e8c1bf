/*
 * Backs the add/edit account dialog. The constructor copies an existing Account into editable
 * fields, turning stored forms into display forms: debt balances become positive, interest
 * fractions become percents, months become years and pay days become a list index.
 * UpdateConditionalFields then sets which sections show. The partial On…Changed hooks keep the
 * text-bridge strings and the live previews in step as values change. SaveAsync validates, writes
 * every field back onto the edited entity or a new one, saves through the context and hands the
 * result to OnClose; Cancel hands it null.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.Data;
using FinanceApp.Data.Enums;
using FinanceApp.Data.Models;
using FinanceApp.Services;
using FinanceApp.UI.Services;
using Microsoft.EntityFrameworkCore;

namespace FinanceApp.UI.ViewModels;

public partial class AccountDialogViewModel : ObservableObject
{
    /// <summary>
    /// New accounts are added to this context; an edited account has its properties set in place
    /// and is saved through the same context.
    /// </summary>
    private readonly AppDbContext _db;
    /// <summary>
    /// Null means add mode. When set, it switches the title and button label, and SaveAsync updates
    /// this instance instead of creating a new one.
    /// </summary>
    private readonly Account?     _editing;

    [ObservableProperty] private string _name             = string.Empty;
    [ObservableProperty] private string _institutionName  = string.Empty;
    [ObservableProperty] private string _lastFourDigits   = string.Empty;
    /// <summary>
    /// For debt types this holds the positive amount owed; the sign is applied only in SaveAsync.
    /// </summary>
    [ObservableProperty] private decimal _balance;
    [ObservableProperty] private decimal _creditLimit;
    [ObservableProperty] private decimal _interestRate;      // stored as percent (e.g. 18.5 = 18.5%)
    [ObservableProperty] private decimal _minimumPayment;
    /// <summary>
    /// Cast straight to AccountType in several places, so the index matches only while the enum's
    /// values run 0, 1, 2… in the order Enum.GetNames lists them.
    /// </summary>
    [ObservableProperty] private int     _selectedAccountTypeIndex;
    /// <summary>
    /// In Personal mode the list holds one entry, so the selector can only give index 0, which
    /// SaveAsync casts to OwnerType value 0.
    /// </summary>
    [ObservableProperty] private int     _selectedOwnerTypeIndex;
    [ObservableProperty] private string  _title          = "Add account";
    [ObservableProperty] private string  _errorMessage   = string.Empty;

    // Conditional section visibility
    [ObservableProperty] private bool _showDebtFields;     // CreditCard | Loan
    [ObservableProperty] private bool _showLoanFields;     // Mortgage | AutoLoan | StudentLoan
    [ObservableProperty] private bool _showCreditLimit;    // CreditCard only
    [ObservableProperty] private bool _showIncomeFields;   // Checking | Savings

    // Loan fields
    [ObservableProperty] private decimal _originalLoanAmount;
    /// <summary>
    /// Free text, parsed as month/year by both CalcPayoffDate and SaveAsync with the same four
    /// formats.
    /// </summary>
    [ObservableProperty] private string  _loanStartDate       = string.Empty;
    [ObservableProperty] private int     _loanTermYears;
    [ObservableProperty] private decimal _customMinPayment;

    // Income fields
    [ObservableProperty] private int     _payFrequencyIndex   = 1;
    [ObservableProperty] private decimal _paycheckAmount;

    // Pay frequency day values per index
    private static readonly int[] FrequencyDays = [7, 14, 15, 30];

    public ObservableCollection<string> AccountTypes  { get; }
    public ObservableCollection<string> OwnerTypes    { get; }
    /// <summary>
    /// Positions must line up with FrequencyDays: Weekly=7, Bi-weekly=14, Semi-monthly=15,
    /// Monthly=30. The default index 1 selects bi-weekly.
    /// </summary>
    public System.Collections.Generic.List<string> PayFrequencies { get; }

    public bool   IsEdit          => _editing != null;
    public string SaveButtonLabel => IsEdit ? "Save changes" : "Add account";
    public string BalanceHint     => IsDebtType
        ? "Enter amount owed (will be stored as negative automatically)"
        : "Enter current balance";

    // ── Live calc previews ────────────────────────────────────────────────────

    public string CalcMonthlyPayment
    {
        get
        {
            // A zero rate would make (1+r)^n − 1 zero and divide by zero below, so it returns no
            // preview instead.
            if (!IsLoanType || OriginalLoanAmount <= 0 || InterestRate <= 0 || LoanTermYears <= 0)
                return string.Empty;
            // Standard amortization P·r·(1+r)^n / ((1+r)^n − 1). Example: 200,000 at 6% over 30
            // years gives r=0.005 and n=360, so (1.005)^360 ≈ 6.0226 and the payment ≈ 1,199.10.
            decimal r        = (InterestRate / 100m) / 12m;
            int     n        = LoanTermYears * 12;
            // Math.Pow has no decimal overload, so the power is taken in double and cast back,
            // losing some precision.
            double  pow      = Math.Pow((double)(1m + r), n);
            decimal payment  = OriginalLoanAmount * r * (decimal)pow / ((decimal)pow - 1m);
            return $"Calculated payment: ${payment:N2}/mo";
        }
    }

    public string CalcPayoffDate
    {
        get
        {
            if (!IsLoanType || LoanTermYears <= 0) return string.Empty;
            // Formats are tried in order and the first match wins. "3/2020" fails MM/yyyy but
            // matches M/yyyy; with a 30-year term it shows "March 2050".
            string raw = (LoanStartDate ?? "").Trim();
            foreach (string fmt in new[] { "MM/yyyy", "M/yyyy", "MM/yy", "M/yy" })
            {
                if (DateTime.TryParseExact(raw, fmt,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out DateTime start))
                {
                    DateTime payoff = start.AddYears(LoanTermYears);
                    return $"Payoff date: {payoff:MMMM yyyy}";
                }
            }
            // Unparseable or empty text yields an empty string, so the preview shows nothing.
            return string.Empty;
        }
    }

    public string CalcMonthlyIncome
    {
        get
        {
            if (!ShowIncomeFields || PaycheckAmount <= 0) return string.Empty;
            // Clamping keeps an out-of-range index from throwing; any index past the end reads as
            // Monthly.
            int days = FrequencyDays[Math.Clamp(PayFrequencyIndex, 0, FrequencyDays.Length - 1)];
            // Semi-monthly is exactly two checks a month and monthly is one. Weekly and bi-weekly
            // are annualized: 1,000 bi-weekly → 1,000×365/12/14 ≈ 2,172.62, shown as "≈
            // $2,173/month".
            decimal monthly = days switch
            {
                15 => PaycheckAmount * 2m,
                30 => PaycheckAmount,
                _  => PaycheckAmount * 365m / 12m / days
            };
            return $"≈ ${monthly:N0}/month income";
        }
    }

    // ── String-bridge properties for numeric TextBoxes ────────────────────────
    // These let the UI bind to formatted text while the ViewModel keeps typed values.
    // No [ObservableProperty] needed — they are computed wrappers.

    public string BalanceText
    {
        // Shown with thousands separators. The setter's parse accepts them back, and text that
        // fails to parse is ignored, leaving the previous value.
        get => Balance.ToString("N2");
        // Assigning Balance runs OnBalanceChanged, which raises BalanceText so the box reformats.
        set { if (decimal.TryParse(value, out decimal v)) Balance = v; }
    }

    public string InterestRateText
    {
        get => InterestRate.ToString("N2");
        set { if (decimal.TryParse(value, out decimal v)) { InterestRate = v; OnPropertyChanged(nameof(CalcMonthlyPayment)); } }
    }

    public string CreditLimitText
    {
        get => CreditLimit.ToString("N2");
        set { if (decimal.TryParse(value, out decimal v)) CreditLimit = v; }
    }

    public string MinimumPaymentText
    {
        get => MinimumPayment.ToString("N2");
        set { if (decimal.TryParse(value, out decimal v)) MinimumPayment = v; }
    }

    public string OriginalLoanAmountText
    {
        get => OriginalLoanAmount.ToString("N2");
        set { if (decimal.TryParse(value, out decimal v)) { OriginalLoanAmount = v; OnPropertyChanged(nameof(CalcMonthlyPayment)); } }
    }

    public string LoanTermYearsText
    {
        // Parsed as a whole number, so text like "2.5" is ignored.
        get => LoanTermYears.ToString();
        set { if (int.TryParse(value, out int v)) { LoanTermYears = v; OnPropertyChanged(nameof(CalcMonthlyPayment)); OnPropertyChanged(nameof(CalcPayoffDate)); } }
    }

    public string PaycheckAmountText
    {
        get => PaycheckAmount.ToString("N2");
        set { if (decimal.TryParse(value, out decimal v)) { PaycheckAmount = v; OnPropertyChanged(nameof(CalcMonthlyIncome)); } }
    }

    // True for account types where UserBalance is stored as a negative number
    // even though the user enters it as a positive amount owed.
    private bool IsDebtType => SelectedAccountTypeIndex is
        (int)AccountType.CreditCard or (int)AccountType.Mortgage or (int)AccountType.AutoLoan or (int)AccountType.StudentLoan
        or (int)AccountType.Loan or (int)AccountType.LineOfCredit;

    /// <summary>
    /// Loan is a debt type but not in this set, so it gets debt fields without the loan section.
    /// </summary>
    private bool IsLoanType => SelectedAccountTypeIndex is
        (int)AccountType.Mortgage or (int)AccountType.AutoLoan or (int)AccountType.StudentLoan;

    /// <summary>
    /// Set by the dialog's owner. It receives the saved account after a successful save and null on
    /// cancel.
    /// </summary>
    public Action<Account?>? OnClose { get; set; }

    public AccountDialogViewModel(AppDbContext db, Account? editing = null)
    {
        // Enum names are split into words, e.g. CreditCard → "Credit Card".
        AccountTypes = new ObservableCollection<string>(
            Enum.GetNames<AccountType>().Select(FormatEnumName));

        // In Personal mode, Owner is always Personal — hide the selector and lock it.
        var settings = UserSettingsService.Load();
        OwnerTypes = new ObservableCollection<string>(
            settings.AppMode == "Personal"
                ? new[] { OwnerType.Personal.ToString() }
                : Enum.GetNames<OwnerType>().Select(FormatEnumName));

        PayFrequencies = new System.Collections.Generic.List<string>
        {
            "Weekly",
            "Bi-weekly (every 2 weeks)",
            "Semi-monthly (twice/month)",
            "Monthly"
        };

        _db      = db;
        _editing = editing;

        // Edit path. Each assignment below fires its change hook, so the bridge strings and
        // previews refresh as values load.
        if (editing != null)
        {
            Title           = "Edit account";
            Name            = editing.Name;
            InstitutionName = editing.InstitutionName ?? string.Empty;
            LastFourDigits  = editing.LastFourDigits  ?? string.Empty;
            // Debt balances are stored negative; the dialog works with the positive magnitude
            // for debt types, and SaveAsync reapplies the sign.
            Balance         = editing.AccountType is AccountType.CreditCard or AccountType.Mortgage
                or AccountType.AutoLoan or AccountType.StudentLoan or AccountType.Loan or AccountType.LineOfCredit
                ? Math.Abs(editing.Balance)                  // show debts positive in UI
                : editing.Balance;
            CreditLimit     = editing.CreditLimit    ?? 0;
            // A stored value of 1 or less is read as a fraction, e.g. 0.185 → 18.5; larger values
            // are taken as percents already.
            InterestRate    = editing.InterestRate.HasValue
                ? (editing.InterestRate.Value <= 1
                    ? editing.InterestRate.Value * 100   // legacy fraction → percent
                    : editing.InterestRate.Value)        // already percent
                : 0;
            MinimumPayment           = editing.MinimumPayment ?? 0;
            SelectedAccountTypeIndex = (int)editing.AccountType;
            SelectedOwnerTypeIndex   = (int)editing.OwnerType;

            // Loan fields
            OriginalLoanAmount = editing.OriginalLoanAmount ?? Math.Abs(editing.Balance);
            LoanStartDate      = editing.LoanStartDate.HasValue
                ? editing.LoanStartDate.Value.ToString("MM/yyyy")
                : string.Empty;
            // Integer division drops leftover months: 66 stored months show as 5 years, and a save
            // writes back 60.
            LoanTermYears   = (editing.LoanTermMonths ?? 0) / 12;
            CustomMinPayment = editing.CustomMinPayment ?? 0;

            // Income fields
            if (editing.PayFrequencyDays.HasValue)
            {
                // Maps stored days back to a list index; any value other than 7, 14 or 15 selects
                // Monthly.
                PayFrequencyIndex = editing.PayFrequencyDays.Value switch
                {
                    7  => 0,
                    14 => 1,
                    15 => 2,
                    _  => 3
                };
            }
            PaycheckAmount = editing.PaycheckAmount ?? 0;
        }

        // Needed for new accounts: the type index stays 0 without a change event, so the
        // visibility flags would otherwise never be set.
        UpdateConditionalFields();
    }

    /// <summary>
    /// Hooks generated by the toolkit for each observable field; they raise the dependent text and
    /// preview properties that bindings can't infer.
    /// </summary>
    partial void OnBalanceChanged(decimal value) => OnPropertyChanged(nameof(BalanceText));

    partial void OnCreditLimitChanged(decimal value) => OnPropertyChanged(nameof(CreditLimitText));

    partial void OnInterestRateChanged(decimal value)
    {
        OnPropertyChanged(nameof(InterestRateText));
        OnPropertyChanged(nameof(CalcMonthlyPayment));
    }

    partial void OnMinimumPaymentChanged(decimal value) => OnPropertyChanged(nameof(MinimumPaymentText));

    /// <summary>
    /// A type change alters which sections show, whether the balance is a debt and so which hint
    /// applies.
    /// </summary>
    partial void OnSelectedAccountTypeIndexChanged(int value)
    {
        UpdateConditionalFields();
        OnPropertyChanged(nameof(BalanceHint));
    }

    partial void OnOriginalLoanAmountChanged(decimal value)
    {
        OnPropertyChanged(nameof(OriginalLoanAmountText));
        OnPropertyChanged(nameof(CalcMonthlyPayment));
    }

    partial void OnLoanStartDateChanged(string value) => OnPropertyChanged(nameof(CalcPayoffDate));

    partial void OnLoanTermYearsChanged(int value)
    {
        OnPropertyChanged(nameof(LoanTermYearsText));
        OnPropertyChanged(nameof(CalcMonthlyPayment));
        OnPropertyChanged(nameof(CalcPayoffDate));
    }

    partial void OnPayFrequencyIndexChanged(int value) => OnPropertyChanged(nameof(CalcMonthlyIncome));

    partial void OnPaycheckAmountChanged(decimal value)
    {
        OnPropertyChanged(nameof(PaycheckAmountText));
        OnPropertyChanged(nameof(CalcMonthlyIncome));
    }

    /// <summary>
    /// Recomputes all four visibility flags from the selected type. SaveAsync reads these flags to
    /// decide which fields persist.
    /// </summary>
    private void UpdateConditionalFields()
    {
        var type           = (AccountType)SelectedAccountTypeIndex;
        ShowDebtFields     = IsDebtType;
        ShowCreditLimit    = type == AccountType.CreditCard;
        ShowLoanFields     = IsLoanType;
        ShowIncomeFields   = type is AccountType.Checking or AccountType.Savings;
        // Both previews depend on IsLoanType, so they must refresh when the type changes.
        OnPropertyChanged(nameof(CalcMonthlyPayment));
        OnPropertyChanged(nameof(CalcPayoffDate));
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Cleared first so an earlier error disappears once a later attempt succeeds.
        ErrorMessage = string.Empty;

        // Checked before any entity is touched, so a known-bad database leaves the account
        // unchanged.
        if (DatabaseHealthService.IsCorrupted)
        {
            ErrorMessage = DatabaseHealthService.RecoveryMessage;
            return;
        }

        if (string.IsNullOrWhiteSpace(Name))
        {
            ErrorMessage = "Account name is required.";
            return;
        }

        // In edit mode the tracked entity itself is modified.
        var acct = _editing ?? new Account();
        acct.Name            = Name.Trim();
        // Blank optional text is stored as null rather than an empty string.
        acct.InstitutionName = string.IsNullOrWhiteSpace(InstitutionName) ? null : InstitutionName.Trim();
        acct.LastFourDigits  = string.IsNullOrWhiteSpace(LastFourDigits)  ? null : LastFourDigits.Trim();
        acct.AccountType     = (AccountType)SelectedAccountTypeIndex;
        acct.OwnerType       = (OwnerType)SelectedOwnerTypeIndex;
        // Debt types are always stored as negative balances
        acct.Balance         = IsDebtType ? -Math.Abs(Balance) : Balance;

        // Card-specific fields
        acct.CreditLimit  = ShowCreditLimit && CreditLimit > 0 ? CreditLimit : null;

        // Debt fields — interest rate entered as percent, divide by 100 to store as a fraction
        acct.InterestRate    = ShowDebtFields && InterestRate > 0     ? InterestRate / 100m  : null;
        // Fields whose section is hidden, or whose value is zero, are stored as null so a type
        // change doesn't leave stale data.
        acct.MinimumPayment  = ShowDebtFields && MinimumPayment > 0   ? MinimumPayment : null;
        // Also applies on edit, so saving a previously inactive account makes it active again.
        acct.IsActive        = true;

        // Loan-specific fields
        if (ShowLoanFields)
        {
            // With no original amount entered, the current balance magnitude is used as the
            // principal.
            acct.OriginalLoanAmount = OriginalLoanAmount > 0 ? OriginalLoanAmount : Math.Abs(Balance);
            acct.LoanTermMonths     = LoanTermYears > 0 ? LoanTermYears * 12 : null;
            acct.CustomMinPayment   = CustomMinPayment > 0 ? CustomMinPayment : null;
            // Parsed dates are normalized to the first of the month. Text that fails every format
            // leaves LoanStartDate as it was.
            string startRaw = (LoanStartDate ?? "").Trim();
            DateTime? parsedDate = null;
            foreach (string fmt in new[] { "MM/yyyy", "M/yyyy", "MM/yy", "M/yy" })
            {
                if (DateTime.TryParseExact(startRaw, fmt,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out DateTime parsed))
                { parsedDate = new DateTime(parsed.Year, parsed.Month, 1); break; }
            }
            if (parsedDate.HasValue) acct.LoanStartDate = parsedDate.Value;
        }
        else
        {
            // Switching away from a loan type clears these so the account no longer carries loan
            // terms.
            acct.OriginalLoanAmount = null;
            acct.LoanTermMonths     = null;
            acct.LoanStartDate      = null;
        }

        // Income-specific fields
        if (ShowIncomeFields && PaycheckAmount > 0)
        {
            // Converts the list index back to days through the same clamp used by the preview.
            acct.PayFrequencyDays = FrequencyDays[Math.Clamp(PayFrequencyIndex, 0, FrequencyDays.Length - 1)];
            acct.PaycheckAmount   = PaycheckAmount;
        }
        else
        {
            acct.PayFrequencyDays = null;
            acct.PaycheckAmount   = null;
        }

        // Only new accounts need adding; an edited entity is already the object being saved.
        if (_editing == null) _db.Accounts.Add(acct);

        try
        {
            await _db.SaveChangesAsync();
            // Runs only after the save succeeds, so the dialog stays open with its message on
            // failure.
            OnClose?.Invoke(acct);
        }
        catch (Exception ex)
        {
            // A new entity that failed to save is detached; otherwise it would remain tracked as
            // Added and be inserted again alongside the fresh Account created on the next attempt.
            if (_editing == null) _db.Entry(acct).State = EntityState.Detached;
            // Report corruption-like errors with the recovery message instead of the
            // raw exception, which is otherwise opaque ("file is not a database").
            if (DatabaseHealthService.IsCorruptionException(ex))
            {
                // Records the failure so later saves stop at the IsCorrupted check.
                DatabaseHealthService.MarkCorrupted(ex.Message);
                ErrorMessage = DatabaseHealthService.RecoveryMessage;
            }
            else
            {
                // Joins the whole inner-exception chain, e.g. "Save failed: outer → inner → root".
                var sb = new System.Text.StringBuilder();
                sb.Append("Save failed: ").Append(ex.Message);
                var inner = ex.InnerException;
                while (inner != null) { sb.Append(" → ").Append(inner.Message); inner = inner.InnerException; }
                ErrorMessage = sb.ToString();
            }
        }
    }

    [RelayCommand]
    private void Cancel() => OnClose?.Invoke(null);

    /// <summary>
    /// Inserts a space before every uppercase letter after the first: "LineOfCredit" → "Line Of
    /// Credit".
    /// </summary>
    private static string FormatEnumName(string n) =>
        string.Concat(n.Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));
}
