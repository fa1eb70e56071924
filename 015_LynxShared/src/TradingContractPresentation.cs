/*
 * Builds display cards for trading modes by joining the server's definitions with its contract
 * instances on definitionId. For each definition, terms come from the matching instance if there
 * is one, and from the definition otherwise. Status, conditions, highlights, next step and the
 * action flags are all derived from those terms. For PROFIT_DAYS instances, the conditions and
 * preview text come from ProfitDaysSnapshot. When LauncherReleaseScope.PersonalOnly is set, only
 * the "personal" definition produces a card.
 */
using System.Text.Json;

namespace Lynx.Shared;

public static class TradingContractPresentation
{
    public static IReadOnlyList<TradingModeCard> Cards(JsonElement definitions, JsonElement instances)
    {
        var cards = new List<TradingModeCard>();
        var contracts = instances.GetProperty("contracts").EnumerateArray().ToArray();
        foreach (var d in definitions.GetProperty("definitions").EnumerateArray())
        {
            var id = AccountService.Text(d, "definitionId");
            if (LauncherReleaseScope.PersonalOnly && id is not "personal") continue;
            // With no match, FirstOrDefault returns a default JsonElement whose ValueKind is
            // Undefined, hence the Object check below; with duplicates the first instance wins.
            var instance = contracts.FirstOrDefault(c => AccountService.Text(c, "definitionId") == id);
            var instanced = instance.ValueKind == JsonValueKind.Object;
            var terms = instanced ? instance.GetProperty("terms") : d;
            var contractType = AccountService.Text(terms, "contractType");
            // Without an instance, the status depends only on the definition's isAvailable flag.
            var status = instanced ? AccountService.Text(instance, "status") : AccountService.Flag(d, "isAvailable") ? "AVAILABLE" : "NOT_AVAILABLE";
            var risk = terms.GetProperty("riskPolicy");
            // Only an instance supplies allowed actions, so a card without one can neither
            // activate nor continue.
            var actions = instanced ? instance.GetProperty("allowedActions").EnumerateArray().Select(a => a.GetString()!).ToArray() : [];
            var conditions = contractType == "PERSONAL"
                ? "Без дополнительных ограничений программы. Действуют права аккаунта и правила биржи."
                : contractType == "PROFIT_DAYS"
                    ? $"Виртуальный баланс: {AccountService.Text(risk, "virtualStartingBalance")} USDT\nПлечо: ×{AccountService.Text(risk, "leverage")}\nСовокупная позиция: до {AccountService.Text(risk, "maxPositionNotional")} USDT\nОдновременно позиций: {AccountService.Text(risk, "maxSimultaneousPositions")}\nСрок: {risk.GetProperty("durationSeconds").GetInt64() / 3600} ч с первой зачётной сделки\nВерсия условий: {terms.GetProperty("termsVersion").GetInt64()}\nРезультаты и денежные выплаты пока недоступны."
                    : "Доступ по отбору. Исполнение на капитале Lynx пока недоступно.";
            JsonElement attempt = default;
            ProfitDaysSnapshot? snapshot = null;
            if (contractType == "PROFIT_DAYS" && instanced && instance.TryGetProperty("attempt", out var ar)) attempt = ar;
            // The snapshot text replaces the plain PROFIT_DAYS conditions; attempt stays default
            // when the instance has no attempt property.
            if (contractType == "PROFIT_DAYS" && instanced) { snapshot = new(instance, d, attempt); conditions = snapshot.Conditions + "\n" + snapshot.PreviewLabel; }
            // Activation needs both the server-allowed ACTIVATE action and an available
            // definition.
            var canActivate = actions.Contains("ACTIVATE") && AccountService.Flag(d, "isAvailable");
            // Highlights use a positive startedAt as a local start time, the snapshot balance and
            // PnL once an attempt exists, or a fallback line.
            cards.Add(new()
            {
                Id = id, Name = AccountService.Text(terms, "name"), Status = status, Summary = AccountService.Text(terms, "description"),
                Source = AccountService.Text(terms, "executionMode"),
                Highlights = snapshot is null
                    ? (instanced && instance.GetProperty("startedAt").GetInt64() > 0 ? "Начало: " + DateTimeOffset.FromUnixTimeSeconds(instance.GetProperty("startedAt").GetInt64()).ToLocalTime().ToString("g") : contractType == "PROFIT_DAYS" ? "Первая зачётная сделка ещё не зарегистрирована" : "Условия подтверждены сервером")
                    : snapshot.HasAttempt ? $"Баланс: {ProfitDaysSnapshot.Money(snapshot.Attempt, "tradingBalance")}\nРеализованный PnL: {ProfitDaysSnapshot.Money(snapshot.Attempt, "realizedPnl")}\n{snapshot.PreviewLabel}" : snapshot.PreviewLabel + "\nПопытка ещё не создана",
                Conditions = conditions,
                NextStep = canActivate ? "Примите условия для участия в программе." : status == "ACTIVE" && contractType == "PROFIT_DAYS" ? "Участие активно. Запуск торговли в контексте программы появится на следующем этапе." : contractType == "PERSONAL" ? "Откройте Terminal." : "Доступных действий нет.",
                ContractId = instanced ? AccountService.Text(instance, "contractId") : "", TermsVersion = terms.GetProperty("termsVersion").GetInt64(), CanActivate = canActivate,
                CanContinue = contractType == "PROFIT_DAYS" && actions.Contains("CONTINUE")
            });
        }
        // OrderBy is stable, so cards other than personal and profit-days keep the server's order
        // after the first two.
        return cards.OrderBy(c => c.Id == "personal" ? 0 : c.Id == "profit-days" ? 1 : 2).ToArray();
    }
}
