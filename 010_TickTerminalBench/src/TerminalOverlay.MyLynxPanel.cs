/*
 * Draws two parts of the terminal overlay with Unity IMGUI: a two-row drop-down under the search
 * venue button that switches symbol search between Bybit and BingX, and the member panel.
 * HandleSearchVenueMenuInput and DrawSearchVenueMenu each rebuild the same rectangle from
 * searchVenueButton, so the rows that are clicked line up with the rows that are drawn. DrawMyLynx
 * picks the panel's data source: command-line flags load a demo into myLynx, otherwise it defers
 * to DrawTestingRoute or to DrawMyLynxLive, which polls MyLynxBilling every frame. Both layouts
 * stack cards inside a scroll view by adding to a running y. They store the final y in
 * myLynxHeight, which sizes the next frame's scroll content.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Lynx.Trading;
using Lynx.Trading.Application;
using Lynx.Trading.Execution;
using Lynx.Trading.Persistence;
using Lynx.TradingAdapters.BingX;
using Lynx.TradingAdapters.Bybit;
using Lynx.TradingAdapters.Native;
using Lynx.TradingV2;
using Lynx.ChartData.Canonical;
using Lynx.ChartData.Contracts;
namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        void HandleSearchVenueMenuInput()
        {
            if(!searchVenueMenuOpen) return;
            // While symbolLookupInFlight is set, the menu is closed and ignores input, so the
            // venue cannot change during a lookup.
            if(symbolLookupInFlight){searchVenueMenuOpen=false;return;}

            Event e=Event.current;
            // Escape closes the menu and is consumed, so controls underneath never see it.
            if(e.type==EventType.KeyDown && e.keyCode==KeyCode.Escape)
            {
                searchVenueMenuOpen=false;
                e.Use();
                return;
            }

            // Only mouse-down events choose an option or dismiss the menu. Other event types pass
            // through untouched.
            if(e.type!=EventType.MouseDown) return;
            // This must stay identical to the rectangle in DrawSearchVenueMenu: directly below the
            // button, the same width, and two 30-pixel rows.
            Rect menu=new Rect(searchVenueButton.x,searchVenueButton.yMax+3,searchVenueButton.width,60);
            if(menu.Contains(e.mousePosition))
            {
                // The lower half selects BingX. With the menu at y=100, a click at y=130 or lower
                // picks BingX, and a click at y=129 picks Bybit.
                bool nextBingX=e.mousePosition.y>=menu.y+30;
                // A venue refused by ExchangeDevelopment.CanUse still consumes the click, but the
                // selection stays the same and the menu stays open.
                if(!ExchangeDevelopment.CanUse(nextBingX?"BINGX":"BYBIT")){e.Use();return;}
                searchBingX=nextBingX;
                // A venue change also drops the empty-slot preview lock with the "venue-change"
                // reason and clears lastAutoSymbolLookup before the status text is updated.
                ClearEmptySlotPreviewLock(string.Empty,"venue-change");
                lastAutoSymbolLookup=string.Empty;
                symbolSearchStatus=(searchBingX?"BINGX":"BYBIT") + " PUBLIC MARKET";
                searchVenueMenuOpen=false;
                e.Use();
                return;
            }
            // A click outside both the menu and the button closes the menu. Clicks on the button
            // itself are left alone here.
            if(!searchVenueButton.Contains(e.mousePosition)) searchVenueMenuOpen=false;
        }

        void DrawSearchVenueMenu()
        {
            if(!searchVenueMenuOpen) return;
            Rect menu=new Rect(searchVenueButton.x,searchVenueButton.yMax+3,searchVenueButton.width,60);
            GUI.Box(menu,GUIContent.none,panelStatic);
            // Row 0 is Bybit and row 1 is BingX, matching the half split in
            // HandleSearchVenueMenuInput. The selected row gets a highlight behind its label.
            for(int i=0;i<2;i++)
            {
                Rect option=new Rect(menu.x+1,menu.y+i*30,menu.width-2,29);
                if((i==1)==searchBingX) DrawSolidRect(option,TerminalTheme.Rgb(15,48,57));
                // A venue that CanUse refuses is drawn greyed out by disabling GUI for its label
                // only. The previous GUI.enabled is restored straight after.
                bool oldEnabled=GUI.enabled; GUI.enabled=oldEnabled&&ExchangeDevelopment.CanUse(i==0?"BYBIT":"BINGX");
                GUI.Label(new Rect(option.x+10,option.y+5,option.width-20,20),i==0?"Bybit":"BingX",label);
                GUI.enabled=oldEnabled;
            }
        }

        /// <summary>
        /// Builds the panel styles lazily on the first draw. lcTitle serves as the built flag, so
        /// all five styles are created together, copied from the label and muted styles.
        /// </summary>
        void EnsureMyLynxStyles()
        {
            if(lcTitle!=null)return;
            lcTitle=new GUIStyle(label){fontSize=23,fontStyle=FontStyle.Bold,wordWrap=true};
            lcNumber=new GUIStyle(lcTitle){fontSize=34,wordWrap=false};
            lcHeading=new GUIStyle(label){fontSize=15,fontStyle=FontStyle.Bold,wordWrap=true};
            lcBody=new GUIStyle(label){fontSize=13,wordWrap=true};
            lcSmall=new GUIStyle(muted){fontSize=12,wordWrap=true};
        }
        /// <summary>
        /// Forces GUI.color to white and overrides the shared style's text color only for this
        /// label. Both are then restored, so the tint does not leak into later draws that use the
        /// same GUIStyle.
        /// </summary>
        void LcText(Rect rect,string text,GUIStyle style,Color? color=null)
        {
            Color old=GUI.color;Color oldStyle=style.normal.textColor;
            GUI.color=Color.white;
            if(color.HasValue)style.normal.textColor=color.Value;
            GUI.Label(rect,text,style);style.normal.textColor=oldStyle;GUI.color=old;
        }
        /// <summary>
        /// Draws a 6-pixel bar: a full-width grid-colored track, then a fill scaled by value
        /// clamped to 0..1. For example, width 200 with value 0.37 fills 74 pixels, and value 1.4
        /// fills all 200.
        /// </summary>
        void LcBar(float x,float y,float width,float value,Color color)
        {
            Color old=GUI.color;
            GUI.color=TerminalTheme.Grid;GUI.DrawTexture(new Rect(x,y,width,6),Texture2D.whiteTexture);
            GUI.color=color;GUI.DrawTexture(new Rect(x,y,width*Mathf.Clamp01(value),6),Texture2D.whiteTexture);
            GUI.color=old;
        }
        void LcCard(Rect rect){GUI.Box(rect,GUIContent.none,darkPanelStatic);}
        /// <summary>
        /// Shows null or empty input as "Date pending". Otherwise it parses the text and prints the
        /// UTC day in invariant culture. Under RoundtripKind, text with an offset or Z keeps that
        /// zone, and text without one is treated by ToUniversalTime as local time.
        /// </summary>
        static string LcDate(string text)
        {
            if(string.IsNullOrEmpty(text))return "Date pending";
            DateTime date=DateTime.Parse(text,null,DateTimeStyles.RoundtripKind);
            date=date.ToUniversalTime();return date.ToString("dd MMM yyyy",CultureInfo.InvariantCulture);
        }
        void DrawMyLynx(Rect area)
        {
            EnsureMyLynxStyles();
            // The Getting Started button takes a 40-pixel strip at the top, and the rest of the
            // panel is shifted below it.
            if(GUI.Button(new Rect(area.xMax-190,area.y,180,30),"Getting Started",tabInactive))OpenGettingStarted();
            area.y+=40;area.height-=40;
            // A demo chosen by flag is stored in myLynx and reused on later frames. The live path
            // never sets myLynx, so it re-enters this branch on every frame.
            if(myLynx==null)
            {
                string[] startupArgs=Environment.GetCommandLineArgs();
                if(Array.IndexOf(startupArgs,"--my-lynx-founding-demo")>=0)
                {
                    myLynx=MyLynxProfile.Demo(1,DateTime.UtcNow);
                }
                else if(Array.IndexOf(startupArgs,"--my-lynx-member-demo")>=0)
                {
                    myLynx=MyLynxMember.Demo(DateTime.UtcNow,false,false);
                }
                else
                {
                    // DrawTestingRoute gets the first chance. When it returns true it has drawn
                    // this frame, and the live account view is skipped.
                    if(DrawTestingRoute(area))return;
                    DrawMyLynxLive(area);return;
                }
            }
            // A profile that carries Member is drawn by DrawMyLynxMember. Everything below is the
            // founding demo layout.
            if(myLynx.Member!=null){DrawMyLynxMember(area);return;}
            MyLynxProfile profile=myLynx;DateTime now=DateTime.UtcNow;
            float w=Mathf.Max(220f,area.width-20f);float y=0;
            LcText(new Rect(area.x,area.y,w,30),"MY LYNX",lcTitle);
            LcText(new Rect(area.x,area.y+32,w,32),"DEMO PROFILE · Illustrative progress, not your account balance.",lcBody,TerminalTheme.Amber);
            LcText(new Rect(area.x,area.y+68,w,30),profile.ProgramStatus(now),lcHeading,TerminalTheme.Green);
            // The content rect uses the height measured on the previous frame. The first frame may
            // scroll against a stale height until myLynxHeight is set at the end.
            myLynxScroll=GUI.BeginScrollView(new Rect(area.x,area.y+108,area.width,Mathf.Max(80,area.height-108)),myLynxScroll,new Rect(0,0,w,myLynxHeight));
            // Hero. Long achievement labels must never run outside its card.
            float heroBadgesPerRow=Mathf.Max(1f,Mathf.Floor((w-32)/160));
            // Badge rows are computed first so the hero card is tall enough. Each badge needs 160
            // pixels, so w=700 gives floor(668/160)=4 per row, and 6 badges give 2 rows and a card
            // of 154+50=204.
            float heroBadgeRows=Mathf.Ceil(profile.Badges.Length/heroBadgesPerRow);
            float heroCardHeight=154f+heroBadgeRows*25f;
            LcCard(new Rect(0,y,w,heroCardHeight));
            LcText(new Rect(16,y+12,w-32,30),profile.Lifetime?"Lifetime Unlocked":"Founding Member",lcTitle);
            float badgeX=16,badgeY=y+45;
            foreach(string badge in profile.Badges)
            {
                // This wrap test agrees with the per-row count above. At w=700 the fifth badge
                // would start at x=656, and 656+155 exceeds 684, so it moves to the next row.
                if(badgeX+155>w-16){badgeX=16;badgeY+=25;}
                Color oldBadge=GUI.color;GUI.color=new Color(.10f,.19f,.16f,1);GUI.DrawTexture(new Rect(badgeX,badgeY,155,22),Texture2D.whiteTexture);GUI.color=oldBadge;
                LcText(new Rect(badgeX+7,badgeY+2,141,18),badge,lcSmall,TerminalTheme.Green);badgeX+=160;
            }
            // The coin total, milestone line, bar and caption are stacked under the last badge
            // row, so they move down 25 pixels per extra row.
            float heroMainY=y+48+heroBadgeRows*25f;Rect coinR=new Rect(16,heroMainY,w-32,44);
            LcText(coinR,profile.Total+" / 100 Lynx Coins",lcNumber,TerminalTheme.Green);
            Rect milestone=new Rect(16,heroMainY+43,w-32,24);
            // Lifetime takes precedence over an ended program, which in turn takes precedence over
            // the remaining-coins count.
            string milestoneText=profile.Lifetime?"Founding Member · Lifetime License":profile.Ended(now)?"Founding Program Completed":profile.Remaining+" LC to Lifetime";
            LcText(milestone,milestoneText,lcHeading);
            LcBar(16,heroMainY+72,w-32,profile.Total/100f,TerminalTheme.Green);
            LcText(new Rect(16,heroMainY+84,w-32,20),profile.Lifetime?"Unlocked: "+LcDate(profile.LifetimeUtc):profile.Ended(now)?"Your earned Lynx Coins (LC) are permanent.":"Path to Lifetime · Lynx Coins (LC) measure your contribution to Lynx.",lcSmall);
            y+=heroCardHeight+12;
            // One reusable contribution card. Column count is a responsive layout fact.
            int foundingCols=w>=740?4:2;float contributionGap=10,contributionWidth=(w-28)/foundingCols;
            string[] foundingTitles={"Founding","Testing","Trading","Partnership"};
            int[]foundingCoins={profile.FoundingCoins,profile.Testing.Coins,profile.Trading.Coins,profile.Partnership.Coins};
            // Founding (index 0) shows only its coins. The other three show coins against these
            // caps.
            int[]foundingCaps={40,10,20,30};
            // Two columns need two 48-pixel rows (96 pixels); four columns need one row (48
            // pixels).
            float foundingRowsHeight=Mathf.Ceil(4f/foundingCols)*48f;
            LcCard(new Rect(0,y,w,foundingRowsHeight+38));
            for(int i=0;i<4;i++)
            {
                // Cells fill row by row. With two columns, index 3 lands in column 1 of row 1.
                float x=14+(i%foundingCols)*contributionWidth,cellY=y+8+(i/foundingCols)*48;
                LcText(new Rect(x,cellY,contributionWidth-8,20),foundingTitles[i],lcSmall);
                LcText(new Rect(x,cellY+20,contributionWidth-8,24),i==0?foundingCoins[i]+" LC":foundingCoins[i]+" / "+foundingCaps[i]+" LC",lcHeading,TerminalTheme.Green);
            }
            LcText(new Rect(14,y+foundingRowsHeight+8,w-28,22),"Founding Entry +"+profile.FoundingCoins+" LC · Completed",lcSmall);
            y+=foundingRowsHeight+50;
            // Track cards use three columns when w is at least 850, otherwise one. Cards are 298
            // pixels tall on a 310-pixel pitch.
            int cols=w>=850?3:1;float gap=contributionGap,cardW=(w-gap*(cols-1))/cols;int trackIndex=0;
            foreach(MyLynxTrack track in myLynx.Tracks)
            {
                float x=(trackIndex%cols)*(cardW+gap),cy=y+(trackIndex/cols)*310;
                LcCard(new Rect(x,cy,cardW,298));
                LcText(new Rect(x+14,cy+12,cardW-28,24),track.Name+(track.Completed?" Completed":""),lcHeading);
                LcText(new Rect(x+14,cy+43,cardW-28,28),track.Coins+" / "+track.Cap+" LC",lcTitle,TerminalTheme.Green);
                LcBar(x+14,cy+82,cardW-28,(float)track.Coins/track.Cap,TerminalTheme.Green);
                LcText(new Rect(x+14,cy+101,cardW-28,40),track.Activity+" "+track.ActivityName,lcBody);
                // The next target is shown only while ShowGoals holds and the track has one. After
                // that the text falls back to completed or permanent-LC wording.
                string goal=profile.ShowGoals(now)&&track.HasNext?"Next: "+track.NextTarget+" "+track.ActivityName+" → +"+track.NextCoins+" LC":track.Completed?"Track completed":"Your earned LC are permanent.";
                LcText(new Rect(x+14,cy+149,cardW-28,43),goal,lcBody,TerminalTheme.Blue);
                // Card content depends on position: the first card shows issue counts, the second
                // shows daily credited trades, and any later card shows the referral invite.
                if(trackIndex==0)
                {
                    LcText(new Rect(x+14,cy+198,cardW-28,46),myLynx.AcceptedIssues+" accepted issues\nNormal "+myLynx.NormalIssues+" · Major "+myLynx.MajorIssues+" · Critical "+myLynx.CriticalIssues,lcSmall);
                    // Switches the history filter to index 1 and scrolls to myLynxHistoryY, the
                    // offset recorded on the previous frame.
                    if(GUI.Button(new Rect(x+14,cy+255,cardW-28,28),"Testing activity",tabInactive)){myLynxFilter=1;myLynxScroll.y=myLynxHistoryY;}
                }
                else if(trackIndex==1)
                {
                    LcText(new Rect(x+14,cy+198,cardW-28,40),"Today: "+myLynx.CreditedToday+" / "+myLynx.DailyLimit+" credited trades",lcSmall);
                    bool enabled=GUI.enabled;GUI.enabled=false;GUI.Button(new Rect(x+14,cy+255,cardW-28,28),new GUIContent("Share in community","Unavailable in demo profile."),tabInactive);GUI.enabled=enabled;
                }
                else
                {
                    LcText(new Rect(x+14,cy+198,cardW-28,46),"Only Qualified Referrals affect Lynx Coins.",lcSmall,TerminalTheme.Amber);
                    // Copies the referral link to the clipboard. From then on the button shows the
                    // copy notice instead of its label.
                    if(GUI.Button(new Rect(x+14,cy+255,cardW-28,28),myLynxCopyNotice??"Copy Invite Link",tabInactive)){GUIUtility.systemCopyBuffer=profile.ReferralLink;myLynxCopyNotice="Demo link copied";}
                }
                trackIndex++;
            }
            // Space is reserved for three track cards: 930 pixels with one column, 310 with three.
            y+=Mathf.Ceil(3f/cols)*310;
            bool showGoals=profile.ShowGoals(now);float nextHeight=showGoals?150:96;
            LcCard(new Rect(0,y,w,nextHeight));
            LcText(new Rect(14,y+12,w-28,24),"Next Milestones",lcHeading);
            int shownGoals=0;
            foreach(MyLynxTrack goal in profile.Tracks)
            {
                // A track without a next goal is skipped. When goals are hidden, the loop stops at
                // the first track that has one, leaving shownGoals at 0 so the fallback text
                // appears.
                if(!goal.HasNext)continue;
                if(!showGoals)break;
                LcText(new Rect(14,y+46+shownGoals*30,w-28,28),goal.RemainingActivity+" more "+goal.ActivityName+" → +"+goal.NextCoins+" LC",lcBody);shownGoals++;
            }
            if(shownGoals==0)LcText(new Rect(14,y+46,w-28,40),profile.Lifetime?"Lifetime unlocked · All tracks completed.":profile.Ended(now)?"Program completed · Your earned LC are permanent.":"No upcoming milestones.",lcBody);
            y+=nextHeight+12;
            // The extension card is shorter once the extension is unlocked or the program has
            // ended, because the three-line unlock list is no longer shown.
            bool shownExtension=profile.ExtensionUnlocked||profile.Ended(now);float extensionHeight=shownExtension?168:230;
            LcCard(new Rect(0,y,w,extensionHeight));
            // Any day past 90 is labeled as the extended program unless the profile is lifetime or
            // ended.
            string phase=profile.Lifetime?"Lifetime Unlocked":profile.Ended(now)?"Founding Program Completed":profile.Day(now)>90?"Extended Founding Program":"Founding Program";
            LcText(new Rect(14,y+12,w-28,26),phase,lcHeading);
            Rect timeline=new Rect(14,y+47,w-28,24);
            // Days remaining are rounded up and never negative. For example, a 90-day phase at
            // 30.2 days elapsed leaves 59.8, shown as 60, and a phase already past its end shows
            // 0.
            string timelineText=profile.Lifetime?"Lifetime License · Unlocked "+LcDate(profile.LifetimeUtc):"Day "+profile.Day(now)+" of "+profile.PhaseDuration(now)+" · "+Math.Max(0,(int)Math.Ceiling((profile.Start.AddDays(profile.PhaseDuration(now))-now).TotalDays))+" days remaining in this phase";
            LcText(timeline,timelineText,lcBody);
            // The bar shows the elapsed fraction of the phase. For example, 45 of 90 days draws
            // half; lifetime draws it full.
            LcBar(14,y+83,w-28,profile.Lifetime?1:(float)((now-profile.Start).TotalDays/profile.PhaseDuration(now)),TerminalTheme.Blue);
            string horizon=profile.Lifetime?"Your earned Lynx Coins and Lifetime License are permanent.":profile.Ended(now)?"Your earned Lynx Coins are permanent.":profile.ExtensionUnlocked?"Extension unlocked: +90 days · Program ends "+profile.End.ToString("dd MMM yyyy",CultureInfo.InvariantCulture):"Unlock another 90 days by completing any one:\n10 Issue Points · 50 Shared Trades · 5 Qualified Referrals\nEnds "+profile.End.ToString("dd MMM yyyy",CultureInfo.InvariantCulture);
            LcText(new Rect(14,y+105,w-28,extensionHeight-114),horizon,lcBody);
            y+=extensionHeight+12;
            LcCard(new Rect(0,y,w,166));
            LcText(new Rect(14,y+12,w-28,24),"Referral performance",lcHeading);
            LcText(new Rect(14,y+42,w-28,38),profile.ReferralRegistrations+" registrations · "+profile.Partnership.Activity+" qualified · "+profile.Paid+" paid · "+profile.ActiveReferrals+" active",lcBody);
            LcText(new Rect(14,y+80,w-28,22),"Only Qualified Referrals affect Lynx Coins.",lcSmall);
            LcText(new Rect(14,y+105,w-28,22),"Invite code: "+profile.ReferralCode+" · Demo invite, not active",lcSmall);
            // The return value is discarded, so the field shows the link for selection and redraws
            // from ReferralLink each frame.
            TerminalTextInput.TextField(new Rect(14,y+132,w-28,24),profile.ReferralLink);
            y+=178;
            // Records where the history starts so the Testing activity button can scroll to it.
            myLynxHistoryY=y;
            LcText(new Rect(0,y,w,28),"Lynx Coins History",lcTitle);y+=38;
            float fx=0;
            for(int i=0;i<LcFilters.Length;i++)
            {
                // Each filter button is its text width plus 26 pixels. A button that would pass w
                // wraps to a new row 34 pixels lower.
                float fw=lcBody.CalcSize(new GUIContent(LcFilters[i])).x+26;
                if(fx+fw>w){fx=0;y+=34;}
                if(GUI.Button(new Rect(fx,y,fw,28),LcFilters[i],myLynxFilter==i?tabActive:tabInactive))myLynxFilter=i;
                fx+=fw+6;
            }
            y+=40;
            int shown=0;
            foreach(MyLynxEvent item in profile.History)
            {
                // profile.Matches decides which events pass the filter, using myLynxFilter as an
                // index into LcFilters.
                if(!profile.Matches(item,myLynxFilter))continue;
                LcCard(new Rect(0,y,w,78));
                LcText(new Rect(12,y+8,w-24,20),LcDate(item.DateUtc)+" · "+item.Track,lcSmall);
                LcText(new Rect(12,y+33,Mathf.Max(80,w-190),38),item.Description,lcBody);
                // Events with coins show them in green. Otherwise the event's issue points are
                // shown in blue.
                LcText(new Rect(w-175,y+33,160,35),item.Coins!=0?"+"+item.Coins+" LC":"+"+item.IssuePoints+" Issue Points",lcHeading,item.Coins!=0?TerminalTheme.Green:TerminalTheme.Blue);
                y+=88;shown++;
            }
            if(shown==0){LcText(new Rect(0,y,w,36),"No activity in this category.",lcSmall);y+=48;}
            // The measured height is saved for the next frame's scroll content rect.
            myLynxHeight=y+16;GUI.EndScrollView();
        }
        static string Lc(decimal n){return MyLynxBilling.Format(n);}
        void DrawMyLynxLive(Rect area)
        {
            // The billing loader is created once and then kept across frames.
            if(myLynxBilling==null)myLynxBilling=new MyLynxBilling(null);
            LicenseClient license=licenseClient;
            // Polls on every frame with force false, passing null credentials when there is no
            // license client. The Refresh button repeats the call with force true.
            myLynxBilling.Tick(license?.AuthServiceUrl??LicenseClient.ConfiguredAuthServiceUrl,license?.AuthToken,license?.DeviceId,false);
            LynxBillingSnapshot data=myLynxBilling.Snapshot;
            // A new snapshot instance clears the invite notice. A null snapshot also resets the
            // scroll position and the history filter.
            if(!ReferenceEquals(data,lastLiveSnapshot))
            {
                lastLiveSnapshot=data;
                liveInviteNotice=null;
                if(data==null)
                {
                    myLynxScroll=Vector2.zero;
                    liveHistoryFilter="All";
                }
            }
            float w=Mathf.Max(260f,area.width-20f);
            LcText(new Rect(area.x,area.y,w-100,30),"MY LYNX",lcTitle);
            // Refresh is disabled while a load is running.
            bool enabled=GUI.enabled;GUI.enabled=enabled&&!myLynxBilling.Busy;
            if(GUI.Button(new Rect(area.x+w-96,area.y,96,28),myLynxBilling.Busy?"Loading…":"Refresh",tabInactive))
                myLynxBilling.Tick(license?.AuthServiceUrl??LicenseClient.ConfiguredAuthServiceUrl,license?.AuthToken,license?.DeviceId,true);
            GUI.enabled=enabled;
            // An error message takes precedence over both the loading text and the update time,
            // which is shown in local time.
            string status=myLynxBilling.Error??(data==null?"Loading your account…":"Account data · Updated "+myLynxBilling.UpdatedUtc.ToLocalTime().ToString("HH:mm:ss"));
            LcText(new Rect(area.x,area.y+34,w,44),status,lcBody,myLynxBilling.Error!=null?TerminalTheme.Amber:TerminalTheme.Muted);
            // Until a snapshot exists, only the header and status are drawn.
            if(data==null)return;
            LynxBillingMember member=data.member;
            LynxBillingFounding founding=data.founding;
            float y=0;
            myLynxScroll=GUI.BeginScrollView(new Rect(area.x,area.y+84,area.width,Mathf.Max(80,area.height-84)),myLynxScroll,new Rect(0,0,w,myLynxHeight));
            LcCard(new Rect(0,y,w,204));
            LcText(new Rect(14,y+10,w-28,28),data.Lifetime?"Lifetime Member":data.IsFounding?"Founding Member":"Lynx Member",lcTitle);
            LcText(new Rect(14,y+47,w-28,44),Lc(data.Total)+" / 100 Lynx Coins",lcNumber,TerminalTheme.Green);
            // The lifetime date uses the member's lifetimeAt when it is positive, otherwise the
            // founding record's.
            LcText(new Rect(14,y+94,w-28,24),data.Lifetime?"Lifetime Unlocked · "+MyLynxBilling.Date(member.lifetimeAt>0?member.lifetimeAt:founding.lifetimeAt):Lc(100m-data.Total)+" Coins to Lifetime",lcHeading);
            LcBar(14,y+128,w-28,(float)(data.Total/100m),TerminalTheme.Green);
            string access="Plan: "+(license?.Plan??"—")+" · "+((license!=null&&license.CanAccessTerminal)?"Terminal access active":"Check license status");
            // Only the exact status "SUBSCRIPTION_ACTIVE" shows a paid end date. A missing
            // subscription passes 0 to MyLynxBilling.Date.
            string subscription=member.subscriptionStatus=="SUBSCRIPTION_ACTIVE"?"Paid subscription until: "+MyLynxBilling.Date(data.subscription?.currentPeriodEnd??0):"No active paid subscription period";
            LcText(new Rect(14,y+148,w-28,48),access+"\n"+subscription,lcBody);
            y+=216;
            // Either the founding or the member section is drawn, then the invitation. Each
            // advances y by ref, so the history starts below whatever they drew.
            if(data.IsFounding)DrawLiveFounding(data,w,ref y);else DrawLiveMember(data,w,ref y);
            DrawLiveInvitation(data,w,ref y);
            LcText(new Rect(0,y,w,28),"Lynx Coins History",lcTitle);y+=38;
            // Founding accounts filter by track; member accounts filter by subscription and
            // referral. The filters are matched by name, not by index.
            string[] filters=data.IsFounding?new[]{"All","Testing","Trading","Partnership","Coins"}:new[]{"All","Subscription","Referral","Coins"};
            float hx=0;
            foreach(string filter in filters)
            {
                float fw=lcBody.CalcSize(new GUIContent(filter)).x+26;
                if(hx+fw>w){hx=0;y+=34;}
                if(GUI.Button(new Rect(hx,y,fw,28),filter,liveHistoryFilter==filter?tabActive:tabInactive))liveHistoryFilter=filter;
                hx+=fw+6;
            }
            y+=40;
            int shown=0;
            foreach(LynxBillingEvent billing in myLynxBilling.History)
            {
                // "Coins" keeps events with a nonzero Delta or any reversedCoins. Other names keep
                // events whose TrackName equals the filter.
                if(liveHistoryFilter!="All"&&(liveHistoryFilter=="Coins"?billing.Delta==0m&&string.IsNullOrEmpty(billing.reversedCoins):billing.TrackName!=liveHistoryFilter))continue;
                // Row height fits the wrapped description at width w-190 plus 31 pixels, with a
                // 60-pixel minimum.
                float rowHeight=Mathf.Max(60,lcBody.CalcHeight(new GUIContent(billing.Description),w-190)+31);
                LcCard(new Rect(0,y,w,rowHeight));
                LcText(new Rect(12,y+4,w-24,18),MyLynxBilling.Date(billing.createdAt)+" · "+billing.TrackName,lcSmall);
                LcText(new Rect(12,y+25,w-190,rowHeight-27),billing.Description,lcBody);
                // Positive deltas get a "+" prefix, and negative ones rely on Lc's formatting. A
                // zero delta shows points when there are any, otherwise "0 LC".
                string amount=billing.Delta!=0m?(billing.Delta>0m?"+":"")+Lc(billing.Delta)+" LC":billing.points!=0?"+"+billing.points+" points":"0 LC";
                // Negative deltas are drawn in red; everything else is green.
                LcText(new Rect(w-166,y+25,154,28),amount,lcHeading,billing.Delta<0m?TerminalTheme.Red:TerminalTheme.Green);
                y+=rowHeight+6;shown++;
            }
            if(shown==0){LcText(new Rect(12,y,w-24,28),"No events in the loaded history.",lcSmall);y+=36;}
            // Load more is offered only while HasMore holds, and it is disabled during a load.
            if(myLynxBilling.HasMore)
            {
                GUI.enabled=enabled&&!myLynxBilling.Busy;
                if(GUI.Button(new Rect(0,y,180,28),"Load more history",tabInactive))myLynxBilling.LoadMore(license.AuthServiceUrl,license.AuthToken,license.DeviceId);
                GUI.enabled=enabled;y+=40;
            }
            myLynxHeight=y+16;GUI.EndScrollView();
        }
    }
}
