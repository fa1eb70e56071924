/*
 * Runs the launcher's main window. A single view model holds sign-in state, account and
 * subscription data, onboarding steps, community links, installed products and the
 * server-confirmed trading mode, and every page view model is built around it. Commands start
 * async work through AccountService and ProductService, and the results come back as observable
 * properties whose change notices drive the bindings. The trading-context selection, the
 * background refresh and every RunPdAsync operation share one semaphore plus busy and freshness
 * flags, so they run one at a time, and stale server data keeps the primary actions disabled. A
 * Terminal launch requested before sign-in is parked and resumed after login or after onboarding
 * completes.
 */
using Lynx.Shared;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text.Json;
using System.Windows.Input;

namespace Lynx.Launcher.ViewModels;

public sealed class ShellViewModel : Observable
{
    /// <summary>
    /// Assigned through SelectedTradingMode in the constructor, so it is non-null once construction
    /// finishes.
    /// </summary>
    private TradingModeCard selectedTradingMode = null!;
    /// <summary>
    /// Catalogue captured after the release-scope filter. It is restored whenever the user is
    /// signed out or the contracts endpoint answers 404.
    /// </summary>
    private readonly IReadOnlyList<TradingModeCard> offlineTradingModes;
    private bool contractTermsAccepted;
    /// <summary>
    /// Set when the server rejects the session during a Profit Days load or background refresh. It
    /// keeps PdNeedsLogin true even while account.Authenticated still reports a session, and the
    /// next successful load clears it.
    /// </summary>
    private bool pdSessionRejected;
    /// <summary>
    /// Backing field for ServerTradingContext. Null means no server-confirmed selection is
    /// currently loaded.
    /// </summary>
    private TradingContextSelection? selectedServerContext;
    /// <summary>
    /// True for the whole of SelectViewedContextAsync. It stops re-entry, skips the background
    /// refresh and disables the selection, refresh and finish commands.
    /// </summary>
    private bool selectionBusy;
    /// <summary>
    /// True only after the trading context was fetched successfully. A foreground reload or any
    /// failure clears it, which disables SelectTradingContextCommand until the server answers
    /// again.
    /// </summary>
    private bool selectionFresh;
    private ProfitDaysSnapshot? profitDays;
    /// <summary>
    /// True while RunPdAsync is running an operation. It also makes RunPdAsync return at once, so a
    /// second click during an operation is dropped rather than queued.
    /// </summary>
    private bool pdBusy;
    /// <summary>
    /// True only when the last Profit Days load returned a snapshot. It gates the primary and
    /// finish actions so they never act on data that failed to refresh.
    /// </summary>
    private bool pdFresh;
    /// <summary>
    /// Snapshot shown in the finish-confirmation dialog. Show and CloseDialogCommand clear it, so
    /// only the dialog opened by RequestFinishProfitDays can be confirmed.
    /// </summary>
    private ProfitDaysSnapshot? finishConfirmation;
    /// <summary>
    /// Terminal launch parked while the user signs in. LaunchPendingTerminalAsync takes and clears
    /// it after sign-in or onboarding, and closing the login dialog drops it.
    /// </summary>
    private ProductState? pendingTerminalLaunch;
    private readonly LocalStore store;
    private readonly AccountService account;
    private readonly ProductService products;
    private readonly IAnalytics log;
    private readonly INavigationService navigation;
    private PageViewModel currentPage = null!;
    private PageId page;
    private bool notificationsOpen;
    private bool dialogOpen;
    private bool loginOpen;
    private bool welcomeOpen;
    private bool videoOpen;
    private bool communityChecking;
    private bool communityHelpOpen;
    /// <summary>
    /// Link validated by PrepareCommunityExternal and waiting for the user to confirm it in the
    /// external-link dialog. Cancel and sign-out clear it.
    /// </summary>
    private Uri? pendingExternalLink;
    private bool externalLinkOpen;
    /// <summary>
    /// False only until the first Navigate call, which the constructor makes. This stops the
    /// initial page load from triggering a background Profit Days refresh.
    /// </summary>
    private bool navigationInitialized;
    /// <summary>
    /// Offline catalogue used before server contracts arrive. Only the personal card starts
    /// selected, and none of these cards carries a ContractId, so selection and activation stay
    /// disabled until LoadTradingContractsAsync replaces the list.
    /// </summary>
    public IReadOnlyList<TradingModeCard> TradingModes { get; private set; } =
    [
        new()
        {
            Id = "personal",
            Name = "Личная торговля",
            Status = "Собственные счета",
            Source = "LIVE · собственные средства",
            Summary = "Торговля на своих биржевых счетах с инструментами Lynx.",
            Highlights = "Подключение своих бирж\nСобственные средства\nРежим виден в терминале",
            Conditions = "Без дополнительных программных ограничений. Права аккаунта и ограничения биржи сохраняются.",
            NextStep = "Откройте Terminal и проверьте выбранный счёт и режим перед сделкой.",
            Selected = true
        },
        new()
        {
            Id = "profit-days",
            Name = "Profit Days",
            Status = "Скоро доступен",
            Source = "DEMO · виртуальные средства",
            Summary = "Демоторговля с реальными рыночными условиями, целью и возможностью награды.",
            Highlights = "Виртуальный капитал\nОграничения риска и времени\nПрогресс по условиям программы",
            Conditions = "Баланс, срок, цели, лимиты и правила награды появятся после назначения серверного контракта.",
            NextStep = "Программа ещё не подключена. Активного контракта Profit Days нет."
        },
        new()
        {
            Id = "capital",
            Name = "Lynx Capital",
            Status = "Подготовка программы",
            Source = "CAPITAL · средства Lynx",
            Summary = "Торговля на капитале Lynx после отбора по подтверждённым результатам.",
            Highlights = "Отбор по результатам\nТорговые лимиты\nУсловия распределения прибыли",
            Conditions = "Условия отбора, Risk Ladder и profit share определяются программой. Заявки пока не принимаются.",
            NextStep = "Подача заявки появится после подключения серверной программы."
        }
    ];
    /// <summary>
    /// Besides storing the card, it raises the properties derived from it, because the Profit Days
    /// flag and the availability text both read the selected card.
    /// </summary>
    public TradingModeCard SelectedTradingMode
    {
        get => selectedTradingMode;
        private set { Set(ref selectedTradingMode, value); Raise(nameof(IsProfitDaysSelected)); Raise(nameof(TradingAvailability)); }
    }
    /// <summary>
    /// ContractId is filled only on cards that come from the server, so an empty id means the
    /// offline catalogue is still showing.
    /// </summary>
    public string TradingAvailability => SelectedTradingMode.ContractId.Length > 0
        ? "Контракт загружен из аккаунта Lynx."
        : "Войдите в Lynx для загрузки торговых контрактов.";
    public ICommand ViewTradingModeCommand { get; }
    public ICommand ActivateTradingContractCommand { get; }
    public ICommand ContinueTradingContractCommand { get; }
    /// <summary>
    /// PdPrimaryEnabled depends on consent, so the setter raises the Pd properties and asks WPF to
    /// re-query every command's CanExecute.
    /// </summary>
    public bool ContractTermsAccepted
    {
        get => contractTermsAccepted;
        set { Set(ref contractTermsAccepted, value); RaisePd(); CommandManager.InvalidateRequerySuggested(); }
    }
    public TradingContextSelection? ServerTradingContext
    {
        get => selectedServerContext;
        private set { Set(ref selectedServerContext, value); Raise(nameof(TradingContextLabel)); }
    }
    /// <summary>
    /// Under the personal-only scope, a server context of type PROFIT_DAYS is replaced by a fixed
    /// prompt to choose personal trading. Otherwise the server's description is shown, or a
    /// placeholder while nothing is loaded.
    /// </summary>
    public string TradingContextLabel =>
        LauncherReleaseScope.PersonalOnly && ServerTradingContext?.ContextType == "PROFIT_DAYS"
            ? "Profit Days · Soon. Для запуска Terminal выберите «Личная торговля». Сервер проверит, можно ли сменить режим."
            : ServerTradingContext?.Description ?? "Серверный выбор не загружен. Торговля не будет запущена в другом режиме.";
    public string SelectionStatus
    {
        get => selectionStatus;
        private set => Set(ref selectionStatus, value);
    }
    public ICommand SelectTradingContextCommand { get; }
    public ICommand RefreshTradingContextCommand { get; }
    /// <summary>
    /// True when there is no local session, and also when the server rejected the session even
    /// though a local one exists.
    /// </summary>
    public bool PdNeedsLogin => !IsSignedIn || pdSessionRejected;
    public bool PdCanEditConsent => !PdBusy;
    /// <summary>
    /// Always false under the personal-only scope. That also disables the Profit Days primary and
    /// finish actions, which both require it.
    /// </summary>
    public bool IsProfitDaysSelected => !LauncherReleaseScope.PersonalOnly && SelectedTradingMode?.Id == "profit-days";
    public ProfitDaysSnapshot? ProfitDays
    {
        get => profitDays;
        private set { Set(ref profitDays, value); RaisePd(); }
    }
    public bool PdBusy
    {
        get => pdBusy;
        private set { Set(ref pdBusy, value); RaisePd(); }
    }
    public string PdStatus
    {
        get => pdStatus;
        private set => Set(ref pdStatus, value);
    }
    public bool PdConsentVisible => ProfitDays?.CanActivate ?? false;
    public bool PdTerminalReady => true;
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the last line is three alternatives. An activatable
    /// snapshot also needs consent, while a result or a tradable attempt does not. Example:
    /// CanActivate true with consent unticked, but ResultAvailable true, still enables the button.
    /// </summary>
    public bool PdPrimaryEnabled =>
        IsProfitDaysSelected && !Demo && !PdBusy && pdFresh && ProfitDays is not null &&
        (ProfitDays.CanActivate && ContractTermsAccepted || ProfitDays.ResultAvailable || ProfitDays.CanTrade && PdTerminalReady);
    /// <summary>
    /// CanTrade takes priority over the server-supplied label. A null snapshot falls through to the
    /// unavailable text.
    /// </summary>
    public string PdPrimaryLabel =>
        PdBusy ? "Обработка…"
        : ProfitDays?.CanTrade ?? false ? "Продолжить"
        : ProfitDays?.PrimaryLabel ?? "Profit Days недоступен";
    public string PdTerminalAvailability => ProfitDays?.CanTrade ?? false
        ? "Сервер разрешает действие для текущего состояния попытки. Для запуска требуется совместимая сборка Terminal с подтверждением контракта и попытки; работающий Terminal нужно закрыть самостоятельно."
        : "Торговые операции недоступны в текущем состоянии программы.";
    public ICommand RefreshProfitDaysCommand { get; }
    public ICommand ProfitDaysPrimaryCommand { get; }
    public ICommand FinishProfitDaysCommand { get; }
    public ICommand ConfirmFinishProfitDaysCommand { get; }
    public bool FinishConfirmationVisible => finishConfirmation is not null;
    /// <summary>
    /// Beyond the server's CanFinish flag, finishing is blocked while any selection or Profit Days
    /// work runs, while the data is stale, and while AccountService still records an unresolved
    /// finish for this snapshot.
    /// </summary>
    public bool PdFinishEnabled =>
        !Demo && IsSignedIn && IsProfitDaysSelected && !PdBusy && !selectionBusy && pdFresh &&
        (ProfitDays?.CanFinish ?? false) && !account.HasPendingFinish(ProfitDays);
    public ICommand OpenPersonalTerminalCommand { get; }
    public bool Demo { get; }
    /// <summary>
    /// Keeps only the part before the first '+', so an informational version such as "1.4.0+abc123"
    /// shows as "1.4.0". A missing attribute shows "dev".
    /// </summary>
    public string BuildLabel =>
        (typeof(ShellViewModel).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "dev").Split('+')[0];
    /// <summary>
    /// Starts from the three-part assembly version and prefers the Version field of build-info.json
    /// next to the executable. When Kind is "dev" and DevNumber is a positive integer it appends
    /// it, for example Version "2.6.0", Kind "dev", DevNumber 3 gives "Lynx v2.6.0 dev 3". Any read
    /// or parse failure keeps the value reached so far.
    /// </summary>
    public string LauncherBuildLabel
    {
        get
        {
            var version = typeof(ShellViewModel).Assembly.GetName().Version?.ToString(3) ?? "2.5.1";
            try
            {
                using var info = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "build-info.json")));
                var root = info.RootElement;
                version = root.GetProperty("Version").GetString() ?? version;
                if (root.TryGetProperty("Kind", out var kind) && kind.GetString() == "dev" &&
                    root.TryGetProperty("DevNumber", out var dev) && dev.TryGetInt32(out var number) && number > 0)
                    version = version + " dev " + number;
            }
            catch (Exception) { }
            return "Lynx v" + version;
        }
    }
    public Preferences Settings => store.Preferences;
    public string ApiUrlDraft
    {
        get => apiUrlDraft;
        set => Set(ref apiUrlDraft, value);
    }
    public Profile Profile
    {
        get => profile;
        private set { Set(ref profile, value); Raise(nameof(SubscriptionLabel)); Raise(nameof(Expiration)); }
    }
    public string SubscriptionLabel => Profile.Subscription.DisplayName;
    /// <summary>
    /// Lifetime subscriptions show a fixed word. Otherwise the expiry date is shown in local time,
    /// or a dash when there is none.
    /// </summary>
    public string Expiration => Profile.Subscription.IsLifetime
        ? "Бессрочно"
        : Profile.Subscription.ExpiresAt?.ToLocalTime().ToString("dd MMMM yyyy") ?? "—";
    public TestingProgram Testing
    {
        get => testing;
        private set
        {
            Set(ref testing, value);
            Raise(nameof(TestingTitle)); Raise(nameof(TestingDescription)); Raise(nameof(TestingSummary));
            RaiseAccountOverview();
        }
    }
    public string TestingTitle => Testing.Current?.Name ?? "Ваша программа тестирования";
    public string TestingDescription => Testing.Current?.Description ?? "Этапы, задания и результаты появятся после загрузки программы из аккаунта.";
    /// <summary>
    /// With no stages the raw program status is shown. Otherwise completed stages are counted, for
    /// example 2 complete out of 5 gives "Завершено 2 из 5 этапов".
    /// </summary>
    public string TestingSummary => Testing.Stages.Count == 0
        ? Testing.Status
        : $"Завершено {Testing.Stages.Count(s => s.Complete)} из {Testing.Stages.Count} этапов";
    public AccountOverview Overview
    {
        get => overview;
        private set { Set(ref overview, value); RaiseAccountOverview(); }
    }
    public bool IsFounding => Overview.IsFounding;
    public bool IsMember => Overview.IsMember;
    public bool HasAccountData => Overview.Loaded;
    public bool NoAccountData => !HasAccountData;
    /// <summary>
    /// Needs the founding flag, a status of ACTIVE or EXTENDED, and at least one stage. Navigate
    /// and RaiseAccountOverview redirect away from the Testing page whenever this is false.
    /// </summary>
    public bool CanOpenTesting => Overview.IsFounding && Testing.Status is "ACTIVE" or "EXTENDED" && Testing.Stages.Count > 0;
    /// <summary>
    /// Three texts: non-founding accounts, founding accounts with testing open, and founding
    /// accounts without it.
    /// </summary>
    public string AccountSubtitle =>
        !IsFounding ? "Прогресс аккаунта, подписки и накопления Lynx Coins."
        : CanOpenTesting ? "Founding Program, прогресс, тестирование и накопление Lynx Coins."
        : "Founding Program, прогресс и накопление Lynx Coins.";
    public string AccountMembership => HasAccountData ? Overview.Membership : "Войдите в аккаунт Lynx";
    public string AccountBadge =>
        !IsFounding ? "Plan: " + SubscriptionLabel
        : Overview.Badges.Length > 0 ? Overview.Badges : "Founding access";
    public string AccountFootnote => IsFounding
        ? "Founding Entry: " + Overview.FoundingEntry + " LC"
        : "Подписка: " + (Overview.SubscriptionActive ? "активна до " + AccountOverview.Date(Overview.SubscriptionEnd) : "нет активного оплаченного периода");
    /// <summary>
    /// The 20 and 30 are fixed display caps next to the server's coin counts, and they are
    /// independent of the goal tables below.
    /// </summary>
    public string TradingSummary => Overview.TradingCoins + " / 20 LC";
    public string TradingActivity => (Overview.TradingPoints?.ToString() ?? "—") + " Shared Trades";
    public string PartnershipSummary => Overview.PartnershipCoins + " / 30 LC";
    public string PartnershipActivity => (Overview.PartnershipPoints?.ToString() ?? "—") + " Qualified Referrals";
    /// <summary>
    /// Trading points are checked against the target ladder with rewards at the same index. For
    /// example, 80 points gives "Следующая цель: 150 → +3 LC".
    /// </summary>
    public string TradingNext => NextGoal(Overview.TradingPoints, [25, 75, 150, 300, 500, 750, 1000], [2, 2, 3, 3, 4, 3, 3]);
    public string PartnershipNext => NextGoal(Overview.PartnershipPoints, [3, 7, 15, 30, 50, 75, 100], [2, 3, 5, 5, 5, 5, 5]);
    /// <summary>
    /// Finds the first target strictly greater than the count and pairs it with the reward at the
    /// same index, so both arrays must be the same length. A count equal to a target moves on to
    /// the next one: with partnership count 7 the next goal is 15 → +5. A count at or past the last
    /// target reports that every goal is done, and a null count means the data has not synced yet.
    /// </summary>
    private static string NextGoal(int? count, int[] targets, int[] rewards)
    {
        if (count is null) return "Цель появится после синхронизации";
        var index = Array.FindIndex(targets, target => target > count.Value);
        return index >= 0 ? $"Следующая цель: {targets[index]} → +{rewards[index]} LC" : "Все цели трека достигнуты";
    }
    /// <summary>
    /// Reorders the three dashboard columns. When testing is open it takes column 0, ahead of
    /// trading and partnership. Otherwise trading and partnership move left and testing goes to
    /// column 2.
    /// </summary>
    public int TestingColumn => CanOpenTesting ? 0 : 2;
    public int TradingColumn => CanOpenTesting ? 1 : 0;
    public int PartnershipColumn => CanOpenTesting ? 2 : 1;
    public string TestingAccountStatus => CanOpenTesting ? "● Программа активна" : "Не активировано";
    public string TestingAccountSummary => CanOpenTesting
        ? $"{Testing.Stages.Count(x => x.Complete)} / {Testing.Stages.Count} этапов"
        : "Программа не включена";
    public string TestingAccountCoins => CanOpenTesting ? Testing.Pending + " LC ожидает · " + Testing.Earned + " LC начислено" : "";
    public string SubscriptionSummary =>
        $"Подписка {Overview.SubscriptionCoins} / {Overview.TrackCap} · Рефералы {Overview.ReferralCoins} / {Overview.TrackCap}";
    /// <summary>
    /// Copy is allowed only for an absolute https link with no user-info part. CopyReferralCommand
    /// re-checks this before writing to the clipboard.
    /// </summary>
    public bool CanCopyReferral =>
        Uri.TryCreate(Overview.ReferralLink, UriKind.Absolute, out var link) && link.Scheme == "https" && link.UserInfo.Length == 0;
    public bool ShowAccountDashboard => !LauncherReleaseScope.PersonalOnly;
    public bool ShowBasicAccount => !ShowAccountDashboard;
    /// <summary>
    /// Order matters: no account data shows local mode before any subscription logic runs. A
    /// lifetime flag on either the profile or the overview wins over the active or inactive
    /// subscription state.
    /// </summary>
    public string HeaderSubscription
    {
        get
        {
            if (!HasAccountData) return "Локальный режим";
            if (Profile.Subscription.IsLifetime || Overview.LifetimeAt > 0) return "Lifetime";
            return Overview.SubscriptionActive ? "Подписка активна" : "Подписка не активна";
        }
    }
    public PageViewModel CurrentPage
    {
        get => currentPage;
        private set => Set(ref currentPage, value);
    }
    public PageId Page
    {
        get => page;
        private set => Set(ref page, value);
    }
    public string Status
    {
        get => status;
        set => Set(ref status, value);
    }
    public string Notice
    {
        get => notice;
        set => Set(ref notice, value);
    }
    public string DialogTitle
    {
        get => dialogTitle;
        set => Set(ref dialogTitle, value);
    }
    public string DialogText
    {
        get => dialogText;
        set => Set(ref dialogText, value);
    }
    public bool NotificationsOpen
    {
        get => notificationsOpen;
        set => Set(ref notificationsOpen, value);
    }
    /// <summary>
    /// Lists every product with an update as "name: status" separated by blank lines.
    /// RefreshProducts and NotificationsCommand raise this, because it is computed from the product
    /// states and has no backing field.
    /// </summary>
    public string NotificationsText => Products.Any(p => p.UpdateAvailable)
        ? string.Join("\n\n", Products.Where(p => p.UpdateAvailable).Select(p => p.Name + ": " + p.Status))
        : "Новых уведомлений нет.";
    public bool DialogOpen
    {
        get => dialogOpen;
        set { Set(ref dialogOpen, value); Raise(nameof(ShellEnabled)); }
    }
    public bool LoginOpen
    {
        get => loginOpen;
        set { Set(ref loginOpen, value); Raise(nameof(ShellEnabled)); }
    }
    public string Email
    {
        get => email;
        set => Set(ref email, value);
    }
    public string Code
    {
        get => code;
        set => Set(ref code, value);
    }
    public string LoginStatus
    {
        get => loginStatus;
        set => Set(ref loginStatus, value);
    }
    public string SettingsSection
    {
        get => settingsSection;
        set => Set(ref settingsSection, value);
    }
    /// <summary>
    /// Closing the welcome overlay closes the video first, so the video never stays open on its
    /// own.
    /// </summary>
    public bool WelcomeOpen
    {
        get => welcomeOpen;
        set
        {
            if (!value) VideoOpen = false;
            Set(ref welcomeOpen, value);
            Raise(nameof(ShellEnabled));
            Raise(nameof(CompactWindowControls));
        }
    }
    public bool VideoOpen
    {
        get => videoOpen;
        private set { Set(ref videoOpen, value); Raise(nameof(ShellEnabled)); Raise(nameof(CompactWindowControls)); }
    }
    /// <summary>
    /// The compact controls show only on the welcome screen itself, not while its video plays.
    /// </summary>
    public bool CompactWindowControls => WelcomeOpen && !VideoOpen;
    /// <summary>
    /// Resolved on every read from the configured path and the application folder. Null means no
    /// usable video, which disables the step-4 action and blocks saving settings with a bad path.
    /// </summary>
    public string? WelcomeVideoSource => OnboardingContent.VideoPath(Settings.WelcomeVideoPath, AppContext.BaseDirectory);
    public bool HasWelcomeVideo => WelcomeVideoSource != null;
    public bool IsSignedIn => account.Authenticated;
    public string CommunityAction => "Сообщество Lynx";
    public CommunityLocalStatus CommunityLocal
    {
        get => communityLocal;
        private set => Set(ref communityLocal, value);
    }
    public string CommunityNetwork
    {
        get => communityNetwork;
        private set => Set(ref communityNetwork, value);
    }
    public string CommunityBrowsecNetwork
    {
        get => communityBrowsecNetwork;
        private set => Set(ref communityBrowsecNetwork, value);
    }
    public bool CommunityChecking
    {
        get => communityChecking;
        private set { Set(ref communityChecking, value); Raise(nameof(CommunityCheckLabel)); CommandManager.InvalidateRequerySuggested(); }
    }
    public string CommunityCheckLabel => CommunityChecking ? "Проверяем…" : "Проверить подключение";
    public bool CommunityHelpOpen
    {
        get => communityHelpOpen;
        set => Set(ref communityHelpOpen, value);
    }
    public string ExternalLinkTitle
    {
        get => externalLinkTitle;
        private set => Set(ref externalLinkTitle, value);
    }
    public string ExternalLinkDescription
    {
        get => externalLinkDescription;
        private set => Set(ref externalLinkDescription, value);
    }
    public bool ExternalLinkOpen
    {
        get => externalLinkOpen;
        private set { Set(ref externalLinkOpen, value); Raise(nameof(ShellEnabled)); }
    }
    public string ExternalLinkAddress => pendingExternalLink?.AbsoluteUri ?? "";
    /// <summary>
    /// Every overlay (welcome, video, login, dialog, external-link prompt) disables the main shell.
    /// The background Profit Days refresh also skips while any of them is open.
    /// </summary>
    public bool ShellEnabled => !WelcomeOpen && !LoginOpen && !DialogOpen && !VideoOpen && !ExternalLinkOpen;
    public int WelcomeStep => Settings.Welcome.CurrentStep;
    public string WelcomeProgress => $"{WelcomeStep} / 5";
    /// <summary>
    /// Each of the five steps is 20 percent, so step 3 gives 60.
    /// </summary>
    public double WelcomePercent => WelcomeStep * 20;
    /// <summary>
    /// Moves linearly with the step: step 1 gives 151, step 3 gives 151 + 2 × 23.5 = 198.
    /// </summary>
    public double WelcomeProgressOffset => 151d + (WelcomeStep - 1) * 23.5;
    public string WelcomeTagline => WelcomeStep switch
    {
        1 => "DISCIPLINE TURNS VOLATILITY INTO OPPORTUNITY",
        2 => "У П Р А В Л Я Й  Р И С К А М И.  Т О Р Г У Й  О С О З Н А Н Н О",
        3 => "О Д И Н  П Р О Ц Е С С.  Б О Л Ь Ш И Е  В О З М О Ж Н О С Т И",
        4 => "Н А Ч И Н А Е М",
        _ => "С И Л Ь Н Е Е  В М Е С Т Е"
    };
    /// <summary>
    /// These arrays are indexed with WelcomeStep - 1, so they need the step in the range 1–5.
    /// SetStep keeps it there by clamping.
    /// </summary>
    public string WelcomeEyebrow => new[] { "ЗНАКОМСТВО", "СТРАТЕГИЯ", "ВАШ ПУТЬ", "ПЕРВЫЙ ШАГ", "СООБЩЕСТВО" }[WelcomeStep - 1];
    public string WelcomeTitle => new[] { "Добро пожаловать\nв Lynx", "Как работает\nстратегия", "Ваш путь\nв Lynx", "Первая сделка\nв Lynx", "Вы проходите\nэтот путь вместе" }[WelcomeStep - 1];
    public string WelcomeBody => new[]
    {
        "Торговая система для работы с откатами после импульсных движений.",
        "Находите откаты после резких движений рынка. Контролируйте вход и сопровождайте сделку по понятным правилам.",
        "Пошаговое развитие от практики до профессиональной торговли. Опыт и статистика определяют следующий шаг.",
        "Посмотрите запись сделки: от поиска входа до закрытия позиции. Видео можно посмотреть прямо здесь.",
        "Вокруг вас команда трейдеров: обсуждайте сделки, делитесь опытом и развивайте дисциплину вместе."
    }[WelcomeStep - 1];
    public string[] WelcomeItems => WelcomeStep switch
    {
        1 => ["Стратегия  ·  понятная и проверенная логика", "Lynx Trainer  ·  практика на реальных данных", "Lynx Terminal  ·  профессиональные инструменты", "Сообщество  ·  развитие вместе"],
        2 => ["01   Дамп", "02   Вход", "03   Сопровождение", "04   Откат", "05   Выход"],
        3 => ["01   Trainer — практика без риска", "02   Statistics — объективная статистика", "03   Terminal — работа на реальном рынке", "04   Trading limits — подтверждённый опыт", "05   Community — разбор сделок и поддержка"],
        4 => ["Анализ рыночной ситуации", "Поиск точки входа", "Открытие и сопровождение сделки", "Закрытие и разбор результата"],
        _ => ["Discord и общение с трейдерами", "Голосовые Trading Rooms", "Разбор сделок", "Помощь по стратегии", "Уровни и роли"]
    };
    public string WelcomePrimary => WelcomeStep switch
    {
        1 => "Начать знакомство  →",
        4 => HasWelcomeVideo ? "Смотреть запись сделки" : "Видео скоро появится",
        5 => "Перейти в Lynx  →",
        _ => "Понятно  →  дальше"
    };
    /// <summary>
    /// Step 4 offers to continue without the video. Steps 1–3 offer to skip. Step 5 depends on
    /// sign-in and pairs with WelcomeSecondaryCommand, which switches to the account command on
    /// that step.
    /// </summary>
    public string WelcomeSecondary =>
        WelcomeStep == 4 ? "Продолжить знакомство  →"
        : WelcomeStep != 5 ? "Пропустить знакомство"
        : IsSignedIn ? "Открыть аккаунт" : "Создать аккаунт / войти";
    public ICommand WelcomeSecondaryCommand => WelcomeStep == 5 ? WelcomeAccountCommand : WelcomeSkipCommand;
    public string WelcomeFootnote =>
        WelcomeStep == 2 ? "Защита от потерь: лимиты растут постепенно, по мере накопления опыта и подтверждённой статистики."
        : WelcomeStep == 3 ? "TRAIN  →  PROVE  →  TRADE  →  GROW"
        : "РЕАЛЬНЫЕ РЫНКИ. РЕАЛЬНАЯ ДИСЦИПЛИНА.";
    public event Action? CloseRequested;
    public ICommand CopyReferralCommand { get; }
    public ICommand AccountDetailsCommand { get; }
    public ICommand NavigateCommand { get; }
    public ICommand ProductCommand { get; }
    public ICommand LaunchCurrentCommand { get; }
    public ICommand CheckUpdatesCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand DetailsCommand { get; }
    public ICommand StrategyDetailsCommand { get; }
    public ICommand ShowCoinsCommand { get; }
    public ICommand NotificationsCommand { get; }
    public ICommand DismissNoticeCommand { get; }
    public ICommand CloseDialogCommand { get; }
    public ICommand AccountHeaderCommand { get; }
    public ICommand LoginCommand { get; }
    public ICommand CloseLoginCommand { get; }
    public ICommand SendCodeCommand { get; }
    public ICommand SignInCommand { get; }
    public ICommand SignOutCommand { get; }
    public ICommand SaveSettingsCommand { get; }
    public ICommand SettingsSectionCommand { get; }
    public ICommand BrowseCommand { get; }
    public ICommand WelcomeCommand { get; }
    public ICommand WelcomeNextCommand { get; }
    public ICommand WelcomeBackCommand { get; }
    public ICommand WelcomeSkipCommand { get; }
    public ICommand WelcomeAccountCommand { get; }
    public ICommand CloseVideoCommand { get; }
    public ICommand CommunityCommand { get; }
    public ICommand OpenDiscordCommand { get; }
    public ICommand CheckCommunityCommand { get; }
    public ICommand CommunityDownloadCommand { get; }
    public ICommand ConfirmExternalCommand { get; }
    public ICommand CancelExternalCommand { get; }
    public ICommand FirstEpisodeCommand { get; }
    public ICommand InfoCommand { get; }
    public ICommand ContinueTestingCommand { get; }
    public ICommand SubmitCommand { get; }
    /// <summary>
    /// Terminal comes first and Trainer second. FirstEpisodeCommand relies on this order by
    /// launching Products[1].
    /// </summary>
    public ObservableCollection<ProductState> Products { get; } =
        [new ProductState { Product = LynxProduct.Terminal }, new ProductState { Product = LynxProduct.Trainer }];
    /// <summary>
    /// The guest values here and in the testing initializer below are repeated by SignOutCommand,
    /// so signing out returns the screen to its first-start state.
    /// </summary>
    private Profile profile = new("Гость", "Войдите в аккаунт", "Аккаунт Lynx", new("", "Подписка не загружена", null, false, null), "—", "—");
    private TestingProgram testing = new("Войдите, чтобы увидеть вашу программу", "—", "—", [], []);
    private AccountOverview overview = new();
    private string status = "Локальный режим · продукты доступны без загрузки аккаунта";
    private string notice = "";
    private string dialogTitle = "";
    private string dialogText = "";
    private string email = "";
    private string code = "";
    private string loginStatus = "Получите одноразовый код на email.";
    private string settingsSection = "Приложение";
    private CommunityLocalStatus communityLocal = new(false, "Нажмите «Проверить подключение»", "VPN ещё не проверен", "Browsec ещё не проверен");
    private string communityNetwork = "Доступ к Discord ещё не проверен.";
    private string communityBrowsecNetwork = "Доступ к сайту Browsec ещё не проверен.";
    private string externalLinkTitle = "Открыть приглашение в браузере?";
    private string externalLinkDescription = "Вы перейдёте на сайт Discord. Для участия потребуется аккаунт Discord.";
    private string selectionStatus = "";
    /// <summary>
    /// One-slot gate shared by the explicit selection, RunPdAsync and the background refresh. The
    /// first two wait for it, while the background refresh only tries it and gives up if it is
    /// taken.
    /// </summary>
    private readonly SemaphoreSlim pdOperationGate = new(1, 1);
    private string pdStatus = "Откройте Profit Days, чтобы получить состояние сервера.";
    private string apiUrlDraft = "";
    public string ReportNotes { get; set; } = "";
    /// <summary>
    /// Wires every command and then shows the last page. Work that needs the network waits for
    /// InitializeAsync.
    /// </summary>
    public ShellViewModel(LocalStore store, AccountService account, ProductService products, IAnalytics log, INavigationService navigation, bool demo)
    {
        this.store = store; this.account = account; this.products = products; this.log = log; this.navigation = navigation; Demo = demo;
        apiUrlDraft = store.Preferences.ApiUrl;
        // Page changes requested anywhere through the navigation service arrive at Navigate, which
        // rebuilds CurrentPage.
        navigation.Changed += Navigate;
        // The release-scope filter is applied before the first selection and before the offline
        // copy is taken. That way both the selected card and offlineTradingModes respect the
        // scope.
        if (LauncherReleaseScope.PersonalOnly) TradingModes = LauncherReleaseScope.PersonalCatalogue(TradingModes[0]);
        SelectedTradingMode = TradingModes[0];
        offlineTradingModes = TradingModes;
        // Ignores anything that is not a card in the current catalogue or that is marked coming
        // soon. Selection is flagged by reference so exactly one card is selected. Consent is
        // reset because it belongs to the terms shown on the previous card. Opening Profit Days
        // logs two events and starts a load in the background, whose errors reach Fail.
        ViewTradingModeCommand = new Command(p =>
        {
            if (p is not TradingModeCard card || card.IsComingSoon || !TradingModes.Contains(card)) return;
            foreach (var item in TradingModes) item.Selected = ReferenceEquals(item, card);
            SelectedTradingMode = card;
            ContractTermsAccepted = false;
            if (card.Id == "profit-days")
            {
                log.Track("pd_launcher_opened", null);
                log.Track("pd_terms_viewed", null);
                _ = LoadViewedProfitDaysAsync();
            }
        });
        // Selection needs a signed-in, non-demo user, a fresh server context, no running selection
        // or Profit Days operation, and a server-issued contract id. The viewed card must also be
        // personal or Profit Days.
        SelectTradingContextCommand = new AsyncCommand(async _ => await SelectViewedContextAsync(), Fail,
            () => !Demo && IsSignedIn && selectionFresh && !selectionBusy && !PdBusy && SelectedTradingMode.ContractId.Length > 0 && (SelectedTradingMode.Personal || IsProfitDaysSelected));
        // A failed refresh marks the selection stale before rethrowing to Fail, so the select
        // button stays disabled until a later load succeeds.
        RefreshTradingContextCommand = new AsyncCommand(async _ =>
        {
            try { await LoadTradingContextAsync(); SelectionStatus = "Состояние выбора обновлено."; }
            catch { selectionFresh = false; throw; }
        }, Fail, () => !Demo && IsSignedIn && !selectionBusy);
        // Reloads the trading context before the snapshot inside one gated operation, so both
        // reflect the same moment.
        RefreshProfitDaysCommand = new AsyncCommand(_ => RunPdAsync(async () => { await LoadTradingContextAsync(); await LoadProfitDaysAsync(); }), Fail,
            () => !PdBusy && !Demo && IsSignedIn);
        // Activation, result viewing and Terminal launch all go through one command.
        // ActivateTradingContractCommand below is the same instance.
        ProfitDaysPrimaryCommand = new AsyncCommand(_ => ExecuteProfitDaysPrimaryAsync(), Fail,
            () => PdPrimaryEnabled);
        // Only opens the confirmation dialog. ConfirmFinishProfitDaysCommand does the actual
        // server call.
        FinishProfitDaysCommand = new Command(_ => RequestFinishProfitDays());
        ConfirmFinishProfitDaysCommand = new AsyncCommand(_ => ConfirmFinishProfitDaysAsync(), Fail, () => FinishConfirmationVisible && !PdBusy);
        ActivateTradingContractCommand = ProfitDaysPrimaryCommand;
        // Continues an attempt using the selected card's contract id and the attempt id the server
        // reports as active. LaunchProfitDaysTerminalAsync then checks both against the server
        // selection before starting Terminal.
        ContinueTradingContractCommand = new AsyncCommand(async _ =>
        {
            if (Demo || !account.Authenticated || !SelectedTradingMode.CanContinue)
                throw new InvalidOperationException("Войдите в аккаунт для запуска Profit Days.");
            var contractId = SelectedTradingMode.ContractId;
            var attemptId = await account.GetActiveProfitDaysAttemptIdAsync(contractId);
            await LaunchProfitDaysTerminalAsync(contractId, attemptId);
        }, Fail, () => SelectedTradingMode.CanContinue);
        // Without a session the Terminal launch is parked and the login dialog opens.
        // SignInCommand resumes it through LaunchPendingTerminalAsync.
        OpenPersonalTerminalCommand = Async(async _ =>
        {
            var terminal = Products.First(p => p.Product == LynxProduct.Terminal);
            if (!Demo && !account.Authenticated)
            {
                pendingTerminalLaunch = terminal;
                LoginCommand.Execute(null);
                return;
            }
            await InstallAndLaunchTerminalAsync(terminal);
        });
        // CanCopyReferral is checked again at run time because the overview may change between the
        // CanExecute query and the click.
        CopyReferralCommand = new Command(_ =>
        {
            if (!CanCopyReferral) return;
            System.Windows.Clipboard.SetText(Overview.ReferralLink);
            Notice = "Реферальная ссылка скопирована.";
        }, () => CanCopyReferral);
        // The command parameter picks both the dialog title and the AccountDetails branch. Without
        // a parameter the coin balance summary is shown.
        AccountDetailsCommand = new Command(p => Show(p?.ToString() ?? "Мой аккаунт", AccountDetails(p?.ToString() ?? "Lifetime")));
        // The parameter must be the name of a PageId member. Enum.Parse throws for any other
        // string.
        NavigateCommand = new Command(p => navigation.Navigate(Enum.Parse<PageId>((string)p!)));
        // A missing Terminal is installed and not launched, so a second click is needed to start
        // it. A missing Trainer sends the user to the paths section of Settings instead. An
        // installed product downloads its update if one exists, and only otherwise launches.
        ProductCommand = Async(async p =>
        {
            var state = (ProductState)p!;
            if (Demo) { Show("Демонстрационный режим", "Для запуска установленного продукта откройте Lynx без параметра --demo."); return; }
            if (!state.Installed)
            {
                if (state.Product == LynxProduct.Terminal) await products.InstallAsync(state, CancellationToken.None);
                else { navigation.Navigate(PageId.Settings); SettingsSection = "Пути"; }
                return;
            }
            if (state.UpdateAvailable) await products.DownloadAsync(state, CancellationToken.None);
            else await Launch(state, false);
        });
        LaunchCurrentCommand = Async(p => Launch((ProductState)p!, false));
        // Each product is checked in its own try, so one failed check marks only that product and
        // still reports through Fail.
        CheckUpdatesCommand = Async(async _ =>
        {
            if (Demo) { Notice = "Демо: проверка обновлений отключена."; return; }
            foreach (var product in Products)
            {
                try { await products.CheckAsync(product, CancellationToken.None); }
                catch (Exception ex) { product.Detail = "Не удалось проверить обновления. Текущая версия остаётся доступна."; Fail(ex); }
            }
        });
        // Local product states are re-read before the account reload, so they update even when the
        // network call throws.
        RefreshCommand = Async(async _ => { RefreshProducts(); await LoadAccountAsync(); });
        DetailsCommand = new Command(p =>
        {
            var state = (ProductState)p!;
            Show(state.Name, state.Description + "\n\n" + state.Features + "\n\n" + state.Status + "\n" + state.InstallPath + "\n\n" + state.Detail);
        });
        // Does nothing outside the full account dashboard, which the personal-only scope hides.
        ShowCoinsCommand = new Command(_ =>
        {
            if (!ShowAccountDashboard) return;
            navigation.Navigate(PageId.Account); Show("Lynx Coins", AccountDetails("Lifetime"));
        }, () => ShowAccountDashboard);
        // The text is raised before the panel toggles, so it is current when the panel opens.
        NotificationsCommand = new Command(_ => { Raise(nameof(NotificationsText)); NotificationsOpen = !NotificationsOpen; });
        DismissNoticeCommand = new Command(_ => Notice = "");
        // Clearing the pending finish confirmation here means a dismissed dialog can no longer be
        // confirmed as a finish.
        CloseDialogCommand = new Command(_ => { finishConfirmation = null; Raise(nameof(FinishConfirmationVisible)); DialogOpen = false; });
        AccountHeaderCommand = new Command(_ => { if (IsSignedIn) navigation.Navigate(PageId.Account); else LoginCommand.Execute(null); });
        LoginCommand = new Command(_ => { LoginStatus = "Получите одноразовый код на email."; LoginOpen = true; });
        // Closing the login dialog also drops any parked Terminal launch, so it will not start
        // after a later, unrelated sign-in.
        CloseLoginCommand = new Command(_ => { LoginOpen = false; pendingTerminalLaunch = null; });
        // The email is trimmed before sending. Errors appear in the login dialog and are logged by
        // exception type only.
        SendCodeCommand = new AsyncCommand(async _ =>
        {
            if (Demo) { LoginStatus = "В деморежиме отправка кодов отключена."; return; }
            LoginStatus = "Отправляем код…"; await account.SendCodeAsync(Email.Trim()); LoginStatus = "Код отправлен. Проверьте почту.";
        }, e => { LoginStatus = Friendly(e); log.Track("login_error", e.GetType().Name); });
        // After the session is established, Profit Days and selection state from any earlier
        // account is cleared. The per-account onboarding state is loaded before the dialog closes.
        // An account-data failure goes to Fail without stopping the parked Terminal launch that
        // follows.
        SignInCommand = new AsyncCommand(async _ =>
        {
            if (Demo) return;
            LoginStatus = "Проверяем код…"; await account.SignInAsync(Email.Trim(), Code.Trim()); Code = "";
            RefreshAccountState(); SelectWelcomeAccount(); LoginOpen = false; log.Track("login");
            try { await LoadAccountAsync(); } catch (Exception ex) { Fail(ex); }
            await LaunchPendingTerminalAsync();
        }, e => { LoginStatus = Friendly(e); log.Track("login_error", e.GetType().Name); });
        // Clears the session and any pending external link first, then resets every
        // account-derived value to the guest defaults and closes onboarding.
        SignOutCommand = new Command(_ =>
        {
            account.SignOut(); pendingExternalLink = null; ExternalLinkOpen = false;
            RefreshAccountState(); Overview = new(); Profile = new("Гость", "Войдите в аккаунт", "Аккаунт Lynx", new("", "Подписка не загружена", null, false, null), "—", "—");
            Testing = new("Войдите, чтобы увидеть вашу программу", "—", "—", [], []);
            WelcomeOpen = false; Status = "Локальный режим";
        });
        // Validation failures in SaveSettings are thrown as exceptions and shown here through
        // Fail.
        SaveSettingsCommand = new Command(_ => { try { SaveSettings(); } catch (Exception e) { Fail(e); } });
        SettingsSectionCommand = new Command(p => SettingsSection = p?.ToString() ?? "Приложение");
        BrowseCommand = new Command(Browse);
        // Always restarts onboarding from step 1, whatever step was saved.
        WelcomeCommand = new Command(_ => { Settings.Welcome.CurrentStep = 1; OpenWelcome(); });
        WelcomeBackCommand = new Command(_ => { if (WelcomeStep > 1) SetStep(WelcomeStep - 1); });
        // Step 4 opens the video, or throws when none is configured, although CanExecute already
        // disables that case. Step 5 completes onboarding and goes home. Any other step advances
        // by one.
        WelcomeNextCommand = new AsyncCommand(_ =>
        {
            if (WelcomeStep == 4)
            {
                if (!HasWelcomeVideo) throw new InvalidOperationException("Видео пока не добавлено. Можно продолжить знакомство.");
                Raise(nameof(WelcomeVideoSource));
                VideoOpen = true;
                log.Track("welcome_video_opened");
            }
            else if (WelcomeStep == 5) { CompleteWelcome(); navigation.Navigate(PageId.Home); }
            else SetStep(WelcomeStep + 1);
            return Task.CompletedTask;
        }, Fail, () => WelcomeStep != 4 || HasWelcomeVideo);
        CloseVideoCommand = new Command(_ => VideoOpen = false);
        // Completing first also starts any parked Terminal launch. The login dialog opens only for
        // guests.
        WelcomeAccountCommand = new Command(_ => { CompleteWelcome(); navigation.Navigate(PageId.Account); if (!IsSignedIn) LoginCommand.Execute(null); });
        CommunityCommand = new Command(_ => navigation.Navigate(PageId.Community));
        CheckCommunityCommand = new AsyncCommand(_ => CheckCommunityAsync(), Fail, () => !CommunityChecking);
        // Only three fixed keys map to download pages, and any other key throws and goes to Fail.
        // Nothing opens here: the address still has to pass validation and the user's
        // confirmation.
        CommunityDownloadCommand = new Command(p =>
        {
            try
            {
                var url = p?.ToString() switch
                {
                    "Discord" => "https://discord.com/download",
                    "BrowsecBrowser" => "https://browsec.com/en/",
                    "BrowsecWindows" => "https://browsec.com/en/windows-vpn",
                    _ => throw new InvalidOperationException("Неизвестная страница установки.")
                };
                PrepareCommunityExternal(url, "Открыть официальную страницу установки?", "Страница откроется в браузере. Вы самостоятельно выбираете загрузку и установку; лаунчер ничего не устанавливает.");
            }
            catch (Exception e) { Fail(e); }
        });
        OpenDiscordCommand = new Command(_ => { try { PrepareDiscord(); } catch (Exception e) { Fail(e); } });
        CancelExternalCommand = new Command(_ => { ExternalLinkOpen = false; pendingExternalLink = null; });
        // The stored link is validated again just before it opens, then handed to the shell so the
        // system's default handler opens it. The prompt closes only after a successful start.
        ConfirmExternalCommand = new AsyncCommand(_ =>
        {
            if (Demo) throw new InvalidOperationException("В деморежиме внешние переходы отключены.");
            var link = pendingExternalLink ?? throw new InvalidOperationException("Ссылка не выбрана.");
            var approved = CommunityReadiness.ValidateExternal(link.AbsoluteUri);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(approved.AbsoluteUri) { UseShellExecute = true });
            ExternalLinkOpen = false; pendingExternalLink = null;
            log.Track("community_external_opened");
            return Task.CompletedTask;
        }, Fail);
        // On step 4, skipping moves to the last step instead of ending onboarding. On every other
        // step it completes onboarding.
        WelcomeSkipCommand = new Command(_ =>
        {
            if (WelcomeStep == 4) SetStep(5);
            else CompleteWelcome();
        });
        // Launches the Trainer, which is second in Products, with the first-run flag set.
        FirstEpisodeCommand = Async(_ => Launch(Products[1], true));
        InfoCommand = new Command(p =>
        {
            var t = p?.ToString() ?? "Lynx";
            var text = t switch
            {
                "Что нового" => "Lynx Launcher 2.5.1\n\nМой Lynx: профиль, подписка, монеты и рефералы.\nТестирование для Founding Member с активной программой.\nЗнакомство из пяти шагов.\nЗапуск локальных Terminal и Trainer.\nEmail-вход и загрузка программы тестирования.",
                "История" => Testing.Stages.Count == 0 ? "История появится после загрузки программы." : string.Join("\n\n", Testing.Stages.Select(s => s.Name + " · " + s.StatusLabel + "\n" + s.Notes)),
                "Сообщество" => "Discord, Trading Rooms, разбор сделок и поддержка. Приглашение доступно в разделе «Сообщество». Переход в браузер требует подтверждения; устанавливать Discord необязательно.",
                _ => "Начните с знакомства с системой, затем выберите эпизод в Trainer.\n\nЭтапы и условия программы доступны в разделе «Тестирование».\nТорговые лимиты определяются сервером по подтверждённым результатам."
            };
            Show(t, text);
        });
        StrategyDetailsCommand = new Command(p =>
        {
            var kind = p?.ToString();
            // Terminal and trainer are found by the enum's underlying value, 0 for Terminal and 1
            // for Trainer, and passed to DetailsCommand. "community" reuses InfoCommand. Anything
            // else shows the fixed strategy text.
            if (kind == "terminal" || kind == "trainer") DetailsCommand.Execute(Products.First(x => x.Product == (kind == "terminal" ? LynxProduct.Terminal : LynxProduct.Trainer)));
            else if (kind == "community") InfoCommand.Execute("Сообщество");
            else Show("Стратегия Lynx", "Дамп → Вход → Сопровождение → Откат → Выход\n\nТорговля откатов после импульсных движений. Поиск точки входа, сопровождение сделки и выход по правилам стратегии. Управление риском и торговые лимиты доступны в модели защиты.");
        });
        ContinueTestingCommand = new Command(_ => navigation.Navigate(PageId.Testing), () => CanOpenTesting);
        // The gates run in order: testing open, not demo, notes not blank, a current stage
        // present. After submitting, the whole program is fetched again so stage statuses come
        // from the server.
        SubmitCommand = Async(async _ =>
        {
            if (!CanOpenTesting) { Notice = "Тестирование доступно Founding Member с активной программой."; return; }
            if (Demo) { Notice = "Демо: отчёт не отправлен."; return; }
            if (string.IsNullOrWhiteSpace(ReportNotes)) throw new InvalidOperationException("Добавьте заметки по результатам этапа.");
            var stage = Testing.Current ?? throw new InvalidOperationException("Нет текущего этапа.");
            await account.SubmitAsync(stage.Id, ReportNotes);
            var next = await account.GetTestingAsync();
            Testing = next;
            Notice = "Отчёт отправлен на проверку.";
        });
        // Runs after every command is assigned, so the first page view model is built against a
        // fully wired shell. Because navigationInitialized is still false, this call triggers no
        // refresh.
        Navigate(Settings.LastPage);
    }
    /// <summary>
    /// Shorthand for async commands whose failures go to Fail and that are always executable.
    /// </summary>
    private AsyncCommand Async(Func<object?, Task> action) => new(action, Fail);

    /// <summary>
    /// InvalidOperationException messages are shown as they are, because the code uses them for its
    /// own user-facing texts. Cancellation and HTTP errors become a connectivity message, and
    /// everything else a generic one.
    /// </summary>
    private static string Friendly(Exception e) =>
        e is InvalidOperationException ? e.Message
        : e is OperationCanceledException or HttpRequestException
            ? "Нет соединения с сервисом. Локальные продукты остаются доступны; повторите запрос позже."
            : "Не удалось выполнить действие. Проверьте выбранные пути и доступ к файлам. Подробности записаны в журнал.";

    /// <summary>
    /// Besides setting the notice, it also opens the dialog while onboarding is open, so errors
    /// raised from the welcome screen stay visible.
    /// </summary>
    public void Fail(Exception e)
    {
        Notice = Friendly(e);
        if (WelcomeOpen) Show("Не удалось выполнить действие", Notice);
        log.Track("operation_error", e.GetType().Name);
    }

    /// <summary>
    /// Every generic dialog clears the pending finish confirmation, so confirming can never act on
    /// an unrelated dialog. RequestFinishProfitDays calls this first and sets its snapshot
    /// afterwards.
    /// </summary>
    public void Show(string title, string text)
    {
        finishConfirmation = null;
        Raise(nameof(FinishConfirmationVisible));
        DialogTitle = title;
        DialogText = text;
        DialogOpen = true;
    }

    /// <summary>
    /// Testing is redirected to Account when the program is not open. A new page view model is
    /// built on every navigation, and the target is saved as the last page. Protection and Testing
    /// get their own analytics events, and everything else is logged as plain navigation.
    /// </summary>
    private void Navigate(PageId target)
    {
        NotificationsOpen = false;
        if (target == PageId.Testing && !CanOpenTesting) target = PageId.Account;
        Page = target;
        CurrentPage = target switch
        {
            PageId.Community => new CommunityViewModel(this),
            PageId.Terminal => new TerminalViewModel(this),
            PageId.Strategy => new StrategyViewModel(this),
            PageId.Testing => new TestingViewModel(this),
            PageId.Account => new AccountViewModel(this),
            PageId.Settings => new SettingsViewModel(this),
            PageId.Protection => new ProtectionViewModel(this),
            _ => new HomeViewModel(this)
        };
        Settings.LastPage = target;
        store.Save();
        log.Track(target switch
        {
            PageId.Protection => "loss_protection_opened",
            PageId.Testing => "testing_opened",
            _ => "navigation"
        }, target.ToString());
        // Only navigations to Home after the first one refresh the server state in the background,
        // and the call is not awaited.
        var refresh = navigationInitialized && target == PageId.Home;
        navigationInitialized = true;
        if (refresh) _ = RefreshVisibleProfitDaysAsync();
    }

    /// <summary>
    /// Must run once after construction. Demo mode fills sample data and returns before any network
    /// call. Otherwise the stored session is restored and the account loaded, and a failure there
    /// only changes the status line. Update checks then run per product.
    /// </summary>
    public async Task InitializeAsync()
    {
        log.Track("launcher_started");
        RefreshProducts();
        if (Demo)
        {
            Profile = new("Иван", "ivan@example.com", "Founding Member", new("pro", "Lynx Pro", 250, false, DateTimeOffset.Now.AddMonths(1)), "67.125", "—");
            Overview = AccountOverview.Demo(true);
            Testing = new("ACTIVE", "3", "1",
            [
                new Stage("1", "Введение", "Изучите модель торговли откатов от дампов.", "APPROVED", ""),
                new Stage("2", "Практика", "Примените полученные знания на рыночных эпизодах. Соблюдайте правила риск-менеджмента и торгового плана.", "IN_PROGRESS", ""),
                new Stage("3", "Анализ", "Разберите свои сделки.", "PENDING", ""),
                new Stage("4", "Итоги", "Подготовьте отчёт по результатам.", "PENDING", ""),
                new Stage("5", "Сертификация", "Дождитесь проверки результатов командой.", "PENDING", "")
            ], []);
            Status = "ДЕМОНСТРАЦИЯ · пример данных · внешние действия отключены";
            return;
        }
        try
        {
            // Per-account state is reset and the per-account onboarding selected before the
            // account data loads, matching what SignInCommand does.
            if (await account.RestoreAsync())
            {
                RefreshAccountState();
                SelectWelcomeAccount();
                await LoadAccountAsync();
            }
        }
        catch (Exception ex)
        {
            Fail(ex);
            Status = "Нет соединения · локальные продукты доступны";
        }
        // Update-check failures are only logged and written to the product detail. They do not
        // raise a notice.
        foreach (var product in Products)
        {
            try { await products.CheckAsync(product, CancellationToken.None); }
            catch (Exception ex)
            {
                product.Detail = "Проверка обновлений недоступна. Текущая версия сохранена.";
                log.Track("update_check_error", ex.GetType().Name);
            }
        }
    }

    private Task LoadTradingContextAsync() => LoadTradingContextAsync(false);

    /// <summary>
    /// A foreground load clears the context first, so nothing stale shows while waiting. A
    /// background load keeps the old value until the new one arrives. Demo or guest state always
    /// ends with no context, and any fetch failure clears the context and marks it stale before
    /// rethrowing.
    /// </summary>
    private async Task LoadTradingContextAsync(bool background)
    {
        if (!background)
        {
            selectionFresh = false;
            ServerTradingContext = null;
        }
        if (Demo || !IsSignedIn)
        {
            selectionFresh = false;
            ServerTradingContext = null;
            return;
        }
        try
        {
            ServerTradingContext = await account.GetTradingContextAsync();
            selectionFresh = true;
        }
        catch
        {
            selectionFresh = false;
            ServerTradingContext = null;
            throw;
        }
        // Reached only on success, so the commands that depend on selectionFresh are re-queried
        // once it is true.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Guarded by selectionBusy and the shared gate. It always reloads the server context first and
    /// compares it with the viewed card. Errors are not rethrown: the reason goes to
    /// SelectionStatus after a best-effort reload of the context. The initialPersonal form only
    /// makes the first selection on a never-selected account and returns quietly otherwise.
    /// </summary>
    private async Task SelectViewedContextAsync(bool initialPersonal = false)
    {
        if (selectionBusy) return;
        selectionBusy = true;
        CommandManager.InvalidateRequerySuggested();
        await pdOperationGate.WaitAsync();
        try
        {
            await LoadTradingContextAsync();
            var current = ServerTradingContext!;
            var viewed = SelectedTradingMode;
            // The initial personal selection proceeds only if the server reports UNSELECTED at
            // revision 0 and the viewed card is personal. Otherwise it ends quietly with no status
            // change.
            if (initialPersonal && (!CanSelectInitialPersonal(current) || !viewed.Personal)) return;
            if (LauncherReleaseScope.PersonalOnly && !viewed.Personal)
                throw new InvalidOperationException("Profit Days · Soon. Для запуска Terminal выберите «Личная торговля». Сервер проверит, можно ли сменить режим.");
            var type = viewed.Personal ? "PERSONAL" : "PROFIT_DAYS";
            if (viewed.Id != "personal" && viewed.Id != "profit-days")
                throw new InvalidOperationException("Этот режим не поддерживает выбор торгового контекста.");
            var attempt = "";
            if (type == "PROFIT_DAYS")
            {
                var snapshot = await account.GetProfitDaysAsync();
                // Choosing Profit Days needs a tradable snapshot for the same contract, and its
                // attempt id goes into the request. Personal selections send an empty attempt.
                if (snapshot is null || !snapshot.CanTrade || snapshot.ContractId != viewed.ContractId)
                    throw new InvalidOperationException("Сначала активируйте Profit Days. Активация сама не меняет выбранный контекст.");
                attempt = snapshot.AttemptId;
            }
            // Resubmitting the same type, contract and attempt counts as no change. It skips the
            // running-Terminal check and goes straight to the direct submit.
            var changing = current.ContextType != type || current.ContractId != viewed.ContractId || current.AttemptId != attempt;
            if (changing)
            {
                var running = Products.First(p => p.Product == LynxProduct.Terminal);
                products.Refresh(running);
                // A change is refused while Terminal is running. Outside the personal-only scope
                // its window is brought forward before the error is thrown.
                if (running.State == ProductLaunchState.Running)
                {
                    if (!LauncherReleaseScope.PersonalOnly) RunningTerminalWindow.Activate();
                    throw new InvalidOperationException("Закройте Terminal самостоятельно перед изменением выбранного контекста. Работающий Terminal не переключается молча.");
                }
            }
            // Generated once per selection, so the direct submit and the callback used by the
            // ticket path send the same request id. Both also send the revision read at the start.
            var requestId = Guid.NewGuid().ToString("N");
            async Task<TradingContextSelection> SubmitSelectionAsync(string? ticket = null)
            {
                log.Track("selection_put_started", $"type={type} revision={current.SelectionRevision}");
                var confirmed = await account.SelectTradingContextAsync(requestId, current.SelectionRevision, type, viewed.ContractId, attempt, ticket);
                log.Track("selection_get_confirmed", $"type={confirmed.ContextType} revision={confirmed.SelectionRevision} contractId={confirmed.ContractId} attemptId={confirmed.AttemptId}");
                return confirmed;
            }
            // Leaving PERSONAL, or moving from UNSELECTED to PROFIT_DAYS, goes through
            // products.CheckPersonalAndSelectAsync. That call receives the revision and a callback
            // that submits the selection with a ticket it supplies. Every other change is
            // submitted directly.
            if (changing && (current.ContextType == "PERSONAL" || current.ContextType == "UNSELECTED" && type == "PROFIT_DAYS"))
            {
                var terminal = Products.First(p => p.Product == LynxProduct.Terminal);
                SelectionStatus = "Terminal проверяет Personal в безопасном режиме. Launcher не закрывает позиции и не отменяет заявки.";
                ServerTradingContext = await products.CheckPersonalAndSelectAsync(terminal, current.SelectionRevision, ticket => SubmitSelectionAsync(ticket));
            }
            else
            {
                ServerTradingContext = await SubmitSelectionAsync();
            }
            selectionFresh = true;
            SelectionStatus = "Сервер подтвердил выбранный контекст.";
        }
        catch (Exception ex)
        {
            // Errors from the contract API are translated from their code. Anything else gets the
            // generic friendly text.
            selectionFresh = false;
            log.Track("selection_failed", ex.GetType().Name);
            var reason = ex is TradingContractApiException api ? TradingContextSelection.Explain(api.Code) : Friendly(ex);
            try { await LoadTradingContextAsync(); } catch { selectionFresh = false; }
            SelectionStatus = reason;
        }
        finally
        {
            pdOperationGate.Release();
            selectionBusy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// True only for an account that has never selected a context: type and availability both
    /// UNSELECTED and revision 0.
    /// </summary>
    private static bool CanSelectInitialPersonal(TradingContextSelection? selection) =>
        selection is not null && selection.ContextType == "UNSELECTED" && selection.Availability == "UNSELECTED" && selection.SelectionRevision == 0;

    /// <summary>
    /// Re-checks PdFinishEnabled because the command has no CanExecute. The snapshot is stored
    /// after Show, since Show clears it.
    /// </summary>
    private void RequestFinishProfitDays()
    {
        if (!PdFinishEnabled) return;
        var snapshot = ProfitDays!;
        Show("Завершить текущую попытку Profit Days?", snapshot.CompletionAvailability + "\n\nПродолжить эту попытку после завершения будет невозможно. Подтверждение не обещает награду или денежную выплату.");
        finishConfirmation = snapshot;
        Raise(nameof(FinishConfirmationVisible));
    }

    /// <summary>
    /// The confirmation is taken and cleared before any await, so a repeated click finds null and
    /// does nothing. Context and snapshot are then reloaded, and the finish is sent only if
    /// contract, attempt and revision all still match what the dialog showed. A final reload shows
    /// the server's new state.
    /// </summary>
    private async Task ConfirmFinishProfitDaysAsync()
    {
        var confirmed = finishConfirmation;
        finishConfirmation = null;
        Raise(nameof(FinishConfirmationVisible));
        DialogOpen = false;
        if (confirmed is null) return;
        await RunPdAsync(async () =>
        {
            await LoadTradingContextAsync();
            await LoadProfitDaysAsync();
            var current = ProfitDays;
            if (current is null || current.ContractId != confirmed.ContractId || current.AttemptId != confirmed.AttemptId || current.Revision != confirmed.Revision)
                throw new InvalidOperationException("Попытка изменилась. Проверьте новое состояние и подтвердите завершение заново.");
            await account.FinishProfitDaysAsync(current, ServerTradingContext);
            await LoadTradingContextAsync();
            await LoadProfitDaysAsync();
            PdStatus = "Сервер принял запрос завершения. Итог появится после расчёта и funding; денежная выплата в preview отсутствует.";
        });
    }

    /// <summary>
    /// Runs only in the background and only when it would be visible: signed in, on Home, nothing
    /// busy, no overlay open. It tries the gate without waiting and simply returns if another
    /// operation holds it.
    /// </summary>
    public async Task RefreshVisibleProfitDaysAsync()
    {
        if (Demo || !IsSignedIn || Page != PageId.Home || PdBusy || selectionBusy || !ShellEnabled) return;
        if (!await pdOperationGate.WaitAsync(0)) return;
        try
        {
            // Background loads keep the current values on screen until new ones arrive. The Profit
            // Days snapshot is fetched only when that card is selected.
            await LoadTradingContextAsync(true);
            if (IsProfitDaysSelected) await LoadProfitDaysAsync(true);
        }
        catch (Exception e)
        {
            pdFresh = false;
            selectionFresh = false;
            ServerTradingContext = null;
            // A rejected session switches the Profit Days area to its sign-in prompt through
            // PdNeedsLogin.
            if (e is AccountSessionException) pdSessionRejected = true;
            PdStatus = "Не удалось обновить серверное состояние. " + Friendly(e);
            RaisePd();
        }
        finally
        {
            pdOperationGate.Release();
        }
    }

    /// <summary>
    /// Raises every Pd property computed from the snapshot, busy, fresh and consent state, and
    /// re-queries command availability.
    /// </summary>
    private void RaisePd()
    {
        foreach (var property in new[] { nameof(PdNeedsLogin), nameof(PdCanEditConsent), nameof(PdConsentVisible), nameof(PdPrimaryEnabled), nameof(PdPrimaryLabel), nameof(PdTerminalAvailability), nameof(PdFinishEnabled) })
            Raise(property);
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Demo-only hook that shows a given snapshot without any server call. It builds a card from
    /// the offline template and swaps it into a new catalogue array, marking the data fresh so the
    /// Profit Days controls render as enabled.
    /// </summary>
    public void SetProfitDaysRenderFixture(ProfitDaysSnapshot snapshot)
    {
        if (!Demo) throw new InvalidOperationException("Fixture requires demo mode.");
        var template = TradingModes.First(c => c.Id == "profit-days");
        var card = new TradingModeCard
        {
            Id = template.Id,
            Name = template.Name,
            Summary = template.Summary,
            Status = snapshot.UserStatus,
            Source = "DEMO",
            Highlights = snapshot.HasAttempt ? "Баланс: " + snapshot.Balance + "\nPnL: " + snapshot.RealizedPnl + "\n" + snapshot.PreviewLabel : snapshot.PreviewLabel,
            Conditions = snapshot.Conditions,
            NextStep = "Fixture: внешние действия отключены.",
            ContractId = snapshot.ContractId,
            TermsVersion = snapshot.CurrentVersion,
            Selected = true
        };
        foreach (var item in TradingModes) item.Selected = false;
        TradingModes = TradingModes.Select(c => c.Id == "profit-days" ? card : c).ToArray();
        SelectedTradingMode = card;
        ProfitDays = snapshot;
        pdFresh = true;
        PdStatus = "Демонстрационные DTO · внешние действия отключены";
        Raise(nameof(TradingModes));
        RaisePd();
    }

    /// <summary>
    /// Demo-only switch between sample account types. "member" gives a non-founding overview.
    /// "founding-active" also loads five sample stages so testing opens, and any other mode leaves
    /// testing inactive. It always ends on the Account page.
    /// </summary>
    public void SetDemoAccount(string mode)
    {
        if (!Demo) return;
        Overview = AccountOverview.Demo(mode != "member");
        Profile = Profile with { AccountType = Overview.Membership };
        if (mode == "founding-active")
        {
            Testing = new("ACTIVE", "3", "1",
            [
                new Stage("1", "Введение", "Изучите модель торговли откатов от дампов.", "APPROVED", ""),
                new Stage("2", "Практика", "Примените полученные знания на рыночных эпизодах. Соблюдайте правила риск-менеджмента и торгового плана.", "IN_PROGRESS", ""),
                new Stage("3", "Анализ", "Разберите свои сделки.", "PENDING", ""),
                new Stage("4", "Итоги", "Подготовьте отчёт по результатам.", "PENDING", ""),
                new Stage("5", "Сертификация", "Дождитесь проверки результатов командой.", "PENDING", "")
            ], []);
        }
        else
        {
            Testing = new("NOT_ACTIVE", "—", "—", [], []);
        }
        Navigate(PageId.Account);
    }

    /// <summary>
    /// Raises every property computed from the overview and testing program, since none has a
    /// backing field.
    /// </summary>
    private void RaiseAccountOverview()
    {
        foreach (var property in new[]
        {
            nameof(TestingColumn), nameof(TradingColumn), nameof(PartnershipColumn), nameof(IsFounding), nameof(IsMember), nameof(HasAccountData),
            nameof(NoAccountData), nameof(CanOpenTesting), nameof(AccountSubtitle), nameof(AccountMembership), nameof(AccountBadge), nameof(AccountFootnote),
            nameof(TradingSummary), nameof(TradingActivity), nameof(PartnershipSummary), nameof(PartnershipActivity), nameof(TradingNext), nameof(PartnershipNext),
            nameof(TestingAccountStatus), nameof(TestingAccountSummary), nameof(TestingAccountCoins), nameof(SubscriptionSummary), nameof(CanCopyReferral), nameof(HeaderSubscription)
        })
            Raise(property);
        CommandManager.InvalidateRequerySuggested();
        // If the Testing page is showing and testing is no longer open, the user is moved to
        // Account.
        if (Page == PageId.Testing && !CanOpenTesting) Navigate(PageId.Account);
    }

    /// <summary>
    /// Builds the details dialog text for one account subject. Unknown subjects get the balance
    /// summary, whose second half differs for founding and regular accounts.
    /// </summary>
    private string AccountDetails(string subject) => subject switch
    {
        "Трейдинг" => TradingSummary + "\n" + TradingActivity + "\n" + TradingNext,
        "Партнерство" => PartnershipSummary + "\n" + PartnershipActivity + "\n" + PartnershipNext,
        "Founding Program" => Overview.ProgramSummary + "\n" + Overview.ProgramDates,
        "Рефералы" => Overview.ReferralStats + "\nКод: " + Overview.ReferralCode + "\n" + Overview.ReferralLink,
        "Подписка" => SubscriptionLabel + "\n" + AccountFootnote + "\nТорговый лимит: " + (Profile.Subscription.TradingLimit?.ToString() ?? "—"),
        _ => "Баланс: " + Overview.Coins + " LC\nДо Lifetime: " + Overview.Remaining + " LC\n\n" +
             (IsFounding
                 ? "Founding Entry: " + Overview.FoundingEntry + " LC\n" + TradingSummary + "\n" + PartnershipSummary
                 : SubscriptionSummary + "\n" + Overview.OtherGrants) +
             "\n\nПрава и начисления подтверждаются сервером."
    };

    /// <summary>
    /// Reads local Discord and VPN readiness synchronously on the caller's thread, unlike the full
    /// check below.
    /// </summary>
    public void RefreshCommunityLocal()
    {
        CommunityLocal = CommunityReadiness.InspectLocal();
    }

    /// <summary>
    /// Ignores calls while a check runs. The local inspection runs on the thread pool, then the
    /// network probe. An unreachable Discord opens the help panel automatically. Failures only
    /// change the Discord text and are logged.
    /// </summary>
    public async Task CheckCommunityAsync()
    {
        if (CommunityChecking) return;
        CommunityChecking = true;
        try
        {
            var local = await Task.Run(() => CommunityReadiness.InspectLocal());
            CommunityLocal = local;
            var network = await CommunityReadiness.CheckNetworkAsync(null, CancellationToken.None);
            CommunityNetwork = network.Discord;
            CommunityBrowsecNetwork = network.Browsec;
            if (!network.DiscordReachable) CommunityHelpOpen = true;
        }
        catch (Exception ex)
        {
            CommunityNetwork = "Не удалось завершить проверку. Повторите попытку.";
            log.Track("community_check_error", ex.GetType().Name);
        }
        finally
        {
            CommunityChecking = false;
        }
    }

    /// <summary>
    /// Used from the card view without awaiting, so errors are caught here and shown through Fail.
    /// </summary>
    private async Task LoadViewedProfitDaysAsync()
    {
        try { await RunPdAsync(LoadProfitDaysAsync); } catch (Exception e) { Fail(e); }
    }

    private Task LoadProfitDaysAsync() => LoadProfitDaysAsync(false);

    /// <summary>
    /// Under the personal-only scope it does nothing. Demo or guest state clears the snapshot with
    /// an explanatory status. A foreground load marks the data stale before fetching and resets
    /// consent afterwards, because consent belongs to the version previously shown. Background
    /// loads keep consent and the status text.
    /// </summary>
    private async Task LoadProfitDaysAsync(bool background)
    {
        if (LauncherReleaseScope.PersonalOnly) return;
        if (Demo || !IsSignedIn)
        {
            ProfitDays = null;
            pdFresh = false;
            PdStatus = Demo ? "Демонстрация: серверные действия отключены." : "Войдите в Lynx для загрузки Profit Days.";
            RaisePd();
            return;
        }
        if (!background) { pdFresh = false; RaisePd(); }
        ProfitDaysSnapshot? snapshot;
        try
        {
            snapshot = await account.GetProfitDaysAsync();
        }
        catch (AccountSessionException)
        {
            // Marks the session as rejected so the sign-in prompt appears, then rethrows to the
            // caller.
            pdSessionRejected = true;
            RaisePd();
            throw;
        }
        // The data counts as fresh only when a snapshot came back. No contract assigned means
        // null, which leaves the actions disabled.
        pdSessionRejected = false;
        ProfitDays = snapshot;
        pdFresh = snapshot is not null;
        if (!background)
        {
            ContractTermsAccepted = false;
        }
        if (snapshot is not null)
        {
            ApplyProfitDaysCard(snapshot);
        }
        if (!background)
            PdStatus = snapshot is null ? "Контракт Profit Days не назначен." : "Состояние получено с сервера.";
        // If AccountService still records a finish request for this snapshot, it reconciles it,
        // and the returned text replaces the status when there is one.
        if (snapshot is not null && account.HasPendingFinish(snapshot))
        {
            var reconcile = await account.ReconcileFinishAsync(snapshot);
            PdStatus = reconcile ?? PdStatus;
        }
        RaisePd();
    }

    /// <summary>
    /// Rewrites the existing Profit Days card in place with server values through
    /// UpdatePresentation, so references held by SelectedTradingMode and the catalogue stay valid.
    /// It runs after ProfitDays has been set, because the NextStep fallback reads
    /// PdTerminalAvailability from it. Does nothing when the catalogue has no Profit Days card.
    /// </summary>
    private void ApplyProfitDaysCard(ProfitDaysSnapshot snapshot)
    {
        var existing = TradingModes.FirstOrDefault(c => c.Id == "profit-days");
        if (existing is null) return;
        var wasSelected = SelectedTradingMode.Id == "profit-days";
        var updated = new TradingModeCard
        {
            Id = existing.Id,
            Name = existing.Name,
            Status = snapshot.UserStatus,
            Summary = snapshot.Preview ? "Серверная демоторговля для проверки интеграции. Без денежных выплат." : existing.Summary,
            Source = snapshot.PreviewLabel,
            Highlights = snapshot.HasAttempt ? $"Баланс: {snapshot.Balance}\nРеализованный PnL: {snapshot.RealizedPnl}" : "Попытка ещё не создана сервером",
            Conditions = snapshot.Conditions,
            NextStep = snapshot.CanActivate ? "Примите актуальные условия для активации." : snapshot.ResultAvailable ? "Посмотрите результат попытки." : PdTerminalAvailability,
            ContractId = snapshot.ContractId,
            TermsVersion = snapshot.CurrentVersion,
            CanActivate = snapshot.CanActivate,
            CanContinue = snapshot.CanTrade,
            Selected = wasSelected
        };
        existing.UpdatePresentation(updated);
        Raise(nameof(TradingAvailability));
    }

    /// <summary>
    /// Runs one Profit Days operation under PdBusy and the shared gate. On failure it marks the
    /// data stale and clears consent, retries a load for network and cancellation errors, and
    /// prefixes the status when data is still stale. The error is logged and not rethrown, so
    /// callers never see it.
    /// </summary>
    private async Task RunPdAsync(Func<Task> operation)
    {
        if (PdBusy) return;
        PdBusy = true;
        await pdOperationGate.WaitAsync();
        try
        {
            await operation();
        }
        catch (Exception ex)
        {
            pdFresh = false;
            ContractTermsAccepted = false;
            // Contract API errors show their own message. Others get the friendly text.
            var reason = ex is TradingContractApiException ? ex.Message : Friendly(ex);
            PdStatus = reason;
            if (ex is HttpRequestException or OperationCanceledException)
            {
                // Still inside the gate, so this reload needs no second acquisition. If it fails
                // too, the data stays stale.
                try { await LoadProfitDaysAsync(); } catch { pdFresh = false; }
            }
            PdStatus = (pdFresh ? "" : "Данные могут быть устаревшими. ") + reason;
            RaisePd();
            // Contract API failures are logged with their code and HTTP status, other HTTP
            // failures with the status only, and the rest by type name.
            log.Track("pd_request_failed", ex is TradingContractApiException api ? $"{api.Code}:HTTP{(int)api.StatusCode!.Value}" :
                ex is HttpRequestException http ? $"HTTP{(int?)http.StatusCode}" : ex.GetType().Name);
        }
        finally
        {
            pdOperationGate.Release();
            PdBusy = false;
        }
    }

    /// <summary>
    /// Acts only on a fresh snapshot. The shown snapshot and the consent flag are captured before
    /// the reload, because a foreground load resets consent to false. After reloading, a changed
    /// contract or terms version stops the action so consent never applies to terms the user has
    /// not seen.
    /// </summary>
    private async Task ExecuteProfitDaysPrimaryAsync()
    {
        var shown = ProfitDays;
        if (shown is null || !pdFresh) return;
        var consent = ContractTermsAccepted;
        await RunPdAsync(async () =>
        {
            await LoadProfitDaysAsync();
            var fresh = ProfitDays;
            if (fresh is null || fresh.ContractId != shown.ContractId || fresh.CurrentVersion != shown.CurrentVersion)
            {
                PdStatus = "Условия изменились. Ознакомьтесь с новой версией и подтвердите согласие заново.";
                return;
            }
            // Activation records acceptance of the exact version shown and then activates that
            // version. The contracts and snapshot are reloaded so the cards reflect the new state.
            // The trading context is left as it was.
            if (fresh.CanActivate)
            {
                if (!consent)
                {
                    PdStatus = "Для активации требуется явное согласие с показанной версией условий.";
                    return;
                }
                log.Track("pd_activation_clicked");
                await account.AcceptProfitDaysVersionAsync(fresh.ContractId, fresh.CurrentVersion);
                log.Track("pd_terms_accepted", fresh.CurrentVersion.ToString());
                await account.ActivateProfitDaysAsync(fresh.ContractId, fresh.CurrentVersion);
                await LoadTradingContractsAsync();
                await LoadProfitDaysAsync();
            }
            else if (fresh.ResultAvailable)
            {
                log.Track("pd_result_viewed");
                Show("Результат Profit Days", fresh.Details);
            }
            else if (fresh.CanTrade)
            {
                log.Track("pd_terminal_launch_clicked");
                await LaunchProfitDaysTerminalAsync(fresh.ContractId, fresh.AttemptId);
            }
            else
            {
                PdStatus = "Сервер пока не разрешает торговлю в этом состоянии. Обновите состояние позже.";
            }
        });
    }

    /// <summary>
    /// Starts Terminal for one Profit Days attempt only when the server selection is ready and
    /// names this contract and attempt, the snapshot still allows trading for them, and no Terminal
    /// is running. The snapshot is checked again after install or update, because that can take
    /// long. Any failure is logged and rethrown.
    /// </summary>
    private async Task LaunchProfitDaysTerminalAsync(string contractId, string attemptId)
    {
        try
        {
        if (string.IsNullOrWhiteSpace(contractId) || string.IsNullOrWhiteSpace(attemptId)) throw new InvalidOperationException("Сервер не подтвердил текущую попытку Profit Days.");
        await LoadTradingContextAsync();
        var selection = ServerTradingContext;
        if (selection is null || !selection.Ready || selection.ContextType != "PROFIT_DAYS" ||
            selection.ContractId != contractId || selection.AttemptId != attemptId)
            throw new InvalidOperationException("Profit Days не выбран на сервере. Используйте отдельное явное действие выбора режима; активация и просмотр карточки не переключают контекст.");
        // Checked separately from the selection: the context can say Profit Days while the attempt
        // itself has stopped allowing trading.
        var current = await account.GetProfitDaysAsync();
        if (current is null || !current.CanTrade || current.ContractId != contractId || current.AttemptId != attemptId)
            throw new InvalidOperationException("Попытка или доступность торговли изменились. Обновите Profit Days.");
        var terminal = Products.First(p => p.Product == LynxProduct.Terminal);
        products.Refresh(terminal);
        // A running Terminal is never replaced. Its window is brought forward and the launch
        // refused.
        if (terminal.State == ProductLaunchState.Running)
        {
            RunningTerminalWindow.Activate();
            throw new InvalidOperationException(
                "Завершите действия и самостоятельно закройте работающий Terminal перед запуском другого контекста. Launcher не закрывает позиции или окно.");
        }
        // Only one of install and update runs. If the product is still busy afterwards, the launch
        // stops and asks for a retry.
        if (!terminal.Installed) await products.InstallAsync(terminal, CancellationToken.None);
        else if (terminal.UpdateAvailable) await products.DownloadAsync(terminal, CancellationToken.None);
        products.Refresh(terminal);
        if (terminal.Busy) throw new InvalidOperationException("Дождитесь завершения установки Terminal, затем повторите запуск Profit Days.");
        var final = await account.GetProfitDaysAsync();
        if (final is null || !final.CanTrade || final.ContractId != contractId || final.AttemptId != attemptId)
            throw new InvalidOperationException("Контракт изменился во время подготовки Terminal. Обновите Profit Days; новая попытка не создавалась.");
        // The contract and attempt ids go from the final server snapshot to the Terminal launch.
        // The launcher closes only if the setting asks for it and onboarding is not open.
        await products.LaunchAsync(terminal, false, final.ContractId, final.AttemptId);
        PdStatus = "Terminal подтвердил текущий контракт и попытку Profit Days · DEMO.";
        if (Settings.CloseAfterLaunch && !WelcomeOpen) CloseRequested?.Invoke();
        }
        catch { log.Track("pd_terminal_launch_failed"); throw; }
    }

    /// <summary>
    /// Each product is refreshed separately, and a read failure puts only that product into the
    /// error state.
    /// </summary>
    public void RefreshProducts()
    {
        foreach (var product in Products)
        {
            try { products.Refresh(product); }
            catch (Exception ex) { product.Detail = "Не удалось прочитать установку. Проверьте путь."; product.State = ProductLaunchState.Error; log.Track("product_state_error", ex.GetType().Name); }
        }
        Raise(nameof(NotificationsText));
    }
    /// <summary>
    /// Loads in a fixed order: trading context, profile, overview, testing, contracts. The first
    /// personal selection and the Profit Days snapshot both need the contracts to be loaded first.
    /// Any failure changes the status line and is rethrown.
    /// </summary>
    private async Task LoadAccountAsync()
    {
        if (Demo || !account.Authenticated) return;
        Status = "Обновляем данные аккаунта…";
        try
        {
            await LoadTradingContextAsync();
            Profile = await account.GetProfileAsync();
            Overview = account.Overview;
            Testing = await account.GetTestingAsync();
            await LoadTradingContractsAsync();
            // Under the personal-only scope, an account that has never chosen a context gets
            // personal trading selected automatically, but only once the personal card carries a
            // server contract id.
            if (LauncherReleaseScope.PersonalOnly && CanSelectInitialPersonal(ServerTradingContext) &&
                SelectedTradingMode.Personal && SelectedTradingMode.ContractId.Length > 0)
                await SelectViewedContextAsync(initialPersonal: true);
            if (!LauncherReleaseScope.PersonalOnly) await RunPdAsync(LoadProfitDaysAsync);
            Status = "● В сети · синхронизация " + DateTime.Now.ToString("HH:mm:ss");
        }
        catch
        {
            Status = "Нет соединения · данные могут быть устаревшими";
            throw;
        }
    }

    /// <summary>
    /// Replaces the catalogue with the server's contracts and keeps the selection by card id,
    /// falling back to the first card. Consent is reset because the terms may have changed.
    /// </summary>
    private async Task LoadTradingContractsAsync()
    {
        var selected = SelectedTradingMode.Id;
        IReadOnlyList<TradingModeCard> contracts;
        try
        {
            contracts = await account.GetTradingContractsAsync();
            // Under the personal-only scope the catalogue is built from the first personal
            // contract, or from the offline personal card when the server has none.
            TradingModes = LauncherReleaseScope.PersonalOnly
                ? LauncherReleaseScope.PersonalCatalogue(contracts.FirstOrDefault(c => c.Personal) ?? offlineTradingModes[0])
                : contracts;
        }
        catch (HttpRequestException exception) when (exception.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // A 404 from the contracts endpoint falls back to the offline catalogue and clears all
            // Profit Days state. Other errors propagate to the caller.
            TradingModes = offlineTradingModes;
            SelectedTradingMode = TradingModes[0];
            ContractTermsAccepted = false;
            ProfitDays = null;
            pdFresh = false;
            RaisePd();
            Raise(nameof(TradingModes));
            Raise(nameof(TradingAvailability));
            return;
        }
        SelectedTradingMode = TradingModes.FirstOrDefault(c => c.Id == selected) ?? TradingModes.First();
        SelectedTradingMode.Selected = true;
        ContractTermsAccepted = false;
        Raise(nameof(TradingModes));
        Raise(nameof(TradingAvailability));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Onboarding progress is stored per account, keyed by the lower-cased email. A first sign-in
    /// creates fresh state.
    /// </summary>
    private void SelectWelcomeAccount()
    {
        var key = account.Email.ToLowerInvariant();
        if (!Settings.WelcomeByAccount.TryGetValue(key, out var state))
            Settings.WelcomeByAccount[key] = state = new WelcomeState();
        // Settings.Welcome becomes the same object stored in the dictionary, so later step changes
        // are saved under this account.
        Settings.Welcome = state;
        store.Save();
    }
    /// <summary>
    /// Demo mode only shows a dialog. Trainer and an already running Terminal start without a
    /// session, but launching a stopped Terminal as a guest parks it until login. The product
    /// launches with empty contract and attempt ids.
    /// </summary>
    private async Task Launch(ProductState p, bool first)
    {
        if (Demo) { Show("Демонстрационный режим", "Запуск продукта доступен в обычном режиме Lynx."); return; }
        products.Refresh(p);
        if (p.Product == LynxProduct.Terminal && p.State != ProductLaunchState.Running && !account.Authenticated)
        {
            pendingTerminalLaunch = p;
            LoginCommand.Execute(null);
            return;
        }
        await products.LaunchAsync(p, first, "", "");
        // The same close rule as the Profit Days launch: the window stays open while onboarding is
        // showing.
        if (Settings.CloseAfterLaunch && !WelcomeOpen) CloseRequested?.Invoke();
    }
    private void OpenWelcome()
    {
        WelcomeOpen = true; SetStep(Settings.Welcome.CurrentStep); log.Track("welcome_started");
    }
    /// <summary>
    /// Clamps the step to 1–5, so 0 becomes 1 and 7 becomes 5, then saves it. It raises every
    /// welcome property and command, since they are all computed from the step.
    /// </summary>
    public void SetStep(int step)
    {
        Settings.Welcome.CurrentStep = Math.Clamp(step, 1, 5); store.Save();
        foreach (var p in new[] { nameof(WelcomeStep), nameof(WelcomeProgress), nameof(WelcomePercent), nameof(WelcomeProgressOffset), nameof(WelcomeTagline), nameof(WelcomeEyebrow), nameof(WelcomeTitle), nameof(WelcomeBody), nameof(WelcomeItems), nameof(WelcomePrimary), nameof(WelcomeSecondary), nameof(WelcomeSecondaryCommand), nameof(WelcomeFootnote) }) Raise(p);
        CommandManager.InvalidateRequerySuggested(); log.Track("welcome_step_viewed", step.ToString());
    }
    /// <summary>
    /// Marks onboarding complete with a UTC timestamp, saves and closes the overlay. A Terminal
    /// launch parked during onboarding then starts without being awaited.
    /// </summary>
    private void CompleteWelcome()
    {
        Settings.Welcome.Completed = true; Settings.Welcome.CompletedAt = DateTimeOffset.UtcNow; store.Save(); WelcomeOpen = false; log.Track("welcome_completed");
        _ = LaunchPendingTerminalAsync();
    }
    private async Task LaunchPendingTerminalAsync()
    {
        // The parked launch is taken and cleared before awaiting, so it runs at most once.
        var pending = pendingTerminalLaunch; pendingTerminalLaunch = null;
        if (pending is null) return;
        try { await InstallAndLaunchTerminalAsync(pending); }
        catch (Exception ex) { Fail(ex); }
    }
    /// <summary>
    /// Refreshes the install state, installs if missing, then goes through Launch, which applies
    /// the sign-in and close-after-launch rules.
    /// </summary>
    private async Task InstallAndLaunchTerminalAsync(ProductState terminal)
    {
        if (Demo) { Show("Демонстрационный режим", "Запуск и установка отключены. Просмотр режима не меняет торговый счёт."); return; }
        products.Refresh(terminal);
        if (!terminal.Installed) await products.InstallAsync(terminal, CancellationToken.None);
        await Launch(terminal, false);
    }
    /// <summary>
    /// Clears every server-derived trading and Profit Days value so nothing from a previous session
    /// stays on screen. Signed out, it also restores the offline catalogue with personal selected.
    /// </summary>
    private void RefreshAccountState()
    {
        ProfitDays = null;
        pdFresh = false;
        ContractTermsAccepted = false;
        ServerTradingContext = null;
        selectionFresh = false;
        RaisePd();
        if (!IsSignedIn)
        {
            TradingModes = offlineTradingModes;
            SelectedTradingMode = TradingModes[0];
            ContractTermsAccepted = false;
            ProfitDays = null;
            pdFresh = false;
            RaisePd();
            Raise(nameof(TradingModes));
            Raise(nameof(TradingAvailability));
        }
        foreach (var property in new[] { nameof(IsSignedIn), nameof(PdNeedsLogin), nameof(CommunityAction), nameof(WelcomeSecondary) })
            Raise(property);
        CommandManager.InvalidateRequerySuggested();
    }
    /// <summary>
    /// The invitation is built from the configured URL and then routed through the same validation
    /// and confirmation as the download pages.
    /// </summary>
    private void PrepareDiscord()
    {
        var link = OnboardingContent.DiscordWebInvitation(Settings.DiscordUrl);
        PrepareCommunityExternal(link.AbsoluteUri,
            "Открыть приглашение в браузере?",
            "Вы перейдёте на сайт Discord. Для участия потребуется аккаунт Discord. Устанавливать приложение необязательно.");
    }

    /// <summary>
    /// Validates the address before showing the prompt, so an invalid one throws to the caller's
    /// catch and the prompt never opens.
    /// </summary>
    private void PrepareCommunityExternal(string address, string title, string description)
    {
        pendingExternalLink = CommunityReadiness.ValidateExternal(address);
        ExternalLinkTitle = title;
        ExternalLinkDescription = description;
        Raise(nameof(ExternalLinkAddress));
        ExternalLinkOpen = true;
    }
    /// <summary>
    /// "WelcomeVideo" and "Clip" pick files. "Terminal" picks the Terminal folder, and any other
    /// parameter sets the Trainer folder. A cancelled dialog changes nothing, but settings are
    /// still raised and the video state refreshed.
    /// </summary>
    private void Browse(object? parameter)
    {
        if (parameter?.ToString() == "WelcomeVideo")
        {
            var dialog = new OpenFileDialog { Filter = "Видео (*.mp4;*.m4v;*.wmv)|*.mp4;*.m4v;*.wmv", CheckFileExists = true };
            if (dialog.ShowDialog() == true) Settings.WelcomeVideoPath = dialog.FileName;
        }
        else if (parameter?.ToString() == "Clip")
        {
            var dialog = new OpenFileDialog { Filter = "Эпизоды Lynx (*.lynxclip)|*.lynxclip", CheckFileExists = true };
            if (dialog.ShowDialog() == true) Settings.StarterClip = dialog.FileName;
        }
        else
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Папка установленного продукта Lynx"
            };
            if (dialog.ShowDialog() == true)
            {
                if (parameter?.ToString() == "Terminal") Settings.TerminalPath = dialog.FolderName;
                else Settings.TrainerPath = dialog.FolderName;
            }
        }
        Raise(nameof(Settings));
        RefreshVideoState();
    }
    /// <summary>
    /// Refuses while a product is busy and checks the drafted server address before anything is
    /// written. A configured welcome video path must resolve to a usable file.
    /// </summary>
    private void SaveSettings()
    {
        if (Products.Any(p => p.Busy)) throw new InvalidOperationException("Дождитесь окончания загрузки, прежде чем менять настройки.");
        AccountService.ValidateOrigin(ApiUrlDraft);
        if (!string.IsNullOrWhiteSpace(Settings.WelcomeVideoPath) && !HasWelcomeVideo)
            throw new InvalidOperationException("Выберите существующий локальный видеофайл MP4, M4V или WMV.");
        if (!Demo)
        {
            // The per-user Run key holds the quoted executable path while the setting is on.
            // Otherwise the value is removed, and a missing value does not throw. Demo mode leaves
            // the registry alone.
            using var startup = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            if (Settings.RunWithWindows) startup.SetValue("LynxLauncher", $"\"{Environment.ProcessPath}\"");
            else startup.DeleteValue("LynxLauncher", false);
        }
        // The comparison is exact and case-sensitive. A changed address is saved but only takes
        // effect after a restart and new sign-in, which the notice says.
        var changedServer = !string.Equals(Settings.ApiUrl, ApiUrlDraft, StringComparison.Ordinal);
        Settings.ApiUrl = ApiUrlDraft;
        store.Save();
        Raise(nameof(Settings));
        RefreshVideoState();
        RefreshProducts();
        Notice = changedServer ? "Адрес сервера сохранён. Для входа на другой сервер перезапустите Launcher и войдите заново." : "Настройки сохранены.";
    }
    /// <summary>
    /// Raises the video-derived properties and re-queries commands, since the step-4 action depends
    /// on whether a video exists.
    /// </summary>
    private void RefreshVideoState()
    {
        Raise(nameof(WelcomeVideoSource));
        Raise(nameof(HasWelcomeVideo));
        Raise(nameof(WelcomePrimary));
        CommandManager.InvalidateRequerySuggested();
    }
    /// <summary>
    /// Saves the window size at once, outside SaveSettings and its checks.
    /// </summary>
    public void SaveWindow(double width, double height) { Settings.Width = width; Settings.Height = height; store.Save(); }
}
