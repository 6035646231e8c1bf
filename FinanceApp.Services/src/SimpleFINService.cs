/*
 * Result and wire types for the SimpleFIN connection flow. A claim result counts as successful
 * only when it holds a BankConnection, and it may carry the first sync's result. A sync result
 * holds counts and institution errors, from which it builds one user-facing summary. The internal
 * classes mirror the accounts JSON, keeping amounts and balances as strings and timestamps as
 * longs.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using FinanceApp.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace FinanceApp.Services;

//Result types
public class SimpleFINClaimResult
{
    public BankConnection? Connection { get; set; }
    /// <summary>
    /// Success depends only on whether a connection is present, not on Error.
    /// </summary>
    public bool IsSuccess => Connection is not null;
    public string? Error { get; set; }
    /// <summary>The first sync of the claimed connection, which brings in its transactions.</summary>
    public SimpleFINSyncResult? Sync { get; set; }
    public static SimpleFINClaimResult Ok(BankConnection c) => new() { Connection = c };
    public static SimpleFINClaimResult Fail(string msg) => new() { Error = msg };
}

public class SimpleFINSyncResult
{
    public bool IsSuccess { get; set; }
    public int TotalAdded { get; set; }
    public int AccountCount { get; set; }
    public int TotalSeen { get; set; }
    // Bank-connection errors returned by SimpleFIN itself (e.g. reconnect)
    public List<string> InstitutionErrors { get; set; } = new();
    public string? Error { get; set; }
    /// <summary>
    /// A failure shows Error, or "Unknown error" when Error is null; a success is described by
    /// BuildSummary.
    /// </summary>
    public string Summary => !IsSuccess
        ? (Error ?? "Unknown error")
        : BuildSummary();

    private string BuildSummary()
    {
        // Any institution errors are appended to every success message, whichever case applies.
        var errorNote = InstitutionErrors.Count > 0
            ? $" | {InstitutionErrors.Count} bank error(s): {string.Join("; ", InstitutionErrors)}"
            : string.Empty;

        // The cases are checked in order: no accounts, then no transactions seen, then nothing
        // new. For example, AccountCount 2, TotalSeen 40 and TotalAdded 0 produce the "all already
        // imported" message.
        if (AccountCount == 0)
            return $"Synced — 0 accounts returned. SimpleFIN may still be linking your bank; try again in a few minutes.{errorNote}";

        if (TotalSeen == 0)
            return $"Synced — {AccountCount} account(s), 0 transactions in the window. SimpleFIN may not have pulled historical data yet; try again later.{errorNote}";

        if (TotalAdded == 0)
            return $"Synced — {AccountCount} account(s), {TotalSeen} transaction(s) seen, all already imported.{errorNote}";

        return $"Synced — {TotalAdded} new transaction(s) across {AccountCount} account(s).{errorNote}";
    }

    public static SimpleFINSyncResult Fail(string msg) => new() { IsSuccess = false, Error = msg };
}

//SimpleFIN API response models
internal class SimpleFINAccountsResponse
{
    public List<string>? Errors { get; set; }

    /// <summary>
    /// The hyphenated JSON key cannot match a C# property name, so it is mapped explicitly.
    /// </summary>
    [JsonPropertyName("x-api-message")]
    public List<string>? XApiMessage { get; set; }

    public List<SimpleFINAccount> Accounts { get; set; } = new();
}

internal class SimpleFINAccount
{
    public string? Id { get; set; }

    public string? Name { get; set; }

    public string? Currency { get; set; }

    /// <summary>
    /// Kept as the raw string from the response; nothing here converts it to a number.
    /// </summary>
    public string? Balance { get; set; }

    [JsonPropertyName("balance-date")]
    public long? BalanceDate { get; set; }

    public SimpleFINOrg? Org { get; set; }

    public List<SimpleFINTransaction>? Transactions { get; set; }
}

internal class SimpleFINOrg
{
    public string? Name { get; set; }
    public string? Domain { get; set; }
}

internal class SimpleFINTransaction
{
    public string? Id { get; set; }
    public long? Posted { get; set; }
    /// <summary>
    /// The amount is also a string in the response, and Posted holds the numeric timestamp.
    /// </summary>
    public string? Amount { get; set; }
    public string? Description { get; set; }
    public string? Payee { get; set; }
    public string? Memo { get; set; }
    public bool Pending { get; set; }
}
