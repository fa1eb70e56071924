/*
 * Records timed stages of one trading action as tab-separated rows passed to a writer for a
 * diagnostics file. Create registers an attempt in a shared Pending list. Callers then bind a
 * scope, open and close named stage spans, report events and results. Finish writes a row for each
 * unclosed or unseen stage from S00 to S10, then an attempt_end row; after that every recording
 * method does nothing. Tick times out attempts older than a minute and drops finished ones, and
 * quitting marks all pending attempts interrupted. Each instance locks its own gate, and the list
 * has a separate lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;

namespace TickTerminalBench
{
    // One action-scoped collector records A01–A12 stage timings as TSV rows:
    // input capture, scope binding, native acknowledgements, command results
    // and exact-order visibility. Unfinished attempts time out after a minute.
    public sealed class ScenarioStageTelemetry
    {
        /// <summary>
        /// Startup sets these fields before the first scene. While path is null, Create returns
        /// null and nothing is recorded.
        /// </summary>
        private static string path,session,build,version;
        /// <summary>
        /// Once 512 attempts are pending, Create returns null rather than grow the list.
        /// </summary>
        private static readonly object PendingGate=new object();private static readonly List<ScenarioStageTelemetry> Pending=new List<ScenarioStageTelemetry>();private const int MaxPending=512;
        private readonly Func<long> clock;private readonly Action<string> sink;private readonly long start;private readonly string symbol;
        /// <summary>
        /// references counts Retain calls not yet matched by Release. awaitFrame keeps the attempt
        /// open after the last Release until CompleteFrame or Finish.
        /// </summary>
        private string scenario;private int references,eventSequence;private bool finished,awaitFrame;
        private readonly object gate=new object();private readonly string attempt=Guid.NewGuid().ToString("N");
        private readonly HashSet<string> seen=new HashSet<string>();private readonly Dictionary<string,long> open=new Dictionary<string,long>();
        private string scope="UNSET",outcome="NOT_OBSERVED";
        /// <summary>
        /// start is the clock reading that every elapsed_ms value is measured from. The S00 point
        /// is written during construction.
        /// </summary>
        internal ScenarioStageTelemetry(string scenario,string symbol,Func<long> clock,Action<string> sink){this.scenario=scenario;this.symbol=symbol;this.clock=clock;this.sink=sink;start=clock();Point("S00","input_captured");}
        /// <summary>
        /// Any failure during setup is swallowed, which leaves path null and recording off. The
        /// header's column order must match the values joined in Write.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]private static void Startup(){try{TelemetrySessionManager.PrepareSession();session=TelemetrySessionManager.SessionId;build=BuildIdentity.Current().BuildId;version=Application.version;path=Path.Combine(TelemetrySessionManager.DiagnosticsDirectory,"scenario_stages.tsv");TelemetryAsyncWriter.TryEnqueue(path,"schema\tutc\tsession\tbuild\tversion\tattempt\tscenario\tscope\tsymbol\tstage\tevent\telapsed_ms\tduration_ms\toutcome\tendpoint\tevent_seq");Application.quitting+=Quit;}catch{}}
        /// <summary>
        /// Returns null unless the action maps to a scenario or begins with "hotkey=". An unmapped
        /// hotkey gets an attempt with scenario UNSET, which Retain may fill in later.
        /// </summary>
        internal static ScenarioStageTelemetry Create(string action,string symbol){try{if(path==null||Scenario(action)=="UNSET"&&!(action??"").StartsWith("hotkey="))return null;lock(PendingGate){if(Pending.Count>=MaxPending)return null;var item=new ScenarioStageTelemetry(Scenario(action),symbol,Stopwatch.GetTimestamp,line=>TelemetryAsyncWriter.TryEnqueue(path,line));Pending.Add(item);return item;}}catch{return null;}}
        /// <summary>
        /// Tests run in order and the first match wins. So "A02_limit_drag_input" gives A05,
        /// because that test precedes the A02_ prefix test, and a chase action containing "cancel"
        /// falls through to later tests.
        /// </summary>
        internal static string Scenario(string action){var a=action??"";if(a=="A09_trailing_preset"||a=="hotkey=F8")return "A09";if(a=="A10_decay_preset"||a=="hotkey=F10")return "A10";if(a=="A02_limit_drag_input"||a.Contains("move_limit")||a=="amend_client")return "A05";if(a.StartsWith("A04_")||a=="stops_client")return "A04";if(a.Contains("chase")&&!a.Contains("cancel"))return "A03";if(a.Contains("CloseHalf")||a.Contains("close_half"))return "A08";if(a.Contains("ClosePositionLimit")||a=="exit_limit_client"||a=="hotkey=F3")return "A07";if(a.Contains("close_market")||a.Contains("CancelAllAndClose")||a=="hotkey=F1")return "A06";if(a.Contains("CancelAllLimits")||a=="cancel_client"||a=="hotkey=Ctrl+C")return "A11";if(a.Contains("enable_real"))return "A12";if(a.StartsWith("A02_")||a=="limit_input"||a=="limit_client"||a=="contract_depth_limit")return "A02";if(a.StartsWith("A01_")||a=="market_input"||a=="market_client"||a=="contract_market"||a=="hotkey=Alt+D"||a=="hotkey=Alt+A")return "A01";return "UNSET";}
        internal void Retain(string action){lock(gate){references++;if(scenario=="UNSET")scenario=Scenario(action);}}
        /// <summary>
        /// The first Bind fixes the scope. A later, different value finishes the attempt with
        /// SCOPE_CHANGED. Binding the same value again closes S01 if it is still open and writes
        /// another scope_bound point.
        /// </summary>
        internal void Bind(string value){lock(gate){if(finished)return;if(scope!="UNSET"&&scope!=value){outcome="SCOPE_CHANGED";Finish();return;}scope=value;End("S01","original_scope_captured");Point("S01","scope_bound");}}
        /// <summary>
        /// The count never drops below zero. Reaching zero finishes the attempt unless a frame is
        /// still awaited.
        /// </summary>
        internal void Release(){lock(gate){if(references>0)references--;if(references==0&&!awaitFrame)Finish();}}
        private static string Safe(string s){return (s??"UNSET").Replace('\t',' ').Replace('\r',' ').Replace('\n',' ');}
        /// <summary>
        /// elapsed_ms converts Stopwatch ticks since start into milliseconds. With a frequency of
        /// 10,000,000, a gap of 25,000,000 ticks gives "2500.000". The sequence number rises with
        /// every row built, which orders rows whose timestamps tie. Exceptions from the sink are
        /// swallowed.
        /// </summary>
        private void Write(string stage,string ev,long at,double? duration,string endpoint){try{sink(string.Join("\t",new[]{"1",DateTime.UtcNow.ToString("O"),Safe(session),Safe(build),Safe(version),attempt,scenario,Safe(scope),Safe(symbol),stage,ev,((at-start)*1000.0/Stopwatch.Frequency).ToString("F3",CultureInfo.InvariantCulture),duration.HasValue?duration.Value.ToString("F3",CultureInfo.InvariantCulture):"",outcome,Safe(endpoint),(++eventSequence).ToString(CultureInfo.InvariantCulture)}));}catch{}}
        internal void Point(string stage,string endpoint){lock(gate){if(finished)return;seen.Add(stage);Write(stage,"point",clock(),null,endpoint);}}
        /// <summary>
        /// A stage that is already open is ignored, so a repeated Begin keeps the first start time.
        /// </summary>
        internal void Begin(string stage){lock(gate){if(finished||open.ContainsKey(stage))return;long at=clock();seen.Add(stage);open[stage]=at;Write(stage,"begin",at,null,"explicit_span");}}
        /// <summary>
        /// End without a matching Begin writes nothing. The duration is clamped at zero.
        /// </summary>
        internal void End(string stage,string endpoint="explicit_span"){lock(gate){long began;if(finished||!open.TryGetValue(stage,out began))return;open.Remove(stage);long at=clock();Write(stage,"end",at,Math.Max(0,(at-began)*1000.0/Stopwatch.Frequency),endpoint);}}
        /// <summary>
        /// Returns null if the attempt is finished or the stage is already open; a using statement
        /// accepts null. Disposing the span ends the stage.
        /// </summary>
        internal IDisposable Measure(string stage){lock(gate){if(finished||open.ContainsKey(stage))return null;Begin(stage);return new Span(this,stage);}}
        /// <summary>
        /// Interlocked.Exchange clears owner on the first Dispose, so any later Dispose does
        /// nothing.
        /// </summary>
        private sealed class Span:IDisposable{private ScenarioStageTelemetry owner;private readonly string stage;internal Span(ScenarioStageTelemetry owner,string stage){this.owner=owner;this.stage=stage;}public void Dispose(){Interlocked.Exchange(ref owner,null)?.End(stage);}}
        /// <summary>
        /// Maps event text prefixes to stage changes, and one event can trigger several of them. ev
        /// must not be null. Each method called here checks finished on its own.
        /// </summary>
        internal void Observe(string ev)
        {
            lock(gate)
            {
            if(ev.StartsWith("http_send")&&open.ContainsKey("S06")){End("S06","transport_dispatched");Begin("S07");}
            if(ev.StartsWith("entry_intent ")||ev.StartsWith("hotkey_state ")||ev.StartsWith("drag_released ")){End("S01","input_parameters_captured");}
            if(ev.StartsWith("local_rejected "))Result("LOCAL_REJECTED");
            if(ev.StartsWith("entry_ack ")||ev.StartsWith("move_ack ")||ev.StartsWith("protection_ack ")||ev.StartsWith("strategy_accepted ")){End("S07","native_ack_validated");Point("S07","native_ack_validated");}
            // The outcome is CONFIRMED when the text contains "outcome=Confirmed", UNKNOWN for
            // "outcome=Unknown", and REJECTED otherwise. Only a confirmed result adds the S08
            // point.
            if(ev.StartsWith("entry_result ")||ev.StartsWith("move_result ")||ev.StartsWith("drag_result ")||ev.StartsWith("protection_reconciled ")){bool confirmed=ev.Contains("outcome=Confirmed");Result(confirmed?"CONFIRMED":ev.Contains("outcome=Unknown")?"UNKNOWN":"REJECTED");if(confirmed){Point("S08","original_command_reconciled");}}
            }
        }
        /// <summary>
        /// outcome is set before the row is written, so this row and all later rows carry the new
        /// value.
        /// </summary>
        internal void Result(string value){lock(gate){if(!finished){outcome=Safe(value);Write("","command_result",clock(),null,"command_return; not user result");}}}
        internal void ExpectFrame(){lock(gate){if(!finished)awaitFrame=true;}}
        /// <summary>
        /// Projection, Mesh and Frame form a chain: each closes the span the previous one opened,
        /// writes a point, and opens the next. An End with no open span writes nothing, so only the
        /// point appears.
        /// </summary>
        internal void Projection(){lock(gate){if(finished)return;End("S08","exact_working_limit_observed");Point("S08","exact_working_limit_observed");Begin("S09");}}
        internal void Mesh(){lock(gate){if(finished)return;End("S09","exact_order_mesh_committed");Point("S09","exact_order_mesh_committed");Begin("S10");}}
        internal void Frame(){lock(gate){if(finished)return;End("S10","exact_order_visible_cpu_frame_end; not GPU presentation");Point("S10","exact_order_visible_cpu_frame_end");}}
        /// <summary>
        /// Clears the frame wait and finishes at once if no references remain; otherwise the last
        /// Release finishes the attempt.
        /// </summary>
        internal void CompleteFrame(){lock(gate){if(finished)return;Result("LIMIT_CREATED_AND_VISIBLE");awaitFrame=false;if(references==0)Finish();}}
        internal void Finish()
        {
            lock(gate)
            {
            if(finished)return;long at=clock();
            // Writes "incomplete" for spans still open and "not_observed" for stages never seen.
            // Stages that were seen and closed get no row here.
            for(int i=0;i<=10;i++){string stage="S"+i.ToString("00");if(open.ContainsKey(stage))Write(stage,"incomplete",at,null,"end_not_observed");else if(!seen.Contains(stage))Write(stage,"not_observed",at,null,"boundary_not_instrumented_or_not_reached");}
            Write("","attempt_end",at,null,awaitFrame?"frame_not_observed":"command_scope_end");finished=true;
            }
        }
        /// <summary>
        /// Walks the list backwards so that RemoveAt skips nothing. Each attempt's lock is taken
        /// inside the list lock, the same nesting Quit uses. The 60000 threshold is milliseconds
        /// since start.
        /// </summary>
        public static void Tick(){try{lock(PendingGate){long now=Stopwatch.GetTimestamp();for(int i=Pending.Count-1;i>=0;i--){var item=Pending[i];lock(item.gate){if(!item.finished&&(now-item.start)*1000.0/Stopwatch.Frequency>=60000){item.outcome="OBSERVATION_TIMEOUT";item.Finish();}if(item.finished)Pending.RemoveAt(i);}}}}catch{}}
        /// <summary>
        /// Each pending attempt is marked INTERRUPTED and finished before the writer is flushed.
        /// </summary>
        private static void Quit(){try{lock(PendingGate){foreach(var item in Pending){item.Result("INTERRUPTED");item.Finish();}Pending.Clear();}TelemetryAsyncWriter.Flush(1000);}catch{}}
    }
}
