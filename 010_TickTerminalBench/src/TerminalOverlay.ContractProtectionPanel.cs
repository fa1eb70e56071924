/*
 * Draws the account and protection panel on every IMGUI pass and starts the trading requests its
 * buttons trigger. DrawContractProtectionDetails lays out the panel and may stop early to show the
 * paper-session form, the review view or the account-mode view. Otherwise it resets per-tab state
 * when the selected tab changes. It then fills a scroll view with limit orders
 * (DrawContractQuantityOrders), position SL/TP rows and cleanup rows. Buttons call async void
 * senders that report back only through notice fields, which the next frame draws. Shared
 * dictionaries keyed by order target and the contractProtectionSubmitting flag stop repeat
 * submissions while a request is in flight.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.Trading.Execution;
using Lynx.Trading.Application;
using Screen = UnityEngine.Screen;
using Application = UnityEngine.Application;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Each order row takes 92 units, plus 44 for each notice shown. The caller's y is advanced
        /// by ref so later content starts below the orders.
        /// </summary>
        private void DrawContractQuantityOrders(ChartTabContext tab,TerminalExecutionLane lane,Lynx.Trading.Execution.ExecutionOrderView[] orders,ref float y)
        {
            // Drops typed quantities for orders that are no longer listed, so a target that
            // reappears starts from its known quantity. ToArray is needed because removing keys
            // while enumerating Keys would throw.
            foreach(var stale in contractOrderQuantities.Keys.Where(k=>!orders.Any(o=>o.Target.Equals(k))).ToArray())
                contractOrderQuantities.Remove(stale);
            // One snapshot per frame, so every row and the plan list below read the same command
            // list.
            var commands=lane.Snapshot().Commands;
            foreach(var order in orders)
            {
                // The notice follows the status of the last command recorded for this target. If
                // that command has left the snapshot, the previous notice stays. Any status other
                // than the three named ones reads as still awaiting evidence.
                if(contractQuantityCommands.TryGetValue(order.Target,out var commandId))
                {
                    var command=commands.FirstOrDefault(c=>c.Command.Id.Equals(commandId));
                    if(command!=null)
                        contractOrderNotices[order.Target]=command.AmendStatus==AmendStatus.Accepted?"Quantity change confirmed by order evidence.":command.AmendStatus==AmendStatus.Unknown?"Outcome is being reconciled; repeat submission is blocked.":command.AmendStatus==AmendStatus.Rejected?"Quantity: "+command.AmendStatus+" / "+command.Receipt?.Error:"Quantity change submitted; awaiting native evidence.";
                }
                lane.RequestOrdinaryLimitObservation(order);
                GUI.Label(new Rect(0,y,414,24),"LIMIT "+order.Side+" @ "+order.NativePrice?.ToString(CultureInfo.InvariantCulture),label);
                GUI.Label(new Rect(0,y+25,414,22),"Total "+order.KnownQuantity?.ToString(CultureInfo.InvariantCulture)+" / filled "+order.Filled.ToString(CultureInfo.InvariantCulture),muted);
                // Typed text persists across frames in contractOrderQuantities. On first draw it
                // is seeded with the known quantity, or empty when that is unknown.
                if(!contractOrderQuantities.TryGetValue(order.Target,out var value))value=order.KnownQuantity?.ToString(CultureInfo.InvariantCulture)??"";
                GUI.Label(new Rect(0,y+51,95,24),"New total",muted);
                contractOrderQuantities[order.Target]=TerminalTextInput.TextField(new Rect(98,y+51,154,24),value);
                // An AmendLimit counts as in flight until it is Accepted or Rejected.
                // Unknown therefore keeps the button disabled, which matches the "repeat
                // submission is blocked" notice.
                bool submitting=commands.Any(c=>c.Command.Primitive==ExecutionPrimitive.AmendLimit&&c.Command.Target.Equals(order.Target)&&c.AmendStatus!=AmendStatus.Accepted&&c.AmendStatus!=AmendStatus.Rejected);
                string editNotice=lane.ManualLimitEditBlockReason(order,true);
                // contractOrderEdits covers the gap between the click and the command appearing in
                // the snapshot. The remaining checks require confirmed terms, a native id, a
                // quantity and a price, and no block reason. GUI.enabled is restored afterwards so
                // later controls are not greyed out.
                bool was=GUI.enabled;GUI.enabled=was&&!submitting&&!contractOrderEdits.Contains(order.Target)&&order.TermsConfirmed&&!order.RecoveryRequired&&order.NativeOrderId!=null&&order.KnownQuantity!=null&&order.NativePrice!=null&&editNotice==null;
                if(GUI.Button(new Rect(260,y+51,154,24),submitting?"Awaiting evidence":"Apply quantity",panel))
                    SendContractQuantityEdit(tab,lane,order,contractOrderQuantities[order.Target]);
                GUI.enabled=was;y+=92;
                // A current block reason takes precedence over any stored submission notice.
                string notice=editNotice??(contractOrderNotices.TryGetValue(order.Target,out var priorNotice)?priorNotice:null);
                if(notice!=null){GUI.Label(new Rect(0,y,414,42),notice,new GUIStyle(muted){wordWrap=true});y+=44;}
                if(order.AttachedProtection!=null)
                {
                    // The price block reason is shown only for orders with attached protection,
                    // and only when it differs from the quantity reason, so the same text never
                    // appears twice.
                    string priceNotice=lane.ManualLimitEditBlockReason(order,false);
                    if(priceNotice!=null&&priceNotice!=editNotice){GUI.Label(new Rect(0,y,414,42),"Price: "+priceNotice,new GUIStyle(muted){wordWrap=true});y+=44;}
                }
            }
            // Plan-modify commands are filtered to this lane's context and this instrument, the
            // same filter used for the scroll-height count.
            var plans=commands.Where(c=>c.Command.Amend?.Route==AmendRoute.NativeAtomic&&c.Command.Id.Context.Equals(lane.Context)&&c.Command.Id.Instrument.Equals(tab.Instrument)).ToArray();
            // Only the newest eight are shown; for example, 11 plans skip the first 3. This
            // matches the Math.Min(8, …) term in the scroll height.
            foreach(var plan in plans.Skip(Math.Max(0,plans.Length-8)))
            {
                GUI.Label(new Rect(0,y,414,58),TerminalExchangeSessions.ContractEntryReplaceNotice(plan),new GUIStyle(muted){wordWrap=true});y+=64;
            }
        }
        /// <summary>
        /// The text is captured at click time. Because the method is async void, every failure must
        /// be caught inside it.
        /// </summary>
        private async void SendContractQuantityEdit(ChartTabContext tab,TerminalExecutionLane lane,Lynx.Trading.Execution.ExecutionOrderView captured,string text)
        {
            // Commas become dots, so "1,5" parses as 1.5. AllowDecimalPoint rejects signs,
            // thousands separators and exponents, and zero is refused as well.
            if(!decimal.TryParse(text.Replace(',','.'),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var quantity)||quantity<=0){contractOrderNotices[captured.Target]="Enter a positive total quantity, including filled quantity. Quantity increases are not supported.";return;}
            // HashSet.Add returns false while an edit for this target is running, so a second
            // click does nothing. The tab id, trading context and revision are captured to detect
            // a view change after the await.
            if(!contractOrderEdits.Add(captured.Target))return;var context=tab.Trading;var tabId=tab.Id;var revision=tab.TradingRevision;var instrument=tab.Instrument;
            try
            {
                // The "N" format gives a 32-hex-digit id without hyphens, so every attempt gets a
                // fresh command id.
                var preparation=lane.PrepareQuantityEdit(captured.Target.Context,captured.Target.Instrument,Guid.NewGuid().ToString("N"),captured,quantity,ContractInputLifetime);
                if(!preparation.Prepared){if(!Stale())contractOrderNotices[captured.Target]="Quantity: "+preparation.Error;return;}
                // The command id is stored before submitting, so drawing can track its amend
                // status while SubmitAsync is still pending. This happens even if the view has
                // gone stale.
                contractQuantityCommands[captured.Target]=preparation.Command.Id;
                if(!Stale())contractOrderNotices[captured.Target]="Quantity change submitted; awaiting native evidence.";
                var receipt=await lane.SubmitAsync(preparation.Command);
                // Accepted and Unknown are not final and wait for native evidence; any other
                // status shows the receipt error.
                if(!Stale())contractOrderNotices[captured.Target]="Quantity: "+receipt.Status+(receipt.Status==ReceiptStatus.Accepted||receipt.Status==ReceiptStatus.Unknown?" / awaiting native evidence":" / "+receipt.Error);
                // The view is stale if the tab was switched or its trading context or revision
                // changed. Notices are then skipped because they would describe a different view.
                bool Stale()=>tabId!=tab.Id||!tab.Trading.Equals(context)||tab.TradingRevision!=revision;
            }
            catch(Exception ex){if(tabId==tab.Id&&tab.Trading.Equals(context)&&tab.TradingRevision==revision)contractOrderNotices[captured.Target]="Quantity: "+ex.Message;}
            finally{contractOrderEdits.Remove(captured.Target);}
        }
        /// <summary>
        /// Runs every frame while the panel is open. Every early return skips the scroll view, so
        /// BeginScrollView and EndScrollView always stay paired.
        /// </summary>
        private void DrawContractProtectionDetails(float width)
        {
            // The panel sits 690 units left of the right edge, clamped so its x is never below 8.
            float panelX=Mathf.Max(8,width-690),panelY=66,panelWidth=460,panelHeight=540;
            var interactiveRect=new Rect(panelX,panelY,panelWidth,panelHeight);
            float guiScale=GetGuiScale();
            // The interactive rect is multiplied by the GUI scale to give its area in screen
            // pixels.
            feedQualityDetailsScreenRect=new Rect(interactiveRect.x*guiScale,interactiveRect.y*guiScale,interactiveRect.width*guiScale,interactiveRect.height*guiScale);
            GUI.Box(interactiveRect,GUIContent.none,darkPanelStatic);
            GUI.Label(new Rect(panelX+12,panelY+10,268,24),"ACCOUNT / PROTECTION",header);
            if(GUI.Button(new Rect(panelX+422,panelY+8,26,24),"X",panel))showFeedQualityDetails=false;
            // With no tab or no exchange, only the header and close button are drawn.
            var tab=simulator.GetTabContext(simulator.SelectedSymbolIndex);var exchange=BingxRoot;if(tab==null||exchange==null)return;
            if(GUI.Button(new Rect(panelX+284,panelY+10,128,24),"Review saved",panel))
                BeginLegacyStrategyReview(tab,exchange);
            // The saved-strategy review replaces the rest of the panel while it is open.
            if(showLegacyStrategyReview){DrawLegacyStrategyReview(panelX,exchange);return;}
            // In paper mode without a session, only the setup form is shown, and the method
            // returns before any lane is used.
            if(exchange.PaperExecutionSelected&&!exchange.HasPaperSession)
            {
                GUI.Label(new Rect(panelX+12,panelY+46,436,48),"Start a new simulation. Funds and leverage apply to each exchange account; orders use the common executor.",new GUIStyle(muted){wordWrap=true});
                GUI.Label(new Rect(panelX+12,panelY+108,230,24),"Opening USDT per exchange",label);
                paperOpeningBalance=TerminalTextInput.TextField(new Rect(panelX+260,panelY+108,180,24),paperOpeningBalance);
                GUI.Label(new Rect(panelX+12,panelY+141,230,24),"Fixed simulation leverage",label);
                paperLeverage=TerminalTextInput.TextField(new Rect(panelX+260,panelY+141,180,24),paperLeverage);
                GUI.Label(new Rect(panelX+12,panelY+174,230,24),"Maximum order notional",label);
                paperRiskCeiling=TerminalTextInput.TextField(new Rect(panelX+260,panelY+174,180,24),paperRiskCeiling);
                if(GUI.Button(new Rect(panelX+12,panelY+214,428,28),"Start new simulation",panel))
                    try{
                        // Uses the same normalisation as the quantity field but throws on bad
                        // input. The catch below turns that into the notice.
                        decimal Parse(string value)=>decimal.Parse(value.Replace(',','.'),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture);
                        var settings=new PaperAccountSettings(Parse(paperOpeningBalance),Parse(paperLeverage),.02m,.05m,TradingPositionMode.OneWay,Parse(paperRiskCeiling));
                        exchange.BeginPaperSession(settings,out contractProtectionNotice);
                    }catch(Exception ex){contractProtectionNotice=ex.Message;}
                if(GUI.Button(new Rect(panelX+12,panelY+252,428,28),"Restore saved simulation (execution disabled)",panel))
                    exchange.RestorePaperSession(out contractProtectionNotice);
                GUI.Label(new Rect(panelX+12,panelY+296,436,92),contractProtectionNotice??"New sessions preserve previous journals but initialize separate funds. Maker fee 0.02%; taker fee 0.05%.",new GUIStyle(muted){wordWrap=true});return;
            }
            // Switching tabs clears the trigger text, notice, scroll position and per-order text
            // and notices, so values typed for one instrument never carry over to another.
            if(contractProtectionTabId!=tab.Id){contractProtectionTabId=tab.Id;contractProtectionTrigger="";contractProtectionNotice=null;contractProtectionScroll=Vector2.zero;contractOrderQuantities.Clear();contractOrderNotices.Clear();}
            if(!exchange.TryGetContractLane(tab,out var lane,out var unavailable)){GUI.Label(new Rect(panelX+12,panelY+46,436,80),unavailable??"Account execution unavailable.",new GUIStyle(muted){wordWrap=true});return;}
            GUI.Label(new Rect(panelX+12,panelY+42,280,24),lane.Context.Connection.Venue.Exchange+" / "+tab.Instrument.Symbol,label);
            if(GUI.Button(new Rect(panelX+300,panelY+42,148,24),"Export trace",panel))
            {
                var directory=Path.Combine(Application.persistentDataPath,"contract-execution","diagnostics");
                try{contractProtectionNotice="Trace saved: "+lane.ExportTrace(directory,tab.Instrument);}catch(Exception ex){contractProtectionNotice="Trace export: "+ex.Message;}
            }
            DrawContractConfigurationDetails(panelX,tab,lane);
            // Outside paper mode, the open account-modes view replaces the protection content.
            if(contractAccountModesOpen&&lane.Context.Mode!=TradingMode.Emulation){DrawContractAccountModes(panelX,tab,lane);return;}
            var positionsAvailable=lane.TryGetPositions(tab.Instrument,out var facts,out var current);
            // If positions are unavailable, an empty map is used, so the position loop draws
            // nothing and facts is never read.
            if(!positionsAvailable)current=new Dictionary<PositionKey,decimal>();
            GUI.Label(new Rect(panelX+12,panelY+174,130,24),"Trigger price",muted);
            contractProtectionTrigger=TerminalTextInput.TextField(new Rect(panelX+144,panelY+174,154,24),contractProtectionTrigger);
            if(GUI.Button(new Rect(panelX+306,panelY+174,142,24),contractProtectionBasis.ToString(),panel))
                contractProtectionBasis=(ProtectionTriggerBasis)(((int)contractProtectionBasis+1)%3);
            GUI.Label(new Rect(panelX+12,panelY+205,436,54),contractProtectionNotice??"Only confirmed SL/TP covers the observed position. Pending and unknown outcomes remain unconfirmed.",new GUIStyle(muted){wordWrap=true});
            var protection=lane.SnapshotCurrentProtection();
            var orders=ContractQuantityOrders(tab,lane);
            // The counts below only size the scroll content and decide whether to show the empty
            // message.
            int rows=0,cleanups=0,strategies=0;foreach(var pair in current)if(pair.Value>0)rows++;
            foreach(var strategy in lane.SnapshotStrategies())if(strategy.Target.Instrument.Equals(tab.Instrument))strategies++;
            foreach(var item in protection)if(item.Target.Instrument.Equals(tab.Instrument)&&item.FlatCleanupReady)cleanups++;
            int routeOperationCount=lane.Snapshot().Commands.Count(c=>c.Command.Amend?.Route==AmendRoute.NativeAtomic&&c.Command.Id.Context.Equals(lane.Context)&&c.Command.Id.Instrument.Equals(tab.Instrument));
            // Content height is an estimate per item type. For example, one position and one order
            // give 204+180+116 = 500. The minimum of 264 equals the viewport, so short content
            // does not scroll.
            contractProtectionScroll=GUI.BeginScrollView(new Rect(panelX+12,panelY+264,436,264),contractProtectionScroll,new Rect(0,0,414,Math.Max(264,rows*204+cleanups*78+strategies*80+orders.Length*180+Math.Min(8,routeOperationCount)*64+116)));
            float y=0;
            var tabAccountingNotice=trade?.ContractAccountingNotice(tab);
            if(!string.IsNullOrEmpty(tabAccountingNotice))
            {
                GUI.Label(new Rect(0,y,414,60),tabAccountingNotice,new GUIStyle(muted){wordWrap=true});y+=66;
            }
            DrawContractQuantityOrders(tab,lane,orders,ref y);
            if(!positionsAvailable){GUI.Label(new Rect(0,y,414,52),"Position evidence expired; background synchronization required.",muted);y+=58;}
            foreach(var pair in current)
            {
                // Zero or negative sizes are skipped, matching how rows were counted.
                if(pair.Value<=0)continue;
                GUI.Label(new Rect(0,y,414,24),pair.Key.Side+" / "+pair.Value.ToString(CultureInfo.InvariantCulture),label);
                foreach(var role in new[]{PositionProtectionRole.StopLoss,PositionProtectionRole.TakeProfit})
                {
                    bool protectionConflict;
                    // A conflict between observed resources disables both buttons for this role.
                    var observation=SelectContractProtectionResource(protection,pair.Key,role,out protectionConflict);
                    var resource=ContractProtectionState(observation,protectionConflict);
                    GUI.Label(new Rect(0,y+28,414,24),(role==PositionProtectionRole.StopLoss?"SL":"TP")+" / "+resource+(observation?.Trigger==null?"":" @ "+observation.Trigger.Value.ToString(CultureInfo.InvariantCulture)),muted);
                    var capabilities=lane.GetProtectionCapabilities(tab.Instrument,role,facts.PositionMode);
                    var action=ContractProtectionAction(observation);
                    var evidenceBasis=observation?.Observation?.Basis??observation?.Managed?.Evidence?.Basis;
                    // The button requires that no protection request is running, there is no
                    // conflict, and the capability supports the action with the toggled basis. Any
                    // action other than Set also needs a verified identity and an evidence basis.
                    bool was=GUI.enabled;GUI.enabled=was&&!contractProtectionSubmitting&&!protectionConflict&&capabilities!=null&&capabilities.Supports(action,facts.PositionMode,contractProtectionBasis)&&(action==PositionProtectionAction.Set||(observation?.IdentityVerified==true&&evidenceBasis!=null));
                    if(GUI.Button(new Rect(0,y+54,204,26),action+" "+(role==PositionProtectionRole.StopLoss?"SL":"TP"),panel))
                    {
                        SendContractProtection(tab,lane,pair.Key,role,action,null,action==PositionProtectionAction.Set?null:observation?.Identity);
                    }
                    // Removal is checked against the basis recorded in evidence, not the toggle,
                    // and that basis is passed on below.
                    GUI.enabled=was&&!contractProtectionSubmitting&&!protectionConflict&&observation?.IdentityVerified==true&&evidenceBasis!=null&&capabilities!=null&&capabilities.Supports(PositionProtectionAction.Remove,facts.PositionMode,evidenceBasis.Value);
                    if(GUI.Button(new Rect(210,y+54,204,26),"Remove "+(role==PositionProtectionRole.StopLoss?"SL":"TP"),panel))
                        SendContractProtection(tab,lane,pair.Key,role,PositionProtectionAction.Remove,evidenceBasis,observation.Identity);
                    GUI.enabled=was;y+=70;
                }
                // The strategy-start controls follow each position, with 32 units of spacing.
                DrawContractStrategyStart(tab,lane,pair.Key,ref y);y+=32;
            }
            foreach(var item in protection)
                if(item.Target.Context.Equals(lane.Context)&&item.Target.Instrument.Equals(tab.Instrument)&&item.FlatCleanupReady)
                {
                    GUI.Label(new Rect(0,y,414,24),"Remaining "+item.Role+" / "+item.Target.Side,muted);
                    bool was=GUI.enabled;GUI.enabled=was&&!contractProtectionSubmitting&&item.IdentityVerified&&!item.Conflict&&item.Identity!=null;
                    if(GUI.Button(new Rect(0,y+28,414,26),"Remove protection from closed position",panel))
                        SendContractOrphanRemoval(tab,lane,item.Identity);
                    GUI.enabled=was;y+=78;
                }
            DrawContractStrategyList(tab,lane,ref y);
            // The empty message appears only when there are no orders, positions, cleanups or
            // strategies.
            if(rows==0&&cleanups==0&&strategies==0&&orders.Length==0)GUI.Label(new Rect(0,y,414,40),"No open limit, position or verified remaining protection.",muted);
            GUI.EndScrollView();
        }
        /// <summary>
        /// A single flag guards all rows, so only one protection request runs at a time. Remove
        /// needs no trigger price.
        /// </summary>
        private async void SendContractProtection(ChartTabContext tab,TerminalExecutionLane lane,PositionKey target,PositionProtectionRole role,PositionProtectionAction action,ProtectionTriggerBasis? capturedBasis=null,NativeProtectionIdentity exactIdentity=null)
        {
            if(contractProtectionSubmitting)return;
            decimal? price=null;
            if(action!=PositionProtectionAction.Remove)
            {
                if(!decimal.TryParse(contractProtectionTrigger.Replace(',','.'),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var value)||value<=0){contractProtectionNotice="Enter a positive trigger price.";return;}
                price=value;
            }
            // An explicitly passed basis (as Remove passes) wins over the toggled one. The flag is
            // set before the first await.
            var basis=capturedBasis??contractProtectionBasis;contractProtectionSubmitting=true;
            try{var plan=lane.PrepareProtection(target.Context,target.Instrument,Guid.NewGuid().ToString("N"),target,role,action,price,basis,ContractInputLifetime,exactIdentity);
                // Notices are written only if the same tab is still shown.
                if(!plan.Prepared){if(contractProtectionTabId==tab.Id)contractProtectionNotice=role+": "+plan.Error;return;}
                var receipt=await lane.SubmitProtectionAsync(plan.Intent);
                if(contractProtectionTabId==tab.Id)contractProtectionNotice=role+": "+receipt.Status+(receipt.Status==ReceiptStatus.Accepted||receipt.Status==ReceiptStatus.Unknown?" / awaiting native evidence":" / "+receipt.Error);
                    // After Accepted or Unknown, recovery is awaited before finally clears the
                    // flag, so protection buttons stay disabled until it finishes.
                    if(receipt.Status==ReceiptStatus.Accepted||receipt.Status==ReceiptStatus.Unknown)
                        await lane.RecoverProtectionAsync(plan.Intent.Id);}
            catch(Exception ex){if(contractProtectionTabId==tab.Id)contractProtectionNotice="Protection: "+ex.Message;}
            finally{contractProtectionSubmitting=false;}}
    }
}
