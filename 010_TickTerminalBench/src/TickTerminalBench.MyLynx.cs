/*
 * Holds the serialisable models behind the My Lynx panel: a profile with three reward tracks and
 * an event history, together with derived totals, program dates and status text. Derived members
 * are recomputed from the stored fields on every read. Any date member needs StartedUtc to parse,
 * and Total without a Member needs all three tracks set. Demo builds fixed profiles for scenarios
 * 0 to 4 from the current UTC date. Its generated issues, thresholds and milestone rewards add up
 * to the coins stored on each track.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TickTerminalBench;

[Serializable]
public sealed class MyLynxTrack
{
    public string Name;
    public string ActivityName;
    public int Coins,Cap,Activity,NextTarget,NextCoins;
    /// <summary>
    /// A track counts as completed once Coins reaches Cap, whatever its Activity is.
    /// </summary>
    public bool Completed => Coins>=Cap;
    /// <summary>
    /// Clamped at zero. For example, Activity 213 with NextTarget 300 leaves 87.
    /// </summary>
    public int RemainingActivity => Math.Max(0,NextTarget-Activity);
    /// <summary>
    /// A next step is shown only for an unfinished track whose target is still ahead and whose
    /// reward is positive.
    /// </summary>
    public bool HasNext => !Completed&&NextTarget>Activity&&NextCoins>0;
}

[Serializable]
public sealed class MyLynxEvent
{
    public string DateUtc,Track,Description;
    public int Coins,IssuePoints,Threshold;
}

[Serializable]
public sealed class MyLynxProfile
{
    public bool IsDemo,Active,ExtensionUnlocked;
    public MyLynxMember Member;
    public string StartedUtc,LifetimeUtc;
    public string ReferralCode,ReferralLink;
    public string[] Badges;
    public int FoundingCoins,AcceptedIssues,NormalIssues,MajorIssues,CriticalIssues;
    public int CreditedToday,DailyLimit;
    public int ReferralRegistrations,Activated,Paid,ActiveReferrals;
    public MyLynxTrack Testing,Trading,Partnership;
    public MyLynxEvent[] History;

    /// <summary>
    /// Without a Member, the total adds the founding coins and all three tracks; for example,
    /// 40+6+8+13 gives 67. With a Member, only its subscription and referral coins count.
    /// </summary>
    public int Total => Member==null
        ? FoundingCoins+Testing.Coins+Trading.Coins+Partnership.Coins
        : Member.SubscriptionCoins+Member.ReferralCoins;
    /// <summary>
    /// The goal is 100 coins: a total of 67 leaves 33 remaining, and any total of 100 or more
    /// leaves 0 and sets Lifetime.
    /// </summary>
    public int Remaining=>Math.Max(0,100-Total);
    public bool Lifetime=>Total>=100;
    public bool ExtensionEligible=>Testing.Activity>=10||Trading.Activity>=50||Partnership.Activity>=5;
    /// <summary>
    /// Throws if StartedUtc is null or not a parseable date.
    /// </summary>
    public DateTime Start=>DateTime.Parse(StartedUtc,null,DateTimeStyles.AdjustToUniversal).ToUniversalTime();
    public int Duration=>ExtensionUnlocked?180:90;
    public DateTime End=>Start.AddDays(Duration);
    /// <summary>
    /// A 1-based day clamped between 1 and Duration. Started 45 days before midnight, it reads day
    /// 46 at that midnight.
    /// </summary>
    public int Day(DateTime now)=>Math.Min(Duration,Math.Max(1,(int)Math.Floor((now.ToUniversalTime()-Start).TotalDays)+1));
    public int DaysRemaining(DateTime now)=>Math.Max(0,(int)Math.Ceiling((End-now.ToUniversalTime()).TotalDays));
    public bool Ended(DateTime now)=>now.ToUniversalTime()>=End;
    public bool ShowGoals(DateTime now)=>Active&&!Lifetime&&!Ended(now);
    /// <summary>
    /// Even with the extension unlocked, the phase reads 90 days until the first 90 days have
    /// passed, and only then 180.
    /// </summary>
    public int PhaseDuration(DateTime now)=>!ExtensionUnlocked||now.ToUniversalTime()<Start.AddDays(90)?90:180;
    /// <summary>
    /// The checks run in priority order: Lifetime first, then membership, ended, inactive, and
    /// finally the phase with its day counter. For example, demo scenario 2 reads Extended, Day 112
    /// of 180.
    /// </summary>
    public string ProgramStatus(DateTime now)
    {
        if(Lifetime)return"Lifetime Unlocked";
        if(Member!=null)return"Lynx Member · Subscription "+(Member.SubscriptionActive(now)?"active":"inactive");
        if(Ended(now))return"Founding Program · Completed";
        if(!Active)return"Founding Program · Not active";
        var phase=ExtensionUnlocked&&now.ToUniversalTime()>=Start.AddDays(90)?"Extended":"Active";
        return"Founding Program · "+phase+" · Day "+Day(now)+" of "+PhaseDuration(now);
    }
    public IEnumerable<MyLynxTrack> Tracks { get { yield return Testing;yield return Trading;yield return Partnership; } }
    /// <summary>
    /// Filter 4 keeps only events that moved coins, filter 0 keeps all, and filters 1 to 3 match
    /// Testing, Trading and Partnership. Any other value indexes outside the array and throws.
    /// </summary>
    public bool Matches(MyLynxEvent item,int filter)
        => filter==4?item.Coins!=0
            :filter==0||item.Track==new[]{"","Testing","Trading","Partnership"}[filter];

    // Deterministic demonstrations.
    public static MyLynxProfile Demo(int scenario,DateTime now)
    {
        // Truncating to the UTC date makes every generated date identical for runs within the same
        // UTC day.
        now=now.ToUniversalTime().Date;
        // Scenario 0 has the extension locked and started eight days back. Scenario 3 is maxed,
        // with its lifetime three days back. Scenarios 2 and 4 started 111 and 185 days back, and
        // any other scenario 45 days back.
        var earlyTwo=scenario==0;
        var maxed=scenario==3;
        var p=new MyLynxProfile
        {
            IsDemo=true,Active=true,FoundingCoins=40,ExtensionUnlocked=!earlyTwo,
            StartedUtc=(scenario==0?now.AddDays(-8):scenario==3?now.AddDays(-155):
                scenario==2?now.AddDays(-111):scenario==4?now.AddDays(-185):now.AddDays(-45)).ToString("o"),
            LifetimeUtc=maxed?now.AddDays(-3).ToString("o"):null,
            ReferralCode="DEMO-LYNX",ReferralLink="https://lynx.example/invite/DEMO-LYNX",
            AcceptedIssues=earlyTwo?3:maxed?34:14,NormalIssues=earlyTwo?3:maxed?20:7,MajorIssues=earlyTwo?0:maxed?12:5,
            CriticalIssues=earlyTwo?0:2,CreditedToday=3,DailyLimit=5,
            ReferralRegistrations=earlyTwo?4:maxed?124:38,Activated=earlyTwo?2:maxed?110:30,
            Paid=earlyTwo?0:maxed?52:12,ActiveReferrals=earlyTwo?1:maxed?84:19,
            Testing=new MyLynxTrack{Name="Testing",ActivityName="Issue Points",
                Coins=earlyTwo?0:maxed?10:6,Cap=10,Activity=earlyTwo?3:maxed?50:23,
                NextTarget=earlyTwo?5:35,NextCoins=2},
            Trading=new MyLynxTrack{Name="Trading",ActivityName="Shared Trades",
                Coins=earlyTwo?0:maxed?20:8,Cap=20,Activity=earlyTwo?12:maxed?600:213,
                NextTarget=earlyTwo?50:300,NextCoins=earlyTwo?2:3},
            Partnership=new MyLynxTrack{Name="Partnership",ActivityName="Qualified Referrals",
                Coins=earlyTwo?0:maxed?30:13,Cap=30,Activity=earlyTwo?1:maxed?100:24,
                NextTarget=earlyTwo?5:30,NextCoins=earlyTwo?3:5}
        };
        p.Badges=maxed?new[]{"Founding Tester","Founding Trader","Founding Partner","Lifetime Member"}:
            earlyTwo?Array.Empty<string>():new[]{"Founding Tester","Founding Trader","Founding Partner"};
        var history=new List<MyLynxEvent>{new(){DateUtc=p.StartedUtc,Track="Founding",Description="Joined Founding Program",Coins=40}};
        // Generated events stop at the lifetime date when maxed, otherwise at yesterday. They are
        // pulled before the program end, so scenario 4, which ended five days ago, stops a day
        // before that.
        var end=maxed?DateTime.Parse(p.LifetimeUtc,null,DateTimeStyles.AdjustToUniversal):now.AddDays(-1);
        if(end>=p.End) end=p.End.AddDays(-1);
        var span=(end-p.Start).TotalDays;
        var thresholds=new[]{5,10,20,35,50};
        var normalThreshold=0;
        var points=0;
        for(int i=0;i<p.AcceptedIssues;i++)
        {
            // The first NormalIssues issues score 1 point, the next MajorIssues score 2, and the
            // rest score 3. For scenario 1 that gives 7+10+6=23 points, which matches the stored
            // Testing activity.
            var severity=i<p.NormalIssues?1:i<p.NormalIssues+p.MajorIssues?2:3;
            var label=severity==2?"Major":severity==1?"Normal":"Critical";
            // Issues are spread evenly from the day after start, so the last one lands exactly on
            // end.
            var date=p.Start.AddDays(1+(span-1)*(i+1)/p.AcceptedIssues).ToString("o");
            points+=severity;
            history.Add(new(){DateUtc=date,Track="Testing",
                Description=label+" issue accepted · DEMO-"+(i+1).ToString("000"),IssuePoints=severity});
            // One accepted issue can cross several thresholds; each crossing adds a 2-coin event.
            // Scenario 1 crosses 5, 10 and 20, which gives the stored 6 Testing coins.
            while(normalThreshold<thresholds.Length&&points>=thresholds[normalThreshold])
            {
                var threshold=thresholds[normalThreshold++];
                history.Add(new(){DateUtc=date,Track="Testing",
                    Description="Issue Points reached "+threshold,Threshold=threshold,Coins=2});
            }
        }
        AddDemoMilestones(history,p.Trading,new[]{50,100,150,300,450,600},
            new[]{2,3,3,3,4,5},p.Start,end,p.DailyLimit);
        AddDemoMilestones(history,p.Partnership,new[]{5,10,20,30,60,100},
            new[]{3,5,5,5,6,6},p.Start,end,0);
        // Sorts newest first. The round-trip UTC strings share one fixed-width layout, so ordinal
        // order is time order.
        history.Sort((a,b)=>string.CompareOrdinal(b.DateUtc,a.DateUtc));
        p.History=history.ToArray();
        return p;
    }

    /// <summary>
    /// Adds one event per leading target the track's Activity has reached; the targets must be
    /// ascending. For example, Trading activity 213 reaches 50, 100 and 150, for rewards 2+3+3=8.
    /// </summary>
    private static void AddDemoMilestones(
        List<MyLynxEvent>history,MyLynxTrack track,int[]targets,int[]rewards,
        DateTime start,DateTime end,int dailyLimit)
    {
        var reached=0;
        while(reached<targets.Length&&targets[reached]<=track.Activity)reached++;
        for(int i=0;i<reached;i++)
        {
            // With a daily limit, a target is dated at the earliest day it could be reached; with
            // a limit of 5, target 50 lands on day 10. Without one, the reached milestones are
            // spread evenly up to end.
            var date=dailyLimit>0
                ?start.AddDays(Math.Ceiling((double)targets[i]/dailyLimit))
                :start.AddDays((end-start).TotalDays*(i+1)/reached);
            history.Add(new(){DateUtc=date.ToString("o"),Track=track.Name,
                Description=track.ActivityName+" reached "+targets[i],
                Threshold=targets[i],Coins=rewards[i]});
        }
    }
}
