/*
 * Shared drawing helpers for the trade settings cards. An icon is taken from a named region of one
 * artwork sheet when possible, or else from a texture loaded once per name and cached.
 * BeginTradeCard and EndTradeCard wrap a card body in a group and store its measured height under
 * the card title, so the next frame draws a border that fits the content. TradeCard pairs these
 * two calls around a body delegate that advances a row cursor.
 */
using UnityEngine;

namespace TickTerminalBench {
	public sealed partial class TerminalOverlay {
		private void TradeIcon(Rect r, string name, Color color) {
			// The sheet is loaded once; the flag is set even if loading returns null, so a missing
			// sheet is not retried.
			if (!tradeArtworkLoaded) {
				tradeArtwork=Resources.Load<Texture2D>("TradeSettingsIcons/artwork-sheet");
				tradeArtworkLoaded=true;
			}
			// The region is scaled to fit while keeping its aspect ratio, then centered; for
			// example, a 64x32 region in a 40x40 rect scales by 0.625 to 40x20.
			if (tradeArtwork!=null && TradeArtworkRegions.TryGetValue(name,out Rect region)) {
				float scale=Mathf.Min(r.width/region.width,r.height/region.height);
				Rect target=new Rect(r.center.x-region.width*scale*0.5f,r.center.y-region.height*scale*0.5f,region.width*scale,region.height*scale);
				Color previous=GUI.color;
				GUI.color=Color.white;
				// Texture coordinates start at the bottom-left, so the region's top-based y
				// becomes 1 - (y + height) / sheet height; sheet art is drawn untinted, ignoring
				// the color argument.
				GUI.DrawTextureWithTexCoords(target,tradeArtwork,new Rect(region.x/tradeArtwork.width,1f-(region.y+region.height)/tradeArtwork.height,region.width/tradeArtwork.width,region.height/tradeArtwork.height),true);
				GUI.color=previous;
				return;
			}
			// Null results are cached too, so a missing icon is not reloaded every frame.
			if (!tradeSettingsIcons.TryGetValue(name,out Texture2D icon)) {
				icon=Resources.Load<Texture2D>("TradeSettingsIcons/"+name);
				tradeSettingsIcons[name]=icon;
			}
			if (icon==null) return;
			Color old=GUI.color;
			GUI.color=color;
			GUI.DrawTexture(r,icon,ScaleMode.ScaleToFit,true);
			GUI.color=old;
		}
		private bool TradeIconButton(Rect r,string icon,string text) {
			DrawSolidRect(r,TerminalTheme.Blue);
			if (tradeActionStyle==null) {
				tradeActionStyle=new GUIStyle(panel);
				tradeActionStyle.normal.background=Solid(new Color(0,.07f,.12f));
				tradeActionStyle.hover.background=Solid(new Color(.010f,.13f,.21f));
			}
			// The leading spaces leave room for the icon, which is drawn after the button so it
			// sits on top.
			bool pressed=GUI.Button(new Rect(r.x+1,r.y+1,r.width-2,r.height-2),"     "+text,tradeActionStyle);
			TradeIcon(new Rect(r.x+12,r.center.y-11,22,22),icon,TerminalTheme.Blue);
			return pressed;
		}
		/// <summary>
		/// Shows the title with the hint as its tooltip, returns the edited text (null is shown as
		/// empty), and moves the row down by 24.
		/// </summary>
		private string TradeField(ref float row,float width,string title,string value,string hint) {
			float split=width*.49f;
			GUI.Label(new Rect(12,row+2,split-18,24),new GUIContent(title,hint),label);
			var border=new Rect(split,row+1,width-split-12,22);
			ConnectionCard(border);
			if (tradeFieldStyle==null) {
				tradeFieldStyle=new GUIStyle(GUI.skin.textField){padding=new RectOffset(8,5,2,2)};
				tradeFieldStyle.normal.background=Solid(new Color(.018f,.030f,.038f));
				tradeFieldStyle.hover.background=tradeFieldStyle.normal.background;
				tradeFieldStyle.focused.background=Solid(new Color(.025f,.090f,.120f));
				tradeFieldStyle.normal.textColor=TerminalTheme.Text;
			}
			string result=TerminalTextInput.TextField(new Rect(border.x+1,border.y+1,border.width-2,border.height-2),value??"",64,tradeFieldStyle);
			row+=24;
			return result;
		}
		private bool TradeSwitch(float x,float y,float width,string title,bool value) {
			GUI.Label(new Rect(x+12,y+4,width*.56f-18,24),title,label);
			Rect r=new Rect(x+width*.58f,y,100,24);
			// The invisible button flips the value and sets GUI.changed so change checks around
			// the caller see the edit.
			if (GUI.Button(r,new GUIContent("",title),GUIStyle.none)) { value=!value; GUI.changed=true; }
			TradeIcon(new Rect(r.x,r.y,40,24),value?"toggle-on":"toggle-off",value?TerminalTheme.Blue:TerminalTheme.Muted);
			GUI.Label(new Rect(r.x+49,r.y+4,46,24),value?"ON":"OFF",label);
			return value;
		}
		private void TradeValue(ref float row,float width,string title,string value) {
			GUI.Label(new Rect(12,row+2,width*.49f-18,24),title,label);
			ConnectionCard(new Rect(width*.49f,row+1,width*.51f-12,22));
			GUI.Label(new Rect(width*.49f+8,row+2,width*.51f-24,24),new GUIContent(value,value),label);
			row+=24;
		}
		private void BeginTradeCard(float x,float y,float width,string title,string icon,string detail) {
			tradeCardKey=title;
			// The border height is this title's height from the previous frame, or 260 on the
			// first draw. The group is 2400 tall so the body is not clipped before its height is
			// known. tradeCardKey holds only one title, so cards cannot nest.
			float viewport=tradeCardHeights.TryGetValue(title,out float stored)?stored:260;
			ConnectionCard(new Rect(x,y,width,viewport));
			GUI.BeginGroup(new Rect(x,y,width,2400));
			TradeIcon(new Rect(9,7,40,40),title=="EXIT LEVELS"?"exit-levels":title=="SMART STOP LOSS"?"smart-stop":icon,TerminalTheme.Blue);
			GUI.Label(new Rect(58,10,width-70,22),title,header);
			GUI.Label(new Rect(58,31,width-70,23),detail,tradeDescription);
		}
		private void EndTradeCard(ref float y,float row) {
			GUI.EndGroup();
			// The stored height is the final row plus 6, and the next card starts 12 below.
			tradeCardHeights[tradeCardKey]=row+6;
			y+=row+12;
		}
		private delegate void TradeCardBody(ref float row,float width);
		private void TradeCard(float x,ref float y,float width,string title,string icon,string detail,TradeCardBody body) {
			BeginTradeCard(x,y,width,title,icon,detail);
			// The body starts at row 48, below the icon and header.
			float row=48;
			body(ref row,width);
			EndTradeCard(ref y,row);
		}
		private void TradeSummary(Rect r,string icon,string caption,string value,string detail,Color color,bool modeControl=false) {
			ConnectionCard(r);
			// Tiles at least 330 wide get a large icon on the left with text inset 86; narrower
			// tiles get a small icon at the top right with inset 16.
			int inset=r.width>=330?86:16;
			TradeIcon(r.width>=330?new Rect(r.x+10,r.y+12,64,64):new Rect(r.xMax-46,r.y+8,34,34),icon,color);
			GUI.Label(new Rect(r.x+inset,r.y+13,r.width-inset-12,20),caption,muted);
			ConnectionText(new Rect(r.x+inset,r.y+31,r.width-inset-12-(modeControl?56:0),29),value,connectionValue,color);
			// The value text is shortened by 56 to make room for the mode toggle; its icon shows
			// off while SelectedTradingModeEnabled is true.
			if (modeControl) {
				Rect button=new Rect(r.xMax-54,r.y+31,42,28);
				if (GUI.Button(button,new GUIContent("","Switch between emulation and exchange trading"),GUIStyle.none)) ToggleExecutionMode();
				TradeIcon(button,SelectedTradingModeEnabled?"toggle-off":"toggle-on",SelectedTradingModeEnabled?TerminalTheme.Muted:TerminalTheme.Blue);
			}
			GUI.Label(new Rect(r.x+inset,r.y+64,r.width-inset-12,25),detail,tradeDescription);
		}
	}
}
