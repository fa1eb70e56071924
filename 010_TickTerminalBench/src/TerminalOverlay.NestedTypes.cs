/*
 * Holds the overlay's small records for connections, decision logs, hotkey rows, captured contract
 * input, symbol lookups, chart visuals and persisted settings, plus a few helpers. Contract-mode
 * rows draw paired buttons that are enabled only when no configuration or protection submission is
 * running and the lane reports current readiness and permission. The scope structs carry a tab and
 * the revision seen when a request began, and the IsCurrent checks compare them with the shared
 * contractConfigurationTabId and contractProtectionTabId fields so callers can tell whether a
 * request or result still matches the tab. Decimal parsing and symbol collection round it off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Lynx.Trading;
using Lynx.Trading.Contracts;

namespace TickTerminalBench {

public sealed partial class TerminalOverlay : MonoBehaviour {
 sealed class ConnectionDisplay {
  public int Id; public string Exchange; public string Account; public string Environment;
  public string Status; public bool Configured; public bool Connected; public bool Trading;
  public bool Test; public bool Fresh; public decimal? MainnetUsdt; public decimal? MainnetEquity;
  /// <summary>
  /// Looked up again on every read from the current Exchange value; nothing is cached.
  /// </summary>
  public ExchangeRoadmapEntry Roadmap { get { return ExchangeRoadmap.Find(Exchange); } }
  /// <summary>
  /// True only for Id values below 2, so Id 1 is integrated and Id 2 is not.
  /// </summary>
  public bool Integrated { get { return Id < 2; } }
  public string Balance = "Unavailable", Positions = "-", Orders = "-", Sync = "Not observed";
 }
 [Serializable] sealed class ScopedDecisionLog {
  public int version = 2, environment; public int chartSessionId;
  public string exchange, market, symbol, policy, source = "durable-trades-v1";
  public string historySource = "ticker-sampled-v1", mode = "LIVE";
  public long observedAt; public DecisionIndicators.Snapshot decision;
  public string account, positionId, targetBasis, extremaBasis;
  public long accountRevision, connectionGeneration, bindingRevision, observedFrom;
 }
 sealed class HotkeyGuideRow {
  public readonly string Key, Text, Detail; public readonly bool Mouse;
  public HotkeyGuideRow(string key, string text, string detail = "", bool mouse = false) { Key = key; Text = text; Detail = detail; Mouse = mouse; }
 }
 sealed class ManualDumpState {
  public ManualDumpMeasure Measure; public long Lifetime, Cursor; public int Session;
  public bool Initialized, Complete, Partial;
  public string Status, FeeDescription;
  public double? Multiple; public float NextUpdate;
 }
  /// <summary>
  /// Snapshot of a tab's trading state at capture time: context, instrument, id and revision are
  /// copied into readonly fields, so later edits to the tab do not change this input. Reading
  /// Trading.Value means the tab must already have a trading context.
  /// </summary>
  sealed class CapturedContractInput {
   internal readonly ChartTabContext Tab;
   internal readonly TradingContext Context; internal readonly InstrumentKey Instrument;
   internal readonly long TabId, Revision, Generation, Deadline;
   internal readonly string Intent, Settings;
   internal readonly decimal? LimitPrice;
   internal readonly bool SmartStop; internal readonly PositionSide Side;
   internal readonly TradeStateSimulator Trade; internal readonly decimal Margin, StopPercent, TakePercent, ManualTake;
   internal readonly int Leverage; internal readonly SmartStopLossPlan Stop; internal readonly StrategySettings Preset;
   internal CapturedContractInput(ChartTabContext tab, long generation, long now, decimal? price,
    bool smart, TradeStateSimulator trade, string settings, SmartStopLossPlan stop, StrategySettings preset) {
    Tab = tab;
    Context = tab.Trading.Value; Instrument = tab.Instrument; TabId = tab.Id; Revision = tab.TradingRevision;
    // Deadline is the capture time plus ContractInputLifetime, and each capture gets a fresh GUID
    // in "N" form (32 hex digits, no hyphens) as its intent.
    Generation = generation; Deadline = now + ContractInputLifetime; Intent = Guid.NewGuid().ToString("N");
    LimitPrice = price; SmartStop = smart; Trade = trade; Settings = settings; Stop = stop; Preset = preset;
    // Falls back to Long when the tab has no selected side.
    Side = tab.SelectedPositionSide ?? PositionSide.Long; Margin = (decimal)trade.defaultOrderMarginUsd;
    Leverage = trade.defaultLeverage;
    // A limit price selects the limit stop percent; with no price the default stop percent is
    // used.
    StopPercent = (decimal)(price.HasValue ? trade.limitStopLossPercent : trade.defaultStopLossPercent);
    TakePercent = (decimal)trade.defaultTakeProfitPercent;
    // Zero when smart take-profit is off or the target delegate is unset; otherwise the delegate's
    // value for this symbol.
    ManualTake = trade.SmartTakeProfitEnabled ? (decimal)(trade.ManualTakeProfitTarget?.Invoke(tab.Instrument.Symbol) ?? 0f) : decimal.Zero;
   }
  }
 /// <summary>
 /// The instrument constructor takes Symbol from the instrument and leaves Status empty. The string
 /// constructors build the instrument through LegacyBybitMarket unless the symbol is null or empty,
 /// which gives default. HasSlotMode is true only with the four-argument constructor; otherwise
 /// SlotMode is just Active.
 /// </summary>
 readonly struct SymbolLookupResult {
  public readonly InstrumentKey Instrument; public readonly string Symbol, Status;
  public readonly bool RestartFeed; public readonly SlotPickMode SlotMode; public readonly bool HasSlotMode;
  public SymbolLookupResult(InstrumentKey instrument, bool restartFeed) {
   Instrument = instrument; Symbol = instrument.Symbol; Status = string.Empty;
   RestartFeed = restartFeed; SlotMode = SlotPickMode.Active; HasSlotMode = false; }
  public SymbolLookupResult(string symbol, string status, bool restartFeed) {
   Instrument = string.IsNullOrEmpty(symbol) ? default : LegacyBybitMarket.Instrument(symbol);
   Symbol = symbol; Status = status; RestartFeed = restartFeed;
   SlotMode = SlotPickMode.Active; HasSlotMode = false;
  }
  public SymbolLookupResult(string symbol, string status, bool restartFeed, SlotPickMode slotMode) {
   Instrument = string.IsNullOrEmpty(symbol) ? default : LegacyBybitMarket.Instrument(symbol);
   Symbol = symbol; Status = status; RestartFeed = restartFeed;
   SlotMode = slotMode; HasSlotMode = true;
  }
 }
 struct SignalTabBlink {
  public float DropPercent, ExpiresAt;
  public SignalTabBlink(float dropPercent, float expiresAt) { DropPercent = dropPercent; ExpiresAt = expiresAt; }
 }
 readonly struct ClosedTradeTabNotice {
  public readonly string Reason; public readonly float PnlUsd;
  public ClosedTradeTabNotice(string reason, float pnlUsd) { Reason = reason; PnlUsd = pnlUsd; }
 }
 readonly struct RegretMetricSnapshot {
  public readonly bool HasData; public readonly float EntryRegretPercent;
  public readonly float ExitRegretPercent; public readonly float EffectivenessPercent;
  public RegretMetricSnapshot(bool hasData, float entryRegretPercent,
   float exitRegretPercent, float effectivenessPercent) {
   HasData=hasData; EntryRegretPercent=entryRegretPercent;
   ExitRegretPercent=exitRegretPercent; EffectivenessPercent=effectivenessPercent;
  }
 }
 readonly struct MarketSituation {
  public readonly float Orc1_5Pct, Orc3Pct, Orc5Pct, Orc8Pct, SpreadPct, FlowDeltaPct;
  public readonly string Status;
  public MarketSituation(float orc1_5Pct, float orc3Pct, float orc5Pct, float orc8Pct,
   float spreadPct, float flowDeltaPct, string status) {
   Orc1_5Pct=orc1_5Pct; Orc3Pct=orc3Pct; Orc5Pct=orc5Pct; Orc8Pct=orc8Pct;
   SpreadPct=spreadPct; FlowDeltaPct=flowDeltaPct; Status=status;
  }
 }
 readonly struct SituationVisual {
  public readonly string Icon; public readonly Color Color; public readonly bool Pulse, Breathe;
  public SituationVisual(string icon, Color color, bool pulse, bool breathe) {
   Icon=icon; Color=color; Pulse=pulse; Breathe=breathe;
  }
 }
 [Serializable] sealed class TabStateStore {
  public int ChartLimitPolicy;
  public List<string> PinnedSymbols = new List<string>();
  public int MaxOpenCharts = 7;
 }
 [Serializable] sealed class SoundSettingsStore {
  public string Entry, Win, Lose, Detect, OpenChart, PlaceLimit, CancelLimit;
  public TerminalAudioSettings Audio = new TerminalAudioSettings();
 }
 [Serializable] sealed class RuntimeModeSettingsStore {
  public bool DefaultHotMode;
  public string CacheServiceUrl;
 }
 readonly struct CacheHistoryMetric {
  public readonly int Minutes, Symbols;
  public CacheHistoryMetric(int minutes, int symbols) { Minutes = minutes; Symbols = symbols; }
 }
 readonly struct SlotTicker {
  public readonly string Symbol; public readonly float LastPrice, Turnover24h, Change24hPercent, Range24hPercent;
  public SlotTicker(string symbol, float lastPrice, float turnover24h, float change24hPercent, float range24hPercent) {
   Symbol=symbol; LastPrice=lastPrice; Turnover24h=turnover24h; Change24hPercent=change24hPercent; Range24hPercent=range24hPercent;
  }
 }
 readonly struct SlotPickCacheResult {
  public readonly System.Collections.Generic.List<string> Active, Dump; public readonly string Status;
  public SlotPickCacheResult(System.Collections.Generic.List<string> active, System.Collections.Generic.List<string> dump, string status) { Active=active; Dump=dump; Status=status; }
 }
 [Serializable] sealed class RegretTick { public float VisualIndex, Price; }
 [Serializable] sealed class RegretTicks { public List<RegretTick> Ticks; }
 /// <summary>
 /// These scopes bundle arguments and are passed by ref to the helpers below.
 /// </summary>
 struct ContractModeRowScope { public float x; public TerminalExecutionLane lane; public ChartTabContext tab; public PositionKey target; }
 struct ConfigurationRequestScope { public ChartTabContext tab; public long revision; }
 struct ConfigurationResultScope { public ChartTabContext tab; public long revision; }
 struct ProtectionRequestScope { public ChartTabContext tab; public long tabId, revision; public TradingContext context; public InstrumentKey instrument; }
 struct SymbolListScope { public List<string> symbols; }
 /// <summary>
 /// Layout runs from the top: caption at y, buttons at y+28, readiness note at y+60. The first
 /// button sends true and the second false for the same operation.
 /// </summary>
 void DrawContractModeRow(float y, string caption, AccountConfigurationCapabilities caps, AccountConfigurationOperation operation, string first, string second, ref ContractModeRowScope row) {
  GUI.Label(new Rect(row.x+12,y,436,24),caption+" / "+(caps==null?"Unavailable":caps.Scope.ToString()),label);
  bool enabled=GUI.enabled,current=row.lane.HasCurrentConfigurationReadiness(caps,operation);
  // Both submission flags block the buttons, so only one contract request of either kind can be
  // started from these rows at a time.
  GUI.enabled=enabled&&!contractConfigurationSubmitting&&!contractProtectionSubmitting&&row.lane.HasCurrentSessionPermission&&current;
  if(GUI.Button(new Rect(row.x+12,y+28,208,28),first,panel)) SendContractMode(row.tab,row.lane,row.target,operation,true);
  if(GUI.Button(new Rect(row.x+232,y+28,208,28),second,panel)) SendContractMode(row.tab,row.lane,row.target,operation,false);
  // Restores the caller's enabled state so controls drawn after this row are not left disabled.
  GUI.enabled=enabled;
  if(!current) GUI.Label(new Rect(row.x+12,y+60,436,24),"Unsupported or awaiting authoritative configuration evidence.",muted);
 }
 /// <summary>
 /// Any bump of the tab's TradingRevision after capture makes this false. For example, captured
 /// revision 4 against a current 5 fails even if the tab id matches.
 /// </summary>
 bool IsCurrentConfigurationRequest(ref ConfigurationRequestScope request){ return contractConfigurationTabId==request.tab.Id && request.tab.TradingRevision==request.revision; }
 bool IsCurrentConfigurationResult(ref ConfigurationResultScope result){ return contractConfigurationTabId==result.tab.Id && result.tab.TradingRevision==result.revision; }
 /// <summary>
 /// Stricter than the configuration checks: it compares the captured tab id rather than tab.Id, and
 /// it also requires the trading context and the instrument to be unchanged.
 /// </summary>
 bool IsCurrentProtectionRequest(ref ProtectionRequestScope request){ return contractProtectionTabId==request.tabId && request.tab.TradingRevision==request.revision
  && request.tab.Trading.Equals(request.context) && request.tab.Instrument.Equals(request.instrument); }
 /// <summary>
 /// A comma becomes a dot, so "1,5" gives 1.5. Only a decimal point is allowed, so signs, spaces
 /// and thousands separators throw FormatException; "12,345.6" becomes "12.345.6" and fails. A null
 /// value fails on Replace.
 /// </summary>
 internal static decimal ParseInvariantDecimal(string value) { return decimal.Parse(value.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture); }
 /// <summary>
 /// Keeps the order in which symbols were first seen and drops empty normalized names and
 /// duplicates; Contains makes each add a linear scan.
 /// </summary>
 static void AddNormalizedSymbol(string value, ref SymbolListScope list) { string s = NormalizeSymbolName(value); if (!string.IsNullOrEmpty(s) && !list.symbols.Contains(s)) list.symbols.Add(s); }
}
}
