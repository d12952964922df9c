/*
 * Tracks one account request and reports it as a single AccountDiagnostic line to an observer
 * callback. Each trace takes an id from a process-wide counter and a start timestamp, and callers
 * update Stage, Transport and Status as the request proceeds. CheckCertificate has the shape of a
 * server certificate validation callback: it finds the trace through the request's Options under
 * RequestKey and stores a snapshot of the check. Emit then builds the record from the elapsed
 * time, the exception chain and, for a "network_tls" result only, that snapshot, and passes it to
 * the observer while swallowing any exception.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;

namespace Aldemex.Windows;

/// <summary>One line of the client's account diagnostics: which stage of an account request was the last
/// one reached, the result, how long it took, and the error details that explain a failure.</summary>
internal sealed record AccountDiagnostic(
    int RequestId,
    string Operation,
    string Stage,
    string Result,
    long ElapsedMs)
{
    /// <summary>
    /// Computed once when the type is initialized and shared by every record.
    /// </summary>
    private static readonly int? CurrentClientRevision = ReadClientRevision();

    private static readonly int? CurrentWindowsBuild =
        OperatingSystem.IsWindows() ? Environment.OSVersion.Version.Build : null;

    /// <summary>This client process's own revision, from its <see cref="AssemblyFileVersionAttribute"/>.</summary>
    public int? ClientRevision => CurrentClientRevision;

    public int? WindowsBuild => CurrentWindowsBuild;

    public int? Status { get; init; }

    /// <summary><c>registered</c>, <c>none</c>, or <c>unknown</c>.</summary>
    public string? Transport { get; init; }

    /// <summary>The outer exception's <c>HResult</c>, <c>null</c> if this is not an exception-path row.</summary>
    public int? Hresult { get; init; }

    /// <summary>The base exception's <c>HResult</c>, if an inner exception is present.</summary>
    public int? InnerHresult { get; init; }

    /// <summary>The native Win32 error code of the innermost <see cref="System.ComponentModel.Win32Exception"/>
    /// in the exception chain, kept separately from <see cref="Hresult"/>.</summary>
    public int? NativeError { get; init; }

    /// <summary><see cref="SslPolicyErrors"/> flags, only on a <c>network_tls</c> row that reached the
    /// certificate check.</summary>
    public int? TlsPolicyErrors { get; init; }

    /// <summary>The OR of all chain statuses, set together with <see cref="TlsPolicyErrors"/>.</summary>
    public long? ChainStatus { get; init; }

    /// <summary>UTC Unix seconds; absent if the certificate's own dates could not be read.</summary>
    public long? CertNotBeforeUtc { get; init; }
    public long? CertNotAfterUtc { get; init; }

    private static int? ReadClientRevision() =>
        Version.TryParse(typeof(AccountDiagnostic).Assembly
            .GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version, out var version) && version.Revision >= 0
            ? version.Revision : null;
}

/// <summary>Collects, for one account request, the last stage reached and the outcome it finally stops on,
/// and emits one <see cref="AccountDiagnostic"/> line.</summary>
internal sealed class AccountRequestTrace
{
    /// <summary>
    /// The trace is stored in each HttpRequestMessage's Options under this key so the static
    /// certificate check can find it.
    /// </summary>
    internal static readonly HttpRequestOptionsKey<AccountRequestTrace> RequestKey = new("Aldemex.AccountTrace");

    /// <summary>
    /// Shared by all traces; Interlocked.Increment makes the first id 1 and keeps ids distinct
    /// across threads, wrapping to negative past int.MaxValue.
    /// </summary>
    private static int nextId;

    private readonly int id;
    private readonly string operation;
    private readonly long start;
    private readonly Action<AccountDiagnostic> observe;

    /// <summary>The readable result of the last certificate check for this request, written and read
    /// through <see cref="Volatile"/>.</summary>
    private CertificateCheck? certificate;

    public AccountRequestTrace(string operation, Action<AccountDiagnostic> observe)
    {
        this.operation = operation;
        this.observe = observe;
        id = Interlocked.Increment(ref nextId);
        // Elapsed time is measured from construction, not from when the request is sent.
        start = Stopwatch.GetTimestamp();
    }

    /// <summary>The last stage reached; starts at <c>"connect"</c>.</summary>
    public string Stage { get; set; } = "connect";

    /// <summary><c>"registered"</c>, <c>"none"</c>, or <c>"unknown"</c>.</summary>
    public string? Transport { get; set; }

    /// <summary>The HTTP status code, once known.</summary>
    public int? Status { get; set; }

    /// <summary>Whether a certificate check has been recorded for this request.</summary>
    internal bool SawCertificateCheck => Volatile.Read(in certificate) is not null;

    /// <summary>Clears any recorded certificate check, so the next check is a fresh reading.</summary>
    internal void ClearProbeCertificate() => Volatile.Write(ref certificate, null);

    /// <summary>Records the presented certificate's policy errors, chain status and validity dates on the
    /// request's trace, if it has one, and accepts the certificate only when there are no policy errors.</summary>
    internal static bool CheckCertificate(
        HttpRequestMessage request,
        X509Certificate2? cert,
        X509Chain? chain,
        SslPolicyErrors errors)
    {
        // A request without a trace is still validated; only the recording is skipped.
        if (request.Options.TryGetValue(RequestKey, out var trace))
        {
            long? chainStatus = null;
            long? notBefore = null;
            long? notAfter = null;
            // One try covers both reads, so a CryptographicException while reading the chain also
            // leaves the dates absent.
            try
            {
                if (chain is not null)
                {
                    long combined = 0;
                    // Each status flag is ORed in through uint so the combined value stays
                    // non-negative, e.g. NotTimeValid (1) and UntrustedRoot (32) give 33; an empty
                    // status list gives 0, unlike a missing chain, which gives null.
                    foreach (var status in chain.ChainStatus) combined |= (uint)status.Status;
                    chainStatus = combined;
                }
                if (cert is not null)
                {
                    // NotBefore and NotAfter are local-time DateTime values, and the
                    // DateTimeOffset built from them carries the local offset, so the Unix seconds
                    // are UTC.
                    notBefore = new DateTimeOffset(cert.NotBefore).ToUnixTimeSeconds();
                    notAfter = new DateTimeOffset(cert.NotAfter).ToUnixTimeSeconds();
                }
            }
            catch (CryptographicException)
            {
                // Values that could not be read stay absent.
            }

            // Replaces any earlier snapshot; publishing one finished record through Volatile lets
            // Emit read all four values together from another thread.
            Volatile.Write(ref trace.certificate, new CertificateCheck(
                (int)errors, chainStatus, notBefore, notAfter));
        }

        // The verdict depends only on the policy errors, whether or not a trace was found.
        return errors == SslPolicyErrors.None;
    }

    /// <summary>
    /// Each call emits one line with the Stage, Status and Transport current at that moment.
    /// </summary>
    internal void Emit(string result, Exception? failure = null)
    {
        try
        {
            // The cast truncates to whole milliseconds.
            var entry = new AccountDiagnostic(id, operation, Stage, result,
                (long)Stopwatch.GetElapsedTime(start).TotalMilliseconds)
            {
                Status = Status,
                Transport = Transport
            };
            if (failure is not null)
            {
                int? nativeError = null;
                // The loop walks the whole chain and keeps the last match, so the innermost
                // Win32Exception wins.
                for (Exception? exception = failure; exception is not null; exception = exception.InnerException)
                {
                    if (exception is System.ComponentModel.Win32Exception win32)
                        nativeError = win32.NativeErrorCode;
                }

                entry = entry with 
                {
                    Hresult = failure.HResult,
                    InnerHresult = failure.InnerException is null ? null : failure.GetBaseException().HResult,
                    NativeError = nativeError
                };
            }
            var certificateCheck = Volatile.Read(in certificate);
            // Certificate fields are attached only to "network_tls" rows; other results leave them
            // null even when a check was recorded.
            if (result == "network_tls" && certificateCheck is not null)
            {
                entry = entry with
                {
                    TlsPolicyErrors = certificateCheck.Errors,
                    ChainStatus = certificateCheck.ChainStatus,
                    CertNotBeforeUtc = certificateCheck.NotBefore,
                    CertNotAfterUtc = certificateCheck.NotAfter
                };
            }
            // An exception thrown by the observer itself is also caught below.
            observe(entry);
        }
        catch (Exception)
        {
            // Diagnostics must never change the outcome it reports on.
        }
    }

    /// <summary>
    /// Holding the four values in one immutable record lets them be swapped in a single reference
    /// write.
    /// </summary>
    private sealed record CertificateCheck(
        int Errors,
        long? ChainStatus,
        long? NotBefore,
        long? NotAfter);
}
