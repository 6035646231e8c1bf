/*
 * Two plain data holders for bank-file imports: one parsed transaction, and the tally of an import
 * run. Summary picks its message by checking Error first, then whether everything was a duplicate,
 * then whether anything was skipped.
 */
namespace FinanceApp.Services;

// ── Parsed transaction from a bank file ──────────────────────
public class ImportedTransaction
{
    public decimal  Amount      { get; set; }
    public DateTime Date        { get; set; }
    public string   FitId       { get; set; } = string.Empty;   // unique bank ID
    public string   Description { get; set; } = string.Empty;
    public string?  Memo        { get; set; }
    public string   TrnType     { get; set; } = "OTHER";        // DEBIT, CREDIT, CHECK, etc.
    public string?  CheckNum    { get; set; }
}

// ── Result of parsing ────────────────────────────────────────
public class ImportResult
{
    public int                      Imported { get; set; }
    public int                      Skipped  { get; set; }
    public string?                  Error    { get; set; }
    public bool                     IsSuccess => Error is null;
    /// <summary>
    /// Example: Imported 0 and Skipped 5 gives the all-exist text, and Imported 3 and Skipped 2
    /// gives the mixed text. Imported 0 and Skipped 0 falls through to "0 transactions imported
    /// successfully."
    /// </summary>
    public string                   Summary  => Error is not null
        ? Error
        : Imported == 0 && Skipped > 0
            ? $"All {Skipped} transactions already exist — nothing new to import."
            : Skipped > 0
                ? $"{Imported} new transactions imported. {Skipped} duplicates skipped (already in database)."
                : $"{Imported} transactions imported successfully.";
}
