/*
 * An account row of any type, from checking to loan. Name, type, owner and balance are always
 * present. The other fields are nullable, so an account can be stored without credit, loan, pay or
 * sync details.
 */
using FinanceApp.Data.Enums;

namespace FinanceApp.Data.Models;

public class Account
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? InstitutionName { get; set; }
    public string? LastFourDigits { get; set; }
    public string? PlaidAccountId { get; set; }
    /// <summary>
    /// OwnerType is not initialised, so a new account is Personal unless set.
    /// </summary>
    public AccountType AccountType { get; set; }
    public OwnerType OwnerType { get; set; }
    /// <summary>Signed: a debt is negative.</summary>
    public decimal Balance { get; set; }
    public decimal? CreditLimit { get; set; }
    /// <summary>Annual rate as a fraction (0.18 for 18%).</summary>
    public decimal? InterestRate { get; set; }
    public decimal? MinimumPayment { get; set; }
    /// <summary>
    /// New accounts start active; nothing here deletes them when they are switched off.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public DateTime? LastSyncedAt { get; set; }
    public decimal? OriginalLoanAmount { get; set; }
    public DateTime? LoanStartDate { get; set; }
    public int? LoanTermMonths { get; set; }
    public int? PayFrequencyDays { get; set; }
    public decimal? PaycheckAmount { get; set; }
    public decimal? CustomMinPayment { get; set; }
}
