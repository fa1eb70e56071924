/*
 * Runs a command-line preview of the My Lynx panels and then quits. TryBuild hides the scene and
 * spawns MyLynxPreview, and its Start coroutine picks one of four modes from the arguments. It
 * swaps state into TerminalOverlay's private fields by reflection and asks for a screenshot by
 * setting capture. OnGUI calls the overlay's private drawing methods on every GUI event; on a
 * repaint with capture set, it saves the frame as a PNG and clears capture. Because the coroutine
 * and OnGUI share capture, compact, workspaceLayout and liveBilling, each state change is followed
 * by a wait, a capture request and a second wait.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using UnityEngine;
using Debug = UnityEngine.Debug;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Lynx.Cache.Streaming;
using Lynx.ChartData.Canonical;
using Lynx.ChartData.Contracts;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.Bybit;
using Lynx.TradingAdapters.BingX;

namespace TickTerminalBench;

public sealed class MyLynxPreview : MonoBehaviour
{
    /// <summary>
    /// Returns false and changes nothing unless the flag is present. Otherwise it deactivates every
    /// root object of the active scene, so only the preview draws. Unity runs Start as a coroutine
    /// because it returns IEnumerator.
    /// </summary>
    public static bool TryBuild()
    {
        if(Array.IndexOf(Environment.GetCommandLineArgs(), "--my-lynx-preview")<0) return false;
        foreach(var root in SceneManager.GetActiveScene().GetRootGameObjects()) root.SetActive(false);
        new GameObject("My Lynx preview").AddComponent<MyLynxPreview>();
        return true;
    }

    private TerminalOverlay overlay;
    /// <summary>
    /// These flags find only non-public instance members. Every reflected name below must therefore
    /// stay a private instance member of TerminalOverlay with exactly that name. If one is renamed,
    /// GetField or GetMethod returns null and that step throws a NullReferenceException.
    /// </summary>
    private readonly BindingFlags methods=BindingFlags.Instance|BindingFlags.NonPublic;
    private Camera camera;
    private RenderTexture target;
    /// <summary>
    /// Path of the PNG that the next repaint writes. OnGUI sets it back to null after writing, so
    /// each assignment yields exactly one file.
    /// </summary>
    private string capture;
    private bool compact;
    private bool workspaceLayout;
    private bool liveBilling;

    /// <summary>
    /// Answers every request sent through it in-process, with status 200 and a JSON body chosen by
    /// request path and scenario, and never touches the network.
    /// </summary>
    private sealed class BillingFixture : HttpMessageHandler
    {
        private readonly int scenario;
        public BillingFixture(int value) { scenario=value; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken ct)
        {
            var now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string json;
            // Paths ending in /me get a full billing snapshot; any other path gets a JSON array
            // holding one history event.
            // The testing programme's status: not enrolled, so My Lynx draws the billing view.
            if(request.RequestUri.AbsolutePath.EndsWith("/testing/me"))
                json="{\"status\":\"NOT_ENROLLED\"}";
            else if(request.RequestUri.AbsolutePath.EndsWith("/me"))
            {
                // Scenario 2 reports 100 coins and a lifetimeAt in the past; scenario 1 is the
                // only one with FOUNDING_MEMBER status. The other scenarios carry the fractional
                // string 67.125.
                var coins=scenario==2?"100":"67.125";
                var member=new LynxBillingMember
                {
                    membershipStatus=scenario==1?"FOUNDING_MEMBER":"LYNX_MEMBER",
                    lynxCoins=coins,subscriptionCoins="22",referralCoins="10",trackCap="50",
                    subscriptionStatus="SUBSCRIPTION_ACTIVE",referralCode="FIXTURE",
                    referralLink="https://fixture.invalid/invite",referred=18,qualified=12,paid=5,
                    lifetimeAt=scenario==2?now-86400:0
                };
                var founding=new LynxBillingFounding
                {
                    joinedAt=now-3888000,baseEnd=now+3888000,extendedEnd=now+11664000,
                    extensionUnlockedAt=now-86400,testingPoints=23,tradingPoints=213,
                    partnershipPoints=24,
                    trackCoins=new LynxBillingTracks
                        {FOUNDING="40",TESTING="6",TRADING="7",PARTNERSHIP="10"},
                    badges=new[]{"Founding Member","Founding Tester"}
                };
                var snapshot=new LynxBillingSnapshot
                {
                    lynxCoins=coins,member=member,founding=founding,
                    subscription=new LynxBillingSubscription{currentPeriodEnd=now+2592000}
                };
                // Scenario 3 sends a body with only an ownershipCredits field, so the panel
                // receives no member, founding or subscription data.
                json=scenario==3?"{\"ownershipCredits\":\"40\"}":JsonUtility.ToJson(snapshot);
            }
            else
            {
                // The event has zero coins in scenario 2 and minus two in the others, always with
                // two reversed coins.
                var item=new LynxBillingEvent
                {
                    id=1,createdAt=now,track="MEMBER_REFERRAL",source="Member Reward Reversal",
                    coins=scenario==2?"0":"-2",reversedCoins="2"
                };
                json="["+JsonUtility.ToJson(item)+"]";
            }
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content=new StringContent(json)
            });
        }
    }

    /// <summary>
    /// Public fields on a Serializable class, because JsonUtility writes only those when this
    /// becomes live-check.json.
    /// </summary>
    [Serializable] private sealed class LiveCheck
    {
        public bool success,licenseValidated,terminalAccess;
        public string version,membership,coins;
        public int historyCount;
    }

    private IEnumerator Start()
    {
        // Keeps frames running while the window is unfocused, since both the real-time waits and
        // the OnGUI captures depend on frames continuing.
        Application.runInBackground=true; Application.targetFrameRate=30;
        var args=Environment.GetCommandLineArgs();
        var option=Array.IndexOf(args,"--output");
        // If --output is followed by a value, that value is the folder. If --output is absent or
        // is the last argument, a folder under persistentDataPath is used instead.
        var output=option>=0&&option+1<args.Length?args[option+1]:Path.Combine(Application.persistentDataPath,"my-lynx-preview");
        Directory.CreateDirectory(output);
        camera=new GameObject("My Lynx camera").AddComponent<Camera>();
        camera.clearFlags=CameraClearFlags.SolidColor;camera.backgroundColor=TerminalTheme.Background;
        target=new RenderTexture(Screen.width,Screen.height,24);target.Create();
        // The overlay stays disabled, so its own Unity callbacks, including its OnGUI, never run.
        // All its drawing comes from the reflected calls in this class's OnGUI.
        overlay=new GameObject("My Lynx overlay").AddComponent<TerminalOverlay>();overlay.enabled=false;
        liveBilling=Array.IndexOf(args,"--billing-live-preview")>=0;
        if(liveBilling)
        {
            // Exercise the shipped startup path: the application reconstructs the
            // already saved, authenticated and entitled billing identity.
            overlay.licenseClient=new GameObject("Saved billing identity").AddComponent<LicenseClient>();
            // With the component disabled its per-frame callbacks stay off; validation is started
            // explicitly on the next line instead.
            overlay.licenseClient.enabled=false;
            var validation=overlay.licenseClient.ValidateAsync();
            // Checks once per frame for up to 40 seconds of real time. It stops early once
            // validation has finished and the overlay's billing object exists and is no longer
            // busy.
            float deadline=Time.realtimeSinceStartup+40f;
            do
            {
                yield return null;
                var loaded=(MyLynxBilling)typeof(TerminalOverlay).GetField(
                    "myLynxBilling",methods).GetValue(overlay);
                if(Time.realtimeSinceStartup>=deadline||
                    (validation.IsCompleted&&loaded!=null&&!loaded.Busy))break;
            }while(true);

            // Verify real presentation, not merely DTO parsing.
            var billing=(MyLynxBilling)typeof(TerminalOverlay).GetField(
                "myLynxBilling",methods).GetValue(overlay);
            // Success needs a loaded snapshot, an empty billing error and a validation task that
            // ran to completion. A timeout therefore ends in failure unless all three were already
            // true.
            bool ok=billing?.Snapshot!=null&&string.IsNullOrEmpty(billing.Error)
                &&validation.IsCompletedSuccessfully;
            // Scroll offsets 0 and 600 produce billing-live-0.png and billing-live-1.png.
            foreach(var position in new[]{0,1})
            {
                typeof(TerminalOverlay).GetField("myLynxScroll",methods)
                    .SetValue(overlay,new Vector2(0,position*600));
                yield return new WaitForSecondsRealtime(.40f);
                capture=Path.Combine(output,"billing-live-"+position+".png");
                yield return new WaitForSecondsRealtime(.40f);
            }
            var evidence=new LiveCheck
            {
                success=ok,version=Application.version,
                membership=billing?.Snapshot?.member.membershipStatus,
                coins=billing?.Snapshot?.lynxCoins,historyCount=billing?.History.Count??0,
                licenseValidated=overlay.licenseClient.IsValidated,
                terminalAccess=overlay.licenseClient.CanAccessTerminal
            };
            File.WriteAllText(Path.Combine(output,"live-check.json"),
                JsonUtility.ToJson(evidence,true));
            Debug.Log("BILLING_LIVE_PREVIEW complete; success="+ok+
                "; version="+Application.version);
            // The exit code is 0 on success and 2 otherwise, so a calling script can test the
            // result without reading the JSON.
            Application.Quit(ok?0:2);
            yield break;
        }
        if(Array.IndexOf(args,"--billing-contract-preview")>=0)
        {
            // The object is inactive before AddComponent, so LicenseClient's Awake and other
            // callbacks do not run while its properties are set by reflection below.
            var sessionObject=new GameObject("Fixture identity");
            sessionObject.SetActive(false);
            overlay.licenseClient=sessionObject.AddComponent<LicenseClient>();
            typeof(LicenseClient).GetProperty("AuthServiceUrl")
                .SetValue(overlay.licenseClient,"https://fixture.invalid");
            typeof(LicenseClient).GetProperty("AuthToken")
                .SetValue(overlay.licenseClient,"fixture-session");
            typeof(LicenseClient).GetProperty("DeviceId")
                .SetValue(overlay.licenseClient,"fixture-device");
            typeof(LicenseClient).GetProperty("Plan")
                .SetValue(overlay.licenseClient,"Lynx Pro");
            // Each fixture scenario 0 to 3 gets a new MyLynxBilling with its own handler and is
            // shot at scroll 0 and 600; for example, scenario 3 at the lower offset becomes
            // billing-3-1.png.
            foreach(var scenario in new[]{0,1,2,3})
            {
                var fixture=new BillingFixture(scenario);
                var billing=new MyLynxBilling(fixture);
                typeof(TerminalOverlay).GetField("myLynxBilling",methods).SetValue(overlay,billing);
                // The testing client reads the same fixture, so DrawMyLynx reaches the billing view.
                typeof(TerminalOverlay).GetField("testingProgram",methods).SetValue(overlay,new MyLynxTesting(fixture));
                foreach(var position in new[]{0,1})
                {
                    typeof(TerminalOverlay).GetField("myLynxScroll",methods)
                        .SetValue(overlay,new Vector2(0,position*600));
                    yield return new WaitForSecondsRealtime(.40f);
                    capture=Path.Combine(output,"billing-"+scenario+"-"+position+".png");
                    yield return new WaitForSecondsRealtime(.40f);
                }
                // The billing object is disposed and the field cleared before the next scenario,
                // so no scenario sees an earlier one's billing object.
                billing.Dispose();
                typeof(TerminalOverlay).GetField("myLynxBilling",methods).SetValue(overlay,null);
            }
            Debug.Log("BILLING_CONTRACT_PREVIEW complete; version="+Application.version);
            Application.Quit();
            yield break;
        }
        workspaceLayout=Array.IndexOf(args,"--workspace-layout-preview")>=0;
        if(workspaceLayout)
        {
            // The simulator and update manager are assigned but disabled, so the workspace panel
            // has its collaborators set while their Unity callbacks stay off.
            overlay.simulator=new GameObject("Offline market").AddComponent<MarketSimulator>();
            overlay.simulator.enabled=false;
            var fixtureManager=overlay.gameObject.AddComponent<TerminalUpdateManager>();
            fixtureManager.enabled=false;
            typeof(TerminalOverlay).GetField("updateManager",methods).SetValue(overlay,fixtureManager);
            // Workspace tabs 0 and 3 are captured as workspace-0.png and workspace-3.png.
            foreach(var position in new[]{0,3})
            {
                typeof(TerminalOverlay).GetField("workspaceTab",methods).SetValue(overlay,position);
                yield return new WaitForSecondsRealtime(.40f);
                capture=Path.Combine(output,"workspace-"+position+".png");
                yield return new WaitForSecondsRealtime(.40f);
            }
            Debug.Log("WORKSPACE_LAYOUT_PREVIEW complete; version="+Application.version);
            Application.Quit();
            yield break;
        }
        // Scenarios 5 to 7 load MyLynxMember.Demo, with its two flags set by scenario==6 and
        // scenario==7; scenarios 0 to 4 load MyLynxProfile.Demo.
        foreach(var scenario in new[]{5,6,7,1,0,2,3,4})
        {
            typeof(TerminalOverlay).GetField("myLynx",methods).SetValue(overlay,
                scenario>=5?MyLynxMember.Demo(DateTime.UtcNow,scenario==6,scenario==7):
                MyLynxProfile.Demo(scenario,DateTime.UtcNow));
            // Three scroll offsets, 0, 660 and 1320, give files such as my-lynx-2-2.png for
            // scenario 2 at 1320.
            foreach(var position in new[]{0,1,2})
            {
                typeof(TerminalOverlay).GetField("myLynxScroll",methods).SetValue(overlay,new Vector2(0,position*660));
                yield return new WaitForSecondsRealtime(.40f);
                capture=Path.Combine(output,"my-lynx-"+scenario+"-"+position+".png");
                yield return new WaitForSecondsRealtime(.40f);
            }
        }
        // The final shot reuses member demo 5 with the scroll reset and the panel narrowed to 560
        // pixels.
        compact=true;
        typeof(TerminalOverlay).GetField("myLynx",methods).SetValue(overlay,MyLynxMember.Demo(DateTime.UtcNow,false,false));
        typeof(TerminalOverlay).GetField("myLynxScroll",methods).SetValue(overlay,Vector2.zero);
        yield return new WaitForSecondsRealtime(.40f);
        capture=Path.Combine(output,"my-lynx-compact.png");
        yield return new WaitForSecondsRealtime(.40f);
        Debug.Log("MY_LYNX_PREVIEW complete; version="+Application.version);
        Application.Quit();
    }

    /// <summary>
    /// Runs for every IMGUI event. The drawing calls run on all of them, so layout and input passes
    /// see the same controls as the repaint, while camera rendering and capture happen only on
    /// Repaint.
    /// </summary>
    private void OnGUI()
    {
        if(overlay==null||target==null) return;
        var prior=RenderTexture.active;
        // On a repaint, renders the camera's solid background into target and makes target active.
        // ReadPixels below then reads from it, and prior is restored at the end.
        if(Event.current.type==EventType.Repaint)
        {
            camera.targetTexture=target;camera.Render();camera.targetTexture=null;
            RenderTexture.active=target;
        }
        // Styles are ensured on every pass because the overlay's own OnGUI, which would otherwise
        // prepare them, never runs.
        typeof(TerminalOverlay).GetMethod("EnsureStyles",methods).Invoke(overlay,null);
        if(workspaceLayout)
        {
            ((CacheServiceHealthMonitor)typeof(TerminalOverlay).GetField("cacheHealthMonitor",methods).GetValue(overlay))
                .Observe(new CacheHealthPayload{
                    status="READY",symbols=39,memoryBounded=true,bybit=new CacheFeedHealth{connected=true}
                },12L,Time.realtimeSinceStartupAsDouble);
            typeof(TerminalOverlay).GetMethod("DrawTopBar",methods)
                .Invoke(overlay,new object[]{(float)Screen.width});
            typeof(TerminalOverlay).GetMethod("DrawWorkspaceHomePanel",methods)
                .Invoke(overlay,new object[]{(float)Screen.width,(float)Screen.height});
        }
        else
        {
            GUI.Label(new Rect(24,10,800,24),liveBilling?
                "LYNX WORKSPACE / MY LYNX · LIVE ACCOUNT":
                "LYNX WORKSPACE / MY LYNX · DEMO");
            // The panel starts below the header label, at y 42. In compact mode it is 560 pixels
            // wide; otherwise it spans the screen with 24-pixel side margins.
            typeof(TerminalOverlay).GetMethod("DrawMyLynx",methods)
                .Invoke(overlay,new object[]{new Rect(24,42,compact?560:Screen.width-48,Screen.height-60)});
        }
        // Reads the whole screen area into a temporary texture, writes it as PNG, destroys the
        // texture and clears capture, so one request yields one file.
        if(Event.current.type==EventType.Repaint&&capture!=null)
        {
            var texture=new Texture2D(Screen.width,Screen.height,TextureFormat.RGB24,false);
            texture.ReadPixels(new Rect(0,0,Screen.width,Screen.height),0,0);texture.Apply();
            File.WriteAllBytes(capture,texture.EncodeToPNG());Destroy(texture);capture=null;
        }
        RenderTexture.active=prior;
    }
}
