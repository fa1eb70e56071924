/*
 * Wraps the server's contract, definition and optional attempt JSON in one snapshot that is
 * checked once in the constructor. Every flag and Russian display string is then recomputed on
 * each read from the cloned elements; nothing is cached. The gates (activate, trade, finish, view
 * a blocked lifecycle) and the labels share the same settlement, funding and review predicates, so
 * a change to one predicate moves both the permissions and the texts. Two exception types turn
 * server refusals and session loss into user-facing messages.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Lynx.Shared;

/// <summary>
/// Client-side state transition information for exactly one previously observed request.
/// </summary>
public sealed record PendingProfitDaysFinish(string Origin, string Email, string DeviceId, string ContractId, string AttemptId, string RequestId);


/// <summary>
/// Immutable response snapshot proving the contract/definition/attempt relationship used by UI and commands.
/// </summary>
public sealed class ProfitDaysSnapshot
{
	/// <summary>
	/// Checks run in order: both documents must carry definitionId "profit-days", then the attempt
	/// must match the contract, then the final result must match the attempt, then the reward
	/// review must match the final result. The first mismatch throws InvalidDataException with a
	/// message for the user.
	/// </summary>
	public ProfitDaysSnapshot(JsonElement contract, JsonElement definition, JsonElement attempt)
	{
		Contract = contract.Clone();
		Definition = definition.Clone();
		// A non-object attempt is stored as default, whose kind is Undefined, so HasAttempt is
		// false and every lookup on Attempt returns an empty string or 0.
		Attempt = attempt.ValueKind == JsonValueKind.Object ? attempt.Clone() : default;
		if (AccountService.Text(Contract, "definitionId", "") != "profit-days" || AccountService.Text(Definition, "definitionId", "") != "profit-days")
			throw new InvalidDataException("Неверный тип контракта Profit Days.");
		// The attempt's termsVersion is compared with the contract's accepted version, not the
		// catalog version, so a newer definition never invalidates a running attempt.
		if (HasAttempt && (Text(Attempt, "contractId") != ContractId || Number(Attempt, "termsVersion") != AcceptedVersion || Text(Attempt, "attemptId").Length == 0))
			throw new InvalidDataException("Состояние попытки не соответствует контракту. Обновите данные.");
		// Final and Review are read from Attempt, so without an attempt both are Undefined and
		// these two checks are skipped.
		if (Final.ValueKind == JsonValueKind.Object && (Text(Final, "attemptId") != AttemptId || Text(Final, "resultId").Length == 0))
			throw new InvalidDataException("Итог не соответствует текущей попытке.");
		// A review is rejected if no final result exists, even when its attemptId matches.
		if (Review.ValueKind == JsonValueKind.Object && (Text(Review, "attemptId") != AttemptId || Final.ValueKind != JsonValueKind.Object || Text(Review, "resultId") != Text(Final, "resultId")))
			throw new InvalidDataException("Проверка награды не соответствует итогу попытки.");
	}
	private static string Text(JsonElement value, string key) => AccountService.Text(value, key, "");
	/// <summary>
	/// Returns 0 for a missing key, a non-object container or a number that is not a whole Int64;
	/// for example 1.5 gives 0.
	/// </summary>
	private static long Number(JsonElement value, string key) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var v) && v.TryGetInt64(out var n) ? n : 0;
	/// <summary>
	/// Returns default for anything that is not an object, so chained lookups such as a position's
	/// positionId end in empty results instead of throwing.
	/// </summary>
	private static JsonElement Object(JsonElement value, string key) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Object ? v : default;
	public JsonElement Contract{get;} public JsonElement Definition{get;} public JsonElement Attempt{get;}
	public string ContractId=>Text(Contract,"contractId"); public string AttemptId=>Text(Attempt,"attemptId"); public long Revision=>Number(Attempt,"revision");
	public string PositionId=>Text(Object(Attempt,"position"),"positionId");
	/// <summary>
	/// Finishing also requires a positive revision, no pending close, and a "FINISH" string in the
	/// contract's allowedOperations.
	/// </summary>
	public bool CanFinish=>HasAttempt && Revision>0 && ContractStatus=="ACTIVE" && Status=="ACTIVE" && !HasFinalResult && !PendingSettlement && Object(Attempt,"pendingClose").ValueKind!=JsonValueKind.Object && Contract.TryGetProperty("allowedOperations",out var ops)&&ops.ValueKind==JsonValueKind.Array && ops.EnumerateArray().Any(x=>x.ValueKind==JsonValueKind.String&&x.GetString()=="FINISH");
	public long CurrentVersion=>Number(Definition,"termsVersion"); public long AcceptedVersion=>Number(Contract,"termsVersion"); public bool HasAttempt=>Attempt.ValueKind==JsonValueKind.Object;
	public bool NeedsReacceptance=>AcceptedVersion!=CurrentVersion; public string ContractStatus=>Text(Contract,"status");
	public bool CanViewSelectedLifecycle(TradingContextSelection selected)
	{
		// Every selection field must agree with this snapshot, the policy must run as preview, and
		// monetaryEligible must be an explicit JSON false; a missing flag does not count.
		if(selected.ApiVersion!=1||selected.ContextType!="PROFIT_DAYS"||selected.Availability!="BLOCKED"||selected.SelectionRevision<1
			||string.IsNullOrWhiteSpace(selected.ContractId)||string.IsNullOrWhiteSpace(selected.AttemptId)||!HasAttempt||Number(Attempt,"revision")<1
			||selected.ContractId!=ContractId||selected.AttemptId!=AttemptId||!Preview||!(Policy.TryGetProperty("monetaryEligible",out var eligible)&&eligible.ValueKind==JsonValueKind.False)) return false;
		// abandonedLocalSettlement covers an attempt that still reports ACTIVE while its
		// tradingState is already SETTLING.
		bool terminal=Status=="COMPLETED"||Status=="EXPIRED",abandonedLocalSettlement=Status=="ACTIVE"&&Text(Attempt,"tradingState")=="SETTLING";
		// CONTRACT_NOT_ACTIVE is accepted only when both the contract and the attempt are
		// COMPLETED or EXPIRED.
		if(selected.UnavailableReason=="CONTRACT_NOT_ACTIVE") return (ContractStatus=="COMPLETED"||ContractStatus=="EXPIRED")&&terminal;
		if(ContractStatus!="ACTIVE") return false;
		// Example: reason "SETTLING" with attempt status ACTIVE and tradingState SETTLING returns
		// true. Any reason not listed returns false.
		return selected.UnavailableReason switch{"ATTEMPT_EXPIRED"=>abandonedLocalSettlement||terminal,"ATTEMPT_NOT_ACTIVE"=>terminal,"SETTLING"=>abandonedLocalSettlement,"FUNDING_UNRESOLVED"=>terminal&&SettlementState=="PENDING_FUNDING",_=>false};
	}
	/// <summary>
	/// Without an attempt the contract status is used, which is how PrimaryLabel can see
	/// "AVAILABLE".
	/// </summary>
	public string Status { get { if (!HasAttempt) return ContractStatus; var s = Text(Attempt,"status");
				return s; } }
	/// <summary>
	/// Activation needs no attempt, a positive terms version, an available definition with a
	/// profitDays object, and a contract that is AVAILABLE or ACTIVE.
	/// </summary>
	public bool CanActivate => !HasAttempt && CurrentVersion > 0 && AccountService.Flag(Definition, "isAvailable") && (ContractStatus == "AVAILABLE" || ContractStatus == "ACTIVE") && Object(Definition,"profitDays").ValueKind==JsonValueKind.Object;
	/// <summary>
	/// The operation the server must allow depends on the attempt. A working order with an orderId
	/// in state WORKING or REVIEW_REQUIRED requires CANCEL_LIMIT; otherwise an open position
	/// requires CLOSE_MARKET; otherwise OPEN_MARKET is required. Example: position p1 and no order
	/// means allowedOperations must contain "CLOSE_MARKET".
	/// </summary>
	public bool CanTrade => HasAttempt && Status == "ACTIVE" && ContractStatus=="ACTIVE" && Contract.TryGetProperty("allowedOperations", out var ops) && ops.ValueKind==JsonValueKind.Array &&
		!PendingSettlement && !HasFinalResult && Object(Attempt,"pendingClose").ValueKind != JsonValueKind.Object
		&& ops.EnumerateArray().Any(x=>x.GetString()==(Text(Object(Attempt,"workingOrder"),"orderId").Length>0 && Text(Object(Attempt,"workingOrder"),"state") is "WORKING" or "REVIEW_REQUIRED"?"CANCEL_LIMIT":PositionId.Length>0?"CLOSE_MARKET":"OPEN_MARKET"));
	/// <summary>
	/// An existing attempt carries its own pinned policy; before activation the definition's
	/// profitDays block is used instead.
	/// </summary>
	private JsonElement Policy => HasAttempt ? Object(Attempt,"policy") : Object(Definition,"profitDays");
	public bool Preview => Text(Policy,"executionAuthority")=="SERVER_SIMULATION";
	/// <summary>
	/// All four conditions must hold. A review marked preview, or a final result without
	/// monetaryEligible, removes eligibility even when the policy grants it.
	/// </summary>
	public bool MonetaryEligible => AccountService.Flag(Policy,"monetaryEligible") && !Preview && !AccountService.Flag(Review,"preview") && (!HasFinalResult || AccountService.Flag(Final,"monetaryEligible"));
	public string PreviewLabel => Preview ? "DEMO PREVIEW · без денежных выплат" : MonetaryEligible ? "Условия награды подтверждаются сервером" : "Денежные вознаграждения недоступны";
	public string ConsentLabel => $"Принимаю показанные условия Profit Days, версия {CurrentVersion}";
	/// <summary>
	/// There are three cases. If versions match, the current version is shown. If they differ and
	/// there is no attempt, explicit re-acceptance is required. If they differ and an attempt
	/// exists, the attempt is pinned; for example, accepted 2 and current 3 yields the pinned
	/// message naming both.
	/// </summary>
	public string VersionExplanation => !HasAttempt || !NeedsReacceptance
		? (!NeedsReacceptance
			? $"Актуальная версия условий: {CurrentVersion}. {Text(Definition,"description")}"
			: $"Версия условий обновлена: {AcceptedVersion} → {CurrentVersion}. Требуется явное повторное согласие. {Text(Definition,"description")}")
		: $"Попытка закреплена за принятой версией {AcceptedVersion}. В каталоге появилась версия {CurrentVersion}; попытка не сбрасывается и не пересоздаётся.";
	private JsonElement Final => Object(Attempt,"finalResult"); private JsonElement Review => Object(Attempt,"rewardReview");
	public string SettlementState => Text(Object(Attempt,"settlement"),"state");
	/// <summary>
	/// Funding counts as pending either from the settlement state, or when a finished or
	/// funding-blocked attempt reports fundingStatus PENDING or UNRESOLVED.
	/// </summary>
	public bool PendingFunding => SettlementState=="PENDING_FUNDING" || ((Status=="COMPLETED"||Status=="EXPIRED"||Text(Attempt,"tradingState")=="PENDING_FUNDING") && Text(Attempt,"fundingStatus") is "PENDING" or "UNRESOLVED");
	/// <summary>
	/// This is a superset of PendingFunding, so every check that excludes pending settlement also
	/// excludes pending funding.
	/// </summary>
	public bool PendingSettlement => PendingFunding || SettlementState == "SETTLING" || SettlementState == "PENDING_DATA" || SettlementState == "REVIEW_REQUIRED" || Text(Attempt,"tradingState") is "SETTLING" or "PENDING_FUNDING" || Status is "SETTLING" or "PENDING_FUNDING";
	/// <summary>
	/// Any one of these seven signals, from the attempt, final result, review, settlement or
	/// working order, raises review.
	/// </summary>
	public bool ReviewRequired => Text(Attempt,"integrityStatus")=="REVIEW_REQUIRED" || Text(Final,"integrityStatus")=="REVIEW_REQUIRED" || Text(Review,"state")=="REVIEW_REQUIRED" || Text(Attempt,"tradingState")=="REVIEW_REQUIRED" || Status=="REVIEW_REQUIRED" || SettlementState=="REVIEW_REQUIRED" || Text(Object(Attempt,"workingOrder"),"state")=="REVIEW_REQUIRED";
	/// <summary>
	/// A finalResult object alone is not enough: settlement must be FINALIZED, nothing may still be
	/// pending, and the final status must be COMPLETED or EXPIRED.
	/// </summary>
	public bool HasFinalResult => Final.ValueKind == JsonValueKind.Object && SettlementState == "FINALIZED" && !PendingSettlement && Text(Final,"status") is "COMPLETED" or "EXPIRED";
	public bool ResultAvailable => HasFinalResult;
	/// <summary>
	/// Figures come from the frozen final result once it is accepted; before that they come from
	/// the live attempt.
	/// </summary>
	public string Balance => Money(HasFinalResult ? Final : Attempt,"tradingBalance"); public string RealizedPnl => Money(HasFinalResult ? Final : Attempt, "realizedPnl");
	/// <summary>
	/// Order sets priority. Review is checked first, then missing market data, funding, settlement,
	/// the final result, terminal status without a result, a pending close, a working order, a
	/// position with or without protection, then the trading state, and finally activation.
	/// </summary>
	public string UserStatus => ReviewRequired ? "Требуется проверка исполнения" : SettlementState=="PENDING_DATA"?"Завершение попытки · ожидаются рыночные данные":PendingFunding?"Ожидается подтверждение funding · итог ещё не окончательный":PendingSettlement?"Завершение попытки · итог ещё не окончательный": HasFinalResult ? (Text(Final,"status")=="EXPIRED"?"Срок истёк · итог зафиксирован":"Попытка завершена · итог зафиксирован") : Status is "COMPLETED" or "EXPIRED" or "FINALIZED" ? "Ожидается окончательный результат сервера" : Object(Attempt,"pendingClose").ValueKind == JsonValueKind.Object ? "Завершение позиции" : Text(Object(Attempt,"workingOrder"),"state") == "WORKING" ? "Рабочая заявка" : Text(Object(Attempt,"position"),"positionId").Length > 0 && Object(Attempt,"protection").ValueKind == JsonValueKind.Object ? "Открытая позиция · защита установлена" : Text(Object(Attempt,"position"),"positionId").Length > 0 ? "Открытая позиция · без защиты" : HasAttempt ? CanTrade ? "Готово к торговле" : "Торговля пока недоступна" : "Требуется активация";
	/// <summary>
	/// An ACTIVE status with an attempt that cannot trade falls through to the default
	/// "unavailable" label.
	/// </summary>
	public string PrimaryLabel => HasFinalResult ? "Посмотреть итог" : ReviewRequired ? CanTrade ? "Открыть Terminal для проверки" : "Требуется проверка" : PendingFunding ? "Ожидается funding" : PendingSettlement ? "⏳ Завершение попытки" : Status switch { "AVAILABLE" => "⚡ Начать Profit Days", "ACTIVE" when !HasAttempt => "⚡ Начать Profit Days", "ACTIVE" when CanTrade => "⚡ Продолжить торговлю", "COMPLETED" or "EXPIRED" or "FINALIZED" => "Ожидается итог сервера", _ => "Profit Days недоступен" };
	private static string Date(JsonElement value, string key)
	{
		long seconds=Number(value,key);
		// A missing, non-integer, zero or negative timestamp is reported as not provided.
		if(seconds<=0)return "Не предоставлено сервером";
		// The value is shown in local time with the current culture's short "g" pattern. Seconds
		// outside the range DateTimeOffset accepts are reported as an invalid server date.
		try{return DateTimeOffset.FromUnixTimeSeconds(seconds).ToLocalTime().ToString("g");}catch(ArgumentOutOfRangeException){return "Некорректная дата сервера";}
	}
	public static string Money(JsonElement value, string key)
	{
		// Only JSON strings are accepted, parsed with invariant culture allowing just a sign and a
		// decimal point; JSON numbers, "1,000" or "1e3" all become "not provided".
		if(value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(key, out var n) || n.ValueKind != JsonValueKind.String || !decimal.TryParse(n.GetString(), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var money)) return "Не предоставлено сервером";
		// The format drops trailing zeros: "-12.50" becomes "-12.5 USDT" and "100.00" becomes "100
		// USDT".
		return money.ToString("0.############################",CultureInfo.InvariantCulture)+" USDT";
	}
	/// <summary>
	/// With an attempt, the risk policy comes from the contract's accepted terms; otherwise it
	/// comes from the catalog definition.
	/// </summary>
	private JsonElement Risk => Object(HasAttempt ? Object(Contract,"terms") : Definition,"riskPolicy");
	/// <summary>
	/// Duration uses integer hours, so 5400 seconds shows as "1 ч".
	/// </summary>
	public string CardConditions => $"Начальный баланс: {Money(Risk,"virtualStartingBalance")}\nНоминал ордера: {Money(Risk,"maxPositionNotional")}\nПлечо: {(Number(Risk,"leverage")>0?"×"+Number(Risk,"leverage"):"Не предоставлено сервером")}\nСрок по условиям: {(Number(Risk,"durationSeconds")>0?(Number(Risk,"durationSeconds")/3600)+" ч":"Не предоставлено сервером")}";
	public string Conditions => CardConditions + "\nВерхняя граница: Не предоставлено сервером\nНижняя граница: Не предоставлено сервером";
	public string CardDetails => !HasAttempt ? "Попытка ещё не создана сервером." : $"{UserStatus}\n{(HasFinalResult?"Итоговый виртуальный баланс":"Текущий виртуальный баланс")}: {Money(HasFinalResult?Final:Attempt,"tradingBalance")}\nРеализованный PnL: {Money(HasFinalResult?Final:Attempt,"realizedPnl")}\n{FundingDetails}\nНачало: {Date(Attempt,"startedAt")}\nСрок действия: {Date(Attempt,"expiresAt")}";
	/// <summary>
	/// The completion reason prefers the final result. Otherwise an attempt-level reason is shown
	/// and marked as not yet fixed.
	/// </summary>
	public string Details => !HasAttempt ? "Контракт: "+ContractStatus+"\nПопытка ещё не создана сервером.\n" + PreviewLabel : $"{UserStatus}\n{(HasFinalResult?"Итоговый виртуальный баланс":"Текущий виртуальный баланс")}: {Money(HasFinalResult?Final:Attempt,"tradingBalance")}\nРеализованный PnL: {Money(HasFinalResult?Final:Attempt,"realizedPnl")}\n{FundingDetails}\nНачало: {Date(Attempt,"startedAt")}\nСрок действия: {Date(Attempt,"expiresAt")}\nПричина завершения: {(HasFinalResult?Reason(Text(Final,"reason")):(Text(Attempt,"completionReason").Length>0?Reason(Text(Attempt,"completionReason"))+" · итог ещё не зафиксирован":"Не завершена"))}\n{(HasFinalResult?"Итог сервера: "+Text(Final,"resultId")+"\n":"")}{RewardDetails}";
	/// <summary>
	/// The total is appended only when fundingTotal is a non-empty string; a value that cannot be
	/// parsed still appends the "not provided" text.
	/// </summary>
	public string FundingDetails => "Funding: " + Text(Attempt,"fundingStatus") switch{"READY"=>"Подтверждён","PENDING"=>"Ожидается","UNRESOLVED"=>"Не подтверждён · требуется проверка",_=>"Статус не предоставлен сервером"} + (Text(Attempt,"fundingTotal").Length>0?" · "+Money(Attempt,"fundingTotal"):"");
	/// <summary>
	/// Unknown reason codes are shown as received.
	/// </summary>
	private static string Reason(string reason) => reason switch { "USER_FINISH"=>"Завершено по вашему запросу","TARGET_REACHED"=>"Цель достигнута","LOSS_LIMIT_REACHED"=>"Достигнут предел потерь","EXPIRED"=>"Срок истёк",_=>reason };
	/// <summary>
	/// "PAID" is shown as confirmed only when MonetaryEligible holds; otherwise it falls through to
	/// the generic line with the raw state.
	/// </summary>
	public string RewardReviewStatus => Text(Review,"state") switch { "PENDING_REVIEW_PREVIEW"=>"Preview-кандидат ожидает проверки","APPROVED_PREVIEW"=>"Preview-кандидат подтверждён · денежного права нет","NO_REWARD"=>"Награда не начисляется","REJECTED"=>"Кандидат отклонён","PAID" when MonetaryEligible=>"Выплата подтверждена сервером", ""=>"Проверка награды ещё не сформирована", _=>"Результат проверки: "+Text(Review,"state") };
	/// <summary>
	/// Eligible results show the calculated, eligible and paid amounts. Otherwise the review's
	/// approvedCandidate is shown with an explicit statement that no real USDT was earned.
	/// </summary>
	public string RewardDetails => HasFinalResult
		? (MonetaryEligible
			? $"Расчётная награда: {Money(Review,"calculatedReward")}\n{RewardReviewStatus}\nПодтверждённая награда: {Money(Review,"eligibleReward")}\n{(Text(Review,"state")=="PAID"?"Выплачено: "+Money(Review,"paidReward"):"Выплата не подтверждена сервером")}"
			: $"DEMO PREVIEW · без денежных выплат\nРасчётная preview-награда (виртуальная): {Money(Review,"calculatedReward")}\nПодтверждённый preview-кандидат: {Money(Review,"approvedCandidate")}\n{RewardReviewStatus}\nДенежное право отсутствует. Реальные USDT не заработаны и не выплачены.")
		: "Расчёт награды ожидает окончательного результата. Денежная выплата не подтверждена.";
	/// <summary>
	/// Completion text matters only while an attempt exists and no final result has been accepted.
	/// </summary>
	public bool CompletionRelevant => HasAttempt && !HasFinalResult;
	public string CompletionAvailability => CanFinish
		? "Завершение необратимо. Сервер отменит заявки и защиту и закроет позицию по доступной рыночной цене. Итог может ожидать рыночные данные и funding. Preview — без денежных выплат."
		: "Завершение сейчас недоступно по состоянию или разрешениям сервера. Обновите состояние; Launcher не фиксирует итог самостоятельно.";
}
/// <summary>Server refusal that must not be described as an authentication failure.</summary>
public sealed class TradingContractApiException(string? code, System.Net.Http.HttpRequestException inner) : System.Net.Http.HttpRequestException(Explain(code, inner.StatusCode), inner, inner.StatusCode)
{
	/// <summary>
	/// The code is exposed only if it is 1 to 80 characters of letters, digits or underscore; null,
	/// empty or other input becomes "UNKNOWN".
	/// </summary>
	public string Code=>code is {Length:<=80} value&&System.Text.RegularExpressions.Regex.IsMatch(value,"^[A-Za-z0-9_]+$")?value:"UNKNOWN";
	/// <summary>
	/// Known codes get fixed explanations. Any other code yields a generic message with the numeric
	/// HTTP status, empty when there is no status, and the code filtered by the same rule as Code.
	/// </summary>
	private static string Explain(string? code, System.Net.HttpStatusCode? status)=>code switch{"contract_state_or_terms_changed" or "TERMS_CHANGED" or "STATE_OR_TERMS_CHANGED"=>"Состояние контракта или версия условий изменились. Обновите данные; если старый контракт завершён или приостановлен, повторное принятие недоступно.","contract_not_found" or "NOT_FOUND"=>"Контракт или попытка не найдены для текущего аккаунта.","PROGRAM_NOT_READY"=>"Программа пока не готова на этом сервере. Обновите состояние позже.","ATTEMPT_NOT_ACTIVE"=>"Попытка недоступна для активации в текущем статусе. Обновите состояние и посмотрите результат.","OPERATION_NOT_READY"=>"Это действие ещё не поддерживается программой.",_=>$"Profit Days: сервер вернул HTTP {(int?)status}. Обновите состояние. Код причины: {(code is not null&&System.Text.RegularExpressions.Regex.IsMatch(code,"^[A-Za-z0-9_]{1,80}$")?code:"UNKNOWN")}"};
}
/// <summary>Expired or revoked session signal.</summary>
public sealed class AccountSessionException(System.Net.HttpStatusCode status) : InvalidOperationException("Сессия или доступ не подтверждены. Проверьте код и войдите снова.") { public System.Net.HttpStatusCode StatusCode{get;} = status; }
