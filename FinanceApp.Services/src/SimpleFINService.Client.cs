using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using FinanceApp.Data;
using FinanceApp.Data.Enums;
using FinanceApp.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace FinanceApp.Services;

/// <summary>
/// SimpleFIN Bridge client. The user pastes a setup token (the base64 form of a one-time claim
/// URL); claiming it returns an access URL of the form https://user:pass@host/path, which is
/// stored encrypted on a BankConnection. Syncing reads {access URL}/accounts with those
/// credentials as Basic auth. Each SimpleFIN account is linked to a local account through
/// Account.PlaidAccountId (the sync link the Accounts screen unlinks and merges); transactions are
/// kept with ExternalSource "simplefin" and their SimpleFIN id.
/// </summary>
public class SimpleFINService
{
    private const string Provider = "simplefin";

    private readonly HttpClient _http;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private static readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };

    public SimpleFINService(HttpClient http, IDbContextFactory<AppDbContext> dbFactory)
    {
        _http      = http;
        _dbFactory = dbFactory;
    }

    // ── Claim ─────────────────────────────────────────────────

    /// <summary>
    /// Claims a setup token, stores the connection and runs its first sync. A setup token can be
    /// claimed once only, so once claimed the connection is kept even when that sync fails; the
    /// result then carries the connection and the sync's Error.
    /// </summary>
    public async Task<SimpleFINClaimResult> ClaimSetupTokenAsync(string setupToken, CancellationToken ct = default)
    {
        string claimUrl;
        try
        {
            claimUrl = Encoding.UTF8.GetString(Convert.FromBase64String(setupToken.Trim()));
        }
        catch (FormatException)
        {
            return SimpleFINClaimResult.Fail("That doesn't look like a SimpleFIN setup token.");
        }
        if (!Uri.TryCreate(claimUrl, UriKind.Absolute, out var claimUri) ||
            (claimUri.Scheme != Uri.UriSchemeHttps && claimUri.Scheme != Uri.UriSchemeHttp))
            return SimpleFINClaimResult.Fail("That doesn't look like a SimpleFIN setup token.");

        string accessUrl;
        try
        {
            using var resp = await _http.PostAsync(claimUri, new ByteArrayContent(Array.Empty<byte>()), ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (resp.StatusCode == HttpStatusCode.Forbidden)
                return SimpleFINClaimResult.Fail("SimpleFIN refused the token: it may have been used already. Create a new setup token.");
            if (!resp.IsSuccessStatusCode)
                return SimpleFINClaimResult.Fail($"SimpleFIN claim failed: {(int)resp.StatusCode} {resp.ReasonPhrase}");
            accessUrl = body.Trim();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return SimpleFINClaimResult.Fail("Could not reach SimpleFIN: " + ex.Message);
        }

        if (!Uri.TryCreate(accessUrl, UriKind.Absolute, out _))
            return SimpleFINClaimResult.Fail("SimpleFIN returned an invalid access URL.");

        // The connection is stored before anything else can fail: the token can't be claimed twice.
        BankConnection connection;
        await using (var db = await _dbFactory.CreateDbContextAsync(ct))
        {
            connection = new BankConnection
            {
                InstitutionName    = "SimpleFIN",
                Provider           = Provider,
                SimpleFINAccessUrl = EncryptionService.Encrypt(accessUrl),
                IsActive           = true,
                ConnectedAt        = DateTime.UtcNow,
            };
            db.BankConnections.Add(connection);
            await db.SaveChangesAsync(ct);
        }

        // The first sync creates the accounts. If it fails the connection stands, with the error.
        var sync = await SyncConnectionAsync(connection.Id, ct);
        await using (var db = await _dbFactory.CreateDbContextAsync(ct))
            connection = await db.BankConnections.FindAsync([connection.Id], ct) ?? connection;
        var result = SimpleFINClaimResult.Ok(connection);
        result.Sync = sync;
        if (!sync.IsSuccess) result.Error = sync.Error;
        return result;
    }

    // ── Sync ──────────────────────────────────────────────────

    /// <summary>
    /// Fetches the connection's accounts and recent transactions. The first sync of a connection
    /// creates a local account for each SimpleFIN account not linked yet and names the connection
    /// after the banks; later syncs skip SimpleFIN accounts with no linked local account, so an
    /// account the user unlinked stays manual. Linked accounts take the bank's balance, and
    /// transactions not seen before are added.
    /// </summary>
    public async Task<SimpleFINSyncResult> SyncConnectionAsync(int connectionId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var conn = await db.BankConnections.FindAsync([connectionId], ct);
        if (conn is null || conn.Provider != Provider)
            return SimpleFINSyncResult.Fail("SimpleFIN connection not found.");

        var accessUrl = conn.GetSimpleFINAccessUrlPlain();
        if (string.IsNullOrEmpty(accessUrl))
            return await FailAsync(db, conn, "The stored SimpleFIN access URL can't be read. Reconnect this bank.", ct);

        // A week of overlap after the last sync catches transactions that posted late; a first
        // sync reaches back 90 days.
        var start = conn.LastSyncedAt?.AddDays(-7) ?? DateTime.UtcNow.AddDays(-90);

        SimpleFINAccountsResponse resp;
        try
        {
            resp = await FetchAccountsAsync(accessUrl, start, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return await FailAsync(db, conn, ex.Message, ct);
        }

        var result = new SimpleFINSyncResult { IsSuccess = true, AccountCount = resp.Accounts.Count };
        if (resp.Errors is not null) result.InstitutionErrors.AddRange(resp.Errors);

        var firstSync = conn.LastSyncedAt is null;
        if (firstSync)
        {
            var orgNames = resp.Accounts.Select(a => a.Org?.Name).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
            if (orgNames.Count > 0) conn.InstitutionName = string.Join(", ", orgNames);
            conn.InstitutionId = resp.Accounts.FirstOrDefault(a => a.Org?.Domain is not null)?.Org?.Domain;
        }

        foreach (var sa in resp.Accounts)
        {
            if (string.IsNullOrEmpty(sa.Id)) continue;
            var account = await db.Accounts.FirstOrDefaultAsync(a => a.PlaidAccountId == sa.Id, ct);
            if (account is null)
            {
                if (!firstSync) continue;
                account = new Account
                {
                    Name            = sa.Name ?? "SimpleFIN account",
                    InstitutionName = sa.Org?.Name,
                    PlaidAccountId  = sa.Id,
                    AccountType     = AccountType.Other,
                    IsActive        = true,
                };
                db.Accounts.Add(account);
                // The id is needed for the transactions below.
                await db.SaveChangesAsync(ct);
            }

            var balance = ParseDecimal(sa.Balance);
            if (balance.HasValue) account.Balance = balance.Value;
            account.LastSyncedAt = DateTime.UtcNow;

            foreach (var st in sa.Transactions ?? new())
            {
                result.TotalSeen++;
                if (string.IsNullOrEmpty(st.Id)) continue;
                var amount = ParseDecimal(st.Amount);
                if (amount is null) continue;

                var exists = await db.Transactions.AnyAsync(t =>
                    t.AccountId == account.Id && t.ExternalSource == Provider && t.PlaidTransactionId == st.Id, ct);
                if (exists) continue;

                // Pending transactions may carry no posted time yet.
                var date = st.Posted is > 0
                    ? DateTimeOffset.FromUnixTimeSeconds(st.Posted.Value).LocalDateTime.Date
                    : DateTime.Today;
                db.Transactions.Add(new Transaction
                {
                    AccountId          = account.Id,
                    Amount             = amount.Value,
                    Description        = st.Description ?? st.Payee ?? string.Empty,
                    MerchantName       = string.IsNullOrWhiteSpace(st.Payee) ? null : st.Payee,
                    Notes              = string.IsNullOrWhiteSpace(st.Memo) ? null : st.Memo,
                    TransactionDate    = date,
                    PostedDate         = st.Posted is > 0 ? date : null,
                    TransactionType    = amount.Value < 0 ? TransactionType.Expense : TransactionType.Income,
                    IsCleared          = !st.Pending,
                    IsImported         = true,
                    ExternalSource     = Provider,
                    PlaidTransactionId = st.Id,
                });
                result.TotalAdded++;
            }
        }

        conn.LastSyncedAt  = DateTime.UtcNow;
        conn.LastSyncError = null;
        await db.SaveChangesAsync(ct);
        return result;
    }

    private static async Task<SimpleFINSyncResult> FailAsync(
        AppDbContext db, BankConnection conn, string message, CancellationToken ct)
    {
        conn.LastSyncError = message;
        await db.SaveChangesAsync(ct);
        return SimpleFINSyncResult.Fail(message);
    }

    // ── HTTP ──────────────────────────────────────────────────

    /// <summary>GET {access URL}/accounts, with the URL's user info sent as Basic auth.</summary>
    private async Task<SimpleFINAccountsResponse> FetchAccountsAsync(
        string accessUrl, DateTime start, CancellationToken ct)
    {
        var uri = new UriBuilder(accessUrl);
        var user = Uri.UnescapeDataString(uri.UserName);
        var pass = Uri.UnescapeDataString(uri.Password);
        uri.UserName = string.Empty;
        uri.Password = string.Empty;
        uri.Path = uri.Path.TrimEnd('/') + "/accounts";
        uri.Query = $"start-date={new DateTimeOffset(start).ToUnixTimeSeconds()}";

        using var req = new HttpRequestMessage(HttpMethod.Get, uri.Uri);
        req.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + pass)));
        using var resp = await _http.SendAsync(req, ct);
        if (resp.StatusCode == HttpStatusCode.Forbidden)
            throw new HttpRequestException("SimpleFIN refused the stored access (403). Reconnect this bank.");
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadAsStringAsync(ct);
        return JsonSerializer.Deserialize<SimpleFINAccountsResponse>(body, _jsonOptions) ?? new SimpleFINAccountsResponse();
    }

    private static decimal? ParseDecimal(string? value) =>
        decimal.TryParse(value, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
}
