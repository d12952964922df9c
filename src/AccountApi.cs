/*
 * Client of the account web service. Its base address comes from the ALDEMEX_ACCOUNT_URL setting.
 * Every request is traced by an AccountRequestTrace kept in the request's options, so that the
 * handler's certificate check records into it and one diagnostic line reaches the observer at the
 * end. Failures become AccountProblem with a Russian message, the service's code, the HTTP status
 * and the retry time; a request that outlives its timeout becomes TimeoutException. EndSession
 * cancels the requests still running for the signed-out session.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Aldemex.Windows;

/// <summary>
/// Holds one HTTP client for the service, the normalized base address that Accepts compares saved
/// sessions against, and the observer that each request's trace reports to.
/// </summary>
internal sealed class AccountApi(HttpClient http, string accountBase, Action<AccountDiagnostic> observe) : IDisposable
{
    /// <summary>The environment setting that holds the service's base address.</summary>
    public const string Setting = "ALDEMEX_ACCOUNT_URL";

    /// <summary>
    /// The Web defaults read and write camelCase names case-insensitively, so the reply records
    /// below match fields such as token, account and url.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Each request links to this token, so EndSession can cancel every request started under the
    /// current session.
    /// </summary>
    private CancellationTokenSource sessionRequests = new();

    public static AccountApi Configured(Action<AccountDiagnostic> observe, CoreBridge bridge)
    {
        // Trimming every trailing slash and then adding one makes the base end in exactly one '/'.
        // Without that ending, a relative path such as "auth/code" would replace the base's last
        // segment instead of resolving under it. An unset setting leaves "/" alone, which fails
        // either the absolute parse or the scheme check and is refused.
        if (!Uri.TryCreate(Environment.GetEnvironmentVariable(Setting)?.TrimEnd('/') + "/", UriKind.Absolute, out var address)
            || address.Scheme is not ("http" or "https"))
            throw new AccountProblem("Адрес сервиса аккаунта не настроен.", "account_unconfigured");
        var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = AccountRequestTrace.CheckCertificate };
        // AbsoluteUri is the normalized form of the base, so Login saves the same text that
        // Accepts compares later. The 30-second Timeout does not cancel the linked token in Send,
        // which is how Send tells a timeout from a cancellation.
        return new AccountApi(new HttpClient(handler) { BaseAddress = address, Timeout = TimeSpan.FromSeconds(30) },
            address.AbsoluteUri, observe);
    }

    /// <summary>A saved session is used only with the service that issued it.</summary>
    public bool Accepts(LoginSession session) => session.AccountBase == accountBase;

    /// <summary>
    /// Only the reply's Registration flag is returned; the body goes out as {"telegram": …,
    /// "identity": …}.
    /// </summary>
    public async Task<bool> RequestCode(bool telegram, string identity, CancellationToken ct) =>
        (await Send<CodeReply>("code", HttpMethod.Post, "auth/code", null, new { telegram, identity }, ct)).Registration;

    public async Task<LoginSession> Login(bool telegram, string identity, string code, CancellationToken ct, bool registration)
    {
        var reply = await Send<LoginReply>("login", HttpMethod.Post, "auth/login", null,
            new { telegram, identity, code, registration }, ct);
        // The session keeps this client's base address and the account from the reply as its
        // cached account.
        return new LoginSession(reply.Token, reply.Account.UserId, accountBase, CachedAccount: reply.Account);
    }

    /// <summary>
    /// Reading the reply as a JsonElement accepts any JSON value, such as {}; a body that is not
    /// JSON still ends as an invalid_response problem.
    /// </summary>
    public Task Logout(string token, CancellationToken ct) =>
        Send<JsonElement>("logout", HttpMethod.Post, "auth/logout", token, null, ct);

    /// <summary>
    /// A url that is not an absolute URI is refused with the same invalid_response code that Send
    /// uses for unreadable bodies.
    /// </summary>
    public async Task<Uri> Payment(string token, long amount, CancellationToken ct) =>
        Uri.TryCreate((await Send<PaymentReply>("payment", HttpMethod.Post, "payments", token, new { amount }, ct)).Url,
            UriKind.Absolute, out var page)
            ? page : throw new AccountProblem("Сервис вернул неверный адрес оплаты.", "invalid_response");

    public Task<AccountInfo> Me(string token, CancellationToken ct) =>
        Send<AccountInfo>("me", HttpMethod.Get, "me", token, null, ct);

    public async Task<Guid> SubscriptionId(string token, CancellationToken ct) =>
        (await Send<SubscriptionReply>("subscription", HttpMethod.Get, "subscription", token, null, ct)).Id;

    /// <summary>
    /// Servers and Profile send no bearer token; the subscription id in the path is all the service
    /// gets. The :D format writes the Guid as hyphenated hex digits without braces.
    /// </summary>
    public Task<VpnServer[]> Servers(Guid subscription, CancellationToken ct) =>
        Send<VpnServer[]>("servers", HttpMethod.Get, $"subscriptions/{subscription:D}/servers", null, null, ct);

    /// <summary>
    /// Asking for byte[] makes Send return the body as it is instead of parsing JSON.
    /// </summary>
    public Task<byte[]> Profile(Guid subscription, Guid server, CancellationToken ct) =>
        Send<byte[]>("profile", HttpMethod.Get, $"subscriptions/{subscription:D}/servers/{server:D}/profile", null, null, ct);

    public void EndSession()
    {
        // The source is replaced before the old one is cancelled, so a request that starts during
        // this call links to the new source and is not cancelled. Requests linked to the old token
        // fail in Send as cancelled, not as timed out.
        var ended = sessionRequests;
        sessionRequests = new();
        ended.Cancel();
        ended.Dispose();
    }

    public void Dispose()
    {
        sessionRequests.Cancel();
        http.Dispose();
    }

    /// <summary>
    /// Every public call goes through here: it builds the request, links the caller's token with
    /// the session token, and either returns the parsed body or emits one trace outcome and throws.
    /// </summary>
    private async Task<T> Send<T>(string operation, HttpMethod method, string path, string? token, object? body,
        CancellationToken ct)
    {
        var trace = new AccountRequestTrace(operation, observe);
        using var request = new HttpRequestMessage(method, path);
        request.Options.Set(AccountRequestTrace.RequestKey, trace);
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        // Cancelling either the caller's token or the session token cancels this request; the
        // HttpClient Timeout is separate and leaves linked uncancelled.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, sessionRequests.Token);
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the status is checked, and
            // the trace moves to the response stage, before any of the body is read.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token);
            // Stage records how far the request got, so the trace line of a later failure shows
            // whether it came before the response, on the status, or while reading the body.
            trace.Stage = "response";
            trace.Status = (int)response.StatusCode;
            // Problem reads the error body, and the AccountProblem it builds is caught below and
            // traced as http_error.
            if (!response.IsSuccessStatusCode) throw await Problem(response, linked.Token);
            trace.Stage = "body";
            // A body that reads as null, such as the JSON literal null, becomes a JsonException
            // and so an invalid_response problem.
            var result = typeof(T) == typeof(byte[])
                ? (T)(object)await response.Content.ReadAsByteArrayAsync(linked.Token)
                : await response.Content.ReadFromJsonAsync<T>(Json, linked.Token) ?? throw new JsonException();
            trace.Emit("ok");
            return result;
        }
        catch (AccountProblem problem)
        {
            trace.Emit("http_error", problem);
            throw;
        }
        catch (OperationCanceledException error) when (!linked.IsCancellationRequested)
        {
            trace.Emit("timeout", error);
            throw new TimeoutException("Сервис аккаунта не ответил вовремя.", error);
        }
        catch (OperationCanceledException error)
        {
            trace.Emit("cancelled", error);
            throw;
        }
        catch (HttpRequestException error)
        {
            // A failed TLS handshake, including a certificate that the handler's callback rejects,
            // arrives with an AuthenticationException inside and is traced as network_tls. Both
            // network kinds are rethrown unchanged.
            trace.Emit(error.InnerException is System.Security.Authentication.AuthenticationException ? "network_tls" : "network", error);
            throw;
        }
        catch (Exception error) when (error is JsonException or NotSupportedException)
        {
            trace.Emit("invalid_response", error);
            // The problem keeps the HTTP status of the response whose body could not be read.
            throw new AccountProblem("Сервис аккаунта вернул неверный ответ.", "invalid_response", trace.Status ?? 0);
        }
    }

    /// <summary>
    /// The service names the failure as {"error": code}; without a body, 401 still means that the
    /// session ended. Retry-After gives the time from which a retry is worth it.
    /// </summary>
    private static async Task<AccountProblem> Problem(HttpResponseMessage response, CancellationToken ct)
    {
        var status = (int)response.StatusCode;
        string? code = null;
        // A body that is empty, not JSON or without an error field leaves code null. Only JSON
        // read faults are swallowed here.
        try { code = (await response.Content.ReadFromJsonAsync<ErrorReply>(Json, ct))?.Error; }
        catch (Exception error) when (error is JsonException or NotSupportedException) { }
        // Without a code, 401 becomes account_unauthorized and any other status an empty code. For
        // example, 503 with no body gives "" and falls through to the retry or the generic
        // message.
        code ??= response.StatusCode == HttpStatusCode.Unauthorized ? "account_unauthorized" : "";
        var retry = response.Headers.RetryAfter;
        // Retry-After carries either a date or a delay. A delay is added to the current UTC time,
        // so a delay of 120 seconds gives a moment two minutes from now, shown in local time in
        // the message.
        DateTimeOffset? retryAt = retry?.Date ?? (retry?.Delta is { } delay ? DateTimeOffset.UtcNow + delay : null);
        // A known code chooses its message even when Retry-After is present. The retry time shapes
        // the message only for unknown codes, but the problem keeps it in every case.
        var message = code switch
        {
            "account_unauthorized" => "Сессия завершена. Войдите заново.",
            "identity_invalid" => "Проверьте адрес электронной почты или Telegram ID.",
            "code_invalid" => "Неверный или устаревший код. Запросите новый код.",
            "amount_invalid" => "Введите положительную сумму в рублях.",
            "catalog_unconfirmed" => "Не удалось подтвердить список серверов подписки.",
            "subscription_unavailable" => "Подписка недоступна.",
            "server_not_found" => "Сервер не найден в подписке.",
            "issuer_revoked" => "Ключ сервера отозван.",
            _ when retryAt is { } at => $"Сервис аккаунта занят. Повторите после {at.ToLocalTime():HH:mm}.",
            _ => $"Сервис аккаунта ответил ошибкой {status}.",
        };
        return new AccountProblem(message, code, status, retryAt);
    }

    /// <summary>
    /// These records only read replies; with the Web options their properties match the camelCase
    /// JSON names registration, token, account, url, id and error.
    /// </summary>
    private sealed record CodeReply(bool Registration);

    private sealed record LoginReply(string Token, AccountInfo Account);

    private sealed record PaymentReply(string Url);

    private sealed record SubscriptionReply(Guid Id);

    private sealed record ErrorReply(string? Error);
}
