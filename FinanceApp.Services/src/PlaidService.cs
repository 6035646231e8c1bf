/*
 * Connects bank logins through the Plaid HTTP API and mirrors their accounts and transactions into
 * the app database. A link token starts the flow, and the returned public token is exchanged for
 * an access token. That token is stored encrypted on a new BankConnection, and the connection's
 * accounts are then imported. SyncAllAsync walks active Plaid connections and pages through the
 * transactions sync endpoint from each saved cursor. It applies added, modified and removed items
 * while adjusting balances, overwrites balances from the accounts endpoint, and saves once at the
 * end. Every API call goes through PostAsync, which turns any failure into null.
 */
using System.Net.Http.Json;
using System.Text.Json;
using FinanceApp.Data;
using FinanceApp.Data.Enums;
using FinanceApp.Data.Models;
using FinanceApp.Services.Plaid;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace FinanceApp.Services;

public class PlaidService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly HttpClient _http;
    private readonly ILogger<PlaidService> _logger;
    private readonly string _clientId;
    private readonly string _secret;
    private readonly string _baseUrl;
    /// <summary>
    /// Case-insensitive so response properties bind whatever their casing; requests are serialized
    /// with default options instead.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };

    public PlaidService(
        IDbContextFactory<AppDbContext> dbFactory,
        HttpClient http,
        IConfiguration config,
        ILogger<PlaidService> logger)
    {
        _dbFactory = dbFactory;
        _http      = http;
        _logger    = logger;
        // Missing keys become empty strings. IsConfigured treats those as unconfigured, so link,
        // exchange and sync calls return early.
        _clientId  = config["Plaid:ClientId"] ?? string.Empty;
        _secret    = config["Plaid:Secret"] ?? string.Empty;
        var env    = config["Plaid:Environment"] ?? "sandbox";
        // Any unrecognised environment value, including a misspelling, falls back to sandbox.
        // Plaid:BaseUrl, when set, names the host outright (e.g. a local stand-in).
        _baseUrl   = config["Plaid:BaseUrl"]?.TrimEnd('/') ?? env switch
        {
            "production"  => "https://production.plaid.com",
            "development" => "https://development.plaid.com",
            _             => "https://sandbox.plaid.com"
        };
    }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(_clientId) && !string.IsNullOrWhiteSpace(_secret);

    // ── Link token creation ───────────────────────────────────

    public async Task<string?> CreateLinkTokenAsync()
    {
        if (!IsConfigured) return null;
        // Null when Plaid answers with an error status or the call throws, since PostAsync logs
        // and swallows both.
        var resp = await PostAsync<LinkTokenRequest, LinkTokenResponse>("/link/token/create",
            new LinkTokenRequest { ClientId = _clientId, Secret = _secret });
        return resp?.LinkToken;
    }

    // ── Public token exchange ─────────────────────────────────

    public async Task<BankConnection?> ExchangePublicTokenAsync(
        string publicToken, string institutionId, string institutionName)
    {
        if (!IsConfigured) return null;

        var exchangeResp = await PostAsync<ExchangeTokenRequest, ExchangeTokenResponse>(
            "/item/public_token/exchange",
            new ExchangeTokenRequest
            {
                ClientId    = _clientId,
                Secret      = _secret,
                PublicToken = publicToken
            });

        if (exchangeResp is null)
        {
            _logger.LogError("Token exchange failed.");
            return null;
        }

        await using var db = await _dbFactory.CreateDbContextAsync();

        var connection = new BankConnection
        {
            InstitutionId   = institutionId,
            InstitutionName = institutionName,
            Provider        = "plaid",
            AccessToken     = EncryptionService.Encrypt(exchangeResp.AccessToken),
            ItemId          = exchangeResp.ItemId,
            IsActive        = true,
            ConnectedAt     = DateTime.UtcNow
        };
        db.BankConnections.Add(connection);
        // Saved first so the connection row exists even if the accounts call then fails.
        // ImportPlaidAccountsAsync saves again on this same context.
        await db.SaveChangesAsync();

        // Import accounts from Plaid
        await ImportPlaidAccountsAsync(connection, db);

        return connection;
    }

    // ── Sync transactions ─────────────────────────────────────

    public async Task<SyncResult> SyncAllAsync(CancellationToken ct = default)
    {
        if (!IsConfigured)
            return new SyncResult { Error = "Plaid is not configured. Add your Client ID and Secret in Settings." };

        await using var db = await _dbFactory.CreateDbContextAsync();
        var connections = await db.BankConnections
            .Where(c => c.IsActive && c.Provider == "plaid")
            .ToListAsync(ct);

        // No Plaid connection means nothing to sync, not a failed sync.
        if (!connections.Any())
            return new SyncResult();

        var result = new SyncResult();

        foreach (var conn in connections)
        {
            // Cancellation stops before the next connection but still reaches the final save, so
            // changes already tracked for earlier connections are kept.
            if (ct.IsCancellationRequested) break;
            try
            {
                var connResult = await SyncConnectionAsync(conn, db, ct);
                result.TotalAdded    += connResult.TotalAdded;
                result.TotalModified += connResult.TotalModified;
                result.TotalRemoved  += connResult.TotalRemoved;
            }
            catch (Exception ex)
            {
                // A failure in one connection is logged, recorded on that connection and added to
                // Errors, and the loop moves on. Changes tracked for it before the throw stay in
                // the context and are saved below.
                _logger.LogError(ex, "Sync failed for {Institution}", conn.InstitutionName);
                conn.LastSyncError = ex.Message;
                result.Errors.Add($"{conn.InstitutionName}: {ex.Message}");
            }
        }

        // One save covers every connection. CancellationToken.None keeps an already-cancelled
        // token from discarding recorded errors, cursors and balances.
        await db.SaveChangesAsync(CancellationToken.None);
        return result;
    }

    private async Task<SyncResult> SyncConnectionAsync(
        BankConnection conn, AppDbContext db, CancellationToken ct)
    {
        var result = new SyncResult();

        // Build account map: plaidAccountId → our Account.Id
        var accountMap = await db.Accounts
            .Where(a => a.PlaidAccountId != null)
            .ToDictionaryAsync(a => a.PlaidAccountId!, a => a.Id, ct);

        // Get categories for auto-categorisation
        var categories = await db.Categories.ToListAsync(ct);

        // Each page continues from the previous run's cursor. The cursor is written back to the
        // connection only after the loop ends.
        string? cursor = conn.LastSyncCursor;
        bool hasMore   = true;

        while (hasMore && !ct.IsCancellationRequested)
        {
            var syncResp = await PostAsync<TransactionsSyncRequest, TransactionsSyncResponse>(
                "/transactions/sync",
                new TransactionsSyncRequest
                {
                    ClientId    = _clientId,
                    Secret      = _secret,
                    AccessToken = BankConnectionSecretAccessors.GetAccessTokenPlain(conn),
                    Cursor      = cursor,
                    Count       = 100
                });

            // A failed page ends the loop, but the cursor of the last good page is still stored
            // and LastSyncError cleared below.
            if (syncResp is null) break;

            // Added
            foreach (var pt in syncResp.Added)
            {
                // Items for accounts with no matching PlaidAccountId are ignored. The map spans
                // all linked accounts, not just this connection's.
                if (!accountMap.TryGetValue(pt.AccountId, out var ourAccountId)) continue;

                // Skip if already imported
                var exists = await db.Transactions
                    .AnyAsync(t => t.PlaidTransactionId == pt.TransactionId && t.ExternalSource == "plaid", ct);
                if (exists) continue;

                var transaction = MapPlaidTransaction(pt, ourAccountId, categories);
                db.Transactions.Add(transaction);
                result.TotalAdded++;

                // Update account balance
                var account = await db.Accounts.FindAsync([ourAccountId], ct);
                if (account is not null)
                    account.Balance += transaction.Amount;
            }

            // Modified
            foreach (var pt in syncResp.Modified)
            {
                var tx = await db.Transactions
                    .FirstOrDefaultAsync(t => t.PlaidTransactionId == pt.TransactionId
                                           && t.ExternalSource == "plaid", ct);
                if (tx is null) continue;

                var oldAmount    = tx.Amount;
                // Sign flipped as in MapPlaidTransaction, and the balance moves only by the
                // difference. Example: stored -20, Plaid now reports 25, so Amount becomes -25 and
                // Balance changes by -5.
                tx.Amount        = -pt.Amount;
                tx.Description   = pt.Name;
                tx.MerchantName  = pt.MerchantName;
                tx.IsCleared     = !pt.Pending;
                result.TotalModified++;

                var account = await db.Accounts.FindAsync([tx.AccountId], ct);
                if (account is not null)
                    account.Balance += tx.Amount - oldAmount;
            }

            // Removed
            foreach (var removed in syncResp.Removed)
            {
                var tx = await db.Transactions
                    .FirstOrDefaultAsync(t => t.PlaidTransactionId == removed.TransactionId
                                           && t.ExternalSource == "plaid", ct);
                if (tx is null) continue;

                var account = await db.Accounts.FindAsync([tx.AccountId], ct);
                if (account is not null)
                    account.Balance -= tx.Amount;

                db.Transactions.Remove(tx);
                result.TotalRemoved++;
            }

            cursor  = syncResp.NextCursor;
            hasMore = syncResp.HasMore;
        }

        // Save cursor for next sync
        conn.LastSyncCursor = cursor;
        // These stamps are set even when the loop ended early on a failed page or on cancellation.
        conn.LastSyncedAt   = DateTime.UtcNow;
        conn.LastSyncError  = null;

        // Update account balances from balance endpoint
        await RefreshBalancesAsync(conn, db, ct);

        _logger.LogInformation("Synced {Institution}: +{Added} ~{Mod} -{Rem}",
            conn.InstitutionName, result.TotalAdded, result.TotalModified, result.TotalRemoved);

        return result;
    }

    // ── Import accounts fresh from Plaid ──────────────────────

    private async Task ImportPlaidAccountsAsync(BankConnection conn, AppDbContext db)
    {
        // Adds only accounts whose Plaid id is not already stored; if the call fails, nothing is
        // added. Example: a credit card owing 300 starts at a balance of -300 via GetPlaidBalance.
        var resp = await PostAsync<AccountsGetRequest, AccountsGetResponse>("/accounts/get",
            new AccountsGetRequest
            {
                ClientId    = _clientId,
                Secret      = _secret,
                AccessToken = BankConnectionSecretAccessors.GetAccessTokenPlain(conn)
            });

        if (resp is null) return;

        foreach (var pa in resp.Accounts)
        {
            // Skip if already imported
            var exists = await db.Accounts.AnyAsync(a => a.PlaidAccountId == pa.AccountId);
            if (exists) continue;

            var account = new Account
            {
                Name            = pa.OfficialName ?? pa.Name,
                InstitutionName = conn.InstitutionName,
                PlaidAccountId  = pa.AccountId,
                LastFourDigits  = pa.Mask,
                AccountType     = MapPlaidAccountType(pa.Type, pa.Subtype),
                Balance         = GetPlaidBalance(pa),
                CreditLimit     = pa.Balances.Limit,
                IsActive        = true,
                LastSyncedAt    = DateTime.UtcNow
            };
            db.Accounts.Add(account);
        }

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// When the call succeeds, replaces the running adjustments made during sync with Plaid's own
    /// figures. Accounts not yet imported are skipped, and nothing is saved here; SyncAllAsync does
    /// the save.
    /// </summary>
    private async Task RefreshBalancesAsync(BankConnection conn, AppDbContext db, CancellationToken ct)
    {
        var resp = await PostAsync<AccountsGetRequest, AccountsGetResponse>("/accounts/get",
            new AccountsGetRequest
            {
                ClientId    = _clientId,
                Secret      = _secret,
                AccessToken = BankConnectionSecretAccessors.GetAccessTokenPlain(conn)
            });

        if (resp is null) return;

        foreach (var pa in resp.Accounts)
        {
            var account = await db.Accounts
                .FirstOrDefaultAsync(a => a.PlaidAccountId == pa.AccountId, ct);
            if (account is null) continue;

            account.Balance      = GetPlaidBalance(pa);
            account.CreditLimit  = pa.Balances.Limit;
            account.LastSyncedAt = DateTime.UtcNow;
        }
    }

    // ── Disconnect ────────────────────────────────────────────

    public async Task DisconnectAsync(int bankConnectionId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Only marks the connection inactive, which drops it from SyncAllAsync. Its accounts and
        // transactions stay, and an unknown id does nothing.
        var conn = await db.BankConnections.FindAsync(bankConnectionId);
        if (conn is not null)
        {
            conn.IsActive = false;
            await db.SaveChangesAsync();
        }
    }

    // ── Mapping helpers ───────────────────────────────────────

    private static Transaction MapPlaidTransaction(
        PlaidTransaction pt, int accountId, List<Category> categories)
    {
        // Plaid: positive = money out → our sign convention: negative
        var amount   = -pt.Amount;
        // May be null when no mapping or matching category exists, leaving the transaction
        // uncategorised.
        var catId    = AutoCategorise(pt.Category, pt.MerchantName, categories);

        // The authorized date is preferred for TransactionDate, with the posting date kept
        // separately. A zero amount counts as Income, since only negative amounts are Expense.
        return new Transaction
        {
            AccountId          = accountId,
            PlaidTransactionId = pt.TransactionId,
            ExternalSource     = "plaid",
            Amount             = amount,
            Description        = pt.Name,
            MerchantName       = pt.MerchantName,
            TransactionDate    = ParseDate(pt.AuthorizedDate ?? pt.Date),
            PostedDate         = ParseDate(pt.Date),
            TransactionType    = amount < 0 ? TransactionType.Expense : TransactionType.Income,
            IsCleared          = !pt.Pending,
            IsImported         = true,
            CategoryId         = catId
        };
    }

    /// <summary>Maps Plaid's detailed category hierarchy to your app's categories.</summary>
    private static int? AutoCategorise(List<string>? plaidCategories, string? merchant,
        List<Category> ourCategories)
    {
        // Only the first, top-level Plaid category is used; the merchant argument is not
        // consulted.
        if (plaidCategories is null || plaidCategories.Count == 0) return null;

        var top = plaidCategories[0].ToLowerInvariant();

        var map = new Dictionary<string, string>
        {
            ["food and drink"]    = "Dining out",
            ["shops"]             = "Groceries",
            ["travel"]            = "Transportation",
            ["recreation"]        = "Entertainment",
            ["healthcare"]        = "Healthcare",
            ["payment"]           = "Debt payments",
            ["service"]           = "Subscriptions",
            ["transfer"]          = null!,
        };

        // "transfer" maps to null, so it ends uncategorised like any unmapped name. Example:
        // ["Food and Drink", "Restaurants"] gives "food and drink", then "Dining out", then the Id
        // of a category with that name in any case, or null if there is none.
        if (!map.TryGetValue(top, out var catName) || catName is null)
            return null;

        return ourCategories.FirstOrDefault(c =>
            string.Equals(c.Name, catName, StringComparison.OrdinalIgnoreCase))?.Id;
    }

    /// <summary>
    /// Case-insensitive on type and subtype. Loan subtypes other than mortgage and auto fall to
    /// Loan, and unlisted depository subtypes and unknown types fall to Other.
    /// </summary>
    private static AccountType MapPlaidAccountType(string type, string? subtype) =>
        (type.ToLower(), subtype?.ToLower()) switch
        {
            ("depository", "checking")  => AccountType.Checking,
            ("depository", "savings")   => AccountType.Savings,
            ("credit",     _)           => AccountType.CreditCard,
            ("loan",       "mortgage")  => AccountType.Mortgage,
            ("loan",       "auto")      => AccountType.AutoLoan,
            ("loan",       _)           => AccountType.Loan,
            ("investment", _)           => AccountType.Investment,
            _                           => AccountType.Other
        };

    private static decimal GetPlaidBalance(PlaidAccount pa)
    {
        // For credit accounts Plaid returns positive = amount owed — flip to match our convention
        if (pa.Type.ToLower() == "credit")
            return -(pa.Balances.Current ?? 0);

        // Non-credit accounts prefer the available balance, then current, then 0. Example:
        // available null and current 1,250 gives 1,250.
        return pa.Balances.Available ?? pa.Balances.Current ?? 0;
    }

    /// <summary>
    /// An unparseable date falls back to today's local date instead of failing the item; parsing
    /// follows the current culture.
    /// </summary>
    private static DateTime ParseDate(string date) =>
        DateTime.TryParse(date, out var d) ? d : DateTime.Today;

    // ── HTTP helper ───────────────────────────────────────────

    private async Task<TResp?> PostAsync<TReq, TResp>(string path, TReq request)
        where TResp : class
    {
        // Every failure path returns null, so callers cannot tell network, HTTP status and parse
        // errors apart.
        try
        {
            var json = JsonSerializer.Serialize(request);
            var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            var resp = await _http.PostAsync(_baseUrl + path, content);
            var body = await resp.Content.ReadAsStringAsync();

            if (!resp.IsSuccessStatusCode)
            {
                // The error body is parsed only to log Plaid's code and message. A body that is
                // not JSON throws here and lands in the catch, which also returns null.
                var err = JsonSerializer.Deserialize<PlaidErrorResponse>(body, _jsonOptions);
                _logger.LogError("Plaid {Path} error {Code}: {Msg}",
                    path, err?.ErrorCode, err?.ErrorMessage);
                return null;
            }

            return JsonSerializer.Deserialize<TResp>(body, _jsonOptions);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Plaid HTTP request to {Path} failed", path);
            return null;
        }
    }
}

// ── Sync result ───────────────────────────────────────────────
public class SyncResult
{
    public int    TotalAdded    { get; set; }
    public int    TotalModified { get; set; }
    public int    TotalRemoved  { get; set; }
    public string? Error        { get; set; }
    public List<string> Errors  { get; set; } = new();
    /// <summary>
    /// Success needs both no top-level Error and no per-connection errors. Summary reports counts
    /// only and ignores both.
    /// </summary>
    public bool   IsSuccess     => Error is null && Errors.Count == 0;
    public string Summary       => $"Sync complete — {TotalAdded} new, {TotalModified} updated, {TotalRemoved} removed.";
}
