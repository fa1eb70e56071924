/*
 * Holds one product's observable launch state and builds its display texts from the product kind,
 * the install files and the current state.
 */
namespace Lynx.Shared;

public sealed class ProductState:Observable
{
    private ProductLaunchState state;
    private string detail=""; private double progress;
    public LynxProduct Product { get; init; }
    public string Name=>"Lynx "+Product;
    public string InstallPath { get; set; }=""; public string Executable { get; set; }="";
    public string InstalledVersion { get; set; }=""; public string LatestVersion { get; set; }="";
    public string Description=>Product==LynxProduct.Terminal?"Профессиональный терминал для торговли на реальных рынках.":"Практика на реальных рыночных данных. Развивайте навыки и тестируйте стратегии.";
    public string Image=>"/Resources/Images/"+Product.ToString().ToLowerInvariant()+".png";
    public string Features=>Product==LynxProduct.Terminal?"Прямое подключение к биржам\nСпециальные индикаторы и сигналы\nТрейды и структура рынка":"Реальные рыночные эпизоды\nИзолированная учебная торговля\nБиблиотека сценариев и разбор результатов";
    /// <summary>
    /// Checked on disk at every read. An empty Executable gives false.
    /// </summary>
    public bool Installed=>File.Exists(Executable);
    public bool UpdateAvailable { get; set; }
    /// <summary>
    /// Refresh runs even when the state is unchanged, so the derived labels are always announced
    /// again.
    /// </summary>
    public ProductLaunchState State { get=>state; set { Set(ref state,value);Refresh(); } }
    public string Detail { get=>detail; set=>Set(ref detail,value); }
    public double Progress { get=>progress; set=>Set(ref progress,value); }
    public bool Busy=>State is ProductLaunchState.Installing or ProductLaunchState.Updating;
    /// <summary>
    /// Priority order: busy, then running, then installed. An installed, idle product with
    /// UpdateAvailable set shows the update action.
    /// </summary>
    public string PrimaryAction=>Busy?"Загрузка…":State==ProductLaunchState.Running?"Открыть":Installed?(UpdateAvailable?"Обновить":"▶  Запустить"):(Product!=LynxProduct.Terminal?"Указать установку":"Установить");
    /// <summary>
    /// Installing and any other unlisted state fall through to the install label.
    /// </summary>
    public string Status=>State switch
    {
        ProductLaunchState.Ready=>"● Установлен"+(InstalledVersion.Length>0?" · "+InstalledVersion:""),
        ProductLaunchState.NotInstalled=>"Не установлен",
        ProductLaunchState.Running=>"● Работает",
        ProductLaunchState.Updating=>"Загрузка обновления",
        ProductLaunchState.UpdateAvailable=>"↑ Доступно обновление "+LatestVersion,
        ProductLaunchState.Error=>"Требует внимания",
        _=>"Установка"
    };
    /// <summary>
    /// InstallPath and InstalledVersion have plain setters, so callers use Refresh to announce
    /// their changes along with the computed properties.
    /// </summary>
    public void Refresh(){foreach(var p in new[]{"Installed","Busy","PrimaryAction","Status","InstallPath","InstalledVersion"})Raise(p);}
}
