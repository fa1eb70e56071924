/*
 * Plays the welcome video in a manually controlled MediaElement, starting or stopping it whenever
 * the shell view model's VideoOpen flag changes. The opened, ended and failed media events set the
 * ready, playing and ended flags, which decide whether the play/pause button, the timeline and
 * pause requests have any effect. While the video plays, a 250 ms timer copies the position into
 * the slider and the clock. The updating flag marks those slider changes as coming from code, so
 * Seek ignores them.
 */
using Lynx.Launcher.ViewModels;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Lynx.Launcher.Views;

public partial class WelcomeVideoView : UserControl
{
    private ShellViewModel? vm;
    private bool ready;
    private bool playing;
    private bool ended;
    private bool updating;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(250) };

    public WelcomeVideoView()
    {
        InitializeComponent();
        timer.Tick += (_, _) => UpdateTimeline();
        DataContextChanged += (_, e) =>
        {
            // Unsubscribe from the previous view model so a replaced DataContext no longer drives
            // this player.
            if (vm is not null) vm.PropertyChanged -= Changed;
            vm = e.NewValue as ShellViewModel;
            if (vm is not null) vm.PropertyChanged += Changed;
        };
        Unloaded += (_, _) => CloseMedia();
    }

    private void Changed(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ShellViewModel.VideoOpen)) return;
        if (vm?.VideoOpen == true) StartMedia();
        else CloseMedia();
    }

    private void StartMedia()
    {
        // Release any earlier playback first so the flags and controls start from a clean state.
        CloseMedia();
        PlayerMessage.Text = "Подготовка видео…";
        PlayerMessage.Visibility = Visibility.Visible;

        var source = vm?.WelcomeVideoSource;
        if (source is null)
        {
            PlayerMessage.Text = "Видео пока недоступно. Можно вернуться к знакомству.";
            return;
        }

        // The source must be an absolute URI string, or this constructor throws.
        Playback.Source = new Uri(source, UriKind.Absolute);
        Playback.Play();
        // Focus is deferred to the dispatcher and rechecks VideoOpen, since the video may have
        // closed before it runs.
        Dispatcher.BeginInvoke(() =>
        {
            if (vm?.VideoOpen == true) BackToWelcome.Focus();
        });
    }

    private void Opened(object sender, RoutedEventArgs e)
    {
        // Opening can finish after the video was closed, so the media is released instead of
        // showing the controls.
        if (vm?.VideoOpen != true)
        {
            CloseMedia();
            return;
        }
        ready = playing = true; ended = false;
        PlayPause.IsEnabled = true; PlayPause.Content = "Пауза";
        Timeline.IsEnabled = Playback.NaturalDuration.HasTimeSpan;
        // The one-second floor gives very short clips a usable range: a 0.4 s clip gets a slider
        // from 0 to 1.
        if (Timeline.IsEnabled) Timeline.Maximum = Math.Max(1, Playback.NaturalDuration.TimeSpan.TotalSeconds);
        PlayerMessage.Visibility = Visibility.Collapsed;
        timer.Start();
        UpdateTimeline();
    }

    private void Failed(object? sender, ExceptionRoutedEventArgs e)
    {
        CloseMedia();
        PlayerMessage.Text = "Не удалось воспроизвести видео. Вернитесь к знакомству или выберите совместимый файл MP4 (H.264).";
        PlayerMessage.Visibility = Visibility.Visible;
    }

    private void Ended(object sender, RoutedEventArgs e)
    {
        ended = true; playing = false; timer.Stop(); UpdateTimeline();
        PlayPause.Content = "Смотреть ещё раз";
    }

    private void TogglePlayback(object sender, RoutedEventArgs e)
    {
        if (!ready) return;
        if (playing) PauseForWindow();
        else
        {
            // Replaying after the end rewinds to zero before playing again.
            if (ended) { Playback.Position = TimeSpan.Zero; ended = false; }
            Playback.Play(); playing = true; PlayPause.Content = "Пауза"; timer.Start();
        }
    }

    public void PauseForWindow()
    {
        // Does nothing unless media has opened and is currently playing.
        if (!ready || !playing) return;
        Playback.Pause(); playing = false; timer.Stop(); PlayPause.Content = "Продолжить";
    }

    public void CloseMedia()
    {
        timer.Stop();
        Playback.Close();
        Playback.Source = null;
        ready = playing = ended = false;
        PlayPause.IsEnabled = Timeline.IsEnabled = false;
        // The reset is wrapped in updating so Seek does not treat it as a user seek.
        updating = true; Timeline.Value = 0; updating = false;
        Clock.Text = "00:00 / 00:00";
    }

    private void Seek(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Only user drags reach here, because timer updates and resets set updating.
        if (!ready || updating) return;
        Playback.Position = TimeSpan.FromSeconds(e.NewValue);
        ended = false; UpdateClock();
    }

    private void UpdateTimeline()
    {
        if (!ready) return;
        updating = true; Timeline.Value = Playback.Position.TotalSeconds; updating = false;
        UpdateClock();
    }

    private void UpdateClock()
    {
        // An unknown duration shows as 00:00.
        var total = Playback.NaturalDuration.HasTimeSpan ? Playback.NaturalDuration.TimeSpan : TimeSpan.Zero;
        Clock.Text = $"{Format(Playback.Position)} / {Format(total)}";
    }
    /// <summary>
    /// For example, 75 s gives "01:15" and 3725 s gives "1:02:05".
    /// </summary>
    private static string Format(TimeSpan time) => time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"mm\:ss");

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter runs the same close command as the back button, and marking it handled stops
            // any further handling of the key.
            vm?.CloseVideoCommand.Execute(null);
            e.Handled = true;
        }
    }
}
