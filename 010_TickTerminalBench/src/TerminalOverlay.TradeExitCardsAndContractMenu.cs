/*
 * Draws the trade settings cards (entry presets, exit levels, smart stop loss, trailing stop, TP
 * decay, fees and spot market data) as IMGUI rows, and writes each parsed value back into the
 * shared trade object every frame. It also handles the trading-contract top-bar button and its
 * drop-down panel, which share terminalContractMenuOpen and the button rect saved while drawing.
 * Periodic ticks run outside drawing: one re-enables remembered real trading every five seconds,
 * and one syncs the training-stack account into trade. A modal takes payment for extra training
 * stack through a QR code. The UI scale picker and the legacy welcome flow complete the file; the
 * welcome flow is switched off by a constant flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Lynx.Trading;
using Lynx.Trading.Execution;
using Lynx.Trading.Contracts;
using Lynx.Trading.Application;
using Lynx.Trading.Persistence;
using Lynx.TradingAdapters.Native;
using Lynx.TradingAdapters.Bybit;
using Lynx.Cache.Streaming;
using Lynx.ChartData.Canonical;
using Lynx.ChartData.Contracts;
using Lynx.TradingAdapters.BingX;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Text buffers are seeded from trade only while they are empty, so text the user is still
        /// typing survives across frames. Every frame then parses each buffer and pushes it back,
        /// and an unparseable entry falls back to the value trade already holds. Each card's row
        /// starts at 48 to leave room for the card header.
        /// </summary>
        private void DrawTradeExitCards(float x,ref float y,float tableWidth){
            float row=0f;
            BeginTradeCard(x,y,tableWidth,"ENTRY PRESETS","sliders-horizontal","Shared settings for all exchanges.");
            row=48f;
            TradeNotice(ref row,tableWidth,"Order size, risk, trailing and TP decay settings apply to every venue. Execution mode is shared; the instrument tab determines the exchange.");
            EndTradeCard(ref y,row);
            if(string.IsNullOrEmpty(tpPercentText))tpPercentText=trade.defaultTakeProfitPercent.ToString("0.###",CultureInfo.InvariantCulture);
            if(string.IsNullOrEmpty(slPercentText))slPercentText=trade.defaultStopLossPercent.ToString("0.###",CultureInfo.InvariantCulture);
            if(string.IsNullOrEmpty(limitSlPercentText))limitSlPercentText=trade.limitStopLossPercent.ToString("0.###",CultureInfo.InvariantCulture);
            if(string.IsNullOrEmpty(trailingActivationText))trailingActivationText=trade.trailingStopActivationPercent.ToString("0.###",CultureInfo.InvariantCulture);
            if(string.IsNullOrEmpty(trailingDistanceText))trailingDistanceText=trade.trailingStopDistancePercent.ToString("0.###",CultureInfo.InvariantCulture);
            if(string.IsNullOrEmpty(tpDecayAfterText))tpDecayAfterText=trade.tpDecayAfterSeconds.ToString("0.#",CultureInfo.InvariantCulture);
            if(string.IsNullOrEmpty(tpDecayToText))tpDecayToText=trade.tpDecayToPercent.ToString("0.###",CultureInfo.InvariantCulture);
            if(string.IsNullOrEmpty(tpDecayDurationText))tpDecayDurationText=trade.tpDecayDurationSeconds.ToString("0.#",CultureInfo.InvariantCulture);
            if(string.IsNullOrEmpty(smartSlLookbackText))smartSlLookbackText=trade.smartStopLossLookbackSeconds.ToString("0.#",CultureInfo.InvariantCulture);
            if(string.IsNullOrEmpty(smartSlBufferText))smartSlBufferText=trade.smartStopLossBufferPercent.ToString("0.###",CultureInfo.InvariantCulture);
            if(string.IsNullOrEmpty(smartSlMaxRiskText))smartSlMaxRiskText=trade.smartStopLossMaxRiskPercent.ToString("0.###",CultureInfo.InvariantCulture);
            BeginTradeCard(x,y,tableWidth,"EXIT LEVELS","bar-chart-3","Take profit and stop loss parameters.");
            row=48f;
            // The smart TP checkbox is written to trade on every frame rather than only when it
            // changes, so trade always mirrors the current checkbox state.
            trade.SetSmartTakeProfit(DrawSignalCheckRow(0f,row,tableWidth,"Smart TP · Alt + click target",trade.SmartTakeProfitEnabled));row+=24f;
            tpPercentText=DrawSignalSettingRow(ref row,tableWidth,"Take profit, %",tpPercentText,"");
            slPercentText=DrawSignalSettingRow(ref row,tableWidth,"Stop loss, %",slPercentText,"");
            limitSlPercentText=DrawSignalSettingRow(ref row,tableWidth,"Limit stop loss, %",limitSlPercentText,"");
            EndTradeCard(ref y,row);
            BeginTradeCard(x,y,tableWidth,"SMART STOP LOSS","shield-check","Dynamic stop loss based on recent price action.");
            row=48f;bool smartSlEnabled=DrawSignalCheckRow(0f,row,tableWidth,"Enabled",trade.smartStopLossEnabled);row+=24f;
            smartSlLookbackText=DrawSignalSettingRow(ref row,tableWidth,"Lookback, seconds",smartSlLookbackText,"");
            smartSlBufferText=DrawSignalSettingRow(ref row,tableWidth,"Buffer, %",smartSlBufferText,"");
            smartSlMaxRiskText=DrawSignalSettingRow(ref row,tableWidth,"Maximum risk, %",smartSlMaxRiskText,"");
            EndTradeCard(ref y,row);
            BeginTradeCard(x,y,tableWidth,"TRAILING STOP","trend-up","Trail stop after the position moves in your favor.");
            row=48f;bool trailingEnabled=DrawSignalCheckRow(0f,row,tableWidth,"Enabled",trade.trailingStopEnabled);row+=24f;
            trailingActivationText=DrawSignalSettingRow(ref row,tableWidth,"Activation, %",trailingActivationText,"");
            trailingDistanceText=DrawSignalSettingRow(ref row,tableWidth,"Distance, %",trailingDistanceText,"");
            EndTradeCard(ref y,row);
            BeginTradeCard(x,y,tableWidth,"TP DECAY","clock-3","Reduce take profit target over time.");
            row=48f;bool decayEnabled=DrawSignalCheckRow(0f,row,tableWidth,"Enabled",trade.tpDecayEnabled);row+=24f;
            tpDecayAfterText=DrawSignalSettingRow(ref row,tableWidth,"Delay, seconds",tpDecayAfterText,"");
            tpDecayToText=DrawSignalSettingRow(ref row,tableWidth,"Target take profit, %",tpDecayToText,"");
            tpDecayDurationText=DrawSignalSettingRow(ref row,tableWidth,"Duration, seconds",tpDecayDurationText,"");
            // All settings are applied while the TP DECAY card is still open, because every
            // checkbox and field has been drawn by this point; the card is closed afterwards with
            // the final row.
            trade.SetDefaultExitPercents(ParsePercentOrDefault(tpPercentText,trade.defaultTakeProfitPercent),ParsePercentOrDefault(slPercentText,trade.defaultStopLossPercent));
            trade.SetLimitStopLossPercent(ParsePercentOrDefault(limitSlPercentText,trade.limitStopLossPercent));
            trade.SetExitManagement(trailingEnabled,ParsePercentOrDefault(trailingActivationText,trade.trailingStopActivationPercent),ParsePercentOrDefault(trailingDistanceText,trade.trailingStopDistancePercent),decayEnabled,ParsePercentOrDefault(tpDecayAfterText,trade.tpDecayAfterSeconds),ParsePercentOrDefault(tpDecayToText,trade.tpDecayToPercent),ParsePercentOrDefault(tpDecayDurationText,trade.tpDecayDurationSeconds));
            trade.SetSmartStopLoss(smartSlEnabled,ParsePercentOrDefault(smartSlLookbackText,trade.smartStopLossLookbackSeconds),ParsePercentOrDefault(smartSlBufferText,trade.smartStopLossBufferPercent),ParsePercentOrDefault(smartSlMaxRiskText,trade.smartStopLossMaxRiskPercent));
            EndTradeCard(ref y,row);
        }

        /// <summary>
        /// The fee buffers are seeded only when they are null, not when they are empty, so a field
        /// the user clears stays blank instead of refilling. Fees reach trade only when both values
        /// parse and pass ValidEmulationFee; otherwise the last accepted fees stay in place.
        /// </summary>
        private void DrawTradeFeeCard(ref float row,float tableWidth){
            if(emulationMakerFeeText==null)emulationMakerFeeText=trade.EmulationMakerFeePercent.ToString("0.###",CultureInfo.InvariantCulture);
            if(emulationTakerFeeText==null)emulationTakerFeeText=trade.EmulationTakerFeePercent.ToString("0.###",CultureInfo.InvariantCulture);
            emulationMakerFeeText=DrawSignalSettingRow(ref row,tableWidth,"Maker fee, %",emulationMakerFeeText,"");
            emulationTakerFeeText=DrawSignalSettingRow(ref row,tableWidth,"Taker fee, %",emulationTakerFeeText,"");
            // A comma is replaced by a dot so that a value like "0,1" parses as 0.1 under the
            // invariant culture.
            bool makerValid=float.TryParse(emulationMakerFeeText.Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out var maker);
            bool takerValid=float.TryParse(emulationTakerFeeText.Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out var taker);
            // The single & evaluates both parse results, and the two fee checks run only after
            // both parses succeed.
            bool feesValid=makerValid&takerValid&&TradeStateSimulator.ValidEmulationFee(maker)&&TradeStateSimulator.ValidEmulationFee(taker);
            if(feesValid)trade.SetEmulationFees(maker,taker);
            // The value column switches to an input hint while either fee is invalid, so the user
            // sees why the fees were not applied.
            DrawTradeSettingsValue(ref row,tableWidth,"Per fill / notional",feesValid?"EMU only":"Enter 0 to 5%");
        }
        /// <summary>
        /// The marker checkbox state is read from chart only once, on the first draw after chart
        /// exists. The symbol field is refilled from the simulator whenever it is blank.
        /// </summary>
        private void DrawTradeMarketCard(ref float row,float tableWidth){
            if(!marketDataSettingsInitialized&&chart!=null){showSpotTradeMarkers=chart.showTradeMarkers;marketDataSettingsInitialized=true;}
            if(string.IsNullOrWhiteSpace(spotTradeSymbolText)&&simulator!=null)spotTradeSymbolText=simulator.CurrentSymbol;
            bool showSpot=DrawSignalCheckRow(0f,row,tableWidth,"Show spot trades",showSpotTradeMarkers);row+=38f;
            // Settings are reapplied only when the checkbox actually changes, while the symbol
            // field applies only through the APPLY button.
            if(showSpot!=showSpotTradeMarkers){showSpotTradeMarkers=showSpot;ApplyMarketDataSettings();}
            float valueX=tableWidth*0.5f;
            GUI.Label(new Rect(8f,row+7f,valueX-16f,24f),"Spot pair",label);
            // The field width is capped at 128 and leaves 90 for the button. For example, with
            // tableWidth 400, valueX is 200, the field is min(128, 110) = 110 wide, and APPLY
            // starts at x = 318.
            spotTradeSymbolText=DrawTextField(new Rect(valueX,row+3f,Mathf.Min(128f,tableWidth-valueX-90f),28f),spotTradeSymbolText,18);
            if(GUI.Button(new Rect(valueX+Mathf.Min(128f,tableWidth-valueX-90f)+8f,row+3f,70f,28f),"APPLY",tabInactive))ApplyMarketDataSettings();
            row+=38f;
            DrawTradeSettingsValue(ref row,tableWidth,"Spot connection",bybitFeed!=null?bybitFeed.SpotStatus:"SPOT OFF");
            GUI.Label(new Rect(8f,row+7f,valueX-16f,24f),"Tab limit policy",label);
            // The stored policy is clamped to the two toolbar indices for display, and the tab
            // state is saved only when the user picks a different index.
            int newPolicy=GUI.Toolbar(new Rect(valueX,row+3f,128f,28f),Mathf.Clamp(chartLimitPolicy,0,1),chartLimitPolicyLabels,tabInactive);
            if(newPolicy!=chartLimitPolicy){chartLimitPolicy=newPolicy;SaveTabState();}
            row+=38f;
            TradeNotice(ref row,tableWidth,"Spot market data is used for additional context and does not affect order execution.");
        }
        /// <summary>
        /// Places the 344×216 details panel just below the contract button, with x clamped so the
        /// panel stays 4 px inside the screen. For example, with a screen 1000 wide and the button
        /// at x = 900, x becomes 652. Max keeps the bound at 4 or more on screens narrower than the
        /// panel.
        /// </summary>
        private Rect TradingContractDetailsRect(){
            return new Rect(Mathf.Clamp(terminalContractButton.x,4f,Mathf.Max(4f,Screen.width-344f-4f)),
                terminalContractButton.yMax+4f,344f,216f);
        }

        /// <summary>
        /// Stores rect so the menu panel and the input handler can use it later.
        /// </summary>
        private void DrawTradingContractTopBar(Rect rect,bool realMode){
            terminalContractButton=rect;
            if(terminalContractLabel==null)terminalContractLabel=new GUIStyle(topBarHeading){alignment=TextAnchor.MiddleCenter,fontSize=11};
            // Profit Days takes priority over real mode for the accent color, and the grey-blue
            // color is used only in emulation.
            Color accent=licenseClient?.ProfitDaysSelected==true?TerminalTheme.Rgb(0,210,174,1f):realMode?TerminalTheme.Rgb(0,190,232,1f):TerminalTheme.Rgb(80,115,130,1f);
            DrawTopBarActionSurface(rect,accent,TerminalTheme.Rgb(4,22,30,1f));
            // Buttons narrower than 120 px show the short "Personal" label, except in Profit Days,
            // which always shows its own label.
            string contractText=licenseClient?.ProfitDaysSelected==true?"⚡ Profit Days · DEMO":rect.width<120f?"Personal":realMode?"Personal · LIVE":"Personal · EMU";
            // When new trading commands are not allowed, the label is replaced whatever mode is
            // chosen: "UNSELECTED" for an unselected context, otherwise a blocked notice.
            if(licenseClient!=null&&!licenseClient.NewTradingCommandsAllowed)
                contractText=licenseClient.SelectedTradingContext?.contextType=="UNSELECTED"?"UNSELECTED":"Context · BLOCKED";
            GUI.Label(new Rect(rect.x+8f,rect.y+1f,rect.width-27f,rect.height-2f),contractText,terminalContractLabel);
            GUI.Label(new Rect(rect.xMax-20f,rect.y+3f,15f,rect.height-6f),"⌄",terminalContractLabel);
            // An invisible button covering the whole rect toggles the menu and carries the
            // tooltip; the visible text and chevron are plain labels.
            if(GUI.Button(rect,new GUIContent(string.Empty,"View the current trading contract."),GUIStyle.none))
                terminalContractMenuOpen=!terminalContractMenuOpen;
        }
        /// <summary>
        /// Uses terminalContractButton as stored by the last top-bar draw. Escape closes the menu.
        /// A click outside both the panel and the button closes it, while a click on the button is
        /// left for the button itself to toggle. Every mouse-down inside the panel is consumed so
        /// controls underneath never receive it.
        /// </summary>
        private void HandleTradingContractMenuInput(){
            if(!terminalContractMenuOpen)return;Event current=Event.current;
            if(current.type==EventType.KeyDown&&current.keyCode==KeyCode.Escape){terminalContractMenuOpen=false;current.Use();return;}
            if(current.type!=EventType.MouseDown)return;Rect panel=TradingContractDetailsRect();
            if(!panel.Contains(current.mousePosition)){if(!terminalContractButton.Contains(current.mousePosition))terminalContractMenuOpen=false;return;}
            // This rect must match the OPEN LAUNCHER button in DrawTradingContractMenu, because
            // only this handler acts on clicks there.
            Rect launcherButton=new Rect(panel.x+12f,panel.yMax-38f,panel.width-24f,26f);
            if(launcherButton.Contains(current.mousePosition)){
                terminalContractMenuOpen=false;
                // A false result means the launcher was not found and a thrown exception means it
                // failed to start; both are shown in symbolSearchStatus instead of being rethrown.
                try{if(!OpenLynxLauncher())symbolSearchStatus="LYNX LAUNCHER NOT INSTALLED";}
                catch(Exception exception){Debug.LogWarning("Launcher start failed: "+exception.GetType().Name);symbolSearchStatus="LYNX LAUNCHER COULD NOT START";}
            }
            current.Use();
        }
        private void DrawTradingContractMenu(){
            // Draws only; clicks are handled in HandleTradingContractMenuInput.
            if(!terminalContractMenuOpen)return;Rect panel=TradingContractDetailsRect();bool realMode=SelectedTradingModeEnabled;
            bool demo=licenseClient?.ProfitDaysSelected==true;
            GUI.Box(panel,GUIContent.none,panelStatic);DrawSolidRect(new Rect(panel.x+1f,panel.y+1f,2f,panel.height-2f),TerminalTheme.Rgb(0,190,232,1f));
            GUI.Label(new Rect(panel.x+12f,panel.y+10f,panel.width-24f,20f),demo?"PROFIT DAYS · DEMO":"PERSONAL TRADING",header);
            GUI.Label(new Rect(panel.x+12f,panel.y+34f,panel.width-24f,18f),demo?"SERVER SIMULATION · NO MONETARY ELIGIBILITY":realMode?"REAL · OWN EXCHANGE ACCOUNTS":"EMU · TRAINING BALANCE",topBarCaption);
            DrawSolidRect(new Rect(panel.x+12f,panel.y+58f,panel.width-24f,1f),TerminalTheme.Rgb(34,65,75,1f));
            GUI.Label(new Rect(panel.x+12f,panel.y+67f,panel.width-24f,18f),demo?"Current terminal trading route: Profit Days":"Current terminal trading route: Personal",label);
            // demo is true only when licenseClient is non-null, so the direct licenseClient access
            // in the demo branches cannot be reached with a null client.
            GUI.Label(new Rect(panel.x+12f,panel.y+89f,panel.width-24f,34f),
                demo?"Virtual balance: "+(licenseClient.ProfitDaysState?.tradingBalance??"—")+" USDT · fixed order "+licenseClient.ProfitDaysOrderNotional+" USDT · Long only.":
                realMode?"Trade on your connected exchange accounts with your own funds.":"Practice trading with the terminal's simulated balance.",muted);
            GUI.Label(new Rect(panel.x+12f,panel.y+127f,panel.width-24f,34f),
                demo?licenseClient.ProfitDaysNotice:"Account permissions and exchange rules still apply.",muted);
            GUI.Label(new Rect(panel.x+12f,panel.y+165f,panel.width-24f,18f),"Switch trading contracts in Launcher.",topBarCaption);
            Rect launcherButton=new Rect(panel.x+12f,panel.yMax-38f,panel.width-24f,26f);
            DrawTopBarActionSurface(launcherButton,TerminalTheme.Rgb(0,166,215,1f),TerminalTheme.Rgb(8,22,32,1f));
            GUI.Label(launcherButton,"OPEN LAUNCHER",terminalContractLabel);
        }

        /// <summary>
        /// Runs at most once every five seconds of real time, and only when real trading is
        /// licensed and no training session, install or enable operation is underway. Real
        /// execution mode is selected as soon as either venue is wanted and enabled. A venue that
        /// is wanted but not yet enabled starts EnableRealTradingAsync.
        /// </summary>
        private void TickRememberedRealTrading(){
            if(TrainingSession.Enabled||TerminalUpdateManager.InstallationRequested||licenseClient?.CanUseRealTrading!=true||trade==null||tradingEnableOperation.Busy||Time.realtimeSinceStartupAsDouble<nextRememberedTradingCheck)return;
            nextRememberedTradingCheck=Time.realtimeSinceStartupAsDouble+5.0;
            // The Bybit side counts only if credentials exist and the saved preference for its
            // trading context asks for real trading.
            bool bybitConfigured=bybitPrivate?.HasCredentials==true&&RealTradingPreferences.Current.Wants(BybitTradingPreferenceContext());
            TerminalExchangeSessions sessions=BingxRoot;
            bool bybitReady=bybitConfigured&&bybitPrivate.TradingEnabled;
            bool bingxReady=sessions!=null&&sessions.BingXContext.HasValue&&RealTradingPreferences.Current.Wants(sessions.BingXContext.Value)&&sessions.BingXTradingEnabled;
            if(bybitReady||bingxReady)trade.SelectExecutionMode(true);
            // && binds tighter than ||, so this reads as "Bybit wanted but disabled" or "BingX
            // context present and wanted but disabled".
            if(bybitConfigured&&!bybitPrivate.TradingEnabled||sessions!=null&&sessions.BingXContext.HasValue&&RealTradingPreferences.Current.Wants(sessions.BingXContext.Value)&&!sessions.BingXTradingEnabled)
                _=EnableRealTradingAsync(true,null);
        }
        /// <summary>
        /// Builds the preference key: the testnet flag maps to the Testnet environment and anything
        /// else to Mainnet, combined with the accounting account id and Real mode.
        /// </summary>
        private Lynx.Trading.TradingContext BybitTradingPreferenceContext(){
            return new Lynx.Trading.TradingContext(new Lynx.Trading.ConnectionId(
                new Lynx.Trading.VenueKey("BYBIT",bybitPrivate.UseTestnet?Lynx.Trading.ExchangeEnvironment.Testnet:Lynx.Trading.ExchangeEnvironment.Mainnet),
                bybitPrivate.AccountingAccountId),Lynx.Trading.TradingMode.Real);
        }
        /// <summary>
        /// A failed save is only logged, so the caller carries on with the choice it already
        /// applied.
        /// </summary>
        private static void RememberTradingChoice(Lynx.Trading.TradingContext context,bool enabled){
            try{RealTradingPreferences.Current.Set(context,enabled);}
            catch(Exception){Debug.LogWarning("Trading preference could not be saved.");}
        }
        private static bool TrainingPointerBlocked{get{return false;}}
        /// <summary>
        /// Creates the client lazily, ticks it, and copies its snapshot into trade. The stack
        /// counts as ready only when the balance parses and the client is both Fresh and Settled.
        /// An unparseable or missing balance is passed as 0; for example, "150.5" is passed as
        /// 150.5.
        /// </summary>
        private void TickTrainingStack(){
            if(trade==null||TrainingSession.Enabled)return;
            if(trainingStack==null)trainingStack=new TrainingStackClient(null);
            // Tick failures are logged by exception type only, and the rest of the method still
            // runs with the current snapshot.
            try{trainingStack.Tick(licenseClient,false);}catch(Exception exception){Debug.LogWarning("Training Stack: "+exception.GetType().Name);}
            TrainingStackClient.Account account=trainingStack.Snapshot;
            bool required=licenseClient!=null&&licenseClient.HasAuthSession&&trainingStack.RequiresStack;
            float balance=0f;bool parsedBalance=account!=null&&float.TryParse(account.balance,NumberStyles.Float,CultureInfo.InvariantCulture,out balance);
            // Hands trade the client's Enqueue method, so trade settlement goes to the client.
            trade.TrainingSettlement=trainingStack.Enqueue;
            trade.ConfigureTrainingStack(required,parsedBalance&&trainingStack.Fresh&&trainingStack.Settled,account!=null?account.accountId:null,balance,trainingStack.EntryBlockReason);
        }
        /// <summary>
        /// Checkout starts only when no purchase exists, so reopening the modal reuses a pending
        /// order.
        /// </summary>
        private void OpenTrainingStackPayment(){
            TrainingStackModal=true;GUI.FocusControl(null);
            if(trainingStack!=null&&trainingStack.Purchase==null)trainingStack.Checkout();
        }
        private void DrawTrainingStackSettings(ref float row,float width){
            DrawTradeSettingsValue(ref row,width,"Order profile","TRAINING STACK");
            DrawTradeSettingsValue(ref row,width,"Available, virtual USDT",trade.TrainingStackReady?trade.balanceUsd.ToString("0.00",CultureInfo.InvariantCulture):"Sync required");
            DrawTradeSettingsValue(ref row,width,"Margin / leverage","Up to 100 USDT / 2x");
            DrawTradeSettingsValue(ref row,width,"Maximum order","200 USDT");
            GUI.Label(new Rect(8f,row,width-16f,36f),"First 100 virtual USDT free. Additional stack: 4 USDT.",new GUIStyle(muted){wordWrap=true});row+=42f;
            if(GUI.Button(new Rect(8f,row,width-16f,30f),"ADD STACK  +100 · 4 USDT",panel))OpenTrainingStackPayment();row+=38f;
            // A client error takes precedence over the ready and waiting texts.
            string view=trainingStack?.Error??(trade.TrainingStackReady?"Size follows available balance. Settings are fixed.":"Waiting for account sync; close existing EMU positions.");
            GUI.Label(new Rect(8f,row,width-16f,58f),view,new GUIStyle(muted){wordWrap=true});row+=64f;
        }
        private void DrawTrainingStackPayment(float width,float height){
            // GUI.enabled is forced on so the modal stays usable even when the caller drew with
            // controls disabled. Escape closes the modal and consumes the key.
            GUI.enabled=true;if(Event.current.type==EventType.KeyDown&&Event.current.keyCode==KeyCode.Escape){TrainingStackModal=false;Event.current.Use();return;}
            // The panel is centered and capped at 520×650 with a 12 px margin. For example, with a
            // width of 800 the panel is 520 wide and x = 140.
            float panelWidth=Mathf.Min(520f,width-24f);float panelHeight=Mathf.Min(650f,height-24f);float x=(width-panelWidth)/2f,y=(height-panelHeight)/2f;
            GUI.Box(new Rect(0,0,width,height),GUIContent.none,darkPanelStatic);GUI.Box(new Rect(x,y,panelWidth,panelHeight),GUIContent.none,panelStatic);
            GUI.Label(new Rect(x+16,y+14,panelWidth-100,24),"ADD TRAINING STACK",header);if(GUI.Button(new Rect(x+panelWidth-76,y+10,60,26),"CLOSE",panel)){TrainingStackModal=false;return;}
            GUI.Label(new Rect(x+16,y+48,panelWidth-32,24),"Pay 4 USDT → +100 virtual USDT",label);TrainingStackClient.Order order=trainingStack?.Purchase;
            // An order counts as expired once the current Unix time passes expiresAt, unless its
            // status is PAID or REVIEW.
            bool expired=order!=null&&DateTimeOffset.UtcNow.ToUnixTimeSeconds()>order.expiresAt&&order.status!="PAID"&&order.status!="REVIEW";
            // The texture is rebuilt only when the QR source string changes, including changes to
            // or from null, and the old texture is destroyed first so textures do not pile up.
            string qr=expired?null:order?.qr;if(qr!=trainingQRSource){trainingQRSource=qr;if(trainingQR!=null)UnityEngine.Object.Destroy(trainingQR);trainingQR=null;
                // Only PNG data URLs shorter than 200000 characters are decoded, and 22 is the
                // length of that prefix. A texture that fails to load is destroyed, and any
                // decoding exception simply leaves no QR on screen.
                if(qr!=null&&qr.StartsWith("data:image/png;base64,")&&qr.Length<200000){try{var texture=new Texture2D(2,2);if(texture.LoadImage(Convert.FromBase64String(qr.Substring(22)))){trainingQR=texture;}else UnityEngine.Object.Destroy(texture);}catch{}}}
            // The QR size is the smaller of 230 and 36% of the panel height; at a panel height of
            // 650 that gives min(230, 234) = 230.
            float size=Mathf.Min(230f,panelHeight*.36f);if(trainingQR!=null)GUI.DrawTexture(new Rect(x+(panelWidth-size)/2f,y+84f,size,size),trainingQR,ScaleMode.ScaleToFit);
            else GUI.Label(new Rect(x+16,y+100,panelWidth-32,80),trainingStack?.Error??"Preparing payment…",new GUIStyle(muted){wordWrap=true});
            float infoY=y+94f+size;string status=expired?"EXPIRED":order?.status??"NOT READY";GUI.Label(new Rect(x+16,infoY,panelWidth-32,22),"Status: "+status,header);infoY+=28f;
            GUI.Label(new Rect(x+16,infoY,panelWidth-32,44),"After payment, submit the Bybit operation ID and sender UID. Credit is added after receipt verification.",new GUIStyle(muted){wordWrap=true});
            infoY+=48f;GUI.Label(new Rect(x+16,infoY,150,22),"Bybit operation ID",muted);trainingReceipt=TerminalTextInput.TextField(new Rect(x+170,infoY,panelWidth-186,24),trainingReceipt,128,null);infoY+=30f;
            GUI.Label(new Rect(x+16,infoY,150,22),"Sender UID",muted);trainingPayer=TerminalTextInput.TextField(new Rect(x+170,infoY,panelWidth-186,24),trainingPayer,64,null);infoY+=34f;
            // Submit is enabled only when the client is idle and an unpaid order exists;
            // GUI.enabled is turned back on right away so later controls are not affected.
            GUI.enabled=trainingStack!=null&&!trainingStack.Busy&&order!=null&&order.status!="PAID";if(GUI.Button(new Rect(x+16,infoY,panelWidth-32,28),"SUBMIT PAYMENT FOR VERIFICATION",panel))trainingStack.SubmitClaim(trainingReceipt,trainingPayer);GUI.enabled=true;infoY+=34f;
            GUI.Label(new Rect(x+16,infoY,panelWidth-32,42),trainingStack?.Error??(status=="PAID"?"Payment confirmed. Stack added.":"Do not pay an expired QR. Payment alone does not change your license."),new GUIStyle(muted){wordWrap=true});
            // The same button either retries or buys again after a PAID status; both call
            // Checkout, which is blocked while the client is busy.
            GUI.enabled=trainingStack!=null&&!trainingStack.Busy;if(GUI.Button(new Rect(x+16,y+panelHeight-40,panelWidth-32,28),status=="PAID"?"BUY ANOTHER STACK":"REFRESH / RETRY",panel))trainingStack.Checkout();GUI.enabled=true;
        }
        private void DrawUiScaleSetting(Rect area){
            GUI.Label(new Rect(area.x,area.y,74f,28f),"UI Scale",label);
            // IndexOf returns -1 when the stored percent is not in Options, and then no tab is
            // highlighted. The loop indexes Options by label position, so the two arrays have to
            // line up.
            string[] labels={"Auto","75%","100%","125%","150%","175%","200%"};int current=Array.IndexOf(TerminalUiScale.Options,TerminalUiScale.Percent);
            // The seven buttons share the width left after the 76 px caption; an area 600 wide
            // gives (600 − 76) / 7 ≈ 74.9 px each.
            float width=(area.width-76f)/labels.Length;
            for(int i=0;i<labels.Length;i++)if(GUI.Button(new Rect(area.x+76f+i*width,area.y,width-2f,28f),new GUIContent(labels[i],"Effective scale: "+Mathf.RoundToInt(TerminalUiScale.Current*100f)+"%"),i==current?tabActive:tabInactive)){TerminalUiScale.Set(TerminalUiScale.Options[i]);GUI.FocusControl(null);}
        }
        /// <summary>
        /// Always false, so TickWelcome clears the welcome screen and input blocking on every call,
        /// and OpenGettingStarted returns right after trying the launcher.
        /// </summary>
        internal static bool LegacyTerminalWelcomeEnabled{get{return false;}}
        public static bool WelcomeBlocksInput{get;private set;}
        private static string W(string en,string ru){return LynxWelcomeLanguage.Text(en,ru);}
        /// <summary>
        /// Welcome state is reloaded only when the account key changes, so it is read from storage
        /// once per account, not once per frame. Input is blocked only while a welcome screen is
        /// set.
        /// </summary>
        private void TickWelcome(){
            if(!LegacyTerminalWelcomeEnabled){welcomeScreen=null;WelcomeBlocksInput=false;return;}
            if(licenseClient==null||!licenseClient.AccountAuthenticated){WelcomeBlocksInput=false;return;}
            string key=LynxWelcomeState.AccountKey(licenseClient.AuthServiceUrl,licenseClient.AuthEmail);
            if(welcomeAccountKey!=key){
                welcomeAccountKey=key;welcomeState=LynxWelcomeState.Load(key);
                // The welcome is skipped if it was completed before or the launcher owns the
                // welcome.
                welcomeScreen=welcomeState.welcomeCompleted||licenseClient.LauncherOwnsWelcome?null:"welcome";
                // An account in EXPLORE mode has live trading switched off. If that fails, the
                // explore screen shows the returned error.
                if(welcomeState.userMode=="EXPLORE"&&bybitPrivate!=null&&bybitPrivate.TradingEnabled){
                    if(bybitPrivate.TrySetTradingMode(false,out string error)){bybitEnableLive=false;SyncStatisticsMode();}
                    else{welcomeScreen="explore";welcomeNotice=error;}
                }
                if(welcomeScreen!=null)WelcomeEvent("welcome_viewed");
            }
            WelcomeBlocksInput=welcomeScreen!=null;
        }
        private void WelcomeEvent(string name){ChartTelemetry.Log(name,string.Empty,"language="+LynxWelcomeLanguage.Current);}
        /// <summary>
        /// The launcher is preferred, and the in-terminal flow runs only when the launcher does not
        /// open and the legacy flag is on. TickWelcome is called first so welcomeState is loaded
        /// for the current account.
        /// </summary>
        private void OpenGettingStarted(){
            if(OpenLynxLauncher()||!LegacyTerminalWelcomeEnabled)return;
            TickWelcome();
            if(welcomeState==null)return;
            welcomeScreen="welcome";welcomeScroll=Vector2.zero;WelcomeBlocksInput=true;WelcomeEvent("welcome_viewed");
        }
    }
}
