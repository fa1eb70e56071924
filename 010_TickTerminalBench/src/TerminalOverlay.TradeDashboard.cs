/*
 * Lays out the trade settings dashboard in a scroll view: a header, four summary tiles, an
 * optional mode notice, and settings cards. At a content width of 1380 or more, the tiles sit in
 * one row and the cards in three columns. Otherwise there are two tiles per row and one column of
 * cards. The scroll height is the tallest column's height from the previous frame.
 */
using System.Globalization;
using UnityEngine;

namespace TickTerminalBench {
	public sealed partial class TerminalOverlay {
		private void DrawTradeSettingsDashboard(Rect bounds) {
			EnsureConnectionStyles();
			ConnectionCard(bounds);
			if (tradeDescription==null) {
				tradeDescription=new GUIStyle(muted){fontSize=12};
				tradeDescription.normal.textColor=new Color(.6f,.7f,.76f);
			}
			Rect viewport=new Rect(bounds.x+16,bounds.y+12,bounds.width-32,Mathf.Max(80,bounds.height-24));
			float contentWidth=viewport.width-20;
			bool wide=contentWidth>=1380;
			tradeDashboardScroll=GUI.BeginScrollView(viewport,tradeDashboardScroll,new Rect(0,0,contentWidth,tradeDashboardHeight));
			GUI.Label(new Rect(4,0,contentWidth-8,34),"TRADE SETTINGS",connectionTitle);
			GUI.Label(new Rect(4,37,contentWidth-8,25),"Configure order behavior, risk controls, market data, and emulator parameters.",label);
			// Until the trade settings exist, only a loading line is drawn, and the scroll view is
			// still closed.
			if (trade==null) { GUI.Label(new Rect(4,85,contentWidth-8,30),"Trading settings are loading...",muted); GUI.EndScrollView(); return; }
			bool blocked=false;
			bool realMode=SelectedTradingModeEnabled;
			bool stack=trade.TrainingStackEnabled;
			// Counts the four risk modules that are on, giving 0 to 4.
			int enabled=(trade.SmartTakeProfitEnabled?1:0)+(trade.smartStopLossEnabled?1:0)+(trade.trailingStopEnabled?1:0)+(trade.tpDecayEnabled?1:0);
			int columns=wide?4:2;
			// Width per tile after 14-pixel gaps; for example, content 1400 wide gives (1400 - 42)
			// / 4 = 339.5.
			float cardWidth=(contentWidth-14*(columns-1))/columns;
			// Precedence: the training stack is fixed at 200; the emulator has no cap; an
			// unvalidated license shows unverified; an unlimited flag or a non-positive cap shows
			// unlimited; otherwise the cap is shown with up to two decimals in invariant culture.
			string maxOrder=stack?"200 USDT":(!realMode&&!blocked)?"No license cap":licenseClient==null||!licenseClient.IsValidated?"Not verified":licenseClient.UnlimitedTrading||licenseClient.MaxOrderNotionalUsd<=0?"Unlimited":licenseClient.MaxOrderNotionalUsd.ToString("0.##",System.Globalization.CultureInfo.InvariantCulture)+" USDT";
			TradeSummary(new Rect(0,66,cardWidth,90),"layers","ACTIVE PROFILE",stack?"Training Stack":realMode?"Real Trading":"Emulator","Shared execution profile",TerminalTheme.Blue);
			TradeSummary(new Rect(cardWidth+14,66,cardWidth,90),"bar-chart-3","MAX ORDER",maxOrder,"Per trade limit",TerminalTheme.BuyTick);
			TradeSummary(new Rect(wide?(cardWidth+14)*2:0,wide?66:170,cardWidth,90),"shield-check","RISK MODULES",enabled+" / 4 enabled","Smart TP / SL, Trailing, TP Decay",TerminalTheme.Green);
			TradeSummary(new Rect(wide?(cardWidth+14)*3:cardWidth+14,wide?66:170,cardWidth,90),"settings","ENVIRONMENT",realMode?"Real Mode":"Emulation Mode",realMode?"Exchange selected by the instrument tab":"Internal execution for all venues",realMode?TerminalTheme.Green:TerminalTheme.Blue,true);
			// Cards start below the tiles (168, or 272 for two tile rows); in wide mode each of
			// three columns is (contentWidth - 32) / 3, and right remembers the top that each
			// column returns to.
			float y=wide?168:272,w=wide?(contentWidth-32)/3:contentWidth,right=y;
			if (!string.IsNullOrEmpty(tradingModeNotice)) {
				float noticeHeight=Mathf.Max(36,connectionCopy.CalcHeight(new GUIContent(tradingModeNotice),contentWidth-24)+16);
				ConnectionCard(new Rect(0,y,contentWidth,noticeHeight));
				GUI.Label(new Rect(12,y+8,contentWidth-24,noticeHeight-12),tradingModeNotice,connectionCopy);
				y+=noticeHeight+12;
				right=y;
			}
			// The finally block clears the drawing flag and closes the scroll view even if a card
			// body throws, keeping Begin and End balanced.
			tradeDashboardDrawing=true;
			try {
				TradeCard(0,ref y,w,"ORDER","file-text","Configure basic order parameters and account settings.",DrawDashboardOrder);
				TradeCard(0,ref y,w,"CHASE ENTRY | ALT+1 / ALT+3","target","Configure chase entry execution parameters.",DrawChaseSettings);
				if (!stack) TradeCard(0,ref y,w,"RISK-BASED SIZING","shield-check","Calculate and review position size before applying.",DrawRiskSizingSettings);
				// left keeps the bottom of the first column; in wide mode y resets to the top for
				// the next column, while narrow mode keeps stacking.
				float left=y; if (wide) y=right;
				DrawTradeExitCards(wide?w+16:0,ref y,w);
				left=Mathf.Max(left,y); if (wide) y=right;
				TradeCard(wide?(w+16)*2:0,ref y,w,"EMULATOR FEES","coins-stack","Trading fee parameters for simulation environment.",DrawTradeFeeCard);
				TradeCard(wide?(w+16)*2:0,ref y,w,"MARKET DATA","wifi","Spot market data and connection settings.",DrawTradeMarketCard);
				// The content height for the next frame is the bottom of the taller column plus 8.
				tradeDashboardHeight=Mathf.Max(left,y)+8;
			}
			finally { tradeDashboardDrawing=false; GUI.EndScrollView(); }
		}
		private void DrawDashboardOrder(ref float row,float width) {
			// Without the training stack, the regular editable order settings are drawn instead.
			if (!trade.TrainingStackEnabled) { DrawOrderApplySettings(ref row,width); return; }
			TradeValue(ref row,width,"Order profile","Training Stack");
			TradeValue(ref row,width,"Available, virtual USDT",trade.TrainingStackReady?trade.balanceUsd.ToString("0.00",System.Globalization.CultureInfo.InvariantCulture):"Sync required");
			TradeValue(ref row,width,"Margin / leverage","Up to 100 USDT / 2x");
			TradeValue(ref row,width,"Maximum order","200 USDT");TradeNotice(ref row,width,"First 100 virtual USDT free. Additional stack: 4 USDT.");
			if (TradeIconButton(new Rect(12,row,width-24,36),"plus-stack","ADD STACK +100 · 4 USDT")) OpenTrainingStackPayment();
			// A training stack error takes precedence over the status text.
			row+=44;string text=trainingStack?.Error??(trade.TrainingStackReady?"Size follows available balance. Settings are fixed.":"Waiting for account sync; close existing EMU positions.");
			float height=Mathf.Max(32,connectionCopy.CalcHeight(new GUIContent(text),width-24));GUI.Label(new Rect(12,row,width-24,height),text,connectionCopy);row+=height;
		}
		/// <summary>
		/// Draws a bordered notice with an info icon. The text is measured at width - 74 plus 18
		/// padding, with a 40-pixel minimum, and the row then moves down by that height plus 10.
		/// </summary>
		private void TradeNotice(ref float row,float width,string text) {
			float height=Mathf.Max(40,connectionCopy.CalcHeight(new GUIContent(text),width-74)+18);
			ConnectionCard(new Rect(12,row,width-24,height));TradeIcon(new Rect(22,row+10,20,20),"info-circle",TerminalTheme.Blue);
			GUI.Label(new Rect(52,row+9,width-74,height-12),text,connectionCopy);row+=height+10;
		}
	}
}
