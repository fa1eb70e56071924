/*
 * Code-behind for the welcome screen: it fills a five-item journey list, follows the
 * ShellViewModel set as DataContext, and on each step change moves or hides the action buttons.
 * Feature tiles are ToggleButtons whose Tag picks one of four detail sets. selectedFeature holds
 * the one open tile, and CloseFeature is the single path that hides the detail panel and unchecks
 * it. Details open only on step 1, and any change to WelcomeStep or WelcomeOpen closes them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Lynx.Launcher.Controls;
using Lynx.Launcher.ViewModels;

namespace Lynx.Launcher.Views;

public partial class WelcomeView : UserControl
{
 private ShellViewModel? vm;
 ToggleButton? selectedFeature;
 public WelcomeView()
 {
  InitializeComponent();
  JourneyItems.ItemsSource = new[]
  {
  Journey(1,"Trainer","Научитесь видеть торговые ситуации без риска.",new(820,313,57,58),98),
  Journey(2,"Statistics","Соберите первую объективную статистику.",new(821,412,55,59),98),
  Journey(3,"Terminal","Перейдите к работе на реальном рынке.",new(823,510,53,51),88),
  Journey(4,"Trading limits","Получайте доступ к более высоким лимитам по мере подтверждения результата.",new(823,603,54,57),112),
  Journey(5,"Community","Разбирайте сделки и развивайтесь вместе с командой.",new(822,717,58,57),94)
  };
  // The handler is detached from the old view model first, so it no longer drives this view.
  // UpdateStep then runs at once, so a null DataContext lays out as step 1.
  DataContextChanged += (_,e) => { if(vm is not null) vm.PropertyChanged -= Changed; vm = e.NewValue as ShellViewModel; if(vm is not null) vm.PropertyChanged += Changed; UpdateStep(); };
 }
 static JourneyItem Journey(int number,string title,string description,Int32Rect rect,double height=98) => new(number,title,description,(ImageSource)new WelcomeArt{Rect=rect}.ProvideValue(null),height);
 /// <summary>
 /// A WelcomeOpen change closes the panel without moving focus.
 /// </summary>
 void Changed(object? sender,System.ComponentModel.PropertyChangedEventArgs e)
 { if(e.PropertyName==nameof(ShellViewModel.WelcomeStep)) UpdateStep(); if(e.PropertyName==nameof(ShellViewModel.WelcomeOpen)) CloseFeature(false); }
 void UpdateStep()
 {
  CloseFeature(false);
  var step=vm?.WelcomeStep??1;
  // Example: step 2 puts PrimaryAction at 80, collapses SecondaryAction and shows SkipAction. Step
  // 5 puts PrimaryAction at 21 and SecondaryAction at 84, shows SecondaryAction and hides
  // SkipAction.
  Canvas.SetTop(PrimaryAction,step<=3?80:step==4?0:21);
  Canvas.SetTop(SecondaryAction,step==5?84:70);
  SecondaryAction.Visibility=step>=4?Visibility.Visible:Visibility.Collapsed;
  SkipAction.Visibility=step<=3?Visibility.Visible:Visibility.Collapsed;
 }
 /// <summary>
 /// A click on the tile that is already open closes it and returns focus to that tile. Otherwise
 /// the panel opens and focus moves to its close button.
 /// </summary>
 void FeatureClicked(object sender,RoutedEventArgs e)
 { var button=(ToggleButton)sender; if(button==selectedFeature) { CloseFeature(true); return; } ShowFeature((string)button.Tag); CloseDetailButton.Focus(); }
 internal void ShowFeature(string key)
 {
  // With no view model, vm?.WelcomeStep is null and so not 1, and nothing opens.
  if(vm?.WelcomeStep!=1)return;
  // A key with no matching tile returns and leaves any open panel as it is.
  var button=FeatureTiles.Children.OfType<ToggleButton>().FirstOrDefault(b=>(string)b.Tag==key);
  if(button is null)return;
  // Closing first unchecks the previous tile, so at most one tile stays checked.
  CloseFeature(false); selectedFeature=button; button.IsChecked=true;
  var check=Art(new(78,612,36,31)); var chart=Art(new(352,676,40,42)); var time=Art(new(951,642,27,27)); var people=Art(new(211,747,43,36));
  // Any key other than the three named ones falls through to the community set.
  var (title,icon,rows)=key switch
  {
   "Strategy"=>("Стратегия",check,new[]{new DetailRow("Логика торговли откатов\nпосле импульсных движений",Art(new(77,965,63,60),"welcome-strategy-detail-source.png")),new DetailRow("Понимание точки входа,\nсопровождения и выхода",time),new DetailRow("Фокус на дисциплине\nи управлении риском",chart)}),
   "Trainer"=>("Lynx Trainer",Art(new(213,613,39,30)),new[]{new DetailRow("Практика на реальных\nрыночных данных",check),new DetailRow("Безопасная среда без риска\nдля депозита",chart),new DetailRow("Подготовка к переходу\nв реальную торговлю",time)}),
   "Terminal"=>("Lynx Terminal",Art(new(78,747,36,36)),new[]{new DetailRow("Рабочий инструмент для поиска\nи сопровождения сделок",Art(new(82,1109,57,57),"welcome-terminal-detail-source.png")),new DetailRow("Профессиональные инструменты\nи быстрый интерфейс",check),new DetailRow("Статистика, настройка\nи контроль процесса",Art(new(80,1304,61,62),"welcome-terminal-detail-source.png"))}),
   _=>("Сообщество",people,new[]{new DetailRow("Среда для развития\nи обмена опытом",Art(new(951,573,27,26))),new DetailRow("Поддержка, тестирование\nи обратная связь",people),new DetailRow("Движение от обучения\nк реальной торговле вместе",check)})
  };
  DetailTitle.Text=title;
  DetailIcon.Source=icon;
  DetailRows.ItemsSource=rows;
  FeatureDetail.Visibility=Visibility.Visible;
 }
 static ImageSource Art(Int32Rect rect,string? asset=null) => (ImageSource)new WelcomeArt{Rect=rect,Asset=asset}.ProvideValue(null);
 /// <summary>
 /// This is safe to call when nothing is open; it then only hides the panel.
 /// </summary>
 void CloseFeature(bool restoreFocus)
 { FeatureDetail.Visibility=Visibility.Collapsed; var selected=selectedFeature; selectedFeature=null; if(selected is not null) { selected.IsChecked=false; if(restoreFocus)selected.Focus(); } }
 void CloseDetailClicked(object sender,RoutedEventArgs e)=>CloseFeature(true);
 /// <summary>
 /// Escape is handled only while the panel is visible; otherwise it keeps routing.
 /// </summary>
 void OnDetailKeyDown(object sender,KeyEventArgs e)
 { if(e.Key==Key.Escape&&FeatureDetail.Visibility==Visibility.Visible) { CloseFeature(true); e.Handled=true; } }
 /// <summary>
 /// DragMove runs only while the left button is down; with no host window, nothing happens.
 /// </summary>
 void DragHeader(object sender,MouseButtonEventArgs e) { if(e.LeftButton==MouseButtonState.Pressed) Window.GetWindow(this)?.DragMove(); }
 private sealed record DetailRow(string Text,ImageSource Icon);
 private sealed record JourneyItem(int Number,string Title,string Description,ImageSource Icon,double Height);
}
