/*
 * Draws two scrollable IMGUI dashboards inside the terminal overlay: one for trading statistics
 * and one for per-event sound settings. The stats side gets its records from StatsHistorySource.
 * It then lays out four metric cards, three panels and a history table, and the grid switches
 * between side-by-side and stacked arrangements depending on content width. The sound side first
 * makes sure the audio settings exist and are normalized, then counts enabled events and loaded
 * samples. It then draws an event map, an editor and a global panel. The editor works on a draft
 * copy of the selected event, while map arrows and global controls change the live settings
 * directly.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Lynx.Trading;
using Lynx.Trading.Execution;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay
    {
        /// <summary>
        /// While an archive is open, its records are returned as they are. Otherwise the list is
        /// rebuilt at most once per Time.frameCount, so every call in the same frame gets the same
        /// list, including repeated GUI event passes.
        /// </summary>
        IReadOnlyList<TradeStateSimulator.TradeRecord> StatsHistorySource {
            get {
                if (viewedArchiveRecords != null) return viewedArchiveRecords;
                if (statsSourceFrame != Time.frameCount || unifiedStatsHistory == null) {
                    statsSourceFrame = Time.frameCount;
                    var exchanges = BingxRoot;
                    // The profit-days branch copies the list and then drops archived records with
                    // FindAll. The other branch merges trade history with closed positions through
                    // UnifiedStatsHistory.Build, using the same archive check. A null root gives
                    // an empty position array and a null context.
                    unifiedStatsHistory = licenseClient?.ProfitDaysSelected == true
                        ? new List<TradeStateSimulator.TradeRecord>(licenseClient.ProfitDaysTradeHistory)
                            .FindAll(record => !UserDataStore.Instance.IsTradeRecordArchived(record))
                        : UnifiedStatsHistory.Build(trade?.TradeHistory, exchanges?.BingXClosedPositions ?? Array.Empty<Lynx.Trading.ClosedAccountPosition>(), exchanges?.BingXContext, UserDataStore.Instance.IsTradeRecordArchived);
                }
                return unifiedStatsHistory;
            }
        }
        /// <summary>
        /// Only x and width are scaled. With a stretch of 1.5, (10,0,100,20) becomes (15,0,150,20).
        /// </summary>
        Rect StatsHistoryRect(float x,float y,float width,float height) { return new Rect(x*statsHistoryStretch,y,width*statsHistoryStretch,height); }
        void StatsIcon(Rect r,int i)
        {
            // The flag is set before loading, so a missing resource is not looked up again on
            // every frame; a null sheet then makes every call return early.
            if(!statsArtworkLoaded){statsArtworkLoaded=true;statsArtwork=Resources.Load<Texture2D>("StatsIcons/artwork-sheet");}
            if(statsArtwork==null)return;
            // The region is given in pixels with a top-left origin. Scale is the smaller ratio, so
            // the art keeps its aspect ratio and is centered: a 100x50 region in a 36x36 rect
            // gives scale 0.36 and draws 36x18. GUI.color is forced to white so the current tint
            // does not recolor the art, and it is restored afterwards.
            Rect src=StatsArtworkRegions[i]; float scale=Mathf.Min(r.width/src.width,r.height/src.height); Color prev=GUI.color;GUI.color=Color.white;
            // Texture coordinates start at the bottom-left, so v is flipped as 1 - yMax/height.
            GUI.DrawTextureWithTexCoords(new Rect(r.center.x-src.width*scale/2,r.center.y-src.height*scale/2,src.width*scale,src.height*scale),statsArtwork,new Rect(src.x/statsArtwork.width,1-(src.yMax/statsArtwork.height),src.width/statsArtwork.width,src.height/statsArtwork.height));GUI.color=prev;
        }
        void StatsCard(Rect r)
        {
            // The border comes from filling the outer color first and then the inner color inset
            // by 1 px.
            DrawSolidRect(r,new Color(.075f,.23f,.30f,1));DrawSolidRect(new Rect(r.x+1,r.y+1,r.width-2,r.height-2),new Color(.024f,.06f,.081f,1));
        }
        void StatsHeading(Rect r,int icon,string title,string subtitle)
        {
            // The 36 px icon sits at the left; the title and the subtitle are stacked to its
            // right.
            StatsCard(r);StatsIcon(new Rect(r.x+10,r.y+10,36,36),icon);ConnectionText(new Rect(r.x+56,r.y+10,r.width-68,22),title,header,StatsCyan);
            GUI.Label(new Rect(r.x+56,r.y+33,r.width-68,22),subtitle,connectionCopy);
        }

        /// <summary>
        /// The detects panel of the stats dashboard: how often each detect fired this session, the
        /// busiest first, and the latest hits with their drop.
        /// </summary>
        void DrawStatsDetects(Rect r)
        {
            StatsCard(r);
            ConnectionText(new Rect(r.x+14,r.y+10,r.width-28,22),"DETECTS",header,StatsCyan);
            GUI.Label(new Rect(r.x+14,r.y+33,r.width-28,22),signalDetectHits.Count+" fired this session",connectionCopy);
            if(signalDetectHits.Count==0){GUI.Label(new Rect(r.x+14,r.y+70,r.width-28,22),"No fired detects yet.",muted);return;}
            var counts=new Dictionary<string,int>(StringComparer.Ordinal);
            foreach(var hit in signalDetectHits){string name=hit.DetectName??"-";counts.TryGetValue(name,out int n);counts[name]=n+1;}
            var ranked=new List<KeyValuePair<string,int>>(counts);
            ranked.Sort((a,b)=>b.Value.CompareTo(a.Value));
            float y=r.y+64;
            for(int i=0;i<ranked.Count&&i<4;i++,y+=22)
            {
                GUI.Label(new Rect(r.x+14,y,r.width-90,20),ranked[i].Key,label);
                GUI.Label(new Rect(r.xMax-72,y,58,20),ranked[i].Value.ToString(CultureInfo.InvariantCulture),muted);
            }
            y+=8;
            for(int i=signalDetectHits.Count-1;i>=0&&y+20<=r.yMax-8;i--,y+=20)
            {
                var hit=signalDetectHits[i];
                GUI.Label(new Rect(r.x+14,y,r.width-28,20),hit.Time.ToString("HH:mm:ss",CultureInfo.InvariantCulture)+"  "+FormatTabSymbol(hit.Symbol)+"  "+hit.PriceDeltaPercent.ToString("+0.##;-0.##;0",CultureInfo.InvariantCulture)+"%",muted);
            }
        }

        void DrawStatsDashboard(Rect area)
        {
            // Profit-days stats are refreshed on every draw while that source is selected.
            if(licenseClient?.ProfitDaysSelected==true)licenseClient.RefreshProfitDaysStats();
            // The account-details view replaces the whole dashboard and returns before the scroll
            // view opens, so no begin/end pairing is left open.
            if(showBingxAccountDetails){
                if(GUI.Button(new Rect(area.x,area.y,160,26),"Back to Stats",tabInactive))showBingxAccountDetails=false;
                DrawBingXTradeHistory(new Rect(area.x,area.y+34,area.width,Mathf.Max(80,area.height-34)));
                return;
            }
            EnsureConnectionStyles();
            if(statsTableText==null){statsTableText=new GUIStyle(label){fontSize=11};statsTableText.normal.textColor=Color.white;}
            // Width is never below 560. At 1250 or more the three panels sit side by side,
            // otherwise they stack. At 1050 or more the metrics form one row of four, otherwise
            // two rows of two, 98 px apart.
            float contentWidth=Mathf.Max(560,area.width-18);const float gap=14;bool statsThreeColumns=contentWidth>=1250;int statsMetricColumns=contentWidth>=1050?4:2;
            // Metrics start at y=78. With two columns the panels start at 78+196+14=288; with four
            // they start at 190.
            float statsMetricsY=78+(statsMetricColumns==4?98:196)+gap;
            const float statsPanelHeight=324;
            // In the wide layout this gives 190+324+14=528. In the narrow, stacked layout it gives
            // 288+972+28+14=1302.
            float lowerY=statsMetricsY+(statsThreeColumns?statsPanelHeight:statsPanelHeight*3+gap*2)+gap;
            // History is at least 470 px tall, otherwise it fills the remaining height. The
            // content adds an 18 px bottom margin, so the view scrolls whenever the area is
            // smaller than that.
            float statsHistoryHeight=Mathf.Max(470,area.height-lowerY-18),contentHeight=lowerY+statsHistoryHeight+18;
            // Everything up to the GUI.EndScrollView at the end of the method is placed in content
            // coordinates.
            statsScroll=GUI.BeginScrollView(area,statsScroll,new Rect(0,0,contentWidth,contentHeight));
            DrawSolidRect(new Rect(0,0,contentWidth,contentHeight),new Color(.035f,.057f,.07f,1));
            StatsIcon(new Rect(22,12,44,40),5);
            GUI.Label(new Rect(80,10,contentWidth-102,34),"STATS",connectionTitle);
            GUI.Label(new Rect(80,47,contentWidth-102,24),viewedArchiveRecords!=null?"ARCHIVE | "+viewedArchiveName+" | ALL RECORDED MODES | Read-only":"Performance overview, trade history, and detect activity.",connectionCopy);
            // Archive takes precedence; otherwise performanceModeIndex 1 shows REAL and any other
            // value shows EMU.
            GUI.Label(new Rect(contentWidth-300,17,278,24),($"{(viewedArchiveRecords!=null?"ARCHIVE":performanceModeIndex==1?"REAL":"EMU")} | {System.DateTime.Now:dd.MM.yyyy HH:mm:ss}"),muted);
            // Three equal panels fit between the two 18 px margins with two gaps between them.
            float panelWidth=(contentWidth-36-2*gap)/3;
            // r is the detects panel, r2 performance and r3 the chart. They run left to right when
            // wide and top to bottom when stacked, in that order.
            Rect r=new Rect(18,statsMetricsY,statsThreeColumns?panelWidth:contentWidth-36,statsPanelHeight);
            Rect r2=new Rect(statsThreeColumns?18+panelWidth+gap:18,statsThreeColumns?statsMetricsY:statsMetricsY+statsPanelHeight+gap,statsThreeColumns?panelWidth:contentWidth-36,statsPanelHeight);
            Rect r3=new Rect(statsThreeColumns?18+2*(panelWidth+gap):18,statsThreeColumns?statsMetricsY:statsMetricsY+2*(statsPanelHeight+gap),statsThreeColumns?panelWidth:contentWidth-36,statsPanelHeight);
            // One timestamp is passed by reference to TraceUiPhase after each phase, with a label
            // per phase.
            long diagnosticsStart=Stopwatch.GetTimestamp();
            DrawStatsOverview(r2); TraceUiPhase(ref diagnosticsStart,"Stats/Performance");
            DrawStatsDetects(r); TraceUiPhase(ref diagnosticsStart,"Stats/Detects");
            DrawStatsChart(r3); TraceUiPhase(ref diagnosticsStart,"Stats/Chart");
            float metricWidth=(contentWidth-36-gap*(statsMetricColumns-1))/statsMetricColumns;
            // Win rate has one decimal place. Net uses a signed format, so 3.5 shows "+3.50$" and
            // zero shows "0.00$". A profit factor of 999 or more shows INF. The invariant culture
            // keeps a dot as the decimal separator.
            string[] mt={"TOTAL TRADES","WIN RATE","NET PnL","PROFIT FACTOR"},mv={statsCount.ToString(),statsWinRate.ToString("0.0",CultureInfo.InvariantCulture)+"%",statsNet.ToString("+0.00;-0.00;0.00",CultureInfo.InvariantCulture)+"$",statsProfitFactor>=999?"INF":statsProfitFactor.ToString("0.00",CultureInfo.InvariantCulture)};
            for(int i=0;i<4;i++){
                // Column is i%columns and row is i/columns. With two columns, card 3 lands at
                // column 1, row 1, y=78+98=176.
                Rect metric=new Rect(18+i%statsMetricColumns*(metricWidth+gap),78+i/statsMetricColumns*98,metricWidth,86);StatsCard(metric);
                // Only the net PnL card is colored by sign, green for zero or above and red below.
                Color metricColor=i==2?(statsNet>=0?TerminalTheme.Green:TerminalTheme.Red):StatsCyan;
                StatsIcon(new Rect(metric.x+10,metric.y+12,58,58),i);{GUI.Label(new Rect(metric.x+82,metric.y+9,metric.width-94,20),mt[i],muted);
                // With no trade object, every value shows a dash instead of the computed figures.
                ConnectionText(new Rect(metric.x+82,metric.y+30,metric.width-94,27),trade==null?"—":mv[i],connectionValue,metricColor);
                GUI.Label(new Rect(metric.x+82,metric.y+60,metric.width-94,23),i==2?"PnL %: "+statsPnlPercent:i==1?statsWins+" / "+statsCount+" wins":"Selected performance period",connectionCopy);}
            }
            // History takes the full content width at lowerY.
            DrawStatsHistory(new Rect(18,lowerY,contentWidth-36,statsHistoryHeight));
            TraceUiPhase(ref diagnosticsStart,"Stats/History");
            GUI.EndScrollView();
        }

        /// <summary>
        /// Cards fill a two-column grid, and the index passed by ref advances each call: index 3
        /// goes to column 1, row 1, y=27. A card whose title maps to a chart metric (index 0 or
        /// more) also acts as an invisible button that selects that metric, and the selected one
        /// gets a 3 px cyan bar. The title takes 57% of the width and the value 43%.
        /// </summary>
        void StatsMetric(ref int index,float width,string title,string value,Color color)
        {
            float cardWidth=(width-8)/2;
            Rect r=new Rect(index%2*(cardWidth+8),(index/2)*27,cardWidth,24);index++;
            int chartMetric=GetPerformanceMetricIndex(title);
            StatsCard(r);
            if(chartMetric>=0&&GUI.Button(r,GUIContent.none,GUIStyle.none))performanceChartMetricIndex=chartMetric;
            if(chartMetric==performanceChartMetricIndex)DrawSolidRect(new Rect(r.x,r.y,3,r.height),StatsCyan);
            GUI.Label(new Rect(r.x+7,r.y+3,r.width*.57f-7,20),title,muted);
            ConnectionText(new Rect(r.x+r.width*.57f,r.y+3,r.width*.43f-5,20),value,header,color);
            string statsTooltip=title=="MAX DD"
                ? "Maximum realized drawdown / current balance of the selected mode."
                : title=="PNL %"
                    ? "Sum of individual closed-trade PnL percentages; not compounded account return."
                    : title=="L / (L+M)"
                        ? "Limit share of known executed entry and exit legs of closed trades; mixed/unknown legs excluded."
                        : "Click to show this metric on the chart.";
            // An empty label with GUIStyle.none covers the card only to carry the tooltip. Three
            // titles get an explanation; all others get the click hint.
            GUI.Label(r,new GUIContent("",statsTooltip),GUIStyle.none);
        }

        void DrawSoundsDashboard(Rect area)
        {
            EnsureConnectionStyles();
            EnsureDetectAlertSampleSlots();
            // Settings are created if missing and normalized on every draw, before anything reads
            // them.
            if(soundSettings.Audio==null)soundSettings.Audio=new TerminalAudioSettings();
            soundSettings.Audio.Normalize();
            RefreshAvailableSoundSamples();
            // A negative selection means no event has been chosen yet, so the first draw
            // normalizes the settings and selects event 0.
            if(soundsSelected<0){ NormalizeSoundSettingsByEvent(); SelectSoundEvent(0);}
            const float m=18,gap=14;
            float width=Mathf.Max(540,area.width-18);
            bool three=width>=1200;
            int cols=width>=1050?4:2;
            float statusW=(width-m*2-gap*(cols-1))/cols;
            // The top band is 90 plus one or two card rows plus 14, so 214 with four columns. Each
            // panel is 600 px tall.
            float topH=90+(cols==4?110:220)+14; const float mapH=600;
            float map2Y=topH;
            // Stacked, the content is 214+1800+28+18=2060 with four columns.
            float content=map2Y+(three?mapH:mapH*3+gap*2)+18;
            // Content height is at least area.height-1 and the background at least area.height, so
            // the fill covers the view even when the content is short.
            soundsScroll=GUI.BeginScrollView(area,soundsScroll,new Rect(0,0,width,Mathf.Max(area.height-1,content)));
            DrawSolidRect(new Rect(0,0,width,Mathf.Max(area.height,content)),new Color(.035f,.057f,.07f,1));
            SoundArtwork(new Rect(22,14,42,42),2);GUI.Label(new Rect(78,12,width-100,35),"SOUNDS",connectionTitle);
            GUI.Label(new Rect(78,51,width-100,25),"Configure terminal sound events, samples, and playback behavior.",connectionCopy);
            int enabledEvents=0,readySamples=0;
            // The seven events are fixed. An event counts as enabled only when its flag is on and
            // its sample is not "None". Readiness counts samples that load to a clip, whether the
            // event is enabled or not.
            for(int i=0;i<7;i++){
                if(soundSettings.Audio.Events[i].Enabled&&SoundSample(i)!="None")enabledEvents++;
                if(LoadSoundSample(SoundSample(i))!=null)readySamples++;
            }
            string[] titles={"ACTIVE PACK","ENABLED EVENTS","MASTER VOLUME","AUDIO STATUS"};
            // Master is shown as a rounded percent, so 0.8 shows 80%.
            string[] subs={"Local library",enabledEvents+" / 7",Mathf.RoundToInt(soundSettings.Audio.Master*100)+"%",readySamples==7?"Samples ready":readySamples+" / 7 ready"};
            string[] subs2={"Your installed sound samples","Events with assigned samples","Global playback level","Loaded samples; test to verify output"};
            for(int i=0;i<4;i++){
                Rect cardRect=new Rect(m+(i%cols)*(statusW+gap),88+(i/cols)*110,statusW,96);
                // The status card switches to artwork 15 and amber text unless all seven samples
                // loaded.
                SoundCard(cardRect);SoundArtwork(new Rect(cardRect.x+10,cardRect.y+16,60,60),(i==3&&readySamples!=7)?15:i);
                GUI.Label(new Rect(cardRect.x+84,cardRect.y+10,cardRect.width-94,20),titles[i],muted);
                ConnectionText(new Rect(cardRect.x+84,cardRect.y+32,cardRect.width-94,27),subs[i],connectionValue,i==3&&readySamples!=7?TerminalTheme.Amber:SoundsCyan);
                GUI.Label(new Rect(cardRect.x+84,cardRect.y+65,cardRect.width-94,28),subs2[i],connectionCopy);
            }
            float mapW=three?(width-2*m-2*gap)/3:width-2*m;
            // sr1 is the map, sr2 the editor and sr3 the globals; they sit side by side when wide
            // and stack otherwise.
            Rect sr1=new Rect(m,topH,mapW,mapH),sr2=new Rect(!three?m:m+mapW+gap,!three?map2Y+mapH+gap:topH,mapW,mapH),sr3=new Rect(!three?m:m+(mapW+gap)*2,!three?map2Y+(mapH+gap)*2:topH,mapW,mapH);
            DrawSoundMap(sr1);DrawSoundEditor(sr2);DrawSoundGlobals(sr3,readySamples);
            GUI.EndScrollView();
        }
        void DrawSoundMap(Rect r)
        {
            SoundPanelHeading(r,4,"EVENT SOUND MAP","Select an event to configure its sound.");
            for(int i=0;i<7;i++){
                // Rows are 62 px tall, 69 px apart, starting 80 px below the panel top.
                Rect row=new Rect(r.x+12,r.y+80+i*69,r.width-24,62);
                bool selected=soundsSelected==i;
                // A selected row is filled cyan, then overdrawn with an inner body inset by 1 px,
                // which leaves a cyan border.
                SoundCard(row);if(selected)DrawSolidRect(row,SoundsCyan);
                Rect rowBody=new Rect(row.x+1,row.y+1,row.width-2,row.height-2);
                DrawSolidRect(rowBody,selected?new Color(.015f,.12f,.17f):new Color(.024f,.06f,.081f,1));
                // The click area leaves out the right 120 px, so the arrow and TEST buttons get
                // their own clicks.
                if(GUI.Button(new Rect(rowBody.x,rowBody.y,rowBody.width-120,rowBody.height),GUIContent.none,GUIStyle.none))SelectSoundEvent(i);
                SoundArtwork(new Rect(row.x+9,row.y+11,34,36),8+i);
                GUI.Label(new Rect(row.x+54,row.y+8,row.width-180,19),SoundTitles[i],header);
                // The tooltip shows the raw sample name behind the formatted one.
                GUI.Label(new Rect(row.x+54,row.y+30,row.width-180,26),new GUIContent(FormatSoundSampleName(SoundSample(i)),SoundSample(i)),connectionCopy);
                float right=row.xMax-115;
                if(GUI.Button(new Rect(right,row.y+18,24,26),"<",tabInactive))ChangeSoundRow(i,-1);
                if(GUI.Button(new Rect(right+27,row.y+18,24,26),">",tabInactive))ChangeSoundRow(i,1);
                if(SoundButton(new Rect(right+56,row.y+14,53,32),"TEST"))PreviewDashboardSound(i,SoundSample(i),soundSettings.Audio.Events[i]);
            }
            GUI.Label(new Rect(r.x+18,r.yMax-31,r.width-36,24),"Arrows save immediately. TEST previews the assigned sample.",connectionCopy);
        }
        void ChangeSoundRow(int i,int step)
        {
            // Steps through the samples available for the event's category, saves at once, then
            // reselects the row through SelectSoundEvent.
            SetSoundSample(i,StepSoundSample(SoundSample(i),TerminalSoundLibrary.Events[i],step));
            SaveSoundDashboard();SelectSoundEvent(i);
        }
        void PreviewDashboardSound(int i,string sample,TerminalAudioEvent opt)
        {
            // A "None" assignment is reported before a missing clip, even though the load is tried
            // first.
            AudioClip clip=LoadSoundSample(sample);
            if(sample=="None"){soundsNotice="No sample assigned to this event.";return;}
            if(clip==null){soundsNotice="Sample missing or still loading. Try TEST after it loads.";return;}
            // A JSON round-trip gives a separate copy of the settings, so replacing event i with
            // the draft options does not touch the saved settings. The saved settings are
            // configured again right after playing.
            TerminalAudioSettings preview=JsonUtility.FromJson<TerminalAudioSettings>(JsonUtility.ToJson(soundSettings.Audio));
            preview.Events[i]=opt;TerminalAudio.Configure(preview);TerminalAudio.Play(uiAudioSource,clip,.45f,TerminalSoundLibrary.Events[i],true);TerminalAudio.Configure(soundSettings.Audio);soundsNotice=TerminalAudio.LastStatus;
        }
        void DrawSoundEditor(Rect r)
        {
            // Controls below edit soundsDraft and soundsDraftSample; nothing reaches the live
            // settings until APPLY.
            SoundPanelHeading(r,5,"EVENT SETTINGS",SoundDescriptions[soundsSelected]);
            float x=r.x+16,y=r.y+86,w=r.width-32,lw=w*.4f,rx=x+lw,rw=w*.6f;
            GUI.Label(new Rect(x,y,w*.4f,26),"Event name",label);GUI.Label(new Rect(rx,y,rw,26),SoundTitles[soundsSelected],header);y+=40;
            GUI.Label(new Rect(x,y,w*.4f,24),"Assigned sample",label);
            if(GUI.Button(new Rect(rx,y-3,rw,38),new GUIContent(FormatSoundSampleName(soundsDraftSample),soundsDraftSample),panel))soundsPicker=!soundsPicker;
            // Controls are disabled while the picker is open so they cannot take clicks under the
            // popup; GUI.enabled is restored after the notice label.
            bool en=GUI.enabled;GUI.enabled=en&&!soundsPicker;y+=52;
            GUI.Label(new Rect(x,y,w*.4f,24),"Category",label);GUI.Label(new Rect(rx,y,rw,26),"Local / "+TerminalSoundLibrary.Events[soundsSelected],muted);y+=42;
            // GUI.changed is saved and cleared so only this editor's controls mark the draft
            // dirty. It is ORed back later so outer code still sees earlier changes.
            bool soundDraftChanged=GUI.changed;GUI.changed=false;
            float previousVolume=soundsDraft.Volume,previousPitch=soundsDraft.Pitch;int previousCooldown=soundsDraft.CooldownMs;bool previousEnabled=soundsDraft.Enabled;
            soundsDraft.Volume=SoundSlider(new Rect(x,y,w,30),"Volume",soundsDraft.Volume,0,1,"%");y+=44;
            soundsDraft.Pitch=SoundSlider(new Rect(x,y,w,30),"Pitch",soundsDraft.Pitch,.5f,1.5f,"%");y+=44;
            GUI.Label(new Rect(x,y,w*.4f,24),"Cooldown (ms)",label);
            // Cooldown moves in steps of 50 and stays within 0 to 10000 ms.
            if(GUI.Button(new Rect(rx,y,30,28),"-",panel))soundsDraft.CooldownMs=Mathf.Max(0,soundsDraft.CooldownMs-50);
            GUI.Label(new Rect(rx+40,y+4,rw-80,24),soundsDraft.CooldownMs.ToString(),label);
            if(GUI.Button(new Rect(r.xMax-46,y,30,28),"+",panel))soundsDraft.CooldownMs=Mathf.Min(10000,soundsDraft.CooldownMs+50);y+=42;
            soundsDraft.Enabled=SoundToggle(new Rect(x,y,w,32),"Enabled",soundsDraft.Enabled,"Play for this event");
            // Values are also compared directly, so a change is caught even if a control did not
            // set GUI.changed.
            if(GUI.changed||previousVolume!=soundsDraft.Volume||previousPitch!=soundsDraft.Pitch||previousCooldown!=soundsDraft.CooldownMs||previousEnabled!=soundsDraft.Enabled)soundsDraftDirty=true;
            GUI.changed|=soundDraftChanged;y+=48;
            AudioClip preview=LoadSoundSample(soundsDraftSample);
            SoundCard(new Rect(x,y,w,57));
            string dur=preview==null?(soundsDraftSample=="None"?"No sample":"Missing / loading sample"):"Sample duration: "+preview.length.ToString("0.00")+" s";
            DrawSoundWave(new Rect(x+12,y+8,w*.55f,30),preview);
            GUI.Label(new Rect(x+w*.6f,y+10,w*.38f,25),dur,connectionCopy);
            // Progress shows only while this clip is the active preview. The length is floored at
            // 0.001 to avoid dividing by zero, and the ratio is clamped to 0..1.
            float progress=preview!=null&&preview==TerminalAudio.PreviewClip?Mathf.Clamp01(TerminalAudio.PreviewPosition/Mathf.Max(.001f,preview.length)):0;
            DrawSolidRect(new Rect(x+12,y+39,w-24,3),new Color(.10f,.2f,.25f));DrawSolidRect(new Rect(x+12,y+39,(w-24)*progress,3),SoundsCyan);y+=72;
            if(SoundButton(new Rect(x,y,w*.43f,36),"PLAY PREVIEW"))PreviewDashboardSound(soundsSelected,soundsDraftSample,soundsDraft);
            // RESET only calls SelectSoundEvent for the current row, the same call that APPLY and
            // the arrows make after saving.
            if(GUI.Button(new Rect(x+w*.46f,y,w*.23f,36),"RESET",panel))SelectSoundEvent(soundsSelected);
            // APPLY writes the draft sample and options into the live settings, saves, and
            // reselects the row.
            if(SoundButton(new Rect(x+w*.72f,y,w*.28f,36),"APPLY")){SetSoundSample(soundsSelected,soundsDraftSample);soundSettings.Audio.Events[soundsSelected]=soundsDraft;SaveSoundDashboard();SelectSoundEvent(soundsSelected);soundsNotice="Event settings saved.";}
            GUI.Label(new Rect(x,y+47,w,37),(soundsDraftDirty?"Unsaved changes. ":"")+soundsNotice,connectionCopy);GUI.enabled=en;
            // The picker is drawn last so it lies over the editor. Its height is 34 px per sample
            // capped at 230, so three samples give 108. Picking a sample marks the draft dirty and
            // closes the list.
            if(soundsPicker){
                string[] samples=GetSoundSamplesForEvent(TerminalSoundLibrary.Events[soundsSelected]);
                Rect pop=new Rect(rx,r.y+164,rw,Mathf.Min(230,6+samples.Length*34));
                SoundCard(pop);soundsSampleScroll=GUI.BeginScrollView(new Rect(pop.x+3,pop.y+3,pop.width-6,pop.height-6),soundsSampleScroll,new Rect(0,0,pop.width-25,samples.Length*34));
                for(int i=0;i<samples.Length;i++)if(GUI.Button(new Rect(0,i*34,pop.width-27,32),new GUIContent(FormatSoundSampleName(samples[i]),samples[i]),panel)){soundsDraftSample=samples[i];soundsDraftDirty=true;soundsPicker=false;}
                GUI.EndScrollView();
            }
        }
        void DrawSoundGlobals(Rect r,int ready)
        {
            TerminalAudioSettings s=soundSettings.Audio;
            SoundPanelHeading(new Rect(r.x,r.y,r.width,280),6,"GLOBAL AUDIO","Playback controls apply to all seven events.");
            // Global settings are edited in place with no draft. GUI.changed is isolated the same
            // way as in the editor.
            float x=r.x+16,y=r.y+86,w=r.width-32;bool changed=GUI.changed;GUI.changed=false;
            float previousMaster=s.Master;bool previousUi=s.Ui,previousTrading=s.Trading,previousMute=s.MuteUnfocused;
            s.Master=SoundSlider(new Rect(x,y,w,30),"Master volume",s.Master,0,1,"%");y+=42;
            s.Ui=SoundToggle(new Rect(x,y,w,30),"UI sounds",s.Ui,"Chart-open event");y+=37;
            s.Trading=SoundToggle(new Rect(x,y,w,30),"Trading sounds",s.Trading,"Trades and signals");y+=37;
            s.MuteUnfocused=SoundToggle(new Rect(x,y,w,30),"Mute when inactive",s.MuteUnfocused,"When terminal loses focus");y+=38;
            // Any change reconfigures playback at once and sets a save time 0.35 s ahead; each
            // further change pushes it later again.
            if(GUI.changed||previousMaster!=s.Master||previousUi!=s.Ui||previousTrading!=s.Trading||previousMute!=s.MuteUnfocused){TerminalAudio.Configure(s);soundsGlobalSaveAt=Time.realtimeSinceStartupAsDouble+.35;}
            GUI.changed|=changed;
            GUI.Label(new Rect(x,y,w,25),"Output device: System default (Windows audio settings)",connectionCopy);
            Rect lib=new Rect(r.x,r.y+294,r.width,184);SoundPanelHeading(lib,7,"SOUND LIBRARY","Your installed samples; original assignments are preserved.");
            GUI.Label(new Rect(x,lib.y+79,w,38),"Local library · WAV / MP3 / OGG\nOrganized by event in Sounds/NewSounds.",connectionCopy);
            // The folder is created first so opening a missing path cannot fail, then shell
            // execution opens it with the system handler.
            if(SoundButton(new Rect(x,lib.y+129,w*.48f,34),"OPEN FOLDER")){Directory.CreateDirectory(TerminalSoundLibrary.Root);Process.Start(new ProcessStartInfo(TerminalSoundLibrary.Root){UseShellExecute=true});}
            // Refreshing the library clears soundSettingsApplied; assignments in soundSettings are
            // left as they are.
            if(GUI.Button(new Rect(x+w*.52f,lib.y+129,w*.48f,34),"REFRESH LIBRARY",panel)){TerminalSoundLibrary.Refresh();soundSettingsApplied=false;soundsNotice="Library refreshed. Saved assignments preserved.";}
            Rect status=new Rect(r.x,r.y+492,r.width,108);SoundCard(status);SoundArtwork(new Rect(x,status.y+12,36,36),15);
            GUI.Label(new Rect(x+48,status.y+12,w-48,24),"RUNTIME STATUS",header);GUI.Label(new Rect(x+48,status.y+39,w-48,24),ready+" / 7 assigned samples loaded",connectionCopy);
            GUI.Label(new Rect(x,status.y+74,w,24),TerminalAudio.LastStatus,connectionCopy);
        }
    }
}
