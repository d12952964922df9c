/*
 * Runs the core executable as a child process and talks to it over redirected standard streams.
 * Call writes one JSON request line tagged with a fresh id, and ReadAsync, started by Start, reads
 * reply lines, hands each to its waiting call through the pending table and raises StateReceived
 * for any line carrying state. The writer semaphore serializes writes so request lines do not
 * interleave. When output ends, waiting calls fail with the bridge code, and Closed reports a
 * reason unless StopAsync began the shutdown. CoreIssue carries a core error code and maps it to a
 * user message.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Aldemex.Windows;

// Одна строка = один JSON-объект.
internal sealed record Reply(
    long Id, bool Ok, string? Event, string? Error,
    CoreState? State, ProfileInfo? Preview, string[]? Lines,
    string? Path, byte[]? Payload);

// Ошибки, возвращаемые ядром. Сообщения на русском языке задаёт только интерфейс.
internal sealed class CoreIssue(string code) : Exception(code)
{
    /// <summary>
    /// Message holds the raw code passed to the constructor, and any code not listed falls through
    /// to the generic message at the end, so Text never returns null.
    /// </summary>
    public string Text => Message switch
    {
        "limit" => "Сервер ограничил число подключений. Отключите лишние сеансы VPN или повторите позже.",
        "auto_retry" or "no_candidate" => "Нет доступных серверов для автовыбора",
        "network_changed" => "Сеть изменилась. Повторите подключение.",
        "no_network" => "Нет подключения к сети.",
        "rejected_profile" => "Сервис повторно выдал отклонённый ключ. Проверьте подписку.",
        "missing_profile" => "На этом устройстве нет сохранённого профиля.",
        "invalid_profile" => "Не удалось проверить профиль. Проверьте файл, DNS и адрес подключения.",
        "missing_pem" => "Выберите сертификат выхода в формате PEM.",
        "missing_endpoint" => "Укажите IP-адрес и порт подключения.",
        "storage" => "Не удалось открыть защищённое хранилище профиля.",
        "busy" => "Операция уже выполняется. Дождитесь её завершения.",
        "consent" => "Сначала прочитайте информацию о конфиденциальности VPN.",
        // Серверы подписки, выдачи ключа и аккаунта.
        "enroll_limit" => "Сервер достиг лимита выдачи ключей. Вы можете импортировать готовый профиль.",
        "enroll_rate" => "Сервер временно ограничил запросы. Попробуйте немного позже.",
        "enroll_unavailable" => "Сервер выдачи ключей недоступен. Проверьте сеть и повторите запрос.",
        "denied" or "admission" => "Сервер отклонил подключение. Проверьте профиль.",
        "certificate" or "ech" => "Проверка защищённого соединения не пройдена. Проверьте профиль.",
        "journal" => "Не удалось прочитать или сохранить журнал.",
        "connection" or "network" or "device" => "Не удалось установить соединение. Проверьте сеть и журнал диагностики.",
        "protect" => "Не удалось применить правила защиты трафика Windows. Проверьте журнал диагностики.",
        // Кодам драйвера вынесены отдельные формулировки, потому что проблема связана с файлами установки, а не с сетью.
        "driver" => "Не удалось загрузить драйвер Wintun. Распакуйте ZIP целиком и проверьте, что выбрана сборка для вашего процессора.",
        "administrator" => "Для настройки VPN Windows запрашивает права администратора.",
        "adapter" or "routes" or "configuration" => "Windows не удалось настроить VPN-адаптер или маршруты. Откройте журнал диагностики.",
        "dns" => "Проверьте DNS-серверы в профиле и подключение к сети.",
        "reset" or "unreachable" or "timeout" or "refused" => "VPN-сервер недоступен. Проверьте подключение к сети.",
        "socket_denied" => "Windows запретила сетевое подключение.",
        "socket_resources" => "Windows не хватило сетевых ресурсов для подключения.",
        "socket_option" or "address_unavailable" => "Windows не смогла открыть соединение на выбранном сетевом интерфейсе.",
        "quic_reset" or "quic_version" or "quic_transport" => "Не удалось установить соединение по QUIC.",
        "http_response" => "VPN-сервер вернул ошибку HTTP.",
        "tls_alert" => "Не удалось согласовать защищённое соединение.",
        "policy" => "Параметры подключения отклонены. Проверьте профиль.",
        "bridge" => "Нет связи с ядром VPN. Распакуйте ZIP целиком и снова запустите приложение.",
        "cancelled" => "Операция отменена.",
        _ => "Не удалось выполнить операцию. Проверьте журнал диагностики.",
    };
}

// Управляет AldemexCore.exe.
// JSON-строки запросов, JSON-ответы и события ядра.
internal sealed class CoreBridge
{
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively. Null members
    /// are left out, so a request line only carries the arguments a caller passed, and byte arrays
    /// travel as base64 strings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// Set by Start and cleared by StopAsync. Call refuses to write while it is null.
    /// </summary>
    private Process? process;
    /// <summary>
    /// Incremented before use, so the first request id is 1, and ReadAsync treats id 0 or below as
    /// an event only.
    /// </summary>
    private long nextId;
    /// <summary>
    /// Maps each in-flight request id to the waiter that ReadAsync completes. Call removes its own
    /// entry in finally whatever the outcome.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<Reply>> pending = new();
    /// <summary>
    /// Lets one writer in at a time, so two requests, or a request and StopAsync or the reader
    /// closing input, cannot interleave on standard input.
    /// </summary>
    private readonly SemaphoreSlim writer = new(1);
    // Не больше 32 одновременных записей диагностики; лишние отбрасываются.
    private readonly SemaphoreSlim diagnosticSlots = new(32, 32);
    /// <summary>
    /// Set by StopAsync. It suppresses state events and the Closed notification and makes new calls
    /// fail.
    /// </summary>
    private volatile bool stopping;
    /// <summary>
    /// Set by ReadAsync when output ends, so later calls fail instead of waiting for a reply that
    /// cannot come.
    /// </summary>
    private volatile bool ended;

    // Вызывается из читающего потока.
    public event Action<CoreState>? StateReceived;

    /// <summary>
    /// Raised from the reading task after the core's output ends without StopAsync, carrying
    /// storage, busy, administrator or bridge.
    /// </summary>
    public event Action<string>? Closed;

    // UTF-8 без BOM, чтобы кодовая страница консоли Windows не искажала PEM и
    // URL с кириллицей.
    public void Start()
    {
        // Output decoding throws on malformed bytes, and ReadAsync catches the resulting
        // DecoderFallbackException as the end of the core.
        var info = new ProcessStartInfo
        {
            FileName = Path.Combine(AppContext.BaseDirectory, "AldemexCore.exe"),
            WorkingDirectory = AppContext.BaseDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new System.Text.UTF8Encoding(false),
            StandardOutputEncoding = new System.Text.UTF8Encoding(false, true),
        };
        try
        {
            // A Win32Exception from launching is reported with the same bridge code as a null
            // Process.
            process = Process.Start(info) ?? throw new CoreIssue("bridge");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            throw new CoreIssue("bridge");
        }
        // The reader is not awaited: it handles its own exceptions and signals its end through
        // Closed.
        _ = ReadAsync(process);
    }

    public async Task<Reply> Call(
        string cmd,
        string? path = null, string? pem = null, string? endpoint = null,
        string? dns = null,
        string? owner = null,
        string? server = null,
        byte[]? payload = null,
        CancellationToken ct = default,
        string? httpRequestKey = null)
    {
        // Fails before registering a waiter when no process runs or shutdown has begun.
        if (process is not { } p || stopping || ended || p.HasExited)
            throw new CoreIssue("bridge");
        var id = Interlocked.Increment(ref nextId);
        // Continuations run asynchronously, so a caller resuming after TrySetResult does not run
        // on, and stall, the reading loop.
        var waiter = new TaskCompletionSource<Reply>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before the line is written, so a reply that arrives at once
        // still finds it.
        pending[id] = waiter;
        try
        {
            // Cancellation while queued for the writer throws before anything is sent, and the
            // outer finally still removes the pending entry.
            await writer.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Повторная проверка: ядро могло завершиться, пока запрос ждал очереди записи.
                if (stopping || ended || p.HasExited) throw new CoreIssue("bridge");
                ct.ThrowIfCancellationRequested();
                var line = JsonSerializer.Serialize(
                    new { id, cmd, path, pem, endpoint, dns, owner, server, payload }, Json);
                await p.StandardInput.WriteLineAsync(line).ConfigureAwait(false);
                await p.StandardInput.FlushAsync().ConfigureAwait(false);
            }
            catch (IOException) { throw new CoreIssue("bridge"); }
            finally { writer.Release(); }
            Reply reply;
            try
            {
                // Waiting can be cancelled. If the core answers later, the entry is already gone
                // and ReadAsync drops that reply.
                reply = await waiter.Task.WaitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (httpRequestKey is not null && ct.IsCancellationRequested)
            {
                // HTTP-запрос отменяется и в ядре.
                _ = CancelHttp(httpRequestKey);
                throw;
            }
            // A failed reply becomes a CoreIssue with the core's error code, or bridge when the
            // reply names none, so callers get a message through Text.
            if (!reply.Ok) throw new CoreIssue(reply.Error ?? "bridge");
            return reply;
        }
        finally { pending.TryRemove(id, out _); }
    }

    /// <summary>
    /// Sends the cancel request without a token and swallows bridge and I/O failures, because
    /// nothing awaits this task after the caller has already seen the cancellation.
    /// </summary>
    private async Task CancelHttp(string key)
    {
        try
        {
            await Call(
                "accountHttpCancel",
                payload: JsonSerializer.SerializeToUtf8Bytes(key, Json)).ConfigureAwait(false);
        }
        catch (Exception e) when (
            e is CoreIssue || e is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }
    }

    /// <summary>
    /// Wait(0) never blocks: it takes a slot only when one is free, and otherwise the entry is
    /// dropped and the method returns at once.
    /// </summary>
    public void LogAccountDiagnostic(AccountDiagnostic diagnostic)
    {
        if (diagnosticSlots.Wait(0)) _ = WriteAccountDiagnostic(diagnostic);
    }

    private async Task WriteAccountDiagnostic(AccountDiagnostic diagnostic)
    {
        try
        {
            await Call(
                "accountDiagnostic",
                payload: JsonSerializer.SerializeToUtf8Bytes(diagnostic, Json)).ConfigureAwait(false);
        }
        catch (Exception e) when (
            e is CoreIssue || e is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Недоступная диагностика не блокирует работу аккаунта.
        }
        finally
        {
            // The slot taken in LogAccountDiagnostic is returned here on success and on failure
            // alike.
            diagnosticSlots.Release();
        }
    }

    private async Task ReadAsync(Process child)
    {
        // The first stderr line is requested up front so it can be read after stdout ends. Only
        // that line is used as the exit reason.
        var errorLine = child.StandardError.ReadLineAsync();
        try
        {
            while (await child.StandardOutput.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                // A line that is not valid JSON, or is JSON null, ends the loop through the catch
                // below, which shuts the bridge down just like end of output.
                var reply = JsonSerializer.Deserialize<Reply>(line, Json)
                    ?? throw new JsonException();
                // A line may carry both state and an id. The state is raised first, then the reply
                // goes to its waiter.
                if (!stopping && reply.State is not null)
                    StateReceived?.Invoke(reply.State);
                // Lines with id 0 or below are events only. Ids with no waiter, such as replies to
                // cancelled calls, are ignored.
                if (reply.Id > 0 && pending.TryGetValue(reply.Id, out var waiter))
                    waiter.TrySetResult(reply);
            }
        }
        catch (Exception e) when (e is IOException or JsonException or DecoderFallbackException
                                   or ObjectDisposedException) { }
        finally
        {
            // Set before waiters are failed, so Call's second check rejects any request that
            // reaches the writer after this point.
            ended = true;
            // Closing input sends the core end of input, the same signal StopAsync uses, and takes
            // the writer lock as StopAsync does, so a line being written fails as bridge.
            await writer.WaitAsync().ConfigureAwait(false);
            try { child.StandardInput.Close(); }
            catch (Exception e) when (e is IOException or InvalidOperationException) { }
            finally { writer.Release(); }
            // Every request still waiting fails with the bridge code instead of hanging.
            foreach (var waiter in pending.Values)
                waiter.TrySetException(new CoreIssue("bridge"));
            if (!stopping)
            {
                // EOF может опережать содержимое stderr. Короткого ожидания
                // достаточно, и зависший дочерний процесс не задерживает
                // интерфейс.
                string? reason = null;
                try
                {
                    // If the core leaves nothing on stderr within the wait, reason stays null and
                    // maps to bridge.
                    reason = await errorLine.WaitAsync(TimeSpan.FromMilliseconds(500)).ConfigureAwait(false);
                }
                catch (Exception e) when (e is TimeoutException or IOException or ObjectDisposedException) { }
                // Only these three codes pass through as read, and any other stderr text becomes
                // bridge. So a first stderr line of storage yields storage, while any other text
                // yields bridge.
                Closed?.Invoke(reason is "storage" or "busy" or "administrator" ? reason : "bridge");
            }
        }
    }

    public async Task StopAsync()
    {
        // Set before taking the writer lock, so concurrent calls stop at their checks and the
        // reader raises neither Closed nor state events during shutdown.
        stopping = true;
        if (process is not { } p) return;
        // Taking the writer lock lets a request line already being written finish before input is
        // closed.
        await writer.WaitAsync();
        try { p.StandardInput.Close(); }                // ядро завершается по признаку конца ввода
        catch (Exception e) when (e is IOException or InvalidOperationException) { }
        finally { writer.Release(); }
        // After the core exits, the reader reaches end of output and fails any waiters; stopping
        // keeps that from raising Closed.
        await p.WaitForExitAsync();
        p.Dispose();
        process = null;
    }
}
