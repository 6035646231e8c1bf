using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using FinanceApp.Data;
using FinanceApp.Data.Enums;
using FinanceApp.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace FinanceApp.Services;

/// <summary>
/// Imports bank files into one account: OFX and QFX (the SGML form of OFX 1.x and the XML form of
/// OFX 2.x) and CSV exports. Each parsed row carries a FitId; a row whose FitId the account already
/// holds from an earlier import of the same kind is skipped as a duplicate. New rows are added to
/// the account's balance, and the user's transaction rules then run on them.
/// </summary>
public class OFXImportService
{
    private const string OfxSource = "ofx";
    private const string CsvSource = "csv";

    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public OFXImportService(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public Task<ImportResult> ImportOFXAsync(int accountId, string filePath)
        => ImportAsync(accountId, filePath, OfxSource, ParseOFX);

    public Task<ImportResult> ImportCSVAsync(int accountId, string filePath)
        => ImportAsync(accountId, filePath, CsvSource, ParseCSV);

    private async Task<ImportResult> ImportAsync(
        int accountId, string filePath, string source, Func<string, List<ImportedTransaction>> parse)
    {
        try
        {
            var content = await File.ReadAllTextAsync(filePath);
            var parsed = parse(content);
            if (parsed.Count == 0)
                return new ImportResult { Error = "No transactions were found in this file." };

            return await SaveAsync(accountId, parsed, source);
        }
        catch (FormatException ex)
        {
            return new ImportResult { Error = ex.Message };
        }
        catch (Exception ex)
        {
            return new ImportResult { Error = $"Import failed: {ex.Message}" };
        }
    }

    // ── Writing ───────────────────────────────────────────────────────────────

    private async Task<ImportResult> SaveAsync(int accountId, List<ImportedTransaction> parsed, string source)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var account = await db.Accounts.FindAsync(accountId);
        if (account is null)
            return new ImportResult { Error = "The selected account no longer exists." };

        // The FitId is kept in the external-id column, tagged with the file kind.
        var known = (await db.Transactions
                .Where(t => t.AccountId == accountId && t.ExternalSource == source && t.PlaidTransactionId != null)
                .Select(t => t.PlaidTransactionId!)
                .ToListAsync())
            .ToHashSet();

        var result = new ImportResult();
        foreach (var it in parsed)
        {
            // Add also catches a FitId repeated within the same file.
            if (!known.Add(it.FitId))
            {
                result.Skipped++;
                continue;
            }

            var notes = it.Memo;
            if (string.Equals(notes, it.Description, StringComparison.OrdinalIgnoreCase)) notes = null;
            if (!string.IsNullOrEmpty(it.CheckNum))
                notes = string.IsNullOrEmpty(notes) ? $"Check #{it.CheckNum}" : $"Check #{it.CheckNum} · {notes}";

            db.Transactions.Add(new Transaction
            {
                AccountId          = accountId,
                Amount             = it.Amount,
                Description        = it.Description,
                Notes              = notes,
                TransactionDate    = it.Date,
                PostedDate         = it.Date,
                TransactionType    = it.Amount < 0 ? TransactionType.Expense : TransactionType.Income,
                IsCleared          = true,
                IsImported         = true,
                ExternalSource     = source,
                PlaidTransactionId = it.FitId,
            });
            account.Balance += it.Amount;
            result.Imported++;
        }

        if (result.Imported > 0)
        {
            await db.SaveChangesAsync();
            // "Rules run automatically on import" (RulesView).
            await new TransactionRulesService(_dbFactory).ApplyRulesAsync();
        }
        return result;
    }

    // ── OFX / QFX ─────────────────────────────────────────────────────────────

    private static readonly Regex StmtTrnBlock = new(
        @"<STMTTRN>(.*?)(?=</STMTTRN>|<STMTTRN>|</BANKTRANLIST>|$)",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

    private static List<ImportedTransaction> ParseOFX(string content)
    {
        if (content.IndexOf("<OFX>", StringComparison.OrdinalIgnoreCase) < 0)
            throw new FormatException("This file is not an OFX/QFX bank statement.");

        var list = new List<ImportedTransaction>();
        foreach (Match m in StmtTrnBlock.Matches(content))
        {
            var block = m.Groups[1].Value;
            var date = ParseOfxDate(OfxField(block, "DTPOSTED"));
            var amountText = OfxField(block, "TRNAMT");
            if (date is null || !TryParseAmount(amountText, out var amount)) continue;

            var name = OfxField(block, "NAME");
            if (string.IsNullOrEmpty(name)) name = OfxField(block, "PAYEE");
            var memo = OfxField(block, "MEMO");
            var fitId = OfxField(block, "FITID");
            var trnType = OfxField(block, "TRNTYPE");
            var checkNum = OfxField(block, "CHECKNUM");

            var tx = new ImportedTransaction
            {
                Amount      = amount,
                Date        = date.Value,
                Description = string.IsNullOrEmpty(name) ? memo : name,
                Memo        = string.IsNullOrEmpty(memo) ? null : memo,
                TrnType     = string.IsNullOrEmpty(trnType) ? "OTHER" : trnType.ToUpperInvariant(),
                CheckNum    = string.IsNullOrEmpty(checkNum) ? null : checkNum,
            };
            tx.FitId = string.IsNullOrEmpty(fitId) ? StableId(tx, list) : fitId;
            list.Add(tx);
        }
        return list;
    }

    /// <summary>
    /// A leaf element's value. SGML OFX leaves have no closing tag, so the value runs to the next
    /// '&lt;' or line break; in XML OFX it runs to the closing tag.
    /// </summary>
    private static string OfxField(string block, string tag)
    {
        var m = Regex.Match(block, $@"<{tag}>([^<\r\n]*)", RegexOptions.IgnoreCase);
        return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value.Trim()) : string.Empty;
    }

    /// <summary>OFX dates are YYYYMMDD, optionally followed by a time and a time-zone tag.</summary>
    private static DateTime? ParseOfxDate(string value)
    {
        if (value.Length < 8) return null;
        return DateTime.TryParseExact(value[..8], "yyyyMMdd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : null;
    }

    // ── CSV ───────────────────────────────────────────────────────────────────

    private static List<ImportedTransaction> ParseCSV(string content)
    {
        var rows = content.Split('\n')
            .Select(l => l.TrimEnd('\r'))
            .Where(l => l.Trim().Length > 0)
            .Select(SplitCsvLine)
            .ToList();

        // Some banks put a few account lines above the header, so the header is the first row
        // that names a date and an amount (or debit/credit) column.
        int headerIndex = rows.FindIndex(r =>
            r.Any(c => c.Contains("date", StringComparison.OrdinalIgnoreCase)) &&
            r.Any(c => IsAmountHeader(c) || IsDebitHeader(c) || IsCreditHeader(c)));
        if (headerIndex < 0)
            throw new FormatException("Could not find a Date and an Amount column in this CSV file.");

        var header = rows[headerIndex].Select(h => h.Trim()).ToList();
        int dateCol   = header.FindIndex(h => h.Contains("date", StringComparison.OrdinalIgnoreCase));
        int amountCol = header.FindIndex(IsAmountHeader);
        int debitCol  = header.FindIndex(IsDebitHeader);
        int creditCol = header.FindIndex(IsCreditHeader);
        int descCol   = -1;
        foreach (var name in new[] { "description", "payee", "name", "merchant", "details", "memo" })
        {
            descCol = header.FindIndex(h => h.Contains(name, StringComparison.OrdinalIgnoreCase));
            if (descCol >= 0) break;
        }
        int memoCol  = header.FindIndex(h => h.Contains("memo", StringComparison.OrdinalIgnoreCase) ||
                                             h.Contains("note", StringComparison.OrdinalIgnoreCase));
        if (memoCol == descCol) memoCol = -1;
        int checkCol = header.FindIndex(h => h.Contains("check", StringComparison.OrdinalIgnoreCase));

        var list = new List<ImportedTransaction>();
        foreach (var row in rows.Skip(headerIndex + 1))
        {
            string Cell(int i) => i >= 0 && i < row.Count ? row[i].Trim() : string.Empty;

            if (!TryParseCsvDate(Cell(dateCol), out var date)) continue;

            decimal amount;
            if (amountCol >= 0)
            {
                if (!TryParseAmount(Cell(amountCol), out amount)) continue;
            }
            else
            {
                var hasDebit  = TryParseAmount(Cell(debitCol), out var debit);
                var hasCredit = TryParseAmount(Cell(creditCol), out var credit);
                if (!hasDebit && !hasCredit) continue;
                // Debit columns hold money out, whatever sign the bank writes it with.
                amount = (hasCredit ? Math.Abs(credit) : 0) - (hasDebit ? Math.Abs(debit) : 0);
            }

            var tx = new ImportedTransaction
            {
                Amount      = amount,
                Date        = date,
                Description = Cell(descCol),
                Memo        = string.IsNullOrEmpty(Cell(memoCol)) ? null : Cell(memoCol),
                TrnType     = amount < 0 ? "DEBIT" : "CREDIT",
                CheckNum    = string.IsNullOrEmpty(Cell(checkCol)) ? null : Cell(checkCol),
            };
            tx.FitId = StableId(tx, list);
            list.Add(tx);
        }
        return list;
    }

    private static bool IsAmountHeader(string h) => h.Contains("amount", StringComparison.OrdinalIgnoreCase);
    private static bool IsDebitHeader(string h)  => h.Contains("debit", StringComparison.OrdinalIgnoreCase) ||
                                                    h.Contains("withdrawal", StringComparison.OrdinalIgnoreCase);
    private static bool IsCreditHeader(string h) => h.Contains("credit", StringComparison.OrdinalIgnoreCase) ||
                                                    h.Contains("deposit", StringComparison.OrdinalIgnoreCase);

    /// <summary>Splits one CSV line; quoted cells may hold commas and doubled quotes.</summary>
    private static List<string> SplitCsvLine(string line)
    {
        var cells = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (quoted)
            {
                if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else if (ch == '"') quoted = false;
                else sb.Append(ch);
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',') { cells.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(ch);
        }
        cells.Add(sb.ToString());
        return cells;
    }

    private static bool TryParseCsvDate(string value, out DateTime date)
    {
        if (DateTime.TryParseExact(value, new[] { "yyyy-MM-dd", "yyyyMMdd" }, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out date))
            return true;
        // Bank exports here are US-style (M/d/yyyy).
        if (DateTime.TryParse(value, CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.None, out date))
        {
            date = date.Date;
            return true;
        }
        return false;
    }

    // ── Shared ────────────────────────────────────────────────────────────────

    /// <summary>Reads "1,234.56", "-$42.50", "(42.50)" and "42,50".</summary>
    private static bool TryParseAmount(string text, out decimal amount)
    {
        amount = 0;
        var t = text.Trim().Replace("$", "").Replace(" ", "");
        if (t.Length == 0) return false;
        bool negative = false;
        if (t.StartsWith('(') && t.EndsWith(')')) { negative = true; t = t[1..^1]; }
        // A lone comma is a decimal comma; otherwise commas group thousands.
        t = t.Contains('.') || t.Count(c => c == ',') != 1 ? t.Replace(",", "") : t.Replace(',', '.');
        if (!decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out amount)) return false;
        if (negative) amount = -Math.Abs(amount);
        return true;
    }

    /// <summary>
    /// A FitId for a row the bank gave none: a hash of its date, amount and description, and of how
    /// many identical rows came before it in the file, so repeated imports of the same file give the
    /// same ids.
    /// </summary>
    private static string StableId(ImportedTransaction tx, List<ImportedTransaction> earlier)
    {
        int n = earlier.Count(e => e.Date == tx.Date && e.Amount == tx.Amount && e.Description == tx.Description);
        var key = $"{tx.Date:yyyy-MM-dd}|{tx.Amount.ToString(CultureInfo.InvariantCulture)}|{tx.Description}|{n}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..32];
    }
}
