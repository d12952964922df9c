/*
 * Keeps a signed-in session as an immutable record, and changes to its server choice, catalogue or
 * denial flag produce new copies. WithCatalog stores a freshly fetched catalogue and clears the
 * denial and notification state. CheckSavedAccess rejects a saved session by throwing
 * AccountProblem with a message and a code. ServerOption.For turns the catalogue into the choice
 * list, and VpnServer.AutomaticCandidate decides which servers automatic selection may use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Aldemex.Windows;

internal sealed record LoginSession(
    string Token,
    long UserId,
    string AccountBase,
    Guid? SelectedServer = null,
    bool UseFile = false,
    string? SubscriptionBase = null,
    Guid? LastSubscription = null,
    bool Denied = false,
    AccountInfo? CachedAccount = null,
    VpnServer[]? Catalog = null,
    Guid? NotifiedCatalog = null)
{
    /// <summary>
    /// Automatic is derived, so it is left out of the JSON: no imported file and no fixed server
    /// means automatic.
    /// </summary>
    [JsonIgnore]
    public bool Automatic => !UseFile && SelectedServer == null;

    /// <summary>
    /// A file import outranks a fixed server, so UseFile with a SelectedServer still reports
    /// "imported".
    /// </summary>
    public string SelectionMode =>
        UseFile ? "imported" :
        Automatic ? "auto" : "fixed";

    internal LoginSession WithCatalog(Guid sub, VpnServer[] servers, Guid? selected)
    {
        // When nothing would change, the same instance is returned. SequenceEqual compares records
        // by value, element by element, so a reordered catalogue counts as a change.
        if (LastSubscription == sub
            && SelectedServer == selected
            && !Denied
            && NotifiedCatalog is null
            && Catalog is not null
            && Catalog.SequenceEqual(servers))
        {
            return this;
        }

        return this with { LastSubscription = sub, SelectedServer = selected, Catalog = servers, Denied = false, NotifiedCatalog = null };
    }

    internal void CheckSavedAccess(AccountInfo? latest)
    {
        // A fresh account passed in takes precedence over the cached one. With both null, only the
        // Denied check can throw. The checks run in a fixed order: account mismatch, then balance,
        // then denial.
        AccountInfo? candidate = latest ?? CachedAccount;
        if (candidate is not null && candidate.UserId != UserId)
            throw new AccountProblem("Учётная запись изменилась. Войдите заново.", "account_unauthorized");

        // A balance of exactly zero is already refused.
        if (candidate is not null && candidate.Balance <= 0)
            throw new AccountProblem("Для подключения пополните баланс.", "balance_nonpositive");

        if (Denied)
            throw new AccountProblem("Доступ по подписке приостановлен. Обновите список серверов.", "subscription_unavailable");
    }
}

internal sealed record AccountInfo(
    [property: JsonPropertyName("main_user_id"), JsonRequired] long UserId,
    [property: JsonRequired] long Balance,
    string? Email);

internal sealed record VpnServer(
    Guid Id,
    string Name,
    string Protocol,
    string? CountryCode = null,
    bool? AutoEligible = null)
{
    /// <summary>
    /// A null AutoEligible counts as eligible, and so does a null CountryCode. Country codes are
    /// trimmed and compared ignoring case, so " fra" is excluded.
    /// </summary>
    [JsonIgnore]
    public bool AutomaticCandidate =>
        Id != Guid.Empty
        && Protocol == "Aldemex-Connect"
        && !string.IsNullOrWhiteSpace(Name)
        && AutoEligible != false
        && !string.Equals(CountryCode?.Trim(), "FR", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(CountryCode?.Trim(), "FRA", StringComparison.OrdinalIgnoreCase);
}

internal sealed record ServerOption(string Name, VpnServer? Server = null, bool Imported = false)
{
    public static readonly ServerOption Automatic = new("Автоматически");
    public static readonly ServerOption File = new("Профиль из файла", null, true);

    public static ServerOption[] For(VpnServer[] catalog, bool includeFile)
    {
        // Automatic always comes first, catalogue order is kept, and File is added last only on
        // request. An empty catalogue with includeFile gives [Automatic, File].
        IEnumerable<ServerOption> options = catalog.Select(node => new ServerOption(node.Name, node)).Prepend(Automatic);
        return (includeFile ? options.Append(File) : options).ToArray();
    }
}

/// <summary>
/// Unset arguments default to an empty code, status zero and null for the retry time and verified
/// account.
/// </summary>
internal sealed class AccountProblem(string message, string code = "",
    int status = 0, DateTimeOffset? retryAt = null, AccountInfo? verifiedAccount = null) : Exception(message)
{
    public AccountInfo? VerifiedAccount { get; } = verifiedAccount;
    public string Code { get; } = code;
    public int Status { get; } = status;
    public DateTimeOffset? RetryAt { get; } = retryAt;
}
