/*
 * Loads a member's billing snapshot and coin history over HTTP, validates both, and exposes them
 * as properties for a caller to poll. MyLynxMember builds a separate local demo profile. Tick runs
 * repeatedly with the current credentials: a change of URL, token or device cancels in-flight
 * work, increments generation and clears all state. Otherwise Tick starts a fetch when idle and
 * the retry time has passed. Fetch reads /api/billing/me, then one page of up to 100 history
 * events, and discards the results if generation changed meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using UnityEngine;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace TickTerminalBench
{
    /// <summary>
    /// These types are JsonUtility targets, so field names must match the JSON keys. Coin amounts
    /// arrive as strings and are read with MyLynxBilling.Coins.
    /// </summary>
    [Serializable]
    public sealed class LynxBillingMember { public string membershipStatus, subscriptionStatus, licenseStatus, lynxCoins, subscriptionCoins, referralCoins, trackCap, referralCode, referralLink; public long lifetimeAt; public int referred, qualified, paid; }
    [Serializable]
    public sealed class LynxBillingTracks { public string FOUNDING, TESTING, TRADING, PARTNERSHIP; }
    [Serializable]
    public sealed class LynxBillingFounding { public string status, licenseStatus, lynxCoins; public long joinedAt, baseEnd, extendedEnd, extensionUnlockedAt, lifetimeAt; public LynxBillingTracks trackCoins; public int testingPoints, tradingPoints, partnershipPoints; public string[] badges; }
    [Serializable]
    public sealed class LynxBillingSubscription { public string planCode, status; public long currentPeriodStart, currentPeriodEnd; }
    [Serializable]
    public sealed class LynxBillingSnapshot
    {
        public string lynxCoins; public LynxBillingMember member; public LynxBillingFounding founding; public LynxBillingSubscription subscription;
        /// <summary>
        /// These properties dereference member, and for founding members founding, without checks.
        /// They assume a snapshot that passed Parse. Total throws FormatException on a malformed
        /// balance.
        /// </summary>
        public bool IsFounding{get{return member.membershipStatus=="FOUNDING_MEMBER";}} public decimal Total{get{return MyLynxBilling.Coins(lynxCoins);}}
        public bool Lifetime{get{return member.lifetimeAt>0L || (IsFounding && founding.lifetimeAt>0L);}} }
    [Serializable]
    public sealed class LynxBillingEvent
    {
        public long id, createdAt; public string source, track, coins, reversedCoins, balanceBefore, balanceAfter; public int points, milestone;
        /// <summary>
        /// Unknown track codes map to "Other".
        /// </summary>
        public decimal Delta{get{return MyLynxBilling.Coins(coins);}} public string TrackName{get{return track=="MEMBER_SUBSCRIPTION"?"Subscription":track=="MEMBER_REFERRAL"?"Referral":track=="TESTING"?"Testing":track=="TRADING"?"Trading":track=="PARTNERSHIP"?"Partnership":track=="FOUNDING"?"Founding":"Other";}}
        /// <summary>
        /// Example: source "award", milestone 3 and reversedCoins "0.5" give "award · milestone 3 ·
        /// reversed 0.5 LC".
        /// </summary>
        public string Description{get{return source+(milestone>0?" · milestone "+milestone:"")+(!string.IsNullOrEmpty(reversedCoins) && MyLynxBilling.Coins(reversedCoins)>0m?" · reversed "+MyLynxBilling.Format(MyLynxBilling.Coins(reversedCoins))+" LC":"");}}
    }

    public sealed class MyLynxBilling : IDisposable
    {
        /// <summary>
        /// generation increases on every identity change and on Dispose. A fetch records it at
        /// start and writes nothing if it has changed. historyOffset is where the next history page
        /// starts.
        /// </summary>
        readonly HttpClient http; CancellationTokenSource session = new CancellationTokenSource(); string identity=""; int generation, historyOffset;
        DateTime retryAt;
        public LynxBillingSnapshot Snapshot{get;private set;} public List<LynxBillingEvent> History{get;private set;}=new List<LynxBillingEvent>();
        public bool Busy{get;private set;} public bool HasMore{get;private set;} public string Error{get;private set;} public DateTime UpdatedUtc{get;private set;}
        public MyLynxBilling(HttpMessageHandler handler=null)
        {
            // Redirects are not followed, requests time out after 12 seconds, and response bodies
            // are capped at 2 MiB.
            http=new HttpClient(handler ?? new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(12), MaxResponseContentBufferSize=2L*1024L*1024L};
        }
        public static string Root(string authUrl){var u=new Uri(authUrl); if(u.Host=="203.0.113.10" && u.Port==4182)return "https://billing.example"; if(u.Scheme!="https" && !(u.Scheme=="http" && u.IsLoopback))throw new InvalidOperationException("Billing requires HTTPS. Check the license server address."); if(!string.IsNullOrEmpty(u.UserInfo))throw new InvalidOperationException("Invalid license server address."); return u.GetLeftPart(UriPartial.Authority);}
        /// <summary>
        /// Accepts only an optional sign and a decimal point in the invariant culture. Null, empty,
        /// grouped or exponent forms throw FormatException.
        /// </summary>
        public static decimal Coins(string value){decimal n;if(!decimal.TryParse(value,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out n))throw new FormatException("Invalid Coins value.");return n;}
        /// <summary>
        /// Prints up to 8 decimals with trailing zeros dropped, so 1.50 becomes "1.5".
        /// </summary>
        public static string Format(decimal n){return n.ToString("0.########",CultureInfo.InvariantCulture);}
        public static string Date(long seconds){return seconds<=0L?"—":DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime.ToString("dd MMM yyyy",CultureInfo.InvariantCulture);}
        /// <summary>
        /// A missing member or balance throws InvalidOperationException, which Fetch shows as-is;
        /// the other checks throw FormatException. The balance must be between 0 and 100. The
        /// remaining coin fields are only checked for parseability.
        /// </summary>
        public static LynxBillingSnapshot Parse(string json){var s=JsonUtility.FromJson<LynxBillingSnapshot>(json);if(s==null || s.member==null || string.IsNullOrEmpty(s.lynxCoins))throw new InvalidOperationException("My Lynx requires an updated billing server. Your license remains managed by the license server.");if(s.member.membershipStatus!="LYNX_MEMBER" && s.member.membershipStatus!="FOUNDING_MEMBER")throw new FormatException("Unknown membership state.");if(s.Total<0m || s.Total>100m) throw new FormatException("Invalid balance.");Coins(s.member.subscriptionCoins);Coins(s.member.referralCoins);Coins(s.member.trackCap);if(s.IsFounding){if(s.founding==null || s.founding.trackCoins==null || s.founding.joinedAt<=0)throw new FormatException("Missing Founding progress.");Coins(s.founding.trackCoins.FOUNDING);Coins(s.founding.trackCoins.TESTING);Coins(s.founding.trackCoins.TRADING);Coins(s.founding.trackCoins.PARTNERSHIP);}return s;}
        /// <summary>
        /// JsonUtility cannot read a top-level array, so the array is wrapped as {"items":...}.
        /// Every event needs a positive id and createdAt and a parseable coins value.
        /// </summary>
        public static LynxBillingEvent[] ParseHistory(string json){if(!json.TrimStart().StartsWith("[",StringComparison.Ordinal))throw new FormatException("Invalid history response.");var list=JsonUtility.FromJson<Events>("{\"items\":"+json+"}").items ?? Array.Empty<LynxBillingEvent>();foreach(var e in list){Coins(e.coins);if(!string.IsNullOrEmpty(e.reversedCoins))Coins(e.reversedCoins);if(e.id<=0 || e.createdAt<=0)throw new FormatException("Invalid history event.");}return list;}
        public void Tick(string authUrl,string token,string device,bool force=false){
            // The three values are joined into one key; any change resets every field before this
            // call continues.
            string id=authUrl+"\n"+token+"\n"+device;if(identity!=id){session.Cancel();session.Dispose();session=new CancellationTokenSource();generation++;identity=id;Snapshot=null;History.Clear();historyOffset=0;HasMore=false;Error=null;Busy=false;UpdatedUtc=default(DateTime);retryAt=DateTime.MinValue;}
            if(string.IsNullOrWhiteSpace(token)){Error="Sign in with your verified email to view My Lynx.";return;}
            // Automatic refresh happens only while at most 100 events are held, so after LoadMore
            // passes that count only force refetches. Busy is set before Fetch's first await, so a
            // repeated call cannot start a second fetch.
            if(!Busy && (force || (DateTime.UtcNow>=retryAt && History.Count<=100)))_=Fetch(authUrl,token,device,false);
        }
        /// <summary>
        /// Reuses the stored snapshot and offset to request the next page.
        /// </summary>
        public void LoadMore(string authUrl,string token,string device){if(!Busy && Snapshot!=null && HasMore)_=Fetch(authUrl,token,device,true);}
        async Task<string> Get(string root,string path,string token,string device,CancellationToken cancel)
        {
            // 401/403 and 404/405 become InvalidOperationException, whose messages reach Error
            // directly. Any other failure status throws HttpRequestException and produces the
            // generic message.
            using(var req=new HttpRequestMessage(HttpMethod.Get,root+path)){req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);req.Headers.Add("X-Device-ID",device);using(var res=await http.SendAsync(req,cancel)){int s=(int)res.StatusCode;if(s==401 || s==403)throw new InvalidOperationException("Billing session was rejected. Sign in again or check account access.");if(s==404 || s==405)throw new InvalidOperationException("My Lynx requires an updated billing server.");if(!res.IsSuccessStatusCode)throw new HttpRequestException();return await res.Content.ReadAsStringAsync();}}
        }
        async Task Fetch(string authUrl,string token,string device,bool more)
        {
            // Generation and token are captured before any await so that stale completions can be
            // recognized.
            int v=generation;var cancel=session.Token;Busy=true;
            // The first page replaces Snapshot and History, while later pages append events whose
            // ids are not already present. If offset is 100 and 37 items return, historyOffset
            // becomes 137 and HasMore becomes false.
            try{string root=Root(authUrl);var snapshot=more?Snapshot:Parse(await Get(root,"/api/billing/me",token,device,cancel));string type=snapshot.IsFounding?"founding":"member";int offset=more?historyOffset:0;var items=ParseHistory(await Get(root,"/api/billing/"+type+"/history?limit=100&offset="+offset,token,device,cancel));if(v!=generation || cancel.IsCancellationRequested)return;if(!more){Snapshot=snapshot;History=new List<LynxBillingEvent>();}foreach(var item in items)if(!History.Exists(e=>e.id==item.id))History.Add(item);historyOffset=offset+items.Length;HasMore=items.Length==100;UpdatedUtc=DateTime.UtcNow;Error=null;}
            catch(OperationCanceledException){if(v==generation && !cancel.IsCancellationRequested)Error="Billing connection timed out. Retry shortly.";}
            catch(InvalidOperationException ex){if(v==generation)Error=ex.Message;}
            catch(Exception){if(v==generation)Error="Cannot load My Lynx. Check the connection and retry.";}
            finally{if(v==generation){Busy=false;retryAt=DateTime.UtcNow.AddSeconds(60);}}
        }
        /// <summary>
        /// Incrementing generation first means a pending fetch changes no state after disposal.
        /// </summary>
        public void Dispose(){generation++;session.Cancel();session.Dispose();http?.Dispose();}
        [Serializable] sealed class Events{public LynxBillingEvent[] items;}
    }
    [Serializable]
    public sealed class MyLynxMember
    {
        public string Plan; public string SubscriptionUntilUtc; public bool SubscriptionEnabled; public int SubscriptionCoins, ReferralCoins, PaidMonths, Referrals, Qualified, PaidReferrals;
        public const int TrackCap=50;
        /// <summary>
        /// SubscriptionUntilUtc must be a round-trip ("o") date string; it is parsed on every call.
        /// </summary>
        public bool SubscriptionActive(DateTime now){return SubscriptionEnabled && now.ToUniversalTime()<DateTime.Parse(SubscriptionUntilUtc,null,DateTimeStyles.RoundtripKind).ToUniversalTime();}
        /// <summary>
        /// Awards 1 coin until TrackCap is reached: 49 gives 1 and 50 gives 0. The referral version
        /// gives 2, so 49 gives 1.
        /// </summary>
        public int NextSubscriptionCoins{get{return Math.Min(1,Math.Max(0,TrackCap-SubscriptionCoins));}}
        public int NextReferralCoins{get{return Math.Min(2,Math.Max(0,TrackCap-ReferralCoins));}}
        /// <summary>
        /// Filter 0 shows all, 1 Subscription, 3 any non-zero coins; every other value matches
        /// Referral.
        /// </summary>
        public bool Matches(MyLynxEvent item,int filter){return filter==3?item.Coins!=0:filter==0||item.Track==(filter==1?"Subscription":"Referral");}

        public static MyLynxProfile Demo(DateTime now,bool lifetime=false,bool expired=false)
        {
            // Truncating to the UTC day keeps the output identical for a whole day.
            now = now.ToUniversalTime().Date;
            int months = lifetime ? TrackCap : 22;
            int referred = lifetime ? 25 : 5;
            DateTime newest = lifetime ? now.AddDays(-3) : expired ? now.AddDays(-2) : now;
            // ReferralCoins equals referred×2, matching the 2 coins on each referral event. For a
            // lifetime profile, 25 referrals give 50.
            var member = new MyLynxMember{Plan="Lynx Pro",SubscriptionEnabled=!expired,SubscriptionUntilUtc=(expired?now.AddDays(-1):now.AddMonths(1)).ToString("o"),SubscriptionCoins=months,ReferralCoins=referred*2,PaidMonths=months,Referrals=lifetime?64:18,Qualified=lifetime?40:12,PaidReferrals=referred};
            var events = new List<MyLynxEvent>();
            for(int i=0;i<months;i++)events.Add(new MyLynxEvent{DateUtc=newest.AddMonths(-i).ToString("o"),Track="Subscription",Description="Subscription month completed",Coins=1});
            for(int i=0;i<referred;i++)events.Add(new MyLynxEvent{DateUtc=newest.AddDays(-13-i*25).ToString("o"),Track="Referral",Description="Referral completed first payment · DEMO-"+(referred-i).ToString("000"),Coins=2});
            // Sorts newest first. Ordinal comparison works because every date is written in the
            // same fixed-width "o" format.
            events.Sort((a,b)=>string.CompareOrdinal(b.DateUtc,a.DateUtc));
            return new MyLynxProfile{IsDemo=true,Active=true,Member=member,LifetimeUtc=lifetime?newest.ToString("o"):null,ReferralCode="DEMO-MEMBER",ReferralLink="https://lynx.example/invite/DEMO-MEMBER",History=events.ToArray()};
        }
    }
}
