/*
 * Parses the server's JSON reply about the chosen trading mode into an immutable record. Parse
 * rejects a reply with InvalidDataException when the mode type is unknown, when the revision is
 * missing or negative, or when the API version is anything but 1. The record then works out
 * readiness from its own fields. Description combines a label, the revision, and either a ready
 * marker or the Russian text that Explain produces from the refusal code.
 */
using System.Text.Json;

namespace Lynx.Shared;

/// <summary>Строго разобранный снимок выбранного торгового режима; логин и токены не хранятся.</summary>
public sealed record TradingContextSelection(string ContextType, string ContractId, string AttemptId,
    long SelectionRevision, string Availability, string UnavailableReason, int ApiVersion = 0)
{
    /// <summary>
    /// Ready needs API version 1, availability READY, a positive revision and a contract id that
    /// starts with "tc_". The attempt id must also fit the mode: PERSONAL needs an empty one and
    /// PROFIT_DAYS a non-blank one, so UNSELECTED is never ready. A revision of 0 passes Parse but
    /// never counts as ready. Example: PROFIT_DAYS, revision 3, "tc_9", attempt "a1" is ready; the
    /// same selection with attempt "" is not.
    /// </summary>
    public bool Ready => ApiVersion == 1 && Availability == "READY" && SelectionRevision > 0 && ContractId.StartsWith("tc_", StringComparison.Ordinal) &&
        ((ContextType is "PERSONAL" && AttemptId == "") || (ContextType is "PROFIT_DAYS" && !string.IsNullOrWhiteSpace(AttemptId)));
    public string Label => ContextType switch { "PERSONAL" => "PERSONAL · личная торговля", "PROFIT_DAYS" => "PROFIT_DAYS · демоторговля", _ => "UNSELECTED · торговый режим не выбран" };
    /// <summary>
    /// Example: PERSONAL at revision 4 with reason POSITION_OPEN gives the personal label, " ·
    /// версия выбора 4 · " and the open-position message.
    /// </summary>
    public string Description => Label + " · версия выбора " + SelectionRevision + (Ready ? " · готов" : " · " + Explain(UnavailableReason));

    public static TradingContextSelection Parse(JsonElement value)
    {
        var type = AccountService.Text(value, "contextType");
        // The checks run in order: type whitelist, revision present, readable as Int64,
        // non-negative.
        if ((type is not "PERSONAL" and not "PROFIT_DAYS" and not "UNSELECTED") || !value.TryGetProperty("selectionRevision", out var revision) ||
            !revision.TryGetInt64(out var selectionRevision) || selectionRevision < 0) throw new InvalidDataException("Недостоверный серверный выбор торгового режима.");
        // A missing or non-integer apiVersion becomes 0, which the next line rejects.
        var version = value.TryGetProperty("apiVersion", out var rawVersion) && rawVersion.TryGetInt32(out var parsedVersion) ? parsedVersion : 0;
        if (version != 1) throw new InvalidDataException("Сервер использует неподдерживаемую версию Trading Context API. Обновите совместимый комплект Lynx; торговый режим не изменён.");
        return new(type, AccountService.Text(value, "contractId"), AccountService.Text(value, "attemptId"), selectionRevision,
            AccountService.Text(value, "availability"), AccountService.Text(value, "unavailableReason"), version);
    }

    /// <summary>
    /// Several codes share one message, and device and session codes are accepted in both lower and
    /// upper case. An empty code gets the generic unconfirmed text. An unknown code is shown only
    /// if it has 1–80 uppercase letters, digits or underscores; otherwise the text says UNKNOWN.
    /// Example: "FOO_1" is shown as is, while "foo bar" becomes UNKNOWN.
    /// </summary>
    public static string Explain(string code) => code switch
    {
        "EXPLICIT_SELECTION_REQUIRED" => "Выберите режим явным действием в Launcher.",
        "SELECTION_REVISION_CONFLICT" or "CONTEXT_CHANGED" => "Выбор изменился в другом окне. Состояние обновлено; повторите явный выбор.",
        "PERSONAL_STATE_UNKNOWN" or "PERSONAL_NOT_QUIESCED" => "Terminal не подтвердил отсутствие Personal-позиций, заявок и неизвестных команд. Прежний выбор сохраняется.",
        "POSITION_OPEN" => "Переключение запрещено: есть открытая позиция.",
        "WORKING_ORDER" or "WORKING_ORDERS" => "Переключение запрещено: есть рабочая заявка.",
        "COMMAND_OUTCOME_PENDING" => "Результат команды неизвестен. Дождитесь подтверждения в Terminal.",
        "SETTLEMENT_PENDING" or "SETTLING" => "Торговля завершается. Дождитесь результата.",
        "PROGRAM_NOT_READY" or "TRADING_NOT_READY" => "Торговый режим пока не готов на сервере.",
        "device_limit" or "DEVICE_LIMIT" => "Достигнут лимит устройств (device_limit). Доступ Terminal не подтверждён; выбранный режим не изменён.",
        "session_expired" or "auth_required" or "ACCOUNT_NOT_AUTHENTICATED" => "Terminal не подтвердил авторизацию. Войдите повторно в аккаунт Lynx.",
        "TERMINAL_ACCESS_DENIED" => "Terminal не получил разрешение доступа от сервера (TERMINAL_ACCESS_DENIED).",
        "PERSONAL_CHECK_CONTEXT_UNAVAILABLE" or "PERSONAL_ACCOUNT_SCOPE_UNAVAILABLE" => "Проверка Personal недоступна: " + code + ". Отсутствие позиций и заявок не подтверждено.",
        "LICENSE_DENIED" => "Сервер не подтвердил права доступа.",
        "ATTEMPT_EXPIRED" or "ATTEMPT_NOT_ACTIVE" or "CONTRACT_NOT_ACTIVE" => "Контракт или попытка недоступны для торговли.",
        "" => "Готовность торговли не подтверждена.",
        _ => "Выбор недоступен: " + (System.Text.RegularExpressions.Regex.IsMatch(code, "^[A-Z0-9_]{1,80}$") ? code : "UNKNOWN")
    };
}
