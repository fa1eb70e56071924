/*
 * Runs the first-start welcome flow and the per-frame driver of the trading overlay. The welcome
 * part chooses a branch (explore, guided onboarding or testing) and saves that choice in
 * welcomeState under welcomeAccountKey. It draws the screen that welcomeScreen names inside one
 * scroll view, and closes by clearing welcomeScreen and WelcomeBlocksInput. Awake sets up audio
 * and loaded settings, and OnDisable releases textures, modal flags and helper objects. Update
 * ticks services in a fixed order and returns early while the licence holds the first frame, the
 * workspace is closed or the welcome blocks input; only then does it run hotkeys, signals, slot
 * and symbol lookups, frame statistics and chart backfill.
 */
using System.Globalization;
using System.Linq;
using Lynx.Cache.Streaming;
using UnityEngine;
using Lynx.Trading.Contracts;
using Lynx.Trading.Application;
using Lynx.ChartData.Contracts;
using Lynx.Trading;
using Lynx.Trading.Execution;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        void SelectWelcome(string branch)
        {
            // Any branch other than "explore" or "onboarding" is saved as TESTING, so an
            // unexpected string still picks a mode.
            welcomeState.Choose(branch == "explore" ? "EXPLORE" : branch == "onboarding" ? "ONBOARDING" : "TESTING");
            welcomeState.Save(welcomeAccountKey);
            welcomeScreen = branch;
            welcomeScroll = Vector2.zero;
            // The event name follows the same three-way mapping as the saved mode.
            WelcomeEvent(branch == "explore" ? "explore_selected" : branch == "onboarding" ? "onboarding_selected" : "testing_program_selected");
        }
        void EnterExplore()
        {
            welcomeNotice = null;
            if (bybitPrivate != null && bybitPrivate.TradingEnabled)
            {
                string failure;
                // If switching real trading off fails, the failure text becomes the notice and the
                // method returns, so the mode is not saved and the welcome stays open.
                if (!bybitPrivate.TrySetTradingMode(false, out failure)) { welcomeNotice = failure; return; }
                bybitEnableLive = false;
                // Called right after the live flag is cleared so order drafts reset for the
                // execution mode now selected.
                SyncStatisticsMode();
            }
            welcomeState.Choose("EXPLORE");
            welcomeState.Save(welcomeAccountKey);
            // Without an active chart, the signals tab is selected so the user does not land on an
            // empty chart view.
            if (!HasActiveChart()) workspaceTab = WorkspaceSignalsTab;
            CloseWelcome();
        }
        void CloseWelcome()
        {
            welcomeScreen = null;
            WelcomeBlocksInput = false;
            // Clearing keyboard focus stops a welcome text control from keeping keystrokes after
            // the screen is gone.
            GUI.FocusControl(null);
        }
        void OpenWelcomeWorkspace(int tab)
        {
            workspaceTab = tab;
            CloseWelcome();
        }
        void EnsureWelcomeStyles()
        {
            // Built once and reused, since welcomeTitle is set on the first call. It copies the
            // header, label and muted styles, so those must exist before the first draw.
            if (welcomeTitle != null) return;
            welcomeTitle = new GUIStyle(header) { fontSize = 42, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            welcomeHeading = new GUIStyle(header) { fontSize = 23, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            welcomeCopy = new GUIStyle(label) { fontSize = 18, wordWrap = true, alignment = TextAnchor.UpperCenter };
            welcomeSmall = new GUIStyle(muted) { fontSize = 14, wordWrap = true, alignment = TextAnchor.MiddleCenter };
            welcomeButton = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold, wordWrap = true, alignment = TextAnchor.MiddleCenter };
            welcomeButton.normal.textColor = Color.white; welcomeButton.hover.textColor = new Color(0.5f,0.9f,1f);
            welcomeReference = Resources.Load<Texture2D>("Welcome/reference");
            welcomeBackdrop = Resources.Load<Texture2D>("Brand/LynxLoginBackground");
        }
        bool WelcomeButton(Rect r,string text,bool primary=false)
        {
            // The coloured background is drawn first and the button is drawn over it with the
            // label-based welcomeButton style, so only the fill and the text show.
            DrawSolidRect(r,primary?new Color(0f,.48f,.76f):new Color(.05f,.18f,.26f));
            return GUI.Button(r,text,welcomeButton);
        }
        void WelcomeCard(Rect r)
        {
            // A 1-pixel border comes from filling the whole rect and then an inset rect, and a
            // 2-pixel accent line is drawn along the bottom edge.
            DrawSolidRect(r,new Color(.13f,.48f,.64f));
            DrawSolidRect(new Rect(r.x+1,r.y+1,r.width-2,r.height-2),new Color(.02f,.055f,.08f,.98f));
            DrawSolidRect(new Rect(r.x+10,r.yMax-2,r.width-20,2),new Color(0f,.73f,1f));
        }
        void WelcomeArt(Rect r,int index)
        {
            // Without the reference texture each card index falls back to hotkey artwork (5, 6, or
            // 10 for any index past 1).
            if (welcomeReference==null) { DrawHotkeyArtwork(r,index==0?5:index==1?6:10); return; }
            Rect s=index==0?new Rect(374,379,169,143):index==1?new Rect(739,378,190,150):new Rect(1138,372,176,146);
            // Scale that fits the source region inside r while keeping its aspect: for a 300×145
            // target and a 169×143 region, z = min(1.775, 1.014) = 1.014, and the image is centred
            // on r.
            float z=Mathf.Min(r.width/s.width,r.height/s.height);
            // Turns the source rectangle into normalised texture coordinates, with y flipped
            // because texture coordinates start at the bottom-left.
            GUI.DrawTextureWithTexCoords(new Rect(r.center.x-s.width*z/2f,r.center.y-s.height*z/2f,s.width*z,s.height*z),welcomeReference,new Rect(s.x/1672f,1f-s.yMax/941f,s.width/1672f,s.height/941f));
        }
        void DrawWelcomeFlow(float width,float height)
        {
            // With the legacy welcome turned off, the welcome state is cleared every call so it
            // can never block input.
            if (!LegacyTerminalWelcomeEnabled) { welcomeScreen=null; WelcomeBlocksInput=false; return; }
            // GUI.enabled is saved and forced on so the welcome controls respond even when the
            // caller disabled the GUI; it is restored at the end.
            EnsureWelcomeStyles(); bool guiWasEnabled=GUI.enabled; GUI.enabled=true;
            DrawSolidRect(new Rect(0,0,width,height),new Color(.008f,.021f,.032f));
            // Only the right 56% of the backdrop texture is stretched over the screen, then dimmed
            // by a 65%-opaque dark overlay so the text stays readable.
            if (welcomeBackdrop!=null) { GUI.DrawTextureWithTexCoords(new Rect(0,0,width,height),welcomeBackdrop,new Rect(.44f,0,.56f,1)); DrawSolidRect(new Rect(0,0,width,height),new Color(.008f,.02f,.032f,.65f)); }
            GUI.Label(new Rect(28,15,260,42),"LYNX | TRADING TERMINAL",header);
            if (GUI.Button(new Rect(width-210,18,64,30),"RU",tabInactive)) LynxWelcomeLanguage.Set("ru");
            if (GUI.Button(new Rect(width-140,18,64,30),"EN",tabInactive)) LynxWelcomeLanguage.Set("en");
            // The close button appears only after the welcome has been completed. In EXPLORE mode
            // closing goes through EnterExplore, which also turns live trading off.
            if (welcomeState.welcomeCompleted && GUI.Button(new Rect(width-68,18,44,30),"×",tabInactive)) { if (welcomeState.userMode=="EXPLORE") EnterExplore(); else CloseWelcome(); }
            if (welcomeScreen!="welcome" && WelcomeButton(new Rect(28,64,150,34),W("← Getting Started","← К началу"))) welcomeScreen="welcome";
            // Content is at most 1180 wide and centred. Below 780 the narrow layout stacks cards
            // vertically.
            float maxW=Mathf.Min(1180f,width-48f), left=(width-maxW)/2f; bool narrow=maxW<780;
            // The scroll height is set per screen to fit its layout. For example, narrow welcome
            // cards end at 180 + 2×398 + 380 = 1356, inside 1410; unknown screens get 800.
            float viewH=welcomeScreen=="welcome"?(narrow?1410:560):welcomeScreen=="onboarding"?(narrow?1250:850):welcomeScreen=="testing"?570f:800f;
            welcomeScroll=GUI.BeginScrollView(new Rect(left,106,maxW,height-152),welcomeScroll,new Rect(0,0,maxW-18,viewH));
            // 18 is taken off the width to leave room for the vertical scrollbar.
            float usable=maxW-18;
            if (welcomeScreen=="welcome") DrawWelcomeChoices(usable,narrow);
            else if (welcomeScreen=="explore") DrawExploreIntro(usable);
            else if (welcomeScreen=="onboarding") DrawGuidedOnboarding(usable,narrow);
            else if (welcomeScreen=="testing") DrawWelcomeTesting(usable);
            else if (welcomeScreen=="connect") { GUI.Label(new Rect(0,30,usable,110),W("Exchange connection required","Нужно подключение биржи"),welcomeTitle); GUI.Label(new Rect(20,170,usable-40,90),W("Connect an exchange to use real trading. You can keep exploring without API keys.","Подключите биржу для реальной торговли. Изучать терминал можно без API-ключей."),welcomeCopy); if (WelcomeButton(new Rect(20,310,usable-40,54),W("Connect Exchange","Подключить биржу"),true)) welcomeScreen="connections"; }
            else if (welcomeScreen=="connections") DrawConnectionsDashboard(new Rect(0,0,usable,750));
            GUI.EndScrollView();
            // The notice is set by EnterExplore when turning trading off fails, and it is shown
            // above the footer.
            if (!string.IsNullOrEmpty(welcomeNotice)) GUI.Label(new Rect(24,height-90,width-48,45),welcomeNotice,welcomeSmall);
            GUI.Label(new Rect(20,height-38,width-40,26),"Lynx  v"+Application.version+"   ·   "+W("Your account. Your way to start.","Ваш аккаунт. Ваш выбор старта."),welcomeSmall);
            GUI.enabled=guiWasEnabled;
        }
        void DrawWelcomeChoices(float width,bool narrow)
        {
            GUI.Label(new Rect(0,5,width,108),W("Welcome to Lynx","Добро пожаловать в Lynx"),welcomeTitle);
            GUI.Label(new Rect(0,119,width,54),W("Choose how you want to start.","Выберите, как хотите начать."),welcomeCopy);
            string[] ids={"explore","onboarding","testing"};
            string[] titles={W("Explore Lynx","Изучить Lynx"),W("Start Guided Onboarding","Пройти онбординг"),W("Join Testing Program","Программа тестирования")};
            string[] bodies={W("Take a look around the terminal in demo mode.","Осмотритесь в терминале без подключения биржи."),W("Learn the basic Lynx workflow step by step.","Пошагово изучите базовый рабочий процесс Lynx."),W("Complete testing stages, contribute feedback and earn Lynx Coins.","Проходите этапы тестирования, делитесь обратной связью и получайте Lynx Coins.")};
            string[] actions={W("Enter Explore Mode","Изучить терминал"),W("Start Onboarding","Начать обучение"),W("Join Testing Program","О программе")};
            // In wide mode three cards share the width with two 16-pixel gaps: a usable width of
            // 1162 gives (1162 − 32) / 3 ≈ 376.7 each.
            float width3=narrow?width:(width-32)/3f;
            for(int i=0;i<3;i++){
                // Narrow cards are 380 high and stacked 398 apart, leaving an 18-pixel gap; wide
                // cards share y = 180.
                float x=narrow?0:i*(width3+16),y=narrow?180+i*398:180;
                WelcomeCard(new Rect(x,y,width3,380));WelcomeArt(new Rect(x+20,y+20,width3-40,145),i);
                GUI.Label(new Rect(x+18,y+174,width3-36,65),titles[i],welcomeHeading);GUI.Label(new Rect(x+22,y+246,width3-44,74),bodies[i],welcomeCopy);
                // The ids array lines up with titles and bodies by index, so the order of the
                // three arrays must match.
                if(WelcomeButton(new Rect(x+18,y+328,width3-36,40),actions[i],true))SelectWelcome(ids[i]);
            }
        }
        void DrawExploreIntro(float width){
            GUI.Label(new Rect(0,0,width,76),W("Explore Lynx","Изучить Lynx"),welcomeTitle);
            GUI.Label(new Rect(20,92,width-40,70),W("Explore the terminal without exchange API keys.","Познакомьтесь с терминалом без API-ключей биржи."),welcomeCopy);
            WelcomeCard(new Rect(0,180,width,345));WelcomeArt(new Rect((width-210)/2,192,210,140),0);
            GUI.Label(new Rect(28,344,width-56,150),W("Explore charts, signals, indicators and settings.\nMarket data and simulated trading follow your account's available access.\nReal trading requires an exchange connection and server permission.","Изучайте графики, сигналы, индикаторы и настройки.\nРыночные данные и эмуляция доступны в рамках разрешений аккаунта.\nДля реальной торговли нужны подключение биржи и разрешение сервера."),welcomeCopy);
            if(WelcomeButton(new Rect(20,554,width-40,54),W("Enter Explore Mode","Перейти в терминал"),true))EnterExplore();
            if(WelcomeButton(new Rect(20,626,width-40,46),W("Start Guided Onboarding","Пройти онбординг")))SelectWelcome("onboarding");
            if(WelcomeButton(new Rect(20,690,width-40,46),W("Testing Program — optional","Программа тестирования — по желанию")))SelectWelcome("testing");
        }
        void DrawGuidedOnboarding(float width,bool narrow){
            GUI.Label(new Rect(0,0,width,95),W("Guided Onboarding","Пошаговое знакомство"),welcomeTitle);
            string[] titles={W("Introduction","Введение"),W("Workspace / basic setup","Рабочее пространство"),W("Signals / basic workflow","Сигналы и рабочий процесс"),W("Demo session","Демо-сессия"),W("First trade / next step","Первая сделка / следующий шаг")};
            string[] bodies={W("Lynx combines charts, signals and execution tools. Start by exploring; joining the Testing Program is optional.","Lynx объединяет графики, сигналы и торговые инструменты. Начните с знакомства; участие в тестировании необязательно."),W("Choose a symbol and inspect the chart. Adjust interface scale in the workspace header. Exchange API keys are only needed for real trading.","Выберите монету и осмотрите график. Масштаб интерфейса меняется в верхней части рабочего пространства. API-ключи нужны только для реальной торговли."),W("Open Signals to inspect detectors and their parameters. Signals are observations, not instructions to trade.","Откройте Signals, изучите детекторы и их параметры. Сигналы — это наблюдения, а не указания открывать сделку."),W("Check Emulation Mode before practicing. Simulated orders are available when your account permits them; they do not place real exchange orders.","Перед практикой проверьте Emulation Mode. Эмуляция доступна при соответствующем разрешении аккаунта и не отправляет реальные ордера на биржу."),W("Review order size and risk settings before any trade. Continue exploring or apply to the optional Testing Program. This guide never opens a position for you.","Перед сделкой проверьте размер ордера и риск. Продолжайте изучение или подайте заявку в программу тестирования. Этот мастер не открывает позиции за вас.")};
            // onboardingStep is zero-based, so step 0 is shown as "Step 1 of 5".
            GUI.Label(new Rect(0,100,width,40),welcomeState.onboardingStatus=="COMPLETED"?W("Onboarding completed","Знакомство завершено"):W("Step ","Шаг ")+(welcomeState.onboardingStep+1)+W(" of 5"," из 5"),welcomeCopy);
            float top=160,step=width/5;
            for(int i=0;i<5;i++){
                float x=narrow?0:i*step,y=narrow?top+i*65:top;
                // Clicking a step tab jumps straight to that step and saves it. The current step
                // is drawn as the primary button.
                if(WelcomeButton(new Rect(x,y,narrow?width:step-8,56),(i+1)+". "+titles[i],i==welcomeState.onboardingStep)){welcomeState.onboardingStep=i;welcomeState.Save(welcomeAccountKey);}
            }
            // In narrow mode the five step buttons end at 160 + 4×65 + 56 = 476, so the card
            // starts at 510 below them.
            float cardTop=narrow?510:240;
            WelcomeCard(new Rect(0,cardTop,width,260));
            // onboardingStep indexes the five-entry arrays, so it must stay in the range 0–4.
            GUI.Label(new Rect(20,cardTop+18,width-40,65),titles[welcomeState.onboardingStep],welcomeHeading);
            GUI.Label(new Rect(28,cardTop+105,width-56,140),bodies[welcomeState.onboardingStep],welcomeCopy);
            bool started=welcomeState.onboardingStatus!="NOT_STARTED";
            // The first press only marks the guide IN_PROGRESS. Later presses call Advance.
            // Completion is read before and after Advance, so onboarding_completed fires once, on
            // the press that completes it, and is not repeated on later presses. State is saved in
            // both cases.
            if(WelcomeButton(new Rect(20,cardTop+282,width-40,54),!started?W("Start Onboarding","Начать обучение"):welcomeState.onboardingStep==4?W("Finish guide","Завершить знакомство"):W("Continue","Продолжить"),true)){if(!started){welcomeState.onboardingStatus="IN_PROGRESS";WelcomeEvent("onboarding_started");}else{bool done=welcomeState.onboardingStatus=="COMPLETED";welcomeState.Advance();if(!done&&welcomeState.onboardingStatus=="COMPLETED")WelcomeEvent("onboarding_completed");}welcomeState.Save(welcomeAccountKey);}
            // Opens the signals tab and closes the welcome without changing the chosen mode.
            if(WelcomeButton(new Rect(20,cardTop+354,width-40,46),W("Open workspace","Открыть терминал")))OpenWelcomeWorkspace(WorkspaceSignalsTab);
            if(WelcomeButton(new Rect(20,cardTop+418,width-40,46),W("Skip to Explore Mode","Пропустить и изучить терминал")))EnterExplore();
        }
        void DrawWelcomeTesting(float width){
            TickTestingProgram(false);
            GUI.Label(new Rect(0,0,width,100),W("Join Testing Program","Программа тестирования"),welcomeTitle);
            GUI.Label(new Rect(20,115,width-40,90),W("Help shape the future of Lynx. Participation is optional.","Помогите улучшить Lynx. Участие — по желанию."),welcomeCopy);
            WelcomeCard(new Rect(0,180,width,205));WelcomeArt(new Rect(20,204,150,150),2);
            GUI.Label(new Rect(190,204,width-215,162),W("Complete structured stages, test real workflows and share feedback.\nRewards and available actions are confirmed by the Lynx team and server.","Проходите этапы, проверяйте рабочие сценарии и делитесь обратной связью.\nНаграды и доступные действия подтверждаются командой Lynx и сервером."),welcomeCopy);
            // Counts as enrolled only when the program, its snapshot and the Enrolled flag are all
            // present; otherwise the join button opens an external page.
            bool enrolled=testingProgram!=null&&testingProgram.Snapshot!=null&&testingProgram.Snapshot.Enrolled;
            GUI.Label(new Rect(20,400,width-40,45),W("Introduction → Terminal → Scenarios → Feedback → Final session","Введение → Терминал → Сценарии → Обратная связь → Финальная сессия"),welcomeSmall);
            // Enrolled users go to the launcher and the welcome closes; others get the application
            // page in the system browser, and the welcome stays open.
            if(WelcomeButton(new Rect(20,465,(width-56)/2,54),enrolled?W("Open Testing Program","Открыть программу"):W("Join Program","Подать заявку"),true)){if(enrolled){OpenLynxLauncher();CloseWelcome();}else Application.OpenURL("https://terminal-site.example/ru/testing/");}
            GUI.Label(new Rect(20,530,width-40,40),W("Submitting an application does not change your account access.","Подача заявки не меняет права доступа вашего аккаунта."),welcomeSmall);
            if(WelcomeButton(new Rect(36+(width-56)/2,465,(width-56)/2,54),W("Maybe later — Explore Lynx","Возможно позже — изучить Lynx")))EnterExplore();
        }
        /// <summary>
        /// Static gate that is true while any modal, prompt, preset operation, decision dialog or
        /// sweep panel is open, so all of them block input through one check.
        /// </summary>
        static bool UiModalBlocksInput => WelcomeBlocksInput || TestingModal || TrainingStackModal || ArchiveConfirmBlocksInput || LicenseUpgradeBlocksInput || WindowsTimePrompt.BlocksInput
                                          || MarketActivityWindow.BlocksInput || TerminalUpdateManager.BlocksInput || signalPresetBusy
                                          || FeedCalibrationController.BlocksInput || decisionModalOpen || sweepPanelOpen;

        /// <summary>
        /// Index 1 stands for real trading and 0 for everything else, including when trade is null;
        /// the performance index uses the same value.
        /// </summary>
        int historyModeIndex => trade != null && trade.RealTradingEnabled ? 1 : 0;

        int performanceModeIndex => historyModeIndex;
        /// <summary>
        /// Audio is set up before anything else so sound samples are ready. A training session
        /// loads only sound settings and skips the signal, tab, runtime-mode and auto-test state.
        /// </summary>
        void Awake()
        {
            InitializeAudio();
            if (TrainingSession.Enabled) { LoadSoundSettings(); return; }
            LoadSignalDetects();
            LoadTabState();
            LoadSoundSettings();
            LoadRuntimeModeSettings();
            LoadAutoTestOpenPlan();
        }

        void Start()
        {
            // The startup jingle is skipped in training sessions, matching the reduced setup in
            // Awake.
            if (TrainingSession.Enabled) return;
            PlayStartupJingle();
        }

        /// <summary>
        /// Several modal flags are static and read by UiModalBlocksInput, so they are cleared here
        /// or they would keep blocking input after the overlay is gone. Owned textures, disposable
        /// helpers and the sweep are also released, and their fields are nulled so a later enable
        /// starts fresh.
        /// </summary>
        void OnDisable()
        {
            loginWindow.ClearPresentationRequest();
            CancelPendingContractInput();
            tradingEnableOperation.Invalidate();
            WelcomeBlocksInput = false;
            TrainingStackModal = false;
            trainingStack?.Dispose(); trainingStack=null;
            if(trainingQR!=null)Destroy(trainingQR); trainingQR=null; trainingQRSource=null;
            ClearRegretWork();
            myLynxBilling?.Dispose(); myLynxBilling=null; TestingModal=false; testingProgram?.Dispose(); testingProgram=null;
            LicenseUpgradeBlocksInput = false;
            ArchiveConfirmBlocksInput = false;
            feedQualityDetailsScreenRect = Rect.zero;
            CloseDecisionDialogs();
            StopSweep("OVERLAY DISABLED");
            ClearBookDynamicsTexture();
            if (feedQualityLampTexture != null) Destroy(feedQualityLampTexture);
            feedQualityLampTexture = null;
            ownedCacheServiceProcess = null;
        }

        void InitializeAudio()
        {
            // An existing AudioSource on the object is reused; one is added only if none exists.
            uiAudioSource = GetComponent<AudioSource>();
            if (uiAudioSource == null) uiAudioSource = gameObject.AddComponent<AudioSource>();
            uiAudioSource.playOnAwake = false;
            uiAudioSource.spatialBlend = 0f;
            uiAudioSource.volume = 1f;
            uiAudioSource.priority = 0;
            // Full-volume 2D playback at priority 0; ignoreListenerPause lets interface sounds
            // play while the AudioListener is paused.
            uiAudioSource.ignoreListenerPause = true;
            RefreshAvailableSoundSamples();
            startupJingleClip = Resources.Load<AudioClip>("Sound/LynxStartupJingle");
            PrepareClip(startupJingleClip);
            // The chart-open sample is taken from soundSettings as they are when this runs.
            detectChartOpenClip = LoadSoundSample(soundSettings.OpenChart);
            PrepareClip(detectChartOpenClip);
        }

        void SyncStatisticsMode()
        {
            if (trade == null) return;
            bool real = trade.RealExecutionSelected;
            // Runs its body only on the first call with a trade object or when real and simulated
            // execution switch, so drafts are not reset every frame.
            if (statisticsModeInitialized && statisticsRealMode == real) return;
            bool wasInitialized = statisticsModeInitialized;
            statisticsModeInitialized = true;
            orderDraftMargin = orderDraftLeverage = null;
            orderApplyNotice = null;
            orderApplyFailed = false;
            // Order fields are reset to the defaults of the mode now selected, formatted with the
            // invariant culture. A default margin of 25.5 becomes "25.5" in every locale.
            orderMarginText = trade.defaultOrderMarginUsd.ToString("0.##", CultureInfo.InvariantCulture);
            leverageText = trade.defaultLeverage.ToString(CultureInfo.InvariantCulture);
            // The licence-upgrade prompt is closed only on a real mode switch, not on the first
            // setup.
            if (wasInitialized) CloseOrderLicenseUpgrade();
            statisticsRealMode = real;
            historyScroll = Vector2.zero;
        }

        void Update()
        {
            // These ticks run every frame before any licence or welcome gate, so login, telemetry,
            // chart metrics, sweep and statistics-mode sync keep running while the workspace is
            // blocked.
            loginWindow.Tick();
            WindowsKeyboardMenuGuard.Tick();
            ScenarioStageTelemetry.Tick();
            TickRememberedRealTrading();
            PumpRegretMetrics();
            UpdateManualDump();
            TickTrainingStack();
            if (HasActiveChart()) RefreshTradingIndicatorMetrics();
            UpdateDumpIndicatorsV3();
            UpdateBookDynamics();
            UpdateSweep();
            SyncStatisticsMode();
            // The feed-quality lamp is fed the current symbol, its material-risk flag and the real
            // time since startup, for active legacy charts only.
            if (HasActiveChart() && simulator.IsLegacyBybitChart)
            {
                FeedQuality feedQuality = CurrentFeedQuality();
                feedQualityLamp.Observe(
                    simulator.CurrentSymbol,
                    feedQuality.HasMaterialRisk,
                    Time.realtimeSinceStartupAsDouble);
            }
            EnforceLicenseState();
            // Until the startup frame is ready, a licence client that holds the first account
            // frame stops the rest of the update, including the welcome.
            if (!StartupFrameReady && licenseClient != null && licenseClient.HoldInitialAccountFrame)
            {
                return;
            }
            TickWelcome();
            // With no licence client, no workspace permission or the welcome blocking input, a
            // pending contract input is cancelled and the frame ends before hotkeys and signal
            // work.
            if (licenseClient == null || !licenseClient.CanOpenWorkspace || WelcomeBlocksInput)
            {
                TraceBlockedProfitDaysHotkey("workspace_unavailable");
                CancelPendingContractInput();
                return;
            }
            // Global hotkeys need terminal access. Without it a blocked-hotkey trace is recorded
            // instead, but the rest of the frame still runs.
            if (licenseClient.CanAccessTerminal)
            {
                HandleGlobalHotKeys();
            }
            else
            {
                TraceBlockedProfitDaysHotkey("terminal_access_denied");
            }
            TickProfitDaysDefaultProtection();
            TickProfitDaysFeedback();
            TickPendingContractInput();
            EnsureSignalDetector();
            ApplySoundSettingsIfNeeded();
            UpdateCanvasModes();
            UpdateCacheServiceMode();
            EnforceLicenseState();
            // The admission callback is set only when none is assigned, so an existing one is
            // never replaced.
            if (signalDetector != null && signalDetector.Admission == null)
                signalDetector.Admission = AdmitCapacitySignal;
            // The detector is reconfigured every frame with the current detect lists, hits and
            // black/white list mode, so settings changes apply on the next frame.
            signalDetector?.Configure(signalDetects, signalDetectHits, signalDetectorEnabled, globalSignalListMode, globalSignalBlackList, globalSignalWhiteList);
            SyncBingXSignals();
            SyncSignalDetectorHotUniverseFilter();
            ApplyStartupSymbolSelection();
            TickProfitDaysStartupChart();
            ApplyAutoCloseTabs();
            ApplyNewSignalHits();
            ApplyClosedTradeTabNotices();
            ApplyPendingSlotPickCache();
            UpdateSlotPickCache();
            UpdateSlotCandidatePrewarm();
            RecoverStuckUiLookups();
            ApplyPendingSlotLookup();
            TryOpenPendingSlotAfterWarmup();
            UpdateHotChartPrefetch();
            // dt is clamped to at least 0.0001 s, so 1/dt stays finite even on a zero-length
            // frame.
            float dt = Mathf.Max(Time.unscaledDeltaTime, 0.0001f);
            // Exponential smoothing seeded from the first frame: at 16 ms fps starts at 62.5, and
            // a following 20 ms frame gives 62.5 + 0.06 × (50 − 62.5) = 61.75.
            fps = Mathf.Lerp(fps <= 0f ? 1f / dt : fps, 1f / dt, 0.06f);
            // Frame time is smoothed the same way with a slightly faster factor of 0.08.
            frameMs = Mathf.Lerp(frameMs <= 0f ? dt * 1000f : frameMs, dt * 1000f, 0.08f);
            ApplyPendingSymbolLookup();
            UpdateAutoSymbolLookup();
            UpdateUniverseRefresh();
            RequestVisibleChartBackfillIfNeeded();
            UpdateTerminalReadiness();
            UpdateAutoTestOpenPlan();
        }
        void EnforceLicenseState()
        {
            if (bybitPrivate == null || licenseClient == null) return;
            // When live trading is on but the licence no longer allows real trading,
            // bybitEnableLive is set; this check is also repeated later in Update.
            if (bybitPrivate.TradingEnabled && !licenseClient.CanUseRealTrading)
            {
                bybitEnableLive = true;
            }
        }
        void RequestVisibleChartBackfillIfNeeded()
        {
            // Backfill applies only to an external-feed legacy or offline-training chart with a
            // symbol and with chart, feed and simulator all present.
            if (chart == null || bybitFeed == null || simulator == null
                || (!simulator.IsLegacyBybitChart && !simulator.IsOfflineTraining)
                || !simulator.UseExternalFeed || string.IsNullOrEmpty(simulator.CurrentSymbol))
            {
                return;
            }
            // Requests are limited to one every 1.5 seconds of unscaled time, the delay set below.
            if (Time.unscaledTime < nextVisibleChartBackfillRequestTime)
            {
                return;
            }

            int visibleTicks = chart.VisibleTickCountInRange;
            int visibleAggregates = chart.VisibleAggregateCountInRange;
            bool empty = visibleTicks + visibleAggregates <= 0;
            // Sparse means a window of at least 2 minutes with fewer than 8 visible points. For
            // example, 5 ticks plus 2 aggregates in a 3-minute window counts as sparse, but the
            // same counts in a 1-minute window do not.
            bool sparse = chart.TimeWindowMinutesFloat >= 2f && visibleTicks + visibleAggregates < 8;
            if (!empty && !sparse)
            {
                return;
            }
            // The next allowed time is set before the request is made, so a feed that stays empty
            // is asked again only every 1.5 seconds.
            nextVisibleChartBackfillRequestTime = Time.unscaledTime + 1.5f;
            ChartTelemetry.Log(
                "chart_tick_repair_request",
                simulator.CurrentSymbol,
                "visibleTicks=" + visibleTicks.ToString(CultureInfo.InvariantCulture) +
                " visibleAggregates=" + visibleAggregates.ToString(CultureInfo.InvariantCulture) +
                " windowMin=" + chart.TimeWindowMinutesFloat.ToString("0.###", CultureInfo.InvariantCulture));
            // Repair is requested for the chart's visible index range; the remaining arguments are
            // passed as zeros and empty strings.
            bybitFeed.RequestVisibleRangeTickRepair(
                chart.VisualStartIndex,
                chart.VisualEndIndex,
                0L,
                0L,
                "",
                "");
        }


    }
}
