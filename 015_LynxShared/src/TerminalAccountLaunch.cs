/*
 * Hands an account and trading context to the terminal over a named pipe that is unique per
 * instance and limited to the current user, then waits for the terminal to confirm. One of two
 * exchanges runs on the single connection. TransferAsync sends the context and reads one
 * acknowledgement. CheckPersonalAndSelectAsync requests a personal check, lets the caller choose,
 * confirms the choice and reads the acknowledgement. Each message is one line: a JSON object or
 * the bare words "authenticated" or "denied". One 90-second timer disposes the pipe when it
 * expires, so pending waits and reads fail and are reported as timeouts.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Lynx.AccountTransfer;

namespace Lynx.Shared;

public sealed class TerminalAccountLaunch : IDisposable
{
    public string PipeName { get; } = "Lynx.Account." + Guid.NewGuid().ToString("N");
    private readonly NamedPipeServerStream pipe;
    private readonly Action<string, string>? trace;
    /// <summary>
    /// The timer starts counting when the instance is created. The 90 seconds therefore cover the
    /// whole exchange, not each call separately.
    /// </summary>
    private readonly CancellationTokenSource timeout = new(TimeSpan.FromSeconds(90));

    public TerminalAccountLaunch(Action<string, string>? trace = null)
    {
        this.trace = trace;
        // Allows one server instance and only clients of the same user. Asynchronous lets the
        // connection wait be cancelled.
        pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
    }

    public async Task TransferAsync(LauncherAccountHandoff context, long? selectionRevision = default)
    {
        // Disposing the pipe on timeout is what ends line reads, which get no token. The
        // registration is removed when the method returns.
        using var deadline = timeout.Token.Register(pipe.Dispose);
        try
        {
            await pipe.WaitForConnectionAsync(timeout.Token);
            using var writer = new HandoffWriter(pipe);
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, true);
            if (selectionRevision.HasValue)
            {
                // IncludeFields makes the context's fields serialise. To add selectionRevision,
                // the object is copied into a dictionary of its JSON elements, which serialise
                // back unchanged, plus the new key. For example, revision 7 adds
                // "selectionRevision":7 to the same line.
                var element = JsonSerializer.SerializeToElement(context, new JsonSerializerOptions { IncludeFields = true });
                var properties = element.EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value);
                properties["selectionRevision"] = selectionRevision.Value;
                await writer.WriteLineAsync(JsonSerializer.Serialize(properties));
            }
            else await writer.WriteLineAsync(JsonSerializer.SerializeToElement(context, new JsonSerializerOptions { IncludeFields = true }).GetRawText());
            // Transport failures and the timeout become the single InvalidOperationException
            // below. A rejection from validation or from ReadReplyAsync passes through with its
            // own message.
            ValidateAcknowledgement(await ReadReplyAsync(reader, "context_ack"), context, selectionRevision);
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException)
        { throw new InvalidOperationException("Tick завершил запуск Terminal до подтверждения входа. Проверьте, что Terminal открыт и restartAuth доступен.", exception); }
    }
    public static void ValidateAcknowledgement(string? reply, LauncherAccountHandoff requested, long? selectionRevision = null)
    {
        // Without a revision and outside PROFIT_DAYS, the terminal must answer with the bare word.
        // Every other case needs a JSON reply.
        if (selectionRevision is null && requested.tradingContext != "PROFIT_DAYS") { if (reply != "authenticated") throw new InvalidOperationException("Терминал не подтвердил вход. Проверьте доступ к аккаунту в Lynx."); return; }
        try
        {
            // The bare word "authenticated" and a null reply both fail to parse here, so they are
            // rejected whenever JSON is required. A null requested attemptId must come back as an
            // empty string. The revision is compared only when one was requested. A missing
            // property, a non-string value or invalid JSON all reach the final throw.
            using var document = JsonDocument.Parse(reply ?? "");
            var response = document.RootElement;
            if (response.GetProperty("status").GetString() == "authenticated"
                && response.GetProperty("tradingContext").GetString() == requested.tradingContext
                && response.GetProperty("contractId").GetString() == requested.contractId
                && response.GetProperty("attemptId").GetString() == (requested.attemptId ?? "")
                && (selectionRevision is null || response.GetProperty("selectionRevision").GetInt64() == selectionRevision.Value))
                return;
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException) { }
        throw new InvalidOperationException("Терминал не подтвердил выбранный торговый контекст и его версию. Запуск в другом режиме не считается успешным.");
    }

    public async Task<TradingContextSelection> CheckPersonalAndSelectAsync(LauncherAccountHandoff context, long revision,
        Func<string, Task<TradingContextSelection>> select)
    {
        using var deadline = timeout.Token.Register(pipe.Dispose);
        // stage records how far the exchange got. It is used only in the trace and in error
        // messages.
        var stage = "personal_check_connect";
        try
        {
            await pipe.WaitForConnectionAsync(timeout.Token);
            using var writer = new HandoffWriter(pipe); using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, true);
            var element = JsonSerializer.SerializeToElement(context, new JsonSerializerOptions { IncludeFields = true });
            var request = element.EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value);
            // Uses the same dictionary copy as TransferAsync, plus a purpose marker that asks the
            // terminal for a personal check instead of a plain login.
            request["selectionRevision"] = revision; request["handoffPurpose"] = "PERSONAL_CHECK";
            await writer.WriteLineAsync(JsonSerializer.Serialize(request));
            try
            {
                stage = "personal_check_reply";
                using var response = JsonDocument.Parse(await ReadReplyAsync(reader, stage)); var root = response.RootElement;
                if (AccountService.Text(root, "status", "") != "personal_check_ready") throw new InvalidOperationException("Personal Check недоступен: " + TradingContextSelection.Explain(AccountService.Text(root, "reason", "PERSONAL_STATE_UNKNOWN")));
                if (root.GetProperty("selectionRevision").GetInt64() != revision) throw new InvalidOperationException("Personal Check относится к другой версии выбора.");
                var checkId = root.GetProperty("personalCheckId").GetString();
                // The check id must be non-blank and start with "tcp_". Anything else is refused
                // before the caller's select runs.
                if (string.IsNullOrWhiteSpace(checkId) || !checkId.StartsWith("tcp_", StringComparison.Ordinal)) throw new InvalidOperationException("Terminal не выдал personalCheckId. Прежний выбор сохраняется.");
                stage = "selection_put_get";
                // select receives the check id and returns the caller's choice. A choice that is
                // not Ready stops the exchange with its own description.
                var selected = await select(checkId); if (!selected.Ready) throw new InvalidOperationException(selected.Description);
                await writer.WriteLineAsync(JsonSerializer.Serialize(new { status = "selection_confirmed", tradingContext = selected.ContextType, contractId = selected.ContractId, attemptId = selected.AttemptId, selectionRevision = selected.SelectionRevision }));
                // The acknowledgement is checked against what was selected, not the original
                // context, including selected.SelectionRevision.
                var expected = new LauncherAccountHandoff { tradingContext = selected.ContextType, contractId = selected.ContractId, attemptId = selected.AttemptId };
                stage = "selection_ack";
                ValidateAcknowledgement(await ReadReplyAsync(reader, stage), expected, selected.SelectionRevision);
                return selected;
            }
            catch { try { await writer.WriteLineAsync("{\"status\":\"selection_failed\"}"); } catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException) { } throw; }
        }
        catch (Exception exception)
        {
            // Only the stage and the exception type name are traced, never message text or reply
            // content.
            Trace("handoff_failure", "stage=" + stage + " exception=" + exception.GetType().Name);
            if (exception is JsonException or KeyNotFoundException or InvalidDataException) throw new InvalidOperationException($"Terminal: некорректный ответ проверки ({stage}, {exception.GetType().Name}). Выбор не подтверждён.", exception);
            // A timeout and a broken connection both surface as IO or disposal errors.
            // IsCancellationRequested tells them apart for the message.
            if (exception is IOException or ObjectDisposedException or OperationCanceledException) throw new InvalidOperationException($"Terminal: {(timeout.IsCancellationRequested ? "истекло время ожидания" : "соединение прервано")} ({stage}). Выбор не подтверждён.", exception);
            throw;
        }
    }

    private void Trace(string name, string detail)
    {
        // Exceptions from the trace callback are swallowed so tracing cannot break the handoff.
        try { trace?.Invoke(name, detail); } catch { }
    }

    /// <summary>
    /// Terminal values reach traces only if they are 1 to 96 letters, digits or underscores.
    /// "PERSONAL_STATE_UNKNOWN" passes, while an empty value or "a b" becomes "UNKNOWN".
    /// </summary>
    private static string Code(string value) => Regex.IsMatch(value, "^[A-Za-z0-9_]{1,96}$") ? value : "UNKNOWN";

    private async Task<string> ReadReplyAsync(StreamReader reader, string stage)
    {
        var reply = await LauncherAccountHandoff.ReadLineAsync(reader);
        // The bare-word replies are handled before JSON parsing: "denied" always throws, and
        // "authenticated" is returned as is.
        if (reply is "denied" or "authenticated") { Trace("handoff_reply", "stage=" + stage + " status=" + reply); if (reply == "denied") throw new InvalidOperationException("Terminal отклонил авторизацию (denied). Торговый контекст не подтверждён."); return reply; }
        using var document = JsonDocument.Parse(reply); var response = document.RootElement;
        // The revision is traced as the integer, or as "missing" when it is absent or not an
        // integer.
        var revision = response.ValueKind == JsonValueKind.Object && response.TryGetProperty("selectionRevision", out var revisionElement) && revisionElement.TryGetInt64(out var revisionValue)
            ? revisionValue.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "missing";
        Trace("handoff_reply", $"stage={stage} status={Code(AccountService.Text(response, "status", ""))} reason={Code(AccountService.Text(response, "reason", ""))} " +
                              $"revision={revision} terminalStage={Code(AccountService.Text(response, "stage", ""))}");
        if (AccountService.Text(response, "status", "") == "personal_check_blocked") throw new InvalidOperationException("Personal Check недоступен: " + TradingContextSelection.Explain(AccountService.Text(response, "reason", "PERSONAL_STATE_UNKNOWN")));
        // Only an explicit JSON false blocks here. When either flag is absent or holds another
        // value, the reply goes on to the caller's checks.
        if (response.ValueKind == JsonValueKind.Object && ((response.TryGetProperty("accountAuthenticated", out var accountAllowed) && accountAllowed.ValueKind == JsonValueKind.False) || (response.TryGetProperty("terminalAccessAllowed", out var access) && access.ValueKind == JsonValueKind.False))) throw new InvalidOperationException("Terminal не подтвердил авторизацию или доступ. " + TradingContextSelection.Explain(AccountService.Text(response, "reason", "TERMINAL_ACCESS_DENIED")));
        // The raw text is returned, and the caller parses it again.
        return reply;
    }

    public void Dispose()
    { timeout.Cancel(); pipe.Dispose(); timeout.Dispose(); }

    private sealed class HandoffWriter : StreamWriter
    {
        /// <summary>
        /// Writes without a BOM and leaves the pipe open after the writer closes. AutoFlush sends
        /// each line at once; otherwise the terminal could wait for a line still sitting in the
        /// buffer.
        /// </summary>
        public HandoffWriter(Stream stream) : base(stream, new UTF8Encoding(false), 1024, true) { AutoFlush = true; }
        /// <summary>
        /// Disposal flushes, which can fail on a broken pipe. Those errors are swallowed so closing
        /// the writer in a using cannot replace the real exception.
        /// </summary>
        protected override void Dispose(bool disposing) { try { base.Dispose(disposing); } catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException) { } }
    }
}
