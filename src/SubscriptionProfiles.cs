/*
 * Manages server profiles stored by the core, keyed by an owner string built from user ID and
 * subscription. It restores a fallback catalog, warns once per subscription when the catalog
 * cannot be refreshed, and picks automatic servers through eligibility and probe calls. It then
 * connects, downloads missing profiles, and forgets rejected ones. The transfer semaphore
 * serializes Clear, Forget, Ensure and the rejected-profile path of Connect, so checks, downloads
 * and deletions of stored profiles do not interleave.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
namespace Aldemex.Windows;

internal sealed class SubscriptionProfiles(CoreBridge bridge)
{
    private readonly SemaphoreSlim transfer = new(1, 1);

    /// <summary>
    /// For user 42 the owner is "42/" followed by the subscription GUID in 36-character hyphenated
    /// form.
    /// </summary>
    public static string Owner(LoginSession session, Guid subscription) =>
        session.UserId.ToString(CultureInfo.InvariantCulture) + "/" + subscription.ToString("D");

    /// <summary>
    /// Returns nothing for denied sessions or sessions with no remembered subscription, returns the
    /// cached catalog when one exists, and otherwise offers only the selected server if its stored
    /// profile passes the core check.
    /// </summary>
    public async Task<VpnServer[]> RestoreCatalog(LoginSession session)
    {
        if (session.Denied || session.LastSubscription is not Guid lastSubscription)
        {
            return [];
        }
        if (session.Catalog is not null)
        {
            return session.Catalog;
        }
        if (session.SelectedServer is not Guid selection)
        {
            return [];
        }
        // Only a missing or invalid profile yields an empty list; any other core error propagates
        // to the caller.
        try
        {
            await bridge.Call("managedCheck",
                owner: Owner(session, lastSubscription), server: selection.ToString("D"));
        }
        catch (CoreIssue error) when (error.Message is "missing_profile" or "invalid_profile")
        {
            return [];
        }
        return [new VpnServer(selection, "Сохранённый сервер", "Aldemex-Connect")];
    }

    public async Task NotifyCatalogUnavailable(LoginSession session, Guid sub, VpnServer[] choices,
        bool hasFile, Func<LoginSession, Task> saveSession, Action<string> showDialog)
    {
        // The notice is shown at most once per subscription, tracked through the session's
        // NotifiedCatalog.
        if (session.NotifiedCatalog == sub)
        {
            return;
        }
        // A null cached account counts as active, because the property pattern only matches an
        // account with a known non-positive balance.
        bool active = !session.Denied && session.CachedAccount is not { Balance: <= 0 };
        bool saved = active && hasFile && session.UseFile;
        // Stored profiles are only checked for the remembered subscription, stopping at the first
        // one the core accepts; missing, invalid or storage errors just move on to the next
        // server.
        if (active && !saved && session.LastSubscription == sub)
        {
            foreach (var choice in choices)
            {
                try { await bridge.Call("managedCheck", owner: Owner(session, sub), server: choice.Id.ToString("D")); saved = true; }
                catch (CoreIssue error) when (error.Message is "missing_profile" or "invalid_profile" or "storage") {}
                if (saved) break;
            }
        }
        var next = saved
            ? "Вы можете продолжать пользоваться сохранёнными VPN-серверами."
            : "Попробуйте обновить список серверов позже.";
        // The marker is saved before the dialog appears, so a repeated call returns early even if
        // the dialog is still open.
        await saveSession(session with { NotifiedCatalog = sub });
        showDialog("Не удалось обновить подписку. " + next +
            " Возможно, мы проводим технические работы. Если возникла проблема с подпиской, VPN-серверы могут отклонить подключение. В этом случае обратитесь в поддержку.");
    }

    public async Task Clear()
    {
        await transfer.WaitAsync();
        try
        {
            await bridge.Call("managedClear");
        }
        finally { transfer.Release(); }
    }

    public async Task Forget(string owner, Guid server)
    {
        await transfer.WaitAsync();
        try
        {
            await bridge.Call("managedForget", owner: owner, server: server.ToString("D"));
        }
        finally { transfer.Release(); }
    }

    /// <summary>
    /// Servers are grouped by ID, and a group is kept only if its first entry is an automatic
    /// candidate and all its entries are equal. Two differing entries with one ID drop that ID. The
    /// result is a UTF-8 JSON array of id and name objects, and no survivors throws "no_candidate".
    /// </summary>
    internal static byte[] Candidates(VpnServer[] servers)
    {
        var values = servers
            .GroupBy(node => node.Id)
            .Where(group => group.First().AutomaticCandidate && group.Distinct().Count() == 1)
            .Select(group => new { id = group.Key.ToString("D"), name = group.First().Name }).ToArray();
        return values.Length == 0 ? throw new CoreIssue("no_candidate") : JsonSerializer.SerializeToUtf8Bytes(values);
    }

    public async Task<VpnServer[]> Eligible(string owner, VpnServer[] servers, CancellationToken ct)
    {
        var reply = await bridge.Call("managedEligible", owner: owner, payload: Candidates(servers), ct: ct);
        // A missing payload is a bridge error, while a JSON null becomes an empty allow-list.
        var allowed = JsonSerializer.Deserialize<Guid[]>(reply.Payload ?? throw new CoreIssue("bridge")) ?? [];
        // Filtering keeps the order of the input servers.
        return servers.Where(node => node.AutomaticCandidate && allowed.Contains(node.Id)).ToArray();
    }

    public async Task<VpnServer> Probe(string owner, VpnServer[] servers, CancellationToken ct)
    {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source ends the probe after one second while still honouring the caller's
        // token.
        limit.CancelAfter(TimeSpan.FromSeconds(1));
        try
        {
            var reply = await bridge.Call("managedProbe", owner: owner, payload: Candidates(servers), ct: limit.Token);
            ct.ThrowIfCancellationRequested();
            // A winner is accepted only if it arrived within a second, is exactly 36 bytes of a
            // hyphenated GUID, and matches an automatic candidate; anything else falls through to
            // "no_candidate".
            if (System.Diagnostics.Stopwatch.GetElapsedTime(started) < TimeSpan.FromSeconds(1) &&
                reply.Payload is { Length: 36 } bytes && Guid.TryParseExact(Encoding.UTF8.GetString(bytes), "D", out var winner) &&
                servers.FirstOrDefault(node => node.Id == winner && node.AutomaticCandidate) is { } selected)
            {
                return selected;
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) {}
        throw new CoreIssue("no_candidate");
    }

    public async Task<byte[]> Connect(string owner, Guid server, byte[]? rejected, CancellationToken ct, string? autoName = null)
    {
        ct.ThrowIfCancellationRequested();
        var id = server.ToString("D");
        // Without a rejected profile there is nothing to compare, so the connection starts without
        // taking the semaphore.
        if (rejected is null) return await Connect();

        await transfer.WaitAsync(ct);
        try
        {
            var raw = (await bridge.Call("managedCheck", owner: owner, server: id)).Payload;
            // If the stored profile is missing or byte-equal to the one the server rejected, it is
            // forgotten and connecting stops with an account error. The comparison runs in
            // constant time.
            if (raw is null || System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(raw, rejected))
            {
                await bridge.Call("managedForget", owner: owner, server: id);
                throw new AccountProblem("Сервер повторно выдал отклонённый профиль. Проверьте подписку.");
            }
            return await Connect();
        }
        finally { transfer.Release(); }

        async Task<byte[]> Connect()
        {
            ct.ThrowIfCancellationRequested();
            // A name selects the automatic connect call, which also receives the cancellation
            // token; the plain connect call does not.
            var reply = autoName is null
                ? await bridge.Call("managedConnect", owner: owner, server: id)
                : await bridge.Call("managedAutoConnect", owner: owner, server: id,
                    payload: Encoding.UTF8.GetBytes(autoName), ct: ct);
            return reply.Payload ?? throw new CoreIssue("bridge");
        }
    }

    public async Task Ensure(AccountApi api, LoginSession session, Guid subscription, Guid server, CancellationToken ct, bool force = false)
    {
        await transfer.WaitAsync(ct);
        try
        {
            var owner = Owner(session, subscription);
            var id = server.ToString("D");
            // Without force, an existing valid profile ends the method; a missing or invalid one
            // falls through to a download.
            if (!force)
            {
                try
                {
                    await bridge.Call("managedCheck", owner: owner, server: id);
                    return;
                }
                catch (CoreIssue error) when (error.Message is "missing_profile" or "invalid_profile")
                {
                    // Download only the selected profile.
                }
            }
            else if (await api.SubscriptionId(session.Token, ct) != subscription)
            {
                // A forced download first checks that the account's current subscription still
                // matches.
                throw Changed();
            }
            byte[] raw;
            try { raw = await api.Profile(subscription, server, ct); }
            catch (AccountProblem error) when (error.Status == 410 && error.Code == "issuer_revoked")
            {
                await bridge.Call("managedForget", owner: owner, server: id);
                var account = await api.Me(session.Token, ct);
                if (account.UserId != session.UserId) throw new AccountProblem("Сессия изменилась.", "account_unauthorized");
                if (account.Balance <= 0) throw new AccountProblem("Для подключения пополните баланс.", "balance_nonpositive", 0, null, account);
                if (await api.SubscriptionId(session.Token, ct) != subscription) throw Changed();
                raw = await api.Profile(subscription, server, ct);
            }
            // The downloaded profile bytes are zeroed even when cancellation or the save call
            // throws.
            try
            {
                ct.ThrowIfCancellationRequested();
                await bridge.Call("managedSave", owner: owner, server: id, payload: raw);
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(raw); }
        }
        finally { transfer.Release(); }
    }

    private static AccountProblem Changed() => new(
        "Подписка изменилась. Выберите сервер из обновлённого каталога.",
        "subscription_changed");
}
